/*
 * Checks that the periodic scan puts a bundle texture in place of a shown material's main texture
 * of the same name, and that turning the option off leaves it as it is.
 */
using UnityEngine;
using Xunit;

namespace garsaRio.Tests
{
    [Collection("plugin")]
    public class TextureTests
    {
        public TextureTests(LoadedPlugin plugin)
        {
        }

        /// <summary>
        /// Puts a material with the named main texture on a renderer in the scene, so a scan can
        /// find it.
        /// </summary>
        private static Material Shown(string textureName)
        {
            var material = new Material { name = "valuable " + textureName };
            material.SetTexture("_MainTex", new Texture2D { name = textureName });
            new GameObject(textureName).AddComponent<Renderer>().sharedMaterials = new[] { material };
            return material;
        }

        [Fact]
        public void BundleTextureTakesThePlaceOfItsNamesakeAfterAScanUnlessSwitchedOff()
        {
            // Looked up in lowercase while the scene texture is 'Placeholder', so the match
            // checked here does not depend on letter case.
            var bundleTexture = Plugin.GetReplacedTexture("placeholder");
            Plugin.ConfigEnableTextureReplacement.Value = false;
            try
            {
                var kept = Shown("Placeholder");
                // 2.5 s lets a scan run.
                Time.Pass(2.5f);
                Assert.NotSame(bundleTexture, kept.GetTexture("_MainTex"));
            }
            finally
            {
                // Restored in finally, because the option is shared by every later test.
                Plugin.ConfigEnableTextureReplacement.Value = true;
            }

            var swapped = Shown("Placeholder");
            Time.Pass(2.5f);
            Assert.Same(bundleTexture, swapped.GetTexture("_MainTex"));
        }
    }
}
