using BepInEx.Bootstrap;
using System;
using HarmonyLib;
using System.Reflection;
using UnityEngine;
using UnityEngine.Audio;

namespace garsaRio
{
    /// <summary>
    /// Prefixes and postfixes on UnityEngine.AudioSource. Every patch reads or writes per-source
    /// state through AudioSourceData, keyed by the AudioSource instance, so the game keeps seeing
    /// its own clip while a replacement plays underneath.
    /// </summary>
    [HarmonyPatch(typeof(AudioSource))]
    public class AudioSourcePatch
    {
        // Thread-static flag to bypass spoofing in specific contexts
        [ThreadStatic]
        internal static bool bypassSpoofing = false;

        // Cache for AudioMixerGroup search results to avoid repeated expensive lookups
        private static AudioMixerGroup[] cachedAudioMixerGroups = null;
        // The mixer argument that cachedAudioMixerGroups was found for.
        private static AudioMixer cachedAudioMixer = null;

        // Cached reflection field info to avoid repeated lookups
        private static FieldInfo m_GroupsField = null;

        // This helper manages the bypass flag more safely using a context
        public struct SpoofBypassContext : IDisposable
        {
            /// <summary>
            /// The flag value that was current before this context began, so nested contexts unwind
            /// correctly instead of clearing a flag an outer context still needs.
            /// </summary>
            private bool previousState;
            
            /// <summary>
            /// A parameterless struct constructor needs C# 10. "new SpoofBypassContext()" only runs
            /// this body when the language version supports it; otherwise the flag is never set and
            /// every guarded read goes through the spoofing patches.
            /// </summary>
            public SpoofBypassContext()
            {
                previousState = bypassSpoofing;
                bypassSpoofing = true;
            }
            
            public void Dispose()
            {
                // This restores the earlier value rather than writing false, so an inner Dispose
                // never ends an outer bypass early.
                bypassSpoofing = previousState;
            }

        }      
        /// <summary>
        /// One prefix serves all four play entry points (the other three hand on to it), so a clip
        /// is swapped the same way however the game starts playback.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch("Play", new Type[] { })]
        static bool PlayPrefix(AudioSource __instance)
        
        {
            // Reads and writes made by the patches themselves run inside a bypass context and must
            // reach the native members untouched, or the patches would recurse.
            if (bypassSpoofing)
                return true;
            // If sound patches were disabled via config, don't touch AudioSources
            if (!Plugin.ConfigSound.Value)
                return true;
            // GetOrCreateData makes sure every source that plays has a data record, so the getter
            // and setter patches see this source from now on.
            var data = AudioSourceData.GetOrCreateData(__instance);
            // This allows one replacement per play cycle. Stop() and the clip setter are the paths
            // that clear or work with this flag, and a repeat Play while it is set falls through
            // to native playback. A source whose last play has ended on its own is reset as Stop
            // resets it, so this play starts a new cycle.
            if (data.ReplacementAttempted && !__instance.isPlaying)
                StopPrefix(__instance);
            if (data.ReplacementAttempted)
                return true;

            try
            {
                string currentClipName = "<unknown>";
                // The clip getter is itself patched. It is read under bypass so the log shows the
                // clip actually loaded on the source, not the spoofed one.
                try
                {
                    using (new SpoofBypassContext())
                    {
                        currentClipName = __instance.clip?.name ?? "<null>";
                    }
                }
                catch { }

                string origName = data.OriginalClip?.name ?? "<null>";
                string realName = null;
                try { realName = data.RealClip?.name ?? "<null>"; } catch { realName = "<error>"; }

                Plugin.DebugLogAudio($"PlayPrefix called: id={__instance.GetInstanceID()} go='{__instance.gameObject.name}' instClip='{currentClipName}' orig='{origName}' real='{realName}'");
            }
            catch { }

            // The lookup uses OriginalClip, the clip the game last asked for through the setter,
            // not whatever clip is loaded natively.
            if (TryReplaceAudioWithType(__instance, data.OriginalClip, out var replacementClip, out var replacementType))
            {
                try { LogSpatialAudioParams(__instance, data.OriginalClip?.name ?? "<unknown>", replacementType); } catch { }
                // Success with a null clip means the rule resolved to silence, and returning false
                // cancels the native Play call entirely.
                if (replacementClip == null)
                {
                    // If replacement returned null, skip original
                    return false; // skip original playback
                }
                // Additional mode leaves the original source alone and plays the new clip on a
                // separate GameObject beside it.
                if (replacementType != null && replacementType.IsAdditional)
                {
                    // Get replacement params from additional type if available
                    var additionalType = replacementType as AdditionalSoundReplacement;
                    string mixerGroupName = additionalType?.MixerGroupName;
                    float? replacementVolume = additionalType?.Volume;
                    // A missing multiplier counts as 1, so the spawned source keeps the original
                    // maxDistance.
                    float maxDistanceMultiplier = additionalType?.MaxDistanceMultiplier ?? 1f;

                    // A replay while an earlier extra still holds this source at volume 0 takes
                    // the game's volume back first, so the new extra and restore copy that.
                    foreach (var pending in __instance.gameObject.GetComponents<ReplacementDistanceBehaviour>()) pending.GiveBackNow(__instance);
                    SpawnAdditionalAudioSource(__instance, replacementClip, replacementType, replacementType.ShouldMuteOriginal, replacementType.Is2D, mixerGroupName, replacementVolume, maxDistanceMultiplier);
                    // If the original should be muted when an additional plays, handle it
                    if (replacementType.ShouldMuteOriginal)
                    {
                        // The volume write is done under bypass so it lands on the native
                        // property. The mute in SpawnAdditionalAudioSource is undone later by
                        // AdditionalAudioBehaviour, and this volume is given back by
                        // ReplacementDistanceBehaviour when the extra clip ends.
                        using (new SpoofBypassContext())
                        {
                            __instance.gameObject.AddComponent<ReplacementDistanceBehaviour>().Init(__instance, __instance.maxDistance, __instance.volume, replacementClip.length + 0.5f);
                            __instance.volume = 0;
                        }
                    }
                    data.ReplacementAttempted = true;
                    Plugin.DebugLogAudio($"Applied additional replacement '{replacementClip.name}' for original '{data.OriginalClip?.name ?? "<null>"}' on {__instance.gameObject.name}");
                    // Returning true lets the original Play run as well; any silencing comes from
                    // the volume and mute set above.
                    return true;
                }
                else
                {
                    // Standard replacement: swap clip without Stop/Play to preserve timing/position params
                    float? customPitch = null;
                    try
                    {
                        // A throwing Pitch getter leaves customPitch null, which lets the
                        // reflection fallback below try instead.
                        customPitch = replacementType?.Pitch;
                    }
                    catch (Exception ex)
                    {
                        Plugin.Logger?.LogWarning($"Failed to read pitch from replacementType: {ex.Message}");
                    }

                    // Fallback: read private 'pitch' field directly in case the Pitch accessor is stale or new
                    if (!customPitch.HasValue && replacementType != null)
                    {
                        try
                        {
                            // Reads a field named "pitch" on the runtime type of the replacement.
                            // If no such field exists, field is null and customPitch stays null.
                            var field = HarmonyLib.AccessTools.Field(replacementType.GetType(), "pitch");
                            var fieldVal = field?.GetValue(replacementType);
                            if (fieldVal != null)
                            {
                                // handle numeric conversions
                                if (fieldVal is float f) customPitch = f;
                                else if (fieldVal is double d) customPitch = (float)d;
                                else if (fieldVal is decimal dec) customPitch = (float)dec;
                                else
                                {
                                    // try convert
                                    customPitch = Convert.ToSingle(fieldVal);
                                }
                            }
                            // This log runs whether the field was found or not, so "<null>" can
                            // mean either a missing field or a null value.
                            Plugin.Logger?.LogDebug($"[PlayPrefix][Reflect] replacementType.private.pitch = {(customPitch.HasValue ? customPitch.Value.ToString() : "<null>")}");
                        }
                        catch (Exception ex)
                        {
                            Plugin.Logger?.LogWarning($"Failed to read private pitch field: {ex.Message}");
                        }
                    }

                    // Store the resolved pitch in cache so getters/setters can act deterministically
                    data.CustomPitch = customPitch;

                    try
                    {
                        // Preserve current playback time across the clip swap using bypass context
                        float savedTime = 0f;
                        // The read happens under bypass, so time comes from the native source.
                        // savedTime stays 0 if the read throws.
                        try { using (new SpoofBypassContext()) { savedTime = __instance.time; } } catch { }

                        // Store the replacement so the play pipeline sees the replacement clip and values.
                        data.RealClip = replacementClip;

                        try
                        {
                            // robust pre-check for original or wrong clip
                            try
                            {
                                string preInstClipName = "<null>";
                                try
                                {
                                    using (new SpoofBypassContext())
                                    {
                                        preInstClipName = __instance.clip?.name ?? "<null>";
                                    }
                                }
                                catch { }

                                // The loaded clip is the original, or an earlier replacement
                                // left from the last play cycle, unless it is this one. This
                                // compares names, not references.
                                if (preInstClipName != replacementClip.name)
                                {
                                    try
                                    {
                                        Plugin.Logger?.LogWarning($"[PlayPrefix][Fallback] Underlying clip still '{preInstClipName}', applying Stop/Play fallback to enforce replacement '{replacementClip.name}'");
                                        using (new SpoofBypassContext())
                                        {
                                            // This order matters. Stop, then assign the clip, set
                                            // the pitch, seek, and Play. Setting time before the
                                            // new clip is assigned would seek within the old clip.
                                            // The nested Play runs under bypass, so PlayPrefix
                                            // returns at once for it.
                                            __instance.Stop();
                                            __instance.clip = replacementClip;
                                            if (data.CustomPitch.HasValue) __instance.pitch = data.CustomPitch.Value;
                                            __instance.time = savedTime;
                                            __instance.Play();
                                        }
                                    }
                                    catch (Exception ex2)
                                    {
                                        Plugin.Logger?.LogWarning($"[PlayPrefix][Fallback] Failed Stop/Play fallback: {ex2.Message}");
                                    }
                                }
                            }
                            catch { }

                            // Apply pitch immediately so the Pitch setter has proper state.
                            if (data.CustomPitch.HasValue)
                            {
                                using (new SpoofBypassContext())
                                {
                                    // The native pitch is written directly. Under bypass,
                                    // PitchSetter does not run for this write.
                                    try { __instance.pitch = data.CustomPitch.Value; } catch { }
                                }
                            }

                            // Restore the saved playback time so replacement resumes near where original was
                            try { using (new SpoofBypassContext()) { __instance.time = savedTime; } } catch { }

                            // Mark replacement as attempted so getters spoof Original clip to callers
                            data.ReplacementAttempted = true;
                        }
                        catch
                        {
                            // The flag is also set on failure, so a broken replacement is not
                            // retried on every Play until Stop clears it.
                            data.ReplacementAttempted = true;
                        }

                        Plugin.Logger.LogInfo($"Replaced audio clip with '{replacementClip.name}' (preserved time={savedTime})");
                        Plugin.DebugLogAudio($"Applied standard replacement '{replacementClip.name}' for original '{data.OriginalClip?.name ?? "<null>"}' on {__instance.gameObject.name} (time preserved={savedTime})");
                    }
                    catch (Exception ex)
                    {
                        Plugin.Logger.LogWarning($"Failed to apply replacement without Stop/Play: {ex.Message}");
                        data.ReplacementAttempted = true;
                    }
                    // The native Play still runs after the prefix. On the fallback path the source
                    // is already playing, so this Play restarts it.
                    return true;
                }
            }
            return true;
        }

        // Each patch method gets one target, so every other play entry point has its own prefix
        // and postfix, handing on to the shared ones.
        [HarmonyPrefix]
        [HarmonyPatch("Play", new Type[] { typeof(ulong) })]
        static bool PlayDelaySamplesPrefix(AudioSource __instance)
        {
            return PlayPrefix(__instance);
        }

        [HarmonyPrefix]
        [HarmonyPatch("PlayDelayed", new Type[] { typeof(float) })]
        static bool PlayDelayedPrefix(AudioSource __instance)
        {
            return PlayPrefix(__instance);
        }

        [HarmonyPrefix]
        [HarmonyPatch("PlayScheduled", new Type[] { typeof(double) })]
        static bool PlayScheduledPrefix(AudioSource __instance)
        {
            return PlayPrefix(__instance);
        }

        [HarmonyPostfix]
        [HarmonyPatch("Play", new Type[] { typeof(ulong) })]
        static void PlayDelaySamplesPostfix(AudioSource __instance)
        {
            PlayPostfix(__instance);
        }

        [HarmonyPostfix]
        [HarmonyPatch("PlayDelayed", new Type[] { typeof(float) })]
        static void PlayDelayedPostfix(AudioSource __instance)
        {
            PlayPostfix(__instance);
        }

        [HarmonyPostfix]
        [HarmonyPatch("PlayScheduled", new Type[] { typeof(double) })]
        static void PlayScheduledPostfix(AudioSource __instance)
        {
            PlayPostfix(__instance);
        }

        /// <summary>
        /// This postfix is for diagnostics only. It logs the clip that is really loaded once native
        /// Play has run.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch("Play", new Type[] { })]
        static void PlayPostfix(AudioSource __instance)
        {
            try
            {
                string instClip = "<null>";
                try
                {
                    using (new SpoofBypassContext())
                    {
                        instClip = __instance.clip?.name ?? "<null>";
                    }
                }
                catch { }
                Plugin.DebugLogAudio($"PlayPostfix: AudioSource id={__instance.GetInstanceID()} go='{__instance.gameObject.name}' now has clip='{instClip}' isPlaying={__instance.isPlaying}");
            }
            catch { }
        }

        /// <summary>
        /// Stop prefix. It either blocks Stop so a PlayToEnd replacement can finish, or resets the
        /// per-source state so the next Play attempts replacement again.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch("Stop", new Type[] { })]
        static bool StopPrefix(AudioSource __instance)
        {
            // The patches' own Stop, as in the Stop/Play fallback, reaches the native Stop and
            // leaves the replacement just recorded in place.
            if (bypassSpoofing)
                return true;
            // If sound patches disabled via config, don't touch AudioSources
            if (!Plugin.ConfigSound.Value)
                return true;
            var data = AudioSourceData.GetOrCreateData(__instance);

            // If this AudioSource is mid-playback with a replacement and the replacement was configured to
            // play-to-end, block Stop() so the original code cannot cut our replacement clip off.
            try
            {
                // A block is only considered when a real replacement differs from the game's clip.
                // In additional mode RealClip is never changed, so Stop is never blocked there.
                if (data.RealClip != null && data.OriginalClip != null && !ReferenceEquals(data.RealClip, data.OriginalClip))
                {
                    // The PlayToEnd rule is looked up again by the original clip's name, so a
                    // change in configuration takes effect on the next Stop.
                    var repType = Plugin.GetReplacementType(data.OriginalClip.name);
                    if (repType != null && repType.PlayToEnd)
                    {
                        Plugin.DebugLogAudio($"Stop intercepted: skipping Stop to allow replacement '{data.RealClip?.name ?? "<null>"}' to finish on {__instance.gameObject.name}");
                        // Returning false skips the native Stop, and the state is left as is, so
                        // ReplacementAttempted stays true.
                        return false;
                    }
                }
            }
            catch { }

            // Otherwise restore original and allow Stop
            data.ReplacementAttempted = false;
            // Setting RealClip back to OriginalClip marks the source as holding no replacement,
            // so the clip getter has nothing to spoof.
            try { data.RealClip = data.OriginalClip; } catch { }
            // The source gets the game's clip back too, so a play after Stop that no rule swaps is
            // heard as the game's clip and not as the last replacement.
            if (data.OriginalClip != null)
                using (new SpoofBypassContext()) { try { __instance.clip = data.OriginalClip; } catch { } }

            return true;
        }

        /// <summary>
        /// Builds a temporary GameObject at the original's position to play the clip. It copies or
        /// overrides the mixer, volume, pitch and 3D settings, then hands itself to
        /// AdditionalAudioBehaviour to be destroyed later. It does not follow the original if the
        /// original moves.
        /// </summary>
        static void SpawnAdditionalAudioSource(AudioSource original, AudioClip clip, ISoundReplacement replacementType, bool muteOriginal, bool is2D = false, string mixerGroupName = null, float? replacementVolume = null, float maxDistanceMultiplier = 1f)
        {
            var obj = new GameObject("AdditionalAudio_" + clip.name);
            obj.transform.position = original.transform.position;
            var newSource = obj.AddComponent<AudioSource>();
            try
            {
                // Set mixer group if specified
                if (!string.IsNullOrEmpty(mixerGroupName))
                {
                    // If the original has no mixer group, null is passed and FindAudioMixerGroups
                    // falls back to a global search.
                    var mixerGroups = FindAudioMixerGroups(original.outputAudioMixerGroup?.audioMixer);
                    if (mixerGroups != null)
                    {
                        // The first group whose name matches exactly is used. Duplicate names
                        // across mixers resolve to whichever comes first in the cached array.
                        var targetGroup = System.Array.Find(mixerGroups, g => g.name == mixerGroupName);
                        if (targetGroup != null)
                        {
                            newSource.outputAudioMixerGroup = targetGroup;
                        }
                        else
                        {
                            Plugin.Logger.LogWarning($"Mixer group '{mixerGroupName}' not found, using original");
                            newSource.outputAudioMixerGroup = original.outputAudioMixerGroup;
                        }
                    }
                }
                else
                {
                    newSource.outputAudioMixerGroup = original.outputAudioMixerGroup;
                }
            }
            catch { }

            // Set volume if specified
            if (replacementVolume.HasValue)
            {
                // The volume is clamped to [0, 1]. For example, 1.4 becomes 1 and -0.2 becomes 0.
                newSource.volume = Math.Max(0f, Math.Min(1f, replacementVolume.Value));
            }
            else
            {
                // Copy volume from original
                try
                {
                    // The volume is read under bypass. If the original was muted by volume=0 in
                    // PlayPrefix, that runs after this call, so the copied value is still the
                    // earlier one.
                    using (new SpoofBypassContext()) { newSource.volume = original.volume; }
                }
                catch { }
            }

            // Copy distance and directional sound settings with replacement support
            // Resolve pitch in this order: public property -> reflected private field -> original
            float? replacementPitch = null;
            try
            {
                replacementPitch = replacementType?.Pitch;
            }
            catch { }

            if (!replacementPitch.HasValue)
            {
                if (replacementType != null)
                {
                    try
                    {
                        var field = HarmonyLib.AccessTools.Field(replacementType.GetType(), "pitch");
                        var fieldVal = field?.GetValue(replacementType);
                        if (fieldVal != null)
                        {
                            if (fieldVal is float ff) replacementPitch = ff;
                            else if (fieldVal is double dd) replacementPitch = (float)dd;
                            else if (fieldVal is decimal decc) replacementPitch = (float)decc;
                            else replacementPitch = Convert.ToSingle(fieldVal);
                        }
                        Plugin.Logger?.LogDebug($"[SpawnAdditionalAudioSource][Reflect] replacementType.private.pitch = {(replacementPitch.HasValue ? replacementPitch.Value.ToString() : "<null>")}");
                    }
                    catch (Exception ex)
                    {
                        Plugin.Logger?.LogWarning($"[SpawnAdditionalAudioSource][Reflect] Failed to read private pitch field: {ex.Message}");
                    }
                }
            }

            if (replacementPitch.HasValue)
            {
                Plugin.Logger?.LogDebug($"[SpawnAdditionalAudioSource] Applying replacement pitch {replacementPitch.Value} to new source for clip '{clip.name}'");
                newSource.pitch = replacementPitch.Value;
            }
            else
            {
                using (new SpoofBypassContext())
                {
                    // The pitch is read under bypass. The pitch setter is patched but the getter
                    // is not; the bypass is harmless here.
                    float originalPitch = original.pitch;
                    Plugin.Logger?.LogDebug($"[SpawnAdditionalAudioSource] Copying original pitch {originalPitch} to new source for clip '{clip.name}'");
                    newSource.pitch = originalPitch;
                }
            }

            if (is2D)
            {
                // Force 2D sound regardless of original settings
                newSource.spatialBlend = 0f; // 2D
            }
            else
            {
                // Copy spatial blend from original
                newSource.spatialBlend = original.spatialBlend;

                // Use the rule's min and max distance if specified, otherwise copy from original
                if (replacementType.MinDistance.HasValue)
                {
                    newSource.minDistance = replacementType.MinDistance.Value;
                }
                else
                {
                    newSource.minDistance = original.minDistance;
                }

                if (replacementType.MaxDistance.HasValue)
                {
                    newSource.maxDistance = replacementType.MaxDistance.Value;
                }
                else
                {
                    // The multiplier has a floor of 0.01 to avoid a zero or negative range. For
                    // example, maxDistance 50 with multiplier 2 gives 100, and with multiplier 0
                    // it gives 0.5.
                    newSource.maxDistance = original.maxDistance * Math.Max(0.01f, maxDistanceMultiplier);
                }

                // Use the rule's rolloff mode if specified, otherwise copy from original
                if (replacementType.RolloffMode.HasValue)
                {
                    newSource.rolloffMode = replacementType.RolloffMode.Value;
                }
                else
                {
                    newSource.rolloffMode = original.rolloffMode;
                }

                newSource.dopplerLevel = original.dopplerLevel;
                newSource.spread = original.spread;
                newSource.spatialize = original.spatialize;
                newSource.spatializePostEffects = original.spatializePostEffects;
                newSource.reverbZoneMix = original.reverbZoneMix;
                // Copy custom curve if the rolloff is set to Custom
                if (original.rolloffMode == AudioRolloffMode.Custom)
                {
                    try
                    {
                        // A custom rolloff curve has to be copied explicitly. Copying the rolloff
                        // mode alone would leave the new source with its default curve.
                        var curve = original.GetCustomCurve(AudioSourceCurveType.CustomRolloff);
                        if (curve != null)
                            newSource.SetCustomCurve(AudioSourceCurveType.CustomRolloff, curve);
                    }
                    catch { }
                }
            }

            // Loop is forced off, because the cleanup below assumes the clip plays once.
            newSource.loop = false;
            newSource.playOnAwake = false;
            newSource.clip = clip;
            // Ensure the replacement begins playing at the configured offset for this replacement
            if (replacementType != null && replacementType.ResetTimeOnPlay)
            {
                newSource.time = 0f;
            }
            // The new source plays under bypass, so its clip is not matched by a rule again; an
            // extra clip that its own rule names would otherwise spawn extras without end.
            using (new SpoofBypassContext()) { newSource.Play(); }
            if (muteOriginal)
            {
                try
                {
                    using (new SpoofBypassContext()) { original.mute = true; }
                }
                catch { }
            }
            var behaviour = obj.AddComponent<AdditionalAudioBehaviour>();
            // The extra 0.5 s is slack beyond the clip's playing time before cleanup. For example,
            // a 2.0 s clip is destroyed and unmuted after 2.5 s, or after 4.5 s at pitch 0.5.
            behaviour.Init(original, newSource, muteOriginal, clip.length / Math.Abs(newSource.pitch) + 0.5f);
        }

        public static AudioMixerGroup[] FindAudioMixerGroupsPublic(AudioMixer mixer = null)
        {
            return FindAudioMixerGroups(mixer);
        }

        /// <summary>
        /// The last non-empty result is cached with its mixer argument, and a call for another
        /// mixer looks again.
        /// </summary>
        private static AudioMixerGroup[] FindAudioMixerGroups(AudioMixer mixer = null)
        {
            try
            {
                // Return cached result if available
                if (cachedAudioMixerGroups != null && cachedAudioMixerGroups.Length > 0 && cachedAudioMixer == mixer)
                    return cachedAudioMixerGroups;
                cachedAudioMixer = mixer;
                cachedAudioMixerGroups = null;

                // Try targeted lookup first if mixer is provided
                if (mixer != null)
                {
                    // Cache reflection field info on first use
                    if (m_GroupsField == null)
                    {
                        // The FieldInfo is cached from the first mixer's runtime type and reused
                        // for every later mixer.
                        m_GroupsField = AccessTools.Field(mixer.GetType(), "m_Groups");
                    }

                    if (m_GroupsField != null)
                    {
                        if (m_GroupsField.GetValue(mixer) is AudioMixerGroup[] groups && groups.Length > 0)
                        {
                            cachedAudioMixerGroups = groups;
                            return groups;
                        }
                    }
                }

                // Try Resources.FindObjectsOfTypeAll (cached for subsequent calls)
                var allGroups = Resources.FindObjectsOfTypeAll<AudioMixerGroup>();
                // This searches every loaded AudioMixerGroup, from all mixers, including assets
                // that are not in a scene.
                if (allGroups != null && allGroups.Length > 0)
                {
                    cachedAudioMixerGroups = allGroups;
                    return allGroups;
                }

                // Last resort: search all AudioMixers once and cache result
                var mixers = Resources.FindObjectsOfTypeAll<AudioMixer>();
                if (mixers != null && mixers.Length > 0)
                {
                    foreach (var m in mixers)
                    {
                        if (m_GroupsField == null)
                        {
                            m_GroupsField = AccessTools.Field(m.GetType(), "m_Groups");
                        }

                        if (m_GroupsField != null)
                        {
                            if (m_GroupsField.GetValue(m) is AudioMixerGroup[] groups && groups.Length > 0)
                            {
                                cachedAudioMixerGroups = groups;
                                return groups;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogWarning("Failed to get AudioMixer groups: " + ex.Message);
            }
            // Null means no groups were found. Callers then leave the output group unset.
            return null;
        }

        [HarmonyPrefix]
        [HarmonyPatch("PlayOneShot", new Type[] { typeof(AudioClip), typeof(float) })]
        static bool PlayOneShotPrefix(AudioSource __instance, ref AudioClip clip)
        {
            // If sound patches are disabled via config, skip replacement logic
            if (!Plugin.ConfigSound.Value)
                return true;
            // Primary PlayOneShot interceptor: replace the clip before playback
            AudioClip replacement = null;
            try
            {
                // The clip name is looked up here only for logging. TryReplaceAudio below repeats
                // the lookup.
                var repType = clip != null ? Plugin.GetReplacementType(clip.name) : null;
                if (repType != null)
                {
                    LogSpatialAudioParams(__instance, clip?.name ?? "<unknown>", repType);
                }
            }
            catch { }
            // One-shots have no per-source state. The ref parameter swaps the clip for this call
            // only, so the clip getter and setter are not involved.
            if (TryReplaceAudio(__instance, clip, out replacement))
            {
                if (replacement == null)
                {
                    // Skip playback if resolved to null (muted)
                    return false;
                }
                // Writing to the ref parameter makes native PlayOneShot play the replacement at
                // the volume scale the caller passed.
                clip = replacement;
            }
            return true;
        }

        [HarmonyPrefix]
        [HarmonyPatch("PlayOneShot", new Type[] { typeof(AudioClip) })]
        static bool PlayOneShotSingleParam(AudioSource __instance, ref AudioClip clip)
        {
            // The one-argument overload goes through the same logic as the two-argument overload.
            return PlayOneShotPrefix(__instance, ref clip);
        }
        // Combined setter patch: if a replacement has been applied for this AudioSource and the
        // game sets its clip again, prevent game code from overwriting the replacement by storing
        // the original in OriginalClip and skipping the original setter. Otherwise, store the
        // desired original clip.
        [HarmonyPatch("clip", MethodType.Setter)]
        [HarmonyPrefix]
        static bool ClipSetter(AudioSource __instance, AudioClip value)
        {
            // Assignments made by the patches themselves, such as in the Stop/Play fallback, have
            // to reach the native setter.
            if (bypassSpoofing)
                return true;

            var data = AudioSourceData.GetOrCreateData(__instance);
            if (data.ReplacementAttempted && ReferenceEquals(value, data.OriginalClip))
            {
                // A replacement is active and the game sets its own clip again; store the intended
                // original and skip native setter to prevent the game from replacing our
                // replacement clip. The getter will return the original so the game behaves as
                // expected while our replacement keeps playing.
                data.OriginalClip = value;
                Plugin.DebugLogAudio($"ClipSetter: stored OriginalClip while replacement active: '{(value != null ? value.name : "<null>")}' for AudioSource id={__instance.GetInstanceID()} go='{__instance.gameObject.name}'");
                return false;
            }

            // Normal flow: store the desired original if changed
            if (!ReferenceEquals(value, data.OriginalClip))
            {
                // Comparing by reference avoids redundant logging when the same clip is assigned
                // again. The native setter runs either way.
                data.OriginalClip = value;
                // A new clip from the game ends any replacement of the last one, so the next Play
                // resolves the new clip.
                data.ReplacementAttempted = false;
                data.RealClip = value;
                Plugin.DebugLogAudio($"ClipSetter: stored OriginalClip='{(value != null ? value.name : "<null>")}' for AudioSource id={__instance.GetInstanceID()} go='{__instance.gameObject.name}'");
            }
            return true;
        }

        [HarmonyPatch("clip", MethodType.Getter)]
        [HarmonyPostfix]
        static void SpoofAudioSourceClip(AudioSource __instance, ref AudioClip __result)
        {
            if (bypassSpoofing)
                return;

            // TryGetValue does not create a record, so a source that has never played or had its
            // clip set reports its native clip.
            if (!Plugin.audioSourceData.TryGetValue(__instance, out AudioSourceData data))
                return;

            if (data.OriginalClip == null)
                return;

            // Check if we have a replacement assigned to actively monitor
            try
            {
                // While a standard replacement is active, RealClip differs from OriginalClip and
                // the game is given its own clip. Once the two are equal again the source holds
                // the game's clip and is left unspoofed.
                if (ReferenceEquals(data.RealClip, data.OriginalClip))
                {
                    Plugin.DebugLogAudio($"SpoofAudioSourceClip: real == original, not spoofing for AudioSource id={__instance.GetInstanceID()} go='{__instance.gameObject.name}' real='{data.RealClip?.name ?? "<null>"}' orig='{data.OriginalClip?.name ?? "<null>"}'");
                    return;
                }
            }
            catch { }

            Plugin.DebugLogAudio($"SpoofAudioSourceClip: spoofing clip for AudioSource id={__instance.GetInstanceID()} go='{__instance.gameObject.name}' to OriginalClip='{data.OriginalClip?.name ?? "<null>"}'");
            __result = data.OriginalClip;
        }

        /// <summary>
        /// This re-reads isPlaying under bypass, so the value returned is the native one for every
        /// source, tracked or not.
        /// </summary>
        [HarmonyPatch("isPlaying", MethodType.Getter)]
        [HarmonyPostfix]
        static void SpoofIsPlaying(AudioSource __instance, ref bool __result)
        {
            if (bypassSpoofing)
                return;

            if (Plugin.audioSourceData.TryGetValue(__instance, out AudioSourceData data))
            {
                using (new SpoofBypassContext())
                {
                    __result = __instance.isPlaying;
                }
            }
        }

        [HarmonyPatch("pitch", MethodType.Setter)]
        [HarmonyPrefix]
        static bool PitchSetter(AudioSource __instance, ref float value)
        {
            if (bypassSpoofing)
                return true;
            if (__instance == null)
                return true;

            // This does nothing for sources that have no data record.
            if (Plugin.audioSourceData.TryGetValue(__instance, out AudioSourceData data))
            {
                // Only enforce if a replacement is active/assigned
                if (data.RealClip != null)
                {
                    if (data.CustomPitch.HasValue)
                    {
                        Plugin.Logger?.LogDebug($"[PitchSetter] Overriding pitch on '{__instance.gameObject.name}' to {data.CustomPitch.Value}");
                        // Changing the ref value makes the native setter store the replacement
                        // pitch instead of the game's value.
                        value = data.CustomPitch.Value;
                    }
                }
            }
            return true;
        }

        private static bool TryReplaceAudio(AudioSource audioSource, AudioClip originalClip, out AudioClip replacement)
        {
            replacement = null;
            // A null clip means nothing to replace. The caller then plays normally.
            if (originalClip == null) return false;

            var replacementType = Plugin.GetReplacementType(originalClip.name);
            if (replacementType == null)
            {
                Plugin.Logger?.LogInfo($"[TryReplaceAudio] No replacement type for '{originalClip.name}' on AudioSource id={audioSource.GetInstanceID()} name='{audioSource.gameObject.name}'");
                return false;
            }
            Plugin.Logger?.LogInfo($"[TryReplaceAudio] Replacement type '{replacementType.GetType().Name}' found for '{originalClip.name}'");

            // Resolve the replacement per AudioSource
            string targetClipName = replacementType.GetReplacementForAudioSource(originalClip.name, audioSource);
            // A null target name means the rule does not apply to this particular source.
            if (targetClipName == null)
            {
                Plugin.Logger?.LogInfo($"[TryReplaceAudio] Replacement type returned null for '{originalClip.name}' on AudioSource id={audioSource.GetInstanceID()}");
                return false;
            }
            // The clip has to have been loaded already. A missing name is logged and the original
            // plays.
            replacement = Plugin.GetAudioClip(targetClipName);
            if (replacement == null)
            {
                Plugin.Logger?.LogWarning($"[TryReplaceAudio] Audio clip '{targetClipName}' not found in cache for original '{originalClip.name}'");
                return false;
            }
            Plugin.Logger?.LogInfo($"[TryReplaceAudio] Will replace '{originalClip.name}' with '{targetClipName}' on AudioSource id={audioSource.GetInstanceID()} name='{audioSource.gameObject.name}'");
            return true;
        }

        // Resolves both a replacement clip and the typed replacement so callers can
        // act on per-replacement flags.
        private static bool TryReplaceAudioWithType(AudioSource audioSource, AudioClip originalClip, out AudioClip replacement, out ISoundReplacement replacementType)
        {
            replacement = null;
            replacementType = null;
            try
            {
                // This logs at warning level on every call, so it shows up even with debug logging
                // off.
                Plugin.Logger?.LogWarning($"[TryReplaceAudioWithType] Called for clip='{originalClip?.name ?? "<null>"}' on AudioSource id={audioSource?.GetInstanceID()} name='{audioSource?.gameObject?.name ?? "<null>"}'");
            }
            catch { }
            if (originalClip == null) return false;

            replacementType = Plugin.GetReplacementType(originalClip.name);
            if (replacementType == null)
            {
                Plugin.Logger?.LogInfo($"[TryReplaceAudioWithType] No replacement type for '{originalClip.name}'");
                return false;
            }

            string targetClipName = replacementType.GetReplacementForAudioSource(originalClip.name, audioSource);
            if (targetClipName == null)
            {
                Plugin.Logger?.LogInfo($"[TryReplaceAudioWithType] Replacement type returned null for '{originalClip.name}'");
                return false;
            }

            replacement = Plugin.GetAudioClip(targetClipName);
            if (replacement == null)
            {
                Plugin.Logger?.LogWarning($"[TryReplaceAudioWithType] Audio clip '{targetClipName}' not found in cache for original '{originalClip.name}'");
                return false;
            }

            Plugin.Logger?.LogInfo($"[TryReplaceAudioWithType] Replacing '{originalClip.name}' with '{targetClipName}'");
            return true;
        }

        // Debug helper: log spatial-related params for clearer A/B diagnostics.
        private static void LogSpatialAudioParams(AudioSource src, string originalClipName, ISoundReplacement replacementType)
        {
            // Logging only. The bypass keeps the patched pitch and clip reads out of the values
            // logged.
            if (src == null) return;
            try
            {
                using (new AudioSourcePatch.SpoofBypassContext())
                {
                    Vector3 pos = src.transform != null ? src.transform.position : Vector3.zero;
                    float pitch = src.pitch;
                    float minDist = src.minDistance;
                    float maxDist = src.maxDistance;
                    float spatialBlend = src.spatialBlend;
                    AudioRolloffMode rolloff = src.rolloffMode;
                    float doppler = src.dopplerLevel;
                    float spread = src.spread;
                    float reverb = src.reverbZoneMix;
                    bool spatialize = src.spatialize;
                    bool spatializePost = src.spatializePostEffects;
                    string mixerName = null;
                    try { mixerName = src.outputAudioMixerGroup?.name; } catch { mixerName = "<unknown>"; }

                    Plugin.Logger?.LogInfo($"[AudioSpatial] Clip='{originalClipName}' ReplacementType='{replacementType?.GetType().Name ?? "<null>"}' Pos={pos} Pitch={pitch} MinDist={minDist} MaxDist={maxDist} SpatialBlend={spatialBlend} Rolloff={rolloff} Doppler={doppler} Spread={spread} Reverb={reverb} Spatialize={spatialize} SpatializePost={spatializePost} MixerGroup={mixerName}");
                }
            }
            catch (Exception ex)
            {
                Plugin.Logger?.LogWarning($"[AudioSpatial] Failed to log spatial params for '{originalClipName}': {ex.Message}");
            }
        }



        /// <summary>
        /// Lives on the spawned GameObject. After the delay it unmutes the original if this spawn
        /// muted it, then destroys the whole object, including the extra AudioSource.
        /// </summary>
        private class AdditionalAudioBehaviour : MonoBehaviour
        {
            private AudioSource original;
            private AudioSource replacement;
            private bool unmuteOriginal;

            public void Init(AudioSource original, AudioSource replacement, bool unmuteOriginal, float lifespan)
            {
                this.original = original;
                this.replacement = replacement;
                this.unmuteOriginal = unmuteOriginal;
                StartCoroutine(CleanupCoroutine(lifespan));
            }

            private System.Collections.IEnumerator CleanupCoroutine(float delay)
            {
                yield return new WaitForSeconds(delay);
                // The original is unmuted whether or not another overlapping spawn still wants it
                // muted. The first spawn to finish unmutes it.
                if (unmuteOriginal && original != null)
                {
                    using (new SpoofBypassContext()) { try { original.mute = false; } catch { } }
                }
                // Destroying gameObject removes the extra AudioSource as well, which stops it if
                // it is still sounding.
                Destroy(gameObject);
            }
        }

        // Temporary behaviour that restores the original AudioSource max distance and volume after a delay.
        private class ReplacementDistanceBehaviour : MonoBehaviour
        {
            private AudioSource original;
            private float originalMaxDistance;
            private float originalVolume;

            public void Init(AudioSource original, float originalMaxDistance, float originalVolume, float lifespan)
            {
                this.original = original;
                this.originalMaxDistance = originalMaxDistance;
                this.originalVolume = originalVolume;
                StartCoroutine(CleanupCoroutine(lifespan));
            }

            // Gives this source its volume back before the delay is over and ends the wait.
            public void GiveBackNow(AudioSource source)
            {
                if (source != original) return;
                using (new SpoofBypassContext()) { try { original.volume = originalVolume; } catch { } }
                Destroy(this);
            }

            private System.Collections.IEnumerator CleanupCoroutine(float delay)
            {
                yield return new WaitForSeconds(delay);
                if (original != null)
                {
                    using (new SpoofBypassContext())
                    {
                        try { original.maxDistance = originalMaxDistance; } catch { }
                        try { original.volume = originalVolume; } catch { }
                    }
                }
                Destroy(this);
            }
        }
    }
}
