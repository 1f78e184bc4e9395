/*
 * A BepInEx plugin that swaps selected game sounds and textures for assets from a bundle file
 * named "mates" that sits next to the plugin DLL. Awake binds the config entries, loads that
 * bundle and fills two caches: audio clips keyed by their path inside the bundle, and textures
 * keyed by texture name, which are also registered with TextureReplacer. Only after that does it
 * apply the Harmony patches and install PlayerDamageResponder. At runtime a game sound name is
 * looked up in soundReplacements, whose ISoundReplacement strategy picks a clip key or null, and
 * GetReplacedSound resolves that key against the audio cache. PlaySound and PlaySoundAtPosition
 * play cached clips on temporary GameObjects that destroy themselves once the clip has finished.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using BepInEx;
using System.Reflection;
using UnityEngine;
using BepInEx.Logging;
using BepInEx.Configuration;
using UnityEngine.Audio;
using System.Runtime.CompilerServices;
using System.Collections.Concurrent;

namespace garsaRio
{
    /// <summary>
    /// Entry point loaded by BepInEx. All state is static so that Harmony patches and helper
    /// classes can reach the caches, config entries and lookups without holding an instance, but
    /// nothing is filled until Awake has run.
    /// </summary>
    [BepInPlugin(MyPluginInfo.PLUGIN_GUID, MyPluginInfo.PLUGIN_NAME, MyPluginInfo.PLUGIN_VERSION)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Hides BaseUnityPlugin.Logger with a static copy, assigned at the start of Awake, so
        /// static methods can log; until then it is null.
        /// </summary>
        internal static new ManualLogSource Logger;
        /// <summary>
        /// Gates only PlaySound and PlaySoundAtPosition; GetReplacedSound does not read it.
        /// </summary>
        public static ConfigEntry<bool> ConfigSound;
        /// <summary>
        /// When true, DebugLogAudio writes output and Awake dumps up to 200 audio cache keys.
        /// </summary>
        public static ConfigEntry<bool> DebugAudio;
        /// <summary>
        /// Read on every GetReplacedTexture call, so switching it off makes that method return null
        /// for all names.
        /// </summary>
        public static ConfigEntry<bool> ConfigEnableTextureReplacement;
        /// <summary>
        /// The toggles from here through ConfigEnableUpgrade are passed to the replacement table as
        /// lambdas. The static initializer runs before Awake binds them, so the fields are read
        /// only when a lambda is invoked, not while the table is built.
        /// </summary>
        public static ConfigEntry<bool> ConfigEnableLoadingUIRevUp;
        public static ConfigEntry<bool> ConfigEnableSmeshariki;
        public static ConfigEntry<bool> ConfigEnableTrapMusicboxMusic;
        public static ConfigEntry<bool> ConfigEnableCrazyFrog;
        public static ConfigEntry<bool> ConfigEnableSystemPoiska;
        public static ConfigEntry<bool> ConfigEnableKazik;
        public static ConfigEntry<bool> ConfigEnableNapas;
        public static ConfigEntry<bool> ConfigEnableUpgrade;
        /// <summary>
        /// Restricted by Awake to standard, kraber or sentinel. The two hunter shoot entries turn
        /// it into a clip key.
        /// </summary>
        public static ConfigEntry<string> HunterShotType;
        /// <summary>
        /// Keyed by the lowercased Texture2D.name, not by the asset path inside the bundle.
        /// </summary>
        private static Dictionary<string, Texture2D> textureCache = new Dictionary<string, Texture2D>();
        /// <summary>
        /// Set in Awake before LoadAllAudioClips runs, which reads every asset name from it.
        /// </summary>
        private AssetBundle assetBundle;
        /// <summary>
        /// Keyed by bundle path with the mod prefix and the extension removed, lowercased, e.g.
        /// "kazino/jackpot". Replacement strategies name clips with these same keys.
        /// </summary>
        private static Dictionary<string, AudioClip> audioClips = new Dictionary<string, AudioClip>();
        /// <summary>
        /// Weak-keyed table, so an entry disappears once its AudioSource is garbage collected, and
        /// no per-source data outlives the source.
        /// </summary>
        public static ConditionalWeakTable<AudioSource, AudioSourceData> audioSourceData = new ConditionalWeakTable<AudioSource, AudioSourceData>();

        // Mapping of replacement names to their interface implementations.
        private static Dictionary<string, ISoundReplacement> soundReplacements = new Dictionary<string, ISoundReplacement>
        {
            { "loading ui rev up", new ConditionalSoundReplacement("misc/vstroiku", count => count % 2 == 1, () => ConfigEnableLoadingUIRevUp, 1f) },
            { "headman chase begin", new SimpleSoundReplacement("smesharikibegin", () => ConfigEnableSmeshariki) },
            { "headman chase loop", new SequentialSoundReplacement(new[] { "smesharikiloop01", "smesharikiloop02" }, () => ConfigEnableSmeshariki) },
            { "trap musicbox music", new SequentialSoundReplacement(new[] { "musicbox/9mm", "musicbox/autist", "musicbox/daleko", "musicbox/daymne", "musicbox/podomnoy", "musicbox/sinyak", "musicbox/vodila", "musicbox/yapotyanu", "musicbox/zerkalo" }, () => ConfigEnableTrapMusicboxMusic) },

            { "enemy tumbler tumble loop global", new SimpleSoundReplacement("crazy-frog", () => ConfigEnableCrazyFrog) },
            { "enemy tumbler hurt01", new SimpleSoundReplacement("bing", () => ConfigEnableCrazyFrog) },
            { "enemy tumbler hurt02", new SimpleSoundReplacement("bing", () => ConfigEnableCrazyFrog) },
            { "enemy tumbler hurt03", new SimpleSoundReplacement("bing", () => ConfigEnableCrazyFrog) },

            { "enemy slow walker death", new AdditionalSoundReplacement("timenyaposlal") },
            { "enemy beamer attack intro", new AdditionalSoundReplacement("system/sistemapoiska", () => ConfigEnableSystemPoiska, false, false, null, 0.4f, 0.5f) },
            { "enemy beamer attack intro global", new AdditionalSoundReplacement("system/sistemapoiska1global", () => ConfigEnableSystemPoiska, false) },
            { "enemy ceiling eye staring start", new AdditionalSoundReplacement("tvoya_popochka_vozbuzdaet", null, false, false, "Sound Effects", 0.4f, 0.01f) },

            { "enemy spinny music", new RouletteColorSoundReplacement("kazino/jackpot", "kazino/esli_hochesh", () => ConfigEnableKazik) },
            { "enemy spinny music leaving", new RouletteColorSoundReplacement("kazino/jackpot_leaving", "kazino/esli_hochesh_leaving", () => ConfigEnableKazik) },
            { "enemy spinny music muffled", new SimpleSoundReplacement("kazino/esli_hochesh_muffled", () => ConfigEnableKazik) },

            { "gramophone music", new SimpleSoundReplacement("gramophone_napas", () => ConfigEnableNapas) },
            { "player upgrade", new SimpleSoundReplacement("amamamminecraft", () => ConfigEnableUpgrade) },

            { "enemy bowtie scream loop", new SimpleSoundReplacement("cheboksary") },
            { "enemy bowtie scream loop global", new SimpleSoundReplacement("cheboksaryglobal") },

            { "extraction point surplus spawn", new AdditionalSequentialSoundReplacement(new[] { "extraction/herecomes", "extraction/platina01", "extraction/abba", "extraction/platina02", "extraction/gimmetheloot", "extraction/instasamka" }) },

            { "enemy hidden man player pickup", new SimpleSoundReplacement("dejavu/dejavu", null, 1f) },
            { "enemy hidden man player release", new AdditionalSoundReplacement("dejavu/dejavuijustbeenthisplacebefore", null, true, false, null, 0.2f, 1f, 1f) },
            { "enemy hidden man footstep sprint01", new SimpleSoundReplacement("dejavu/dejavu1", null, 1f) },
            { "enemy hidden man footstep sprint02", new SimpleSoundReplacement("dejavu/dejavu2", null, 1f) },
            { "enemy hidden man footstep sprint03", new SimpleSoundReplacement("dejavu/dejavuaha", null, 1f) },
            { "enemy hidden man player move loop", new SimpleSoundReplacement("dejavu/dejavusection", null, 1f) },

            { "enemy upscream scream01", new SimpleSoundReplacement("goida/scream01") },
            { "enemy upscream scream02", new SimpleSoundReplacement("goida/scream02") },
            { "enemy upscream scream03", new SimpleSoundReplacement("goida/scream03") },
            { "enemy upscream scream global01", new SimpleSoundReplacement("goida/global01") },
            { "enemy upscream scream global02", new SimpleSoundReplacement("goida/global02") },
            { "enemy upscream scream global03", new SimpleSoundReplacement("goida/global03") },

            { "enemy hunter shoot", new DynamicSoundReplacement(() => {
                // Compares in lowercase, so "Kraber" maps to "apex/kraber shot". Any value other
                // than kraber or sentinel yields null, and the second lambda disables the entry
                // when the value is "standard" in any letter case.
                return HunterShotType.Value.ToLowerInvariant() switch {
                    "kraber" => "apex/kraber shot",
                    "sentinel" => "apex/sentinel shot",
                    _ => null
                };
            }, () => !string.Equals(HunterShotType.Value, "standard", StringComparison.OrdinalIgnoreCase)) },
            { "enemy hunter shoot global", new DynamicSoundReplacement(() => {
                // Same mapping as the non-global hunter shot, but it picks the clip keys with a "
                // global" suffix.
                return HunterShotType.Value.ToLowerInvariant() switch {
                    "kraber" => "apex/kraber shot global",
                    "sentinel" => "apex/sentinel shot global",
                    _ => null
                };
            }, () => !string.Equals(HunterShotType.Value, "standard", StringComparison.OrdinalIgnoreCase)) },

            { "ambience breaker global14", new SimpleSoundReplacement("arat") },
            { "ambience breaker arctic01", new SimpleSoundReplacement("arat") },
            { "ambience breaker wizard06", new SimpleSoundReplacement("arat") },
            { "ambience breaker manor08", new SimpleSoundReplacement("binauralknocking") },

            { "sledgehammer hit01", new WeightedRandomSoundReplacement(new[] {
                new WeightedSound("armatura1", 40),
                new WeightedSound("armatura2", 30),
                new WeightedSound("armatura3", 30)})
            },
            { "sledgehammer hit02", new WeightedRandomSoundReplacement(new[] {
                new WeightedSound("armatura1", 40),
                new WeightedSound("armatura2", 30),
                new WeightedSound("armatura3", 30)})
            },
            { "sledgehammer hit03", new WeightedRandomSoundReplacement(new[] {
                new WeightedSound("armatura1", 40),
                new WeightedSound("armatura2", 30),
                new WeightedSound("armatura3", 30)})
            },

            { "trap doll loop", new SimpleSoundReplacement("raspilimenya") },
            { "player revive", new SimpleSoundReplacement("yarodilsa") },
        };

        /// <summary>
        /// Concurrent map of integer counters per string key; it allows updates from more than one
        /// thread without extra locking.
        /// </summary>
        public static ConcurrentDictionary<string, int> playbackCounters = new ConcurrentDictionary<string, int>();
        /// <summary>
        /// A single shared float angle. Per-enemy angles are kept separately in rouletteAngles.
        /// </summary>
        public static float LastRouletteTargetAngle;
        /// <summary>
        /// Stores one RouletteAngleData per EnemySpinny, weakly keyed so entries go away once the
        /// enemy object is collected.
        /// </summary>
        public static ConditionalWeakTable<EnemySpinny, RouletteAngleData> rouletteAngles = new ConditionalWeakTable<EnemySpinny, RouletteAngleData>();
        /// <summary>
        /// 18 characters long. LoadAllAudioClips cuts this many characters off every audio asset
        /// name, so audio assets must live under this folder for their keys to be right.
        /// </summary>
        private const string modResourcePath = "assets/mods/mates/";

        /// <summary>
        /// The order matters: config is bound first, then the caches are filled, and only then are
        /// the patches installed, so that patched game code finds clips, textures and bound config
        /// entries.
        /// </summary>
        void Awake()
        {
            // Assigned first because every later step, including a bundle load that fails, logs
            // through the static Logger.
            Logger = base.Logger;

            // Config.Bind returns the entry stored in the plugin's config file, creating it with
            // the given default (true for the toggles) when it is absent.
            ConfigSound = Config.Bind("General", "EnableSound", true, "Enable or disable sound effects in the plugin.");
            ConfigEnableTextureReplacement = Config.Bind("General", "EnableTextureReplacement", true, "Enable or disable texture replacement in the plugin.");
            ConfigEnableLoadingUIRevUp = Config.Bind("Sound Replacements", "LoadingTruck", true, "Enable replacement for 'loading ui rev up'");
            ConfigEnableSmeshariki = Config.Bind("Sound Replacements", "Smeshariki", true, "Enable replacement for 'smeshariki'");
            ConfigEnableTrapMusicboxMusic = Config.Bind("Sound Replacements", "TrapMusicboxMusic", true, "Enable replacement for 'trap musicbox music'");
            ConfigEnableCrazyFrog = Config.Bind("Sound Replacements", "CrazyFrog", true, "Enable replacement for Crazy Frog");
            ConfigEnableSystemPoiska = Config.Bind("Sound Replacements", "SystemPoiska", true, "Enable replacement for 'system poiska'");
            ConfigEnableKazik = Config.Bind("Sound Replacements", "Kazik", true, "Enable replacement for 'kazik' sound");
            ConfigEnableNapas = Config.Bind("Sound Replacements", "Napas", true, "Enable replacement for 'napas' sound");
            ConfigEnableUpgrade = Config.Bind("Sound Replacements", "Upgrade", true, "Enable replacement for 'upgrade' sound");
            // AcceptableValueList limits the setting to the three listed strings. The default
            // "standard" leaves hunter shots unreplaced.
            HunterShotType = Config.Bind("Sound Replacements", "HunterShotType", "standard",
                new ConfigDescription("Type of sound to play for Hunter shots (standard, kraber, sentinel)",
                new AcceptableValueList<string>("standard", "kraber", "sentinel")));
            DebugAudio = Config.Bind("Debug", "DebugAudio", false, "Enable verbose audio debug logs (very chatty)");

            // Must come after the config binds, because a failed load returns from Awake and the
            // config entries must already exist by then.
            assetBundle = LoadAssetBundleFromFile("mates");

            // Without the bundle the plugin stops here: no clips, no TextureReplacer, no Harmony
            // patches. Config stays bound, so PlaySound still reads ConfigSound.
            if (assetBundle == null)
            {
                Logger.LogError("Failed to load asset bundle.");
                return;
            }

            // Fills the texture names in TextureReplacer before the component is added in the next
            // step, so it starts with the full list.
            LoadAllAudioClips();
            gameObject.AddComponent<TextureReplacer>();
            // optional debug dump
            if (DebugAudio != null && DebugAudio.Value)
            {
                // The dump is only diagnostic, so any exception it throws is swallowed to keep it
                // from stopping the patching below.
                try { DumpAudioClipKeys(200); } catch { }
            }

            // Counts table entries, not loaded clips. An entry whose clip is missing still counts
            // here.
            Logger.LogInfo($"Loaded {soundReplacements.Count} sound replacements");

            // PatchAll applies every Harmony patch class in this assembly, under the plugin GUID
            // as the Harmony id.
            new Harmony(MyPluginInfo.PLUGIN_GUID).PatchAll();
            Logger.LogInfo("Harmony patches applied successfully!");

            try
            {
                // Wrapped in its own try so that a failure here is only logged and the patches
                // already applied stay in place.
                PlayerDamageResponder.PatchPlayerDamage();
            }
            catch (Exception ex)
            {
                Logger.LogError($"Failed to install PlayerDamageResponder: {ex.Message}");
            }

            Logger.LogInfo($"Plugin {MyPluginInfo.PLUGIN_GUID} is loaded!");
        }

        /// <summary>
        /// Returns null on every failure path, a missing file, an invalid bundle or an exception,
        /// and logs an error each time, so Awake only needs a null check.
        /// </summary>
        private AssetBundle LoadAssetBundleFromFile(string fileName)
        {
            try
            {
                // Uses the directory of the plugin DLL. When that is null it falls back to the
                // application base directory.
                string directory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                if (directory == null)
                {
                    directory = AppDomain.CurrentDomain.BaseDirectory;
                }

                string path = Path.Combine(directory, fileName);
                // Checked up front to log the full expected path, instead of the less specific
                // error from LoadFromFile.
                if (!File.Exists(path))
                {
                    Logger.LogError($"AssetBundle file not found at '{path}'. Expected it next to the plugin DLL.");
                    return null;
                }

                // LoadFromFile returns null when the file is not a readable AssetBundle.
                var loaded = AssetBundle.LoadFromFile(path);
                if (loaded != null)
                {
                    Logger.LogDebug($"Successfully loaded AssetBundle from file: {path}");
                    return loaded;
                }

                Logger.LogError($"Failed to load AssetBundle from file: {path}");
                return null;
            }
            catch (Exception ex)
            {
                // Only the message is logged. Awake treats the null result the same as a missing
                // file.
                Logger.LogError($"Failed to load AssetBundle from file: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Needs assetBundle to be non-null, which Awake ensures. Each asset name is classified by
        /// its extension and cached as a clip or a texture.
        /// </summary>
        private void LoadAllAudioClips()
        {
            foreach (var assetName in assetBundle.GetAllAssetNames())
            {
                // Only these three extensions are treated as audio; any other asset in the bundle
                // is tried as a texture.
                if (assetName.EndsWith(".mp3") || assetName.EndsWith(".wav") || assetName.EndsWith(".ogg"))
                {
                    var clip = assetBundle.LoadAsset<AudioClip>(assetName);
                    if (clip != null)
                    {
                        // Example: "assets/mods/mates/musicbox/9mm.mp3" becomes
                        // "assets/mods/mates/musicbox/9mm" once ".mp3" is replaced, then
                        // "musicbox/9mm" after the first 18 characters are cut. Replace removes
                        // every occurrence of the extension text, not only the one at the end.
                        string key = assetName.Replace(Path.GetExtension(assetName), "").Substring(modResourcePath.Length).ToLowerInvariant();
                        // The indexer overwrites, so two files whose keys match, such as foo.mp3
                        // and foo.ogg, leave only the one loaded last.
                        audioClips[key] = clip;
                    }
                    else
                    {
                        Logger.LogWarning($"Failed to load audio clip: {assetName}");
                    }
                }
                else
                {
                    // LoadAsset returns null for assets that are not textures, and those are
                    // skipped without a warning.
                    var texture = assetBundle.LoadAsset<Texture2D>(assetName);
                    if (texture != null)
                    {
                        // Lowercased so that lookups by lowercase name match regardless of how the
                        // texture was named.
                        string textureName = texture.name.ToLowerInvariant();
                        textureCache[textureName] = texture;
                        // Registers the same lowercase name with TextureReplacer, which looks
                        // textures up by these names.
                        TextureReplacer.textureNamesToReplace.Add(textureName);
                    }
                }
            }

            Logger.LogDebug($"Loaded {audioClips.Count} audio clips and {textureCache.Count} textures into cache");

            if (textureCache.Count > 0)
            {
                Logger.LogDebug($"Loaded {textureCache.Count} textures into cache");
            }
        }

        /// <summary>
        /// An exact, case-sensitive key match with no normalization, so callers must pass the
        /// lowercase, extension-free key. Null or empty returns null without logging, while an
        /// unknown key logs an error.
        /// </summary>
        public static AudioClip GetAudioClip(string clipName)
        {
            if (string.IsNullOrEmpty(clipName))
            {
                return null;
            }

            if (audioClips.TryGetValue(clipName, out var clip))
            {
                return clip;
            }

            Logger.LogError($"Audio clip not found in cache: {clipName}");
            return null;
        }

        /// <summary>
        /// Reduces a path-like name to a comparable form. Example:
        /// "Assets\Mods\Mates\Kazino\Esli_Hochesh.OGG" goes through lowercasing, slash conversion,
        /// stripping the extension and then the prefix, and ends as "kazino/esli hochesh". Cache
        /// keys keep their underscores, so this form differs from them whenever the name contains
        /// '_' or '-'.
        /// </summary>
        private static string NormalizeLookupKey(string key)
        {
            if (string.IsNullOrEmpty(key)) return key;
            var k = key.ToLowerInvariant().Trim();
            // Normalize path separators
            k = k.Replace('\\', '/');
            // Strip common audio extensions
            if (k.EndsWith(".mp3") || k.EndsWith(".wav") || k.EndsWith(".ogg"))
            {
                k = k.Substring(0, k.LastIndexOf('.'));
            }
            // Strip mod resource prefix if present
            if (k.StartsWith(modResourcePath))
            {
                k = k.Substring(modResourcePath.Length);
            }
            // Replace underscores/hyphens with spaces and collapse double spaces
            k = k.Replace('_', ' ').Replace('-', ' ');
            while (k.Contains("  ")) k = k.Replace("  ", " ");
            return k;
        }

        /// <summary>
        /// The config switch is checked before anything else. The name must be lowercase, since the
        /// cache keys are lowercased and the lookup is case-sensitive.
        /// </summary>
        public static Texture2D GetReplacedTexture(string textureName)
        {
            if (!ConfigEnableTextureReplacement.Value)
            {
                return null;
            }

            if (string.IsNullOrEmpty(textureName))
            {
                return null;
            }

            if (textureCache.TryGetValue(textureName, out var tex))
            {
                Logger.LogDebug($"Found replacement texture for '{textureName}'");
                return tex;
            }
            return null;
        }

        /// <summary>
        /// Returns null when the name is not in the table, when the strategy returns null, or when
        /// the chosen key has no cached clip. Only the last case logs a warning. Dictionary lookup
        /// throws on a null key, so originalName must be non-null.
        /// </summary>
        public static AudioClip GetReplacedSound(string originalName)
        {
            if (soundReplacements.TryGetValue(originalName, out var replacement))
            {
                var replacementName = replacement.GetReplacement(originalName);
                if (replacementName != null)
                {
                    var clip = GetAudioClip(replacementName);
                    if (clip != null)
                    {
                        return clip;
                    }

                    Logger.LogWarning($"Replacement sound '{replacementName}' not found for '{originalName}'");
                }
            }

            return null;
        }

        /// <summary>
        /// All exceptions are swallowed, and it logs nothing while DebugAudio is still unbound
        /// before Awake.
        /// </summary>
        public static void DebugLogAudio(string message)
        {
            try
            {
                if (DebugAudio != null && DebugAudio.Value)
                {
                    Logger.LogDebug($"[DebugAudio] {message}");
                }
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Logs the clip count, then the first min(max, count) keys in dictionary enumeration
        /// order. A max of zero or less logs only the count.
        /// </summary>
        public static void DumpAudioClipKeys(int max = 50)
        {
            var keys = new List<string>(audioClips.Keys);
            Logger.LogDebug($"[DebugAudio] audioClips count={keys.Count}");
            for (int i = 0; i < Math.Min(max, keys.Count); i++)
            {
                Logger.LogDebug($"[DebugAudio] clip[{i}] = {keys[i]}");
            }
        }

        /// <summary>
        /// True whenever the table has an entry for the name, regardless of config toggles or
        /// whether the replacement clip exists.
        /// </summary>
        public static bool HasReplacedSound(string originalName)
        {
            return soundReplacements.ContainsKey(originalName);
        }

        /// <summary>
        /// Hands back the strategy object itself so callers can inspect its type or settings.
        /// Logger?. lets it run without throwing even when Logger is still null.
        /// </summary>
        public static ISoundReplacement GetReplacementType(string originalName)
        {
            if (string.IsNullOrEmpty(originalName))
            {
                return null;
            }

            if (soundReplacements.TryGetValue(originalName, out var replacement))
            {
                return replacement;
            }

            Logger?.LogDebug($"[GetReplacementType] No replacement found for '{originalName}'");
            return null;
        }

        /// <summary>
        /// A new AudioSource defaults to a 2D sound (spatialBlend 0) at pitch 1, so the sound plays
        /// at the same level wherever the object is. A missing clip is reported only through the
        /// error logged by GetAudioClip.
        /// </summary>
        public static void PlaySound(string clipName, float volume = 1f)
        {
            if (!ConfigSound.Value)
            {
                return;
            }

            var clip = GetAudioClip(clipName);

            if (clip != null)
            {
                GameObject tempAudioObject = new GameObject("Audio_" + clipName);
                var audioSource = tempAudioObject.AddComponent<AudioSource>();

                audioSource.clip = clip;
                audioSource.volume = volume;
                audioSource.Play();

                // Destroyed after clip.length seconds, which at pitch 1 is when playback ends.
                UnityEngine.Object.Destroy(tempAudioObject, clip.length);
            }
        }

        /// <summary>
        /// Sets fully 3D defaults first, then lets templateSource override them, so that a
        /// replacement can match the mixer routing and falloff of the game sound it stands in for.
        /// </summary>
        public static void PlaySoundAtPosition(string clipName, Vector3 position, float volume = 1f, string mixerGroupName = null, AudioSource templateSource = null, float maxDistanceMultiplier = 1f)
        {
            if (!ConfigSound.Value)
            {
                return;
            }

            AudioClip clip = GetAudioClip(clipName);

            if (clip == null)
            {
                Logger.LogError($"PlaySoundAtPosition: Audio clip '{clipName}' not found in cache!");
                return;
            }

            GameObject tempAudioObject = new GameObject("Audio_" + clipName);
            tempAudioObject.transform.position = position;

            AudioSource audioSource = tempAudioObject.AddComponent<AudioSource>();

            // Negative volumes are clamped to 0.
            audioSource.volume = Math.Max(0f, volume);
            audioSource.pitch = 1f;
            audioSource.spatialBlend = 1f;
            audioSource.minDistance = 1f;
            // Scaled by the clamped multiplier: 2 gives 1000, and 0 is raised to 0.01, which gives
            // 5.
            audioSource.maxDistance = 500f * Math.Max(0.01f, maxDistanceMultiplier);
            audioSource.rolloffMode = AudioRolloffMode.Logarithmic;
            audioSource.loop = false;
            audioSource.playOnAwake = false;

            audioSource.clip = clip;

            // The template's maxDistance is scaled by the same multiplier, e.g. a template value
            // of 30 with multiplier 2 gives 60.
            if (templateSource != null)
            {
                try
                {
                    audioSource.outputAudioMixerGroup = templateSource.outputAudioMixerGroup;
                    audioSource.spatialBlend = templateSource.spatialBlend;
                    audioSource.minDistance = templateSource.minDistance;
                    audioSource.maxDistance = templateSource.maxDistance * Math.Max(0.01f, maxDistanceMultiplier);
                    audioSource.rolloffMode = templateSource.rolloffMode;
                    audioSource.dopplerLevel = templateSource.dopplerLevel;
                    audioSource.spread = templateSource.spread;
                    // The rolloff curve is copied only when the template actually uses a custom
                    // rolloff mode; otherwise the mode set above is enough.
                    if (templateSource.rolloffMode == AudioRolloffMode.Custom)
                    {
                        var curve = templateSource.GetCustomCurve(AudioSourceCurveType.CustomRolloff);
                        if (curve != null)
                        {
                            audioSource.SetCustomCurve(AudioSourceCurveType.CustomRolloff, curve);
                        }
                    }
                    audioSource.spatialize = templateSource.spatialize;
                    audioSource.spatializePostEffects = templateSource.spatializePostEffects;
                    audioSource.reverbZoneMix = templateSource.reverbZoneMix;
                }
                catch (Exception ex)
                {
                    // If copying stops partway, the settings copied so far are kept and the sound
                    // still plays.
                    Logger.LogWarning($"PlaySoundAtPosition: Failed to copy template AudioSource settings: {ex.Message}");
                }
            }

            audioSource.Play();

            // Half a second is added to the clip length as a margin before the object is
            // destroyed.
            UnityEngine.Object.Destroy(tempAudioObject, clip.length + 0.5f);
        }

        /// <summary>
        /// A reference type, so the angle stored in rouletteAngles can be changed in place without
        /// replacing the table entry.
        /// </summary>
        public class RouletteAngleData
        {
            public float TargetAngle { get; set; }
        }
    }
}
