/*
 * Holds the plugin's constant identifier, display name and version string.
 */
namespace garsaRio
{
    public static class MyPluginInfo
    {
        public const string PLUGIN_GUID = "telraLin";
        public const string PLUGIN_NAME = "norbevan renrizo";
        public const string PLUGIN_VERSION = "1.0.2";
    }
}
