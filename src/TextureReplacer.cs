/*
 * Swaps textures on scene materials for replacements supplied by Plugin, once a second after the
 * component starts and then every two seconds while texture replacement is enabled in config. Each
 * scan walks every renderer's shared materials, checks a fixed list of common texture slots, and
 * substitutes any texture whose lowercased name is in textureNamesToReplace. A static set of
 * material instance IDs records materials that need no further checks, so later scans skip them.
 * That set is shared by all instances and is emptied by ClearCache or when any instance is
 * destroyed.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace garsaRio
{
    /// <summary>
    /// Handles texture replacement in Unity materials
    /// </summary>
    public class TextureReplacer : MonoBehaviour
    {
        /// <summary>
        /// Lookups compare against lowercased texture names, so entries must be lowercase to ever
        /// match.
        /// </summary>
        internal static readonly HashSet<string> textureNamesToReplace = new HashSet<string>();
        private static readonly HashSet<int> processedMaterials = new HashSet<int>();
        
        private float lastScanTime = 0f;
        private float scanInterval = 2f;

        private void Start()
        {
            StartCoroutine(InitialScan());
        }

        private IEnumerator InitialScan()
        {
            yield return new WaitForSeconds(1f);
            ScanAndReplaceTextures();
        }

        private void Update()
        {
            if (!Plugin.ConfigEnableTextureReplacement.Value) return;

            // lastScanTime starts at 0, so the first periodic scan runs once Time.time reaches two
            // seconds, or at once if the component is created later than that.
            if (Time.time - lastScanTime >= scanInterval)
            {
                lastScanTime = Time.time;
                ScanAndReplaceTextures();
            }
        }

        private void ScanAndReplaceTextures()
        {
            if (!Plugin.ConfigEnableTextureReplacement.Value) return;

            Renderer[] renderers = Object.FindObjectsOfType<Renderer>();

            foreach (Renderer renderer in renderers)
            {
                if (renderer == null) continue;

                // Shared materials are edited in place, so a swap affects every renderer using
                // that material, and no per-renderer copy is created.
                Material[] materials = renderer.sharedMaterials;
                if (materials == null) continue;

                foreach (Material material in materials)
                {
                    if (material == null) continue;

                    int materialInstanceId = material.GetInstanceID();
                    if (processedMaterials.Contains(materialInstanceId)) continue;

                    TryReplaceMaterialTextures(material, renderer.gameObject.name);
                }
            }
        }

        private void TryReplaceMaterialTextures(Material material, string objectName)
        {
            if (material == null) return;

            int materialInstanceId = material.GetInstanceID();

            string[] texturePropertyNames = new string[]
            {
                "_MainTex",
                "_EmissionMap",
                "_Emissive",
                "_BaseMap",
                "_BaseColorMap",
                "_AlbedoMap"
            };

            bool replacedAnyTexture = false;

            foreach (string propertyName in texturePropertyNames)
            {
                if (material.HasProperty(propertyName))
                {
                    Texture originalTexture = material.GetTexture(propertyName);

                    if (originalTexture != null)
                    {
                        // A null name becomes an empty string so the set lookup cannot throw.
                        string textureName = originalTexture.name?.ToLowerInvariant() ?? "";

                        if (textureNamesToReplace.Contains(textureName))
                        {
                            Texture2D replacedTexture = Plugin.GetReplacedTexture(textureName);

                            // A null result leaves the slot unchanged and does not count as a
                            // replacement.
                            if (replacedTexture != null)
                            {
                                material.SetTexture(propertyName, replacedTexture);
                                replacedAnyTexture = true;
                            }
                        }
                    }
                }
            }

            // Mark as processed once replaced, or when the material is not relevant
            if (replacedAnyTexture || !HasRelevantTextures(material))
            {
                // Materials whose name contains "valuable" but had nothing replaced stay unmarked
                // and are checked again on every scan.
                processedMaterials.Add(materialInstanceId);
            }
        }

        private bool HasRelevantTextures(Material material)
        {
            string materialName = material.name?.ToLowerInvariant() ?? "";
            // Case-insensitive substring test, so any material whose name contains "valuable"
            // counts as relevant.
            return materialName.Contains("valuable");
        }

        // Static method to clear cache (can be called from game events)
        public static void ClearCache()
        {
            processedMaterials.Clear();
        }

        private void OnDestroy()
        {
            // Clears the static set shared by every instance, so the next scan from any instance
            // rechecks all materials.
            processedMaterials.Clear();
        }
    }
}
