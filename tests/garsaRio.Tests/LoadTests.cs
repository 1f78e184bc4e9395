/*
 * Checks the load that the shared fixture already ran. The bundle loaded, the Harmony patches are
 * in place, clips are found by their path in the bundle, and the config file was written with its
 * defaults. It then checks that a second Plugin component stops early when the bundle file is
 * gone.
 */
using System;
using System.IO;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace garsaRio.Tests
{
    [Collection("plugin")]
    public class LoadTests
    {
        private readonly LoadedPlugin plugin;

        public LoadTests(LoadedPlugin plugin)
        {
            this.plugin = plugin;
        }

        [Fact]
        public void LoaderCreatesPluginFromBundleAndConfig()
        {
            Assert.Contains("Successfully loaded AssetBundle", plugin.LoadOutput);
            Assert.Contains("Harmony patches applied successfully!", plugin.LoadOutput);
            Assert.Contains("Plugin telraLin is loaded!", plugin.LoadOutput);
            Assert.NotEmpty(Harmony.GetPatchInfo(typeof(AudioSource).GetMethod("Stop")).Prefixes);
            // A clip is looked up by folder and name, 'kazino/jackpot', and comes back named after
            // its file alone.
            Assert.Equal("jackpot", Plugin.GetAudioClip("kazino/jackpot").name);

            string config = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "BepInEx", "config", "telraLin.cfg"));
            Assert.Contains("EnableSound = true", config);
            Assert.Contains("HunterShotType = standard", config);
            Assert.Contains("DebugAudio = false", config);
        }

        [Fact]
        public void MissingBundleStopsTheLoad()
        {
            string bundle = Path.Combine(AppContext.BaseDirectory, "mates");
            // The bundle file 'mates' is moved aside and moved back in finally, so later tests
            // still find it, and the extra loader object is destroyed there too.
            File.Move(bundle, bundle + ".away");
            var loader = new GameObject("second loader");
            try
            {
                string log = LoadedPlugin.Heard(() => loader.AddComponent<Plugin>());
                Assert.Contains("AssetBundle file not found", log);
                Assert.DoesNotContain("Plugin telraLin is loaded!", log);
            }
            finally
            {
                File.Move(bundle + ".away", bundle);
                UnityEngine.Object.Destroy(loader);
            }
        }
    }
}
