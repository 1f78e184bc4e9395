/*
 * Plays a "system/naiden" sound at an EnemyBeamer when its laser hurts the player. Two Harmony
 * postfixes watch for laser damage: one is on HurtCollider.PlayerHurt and the other is on every
 * PlayerHealth.Hurt overload, and both are found by type name through reflection. Each finds the
 * SemiLaser involved and maps it to its owning EnemyBeamer through a cached lookup. It takes the
 * enemy's center as the play position and passes a per-laser one-second throttle that both hooks
 * share. The SemiLaser type, the laser-to-beamer map and the throttle times are static state used
 * by both patches.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace garsaRio
{
    public static class PlayerDamageResponder
    {
        // Map SemiLaser instance ID -> owning EnemyBeamer
        private static readonly System.Collections.Generic.Dictionary<int, EnemyBeamer> beamerBySemiLaserId = new System.Collections.Generic.Dictionary<int, EnemyBeamer>();

        // Throttle: track last sound play time per damage source
        private static readonly System.Collections.Generic.Dictionary<int, float> lastPlayedTimeBySourceId = new System.Collections.Generic.Dictionary<int, float>();
        /// <summary>
        /// Minimum gap between two sounds for one source: with hits at 10.0 s, 10.5 s and 11.2 s,
        /// the first and third play and the second is skipped.
        /// </summary>
        private const float LaserHitSoundCooldownSeconds = 1f;
        private const float DiagnosticLogIntervalSeconds = 10f;
        /// <summary>
        /// Starting at zero means the first diagnostic ping is logged only once game time passes
        /// ten seconds.
        /// </summary>
        private static float lastDiagnosticLogTime = 0f;

        // Cached SemiLaser type reference (stable between calls)
        private static System.Type cachedSemiLaserType = null;

        /// <summary>
        /// Resolve owning EnemyBeamer from a SemiLaser component (cached).
        /// </summary>
        private static bool TryResolveBeamerForSemiLaser(Component semiLaser, out EnemyBeamer beamer)
        {
            // A cache hit returns at once; otherwise every EnemyBeamer found is scanned for one
            // whose laser is this very object, and the match is stored under the laser's instance
            // ID. Any failure leaves beamer null and returns false, so callers skip the sound.
            beamer = null;
            if (semiLaser == null) return false;

            int semiLaserId;
            try { semiLaserId = semiLaser.GetInstanceID(); }
            catch (System.Exception) { return false; }

            // Unity's overloaded != treats a destroyed beamer as null, so a dead cached entry
            // falls through to the scan below.
            if (beamerBySemiLaserId.TryGetValue(semiLaserId, out EnemyBeamer cached) && cached != null)
            {
                beamer = cached;
                return true;
            }

            try
            {
                // Scene-wide search; it runs only on a cache miss.
                var beamers = Object.FindObjectsOfType<EnemyBeamer>();
                foreach (var b in beamers)
                {
                    if (b == null) continue;
                    try
                    {
                        // ReferenceEquals compares object identity and bypasses any overloaded
                        // equality, so only the exact laser instance matches.
                        if (b.laser != null && ReferenceEquals(b.laser, semiLaser))
                        {
                            beamerBySemiLaserId[semiLaserId] = b;
                            beamer = b;
                            return true;
                        }
                    }
                    catch (System.Exception ex)
                    {
                        // An error on one beamer is logged and the scan goes on with the next one.
                        Plugin.Logger.LogDebug("Error checking beamer laser: " + ex.Message);
                    }
                }
            }
            catch (System.Exception ex)
            {
                Plugin.Logger.LogDebug("Error resolving beamer for SemiLaser: " + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Searches every loaded assembly for the first type whose simple name matches
        /// case-insensitively, ignoring namespace. Assemblies whose GetTypes throws count as empty,
        /// and a missing type or any other failure gives null.
        /// </summary>
        private static System.Type FindTypeByName(string typeName)
        {
            try
            {
                return System.AppDomain.CurrentDomain
                    .GetAssemblies()
                    .SelectMany(a => { try { return a.GetTypes(); } catch { return System.Array.Empty<System.Type>(); } })
                    .FirstOrDefault(t => string.Equals(t.Name, typeName, System.StringComparison.OrdinalIgnoreCase));
            }
            catch { return null; }
        }

        /// <summary>
        /// Check if sound playback should be throttled for this damage source.
        /// </summary>
        private static bool ShouldThrottle(int sourceId)
        {
            // Returns true when the source played less than LaserHitSoundCooldownSeconds ago;
            // otherwise it records now as the play time and returns false, so a false result
            // already counts as a play.
            float now = Time.time;
            if (lastPlayedTimeBySourceId.TryGetValue(sourceId, out float lastPlayed))
            {
                if (now - lastPlayed < LaserHitSoundCooldownSeconds)
                    return true; // Too soon; skip
            }

            // Record this playback time
            lastPlayedTimeBySourceId[sourceId] = now;

            // Cleanup old entries
            if (lastPlayedTimeBySourceId.Count > 512)
            {
                // Pruning runs only once the map holds more than 512 entries and drops sources
                // idle for over 60 s. Keys are copied to an array first because the dictionary
                // cannot be modified while it is enumerated.
                var toRemove = lastPlayedTimeBySourceId
                    .Where(kvp => now - kvp.Value > 60f) // Remove entries older than 60 seconds
                    .Select(kvp => kvp.Key)
                    .ToArray();
                foreach (var key in toRemove) lastPlayedTimeBySourceId.Remove(key);
            }

            return false;
        }

        [HarmonyPatch]
        private static class HurtColliderPlayerHurtPatch
        {
            [HarmonyTargetMethod]
            private static System.Reflection.MethodBase TargetMethod()
            {
                var hurtColliderType = PlayerDamageResponder.FindTypeByName("HurtCollider");
                // Returns null after a warning when either the type or its PlayerHurt method
                // cannot be found.
                if (hurtColliderType == null)
                {
                    Plugin.Logger.LogWarning("PlayerDamageResponder: HurtCollider type not found.");
                    return null;
                }

                var playerHurtMethod = AccessTools.Method(hurtColliderType, "PlayerHurt");
                if (playerHurtMethod == null)
                {
                    Plugin.Logger.LogWarning("PlayerDamageResponder: HurtCollider.PlayerHurt not found.");
                    return null;
                }

                Plugin.Logger.LogInfo("PlayerDamageResponder: Found HurtCollider.PlayerHurt for patching.");
                return playerHurtMethod;
            }

            [HarmonyPostfix]
            private static void Postfix(object __instance)
            {
                try
                {
                    if (__instance == null) return;

                    // Only log occasionally to avoid spam, but track that the hook fired
                    if (Time.time - PlayerDamageResponder.lastDiagnosticLogTime > DiagnosticLogIntervalSeconds)
                    {
                        PlayerDamageResponder.lastDiagnosticLogTime = Time.time;
                        Plugin.Logger.LogDebug("PlayerDamageResponder: HurtCollider.PlayerHurt hook is firing (diagnostic ping).");
                    }

                    // __instance is typed as object because the patched type is found only by
                    // name; an instance that is not a Component ends here.
                    var hurtComp = __instance as Component;
                    if (hurtComp == null) return;

                    // Lazily cache SemiLaser type
                    if (cachedSemiLaserType == null)
                        cachedSemiLaserType = PlayerDamageResponder.FindTypeByName("SemiLaser");

                    if (cachedSemiLaserType == null) return;

                    // GetComponentInParent checks the hurt collider's own GameObject and then its
                    // ancestors, so colliders placed under the laser are matched.
                    var sl = hurtComp.GetComponentInParent(cachedSemiLaserType);
                    if (sl == null) return;

                    AudioSource laserAudioSource = null;
                    try
                    {
                        // Reads a field named audioSource by reflection. A missing field or a
                        // value that is not an AudioSource leaves null, and the sound is still
                        // played with a null template.
                        laserAudioSource = AccessTools.Field(sl.GetType(), "audioSource")?.GetValue(sl) as AudioSource;
                    }
                    catch (System.Exception ex) { Plugin.Logger.LogDebug("Could not access SemiLaser audioSource field: " + ex.Message); }

                    EnemyBeamer matchedBeamer;
                    // Without an owning beamer there is no play position, so the hit is dropped.
                    if (!PlayerDamageResponder.TryResolveBeamerForSemiLaser(sl, out matchedBeamer))
                    {
                        Plugin.Logger.LogDebug("PlayerDamageResponder: Laser hurt detected but owning Beamer not resolved yet; skipping sound.");
                        return;
                    }

                    Vector3 playPos;
                    // Prefers the enemy's center transform; if the enemy or its center is missing,
                    // or reading them throws, the beamer's own transform is used.
                    try { playPos = (matchedBeamer.enemy != null && matchedBeamer.enemy.CenterTransform != null) ? matchedBeamer.enemy.CenterTransform.position : matchedBeamer.transform.position; }
                    catch (System.Exception) { playPos = matchedBeamer.transform.position; }

                    int uniqueId;
                    // The throttle key is the laser's instance ID, the same key the PlayerHealth
                    // hook uses, so a hit reported by both hooks within one second plays once; the
                    // collider's ID is only a fallback.
                    try { uniqueId = sl.GetInstanceID(); } catch (System.Exception) { uniqueId = hurtComp.GetInstanceID(); }

                    // Check throttle
                    if (ShouldThrottle(uniqueId)) return;

                    string srcName;
                    try { srcName = sl.gameObject.name; } catch (System.Exception) { srcName = "<unknown>"; }
                    string tmplPos = laserAudioSource != null ? laserAudioSource.transform.position.ToString() : "<no template>";

                    Plugin.Logger.LogInfo($"PlayerDamageResponder: Laser player hurt detected (src={srcName}). beamerPos={playPos}, templatePos={tmplPos}, playingAt={playPos}");

                    // Play at the beamer position
                    Plugin.PlaySoundAtPosition("system/naiden", playPos, 1.0f, null, laserAudioSource, 2f);
                }
                catch (System.Exception ex) { Plugin.Logger.LogError("PlayerDamageResponder.HurtColliderPlayerHurtPatch error: " + ex.Message); }
            }
        }

        [HarmonyPatch]
        private static class PlayerHealthHurtPatch
        {
            [HarmonyTargetMethods]
            private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
            {
                // Find PlayerHealth type (case-insensitive name match)
                var type = System.AppDomain.CurrentDomain.GetAssemblies()
                    .SelectMany(a => { try { return a.GetTypes(); } catch { return System.Array.Empty<System.Type>(); } })
                    .FirstOrDefault(t => string.Equals(t.Name, "PlayerHealth", System.StringComparison.OrdinalIgnoreCase));

                // Same case-insensitive, first-match search as FindTypeByName, written out inline.
                if (type == null)
                {
                    Plugin.Logger.LogWarning("PlayerDamageResponder: PlayerHealth type not found.");
                    return System.Array.Empty<System.Reflection.MethodBase>();
                }

                // Target any method named "Hurt"
                var hurtMethods = HarmonyLib.AccessTools.GetDeclaredMethods(type)
                    .Where(m => m.Name.Equals("Hurt", System.StringComparison.OrdinalIgnoreCase))
                    .ToArray();

                // hurtMethods holds every method declared on PlayerHealth itself whose name is
                // Hurt in any case, so all such overloads are patched and inherited ones are not.
                if (hurtMethods.Length == 0)
                {
                    Plugin.Logger.LogWarning("PlayerDamageResponder: No Hurt methods found on PlayerHealth.");
                    return System.Array.Empty<System.Reflection.MethodBase>();
                }

                Plugin.Logger.LogInfo($"PlayerDamageResponder: Found {hurtMethods.Length} PlayerHealth.Hurt method(s) for patching.");
                return hurtMethods;
            }

            [HarmonyPostfix]
            private static void Postfix(object[] __args)
            {
                try
                {
                    // __args carries the arguments of whichever Hurt overload ran, so this one
                    // postfix serves every signature.
                    if (__args == null) return;

                    Component sl = null;

                    // Lazily cache SemiLaser type
                    if (cachedSemiLaserType == null)
                        cachedSemiLaserType = PlayerDamageResponder.FindTypeByName("SemiLaser");

                    if (cachedSemiLaserType == null) return;

                    // The first argument that is a GameObject with a SemiLaser, or a component
                    // whose exact type is SemiLaser, is used; a subclass instance fails the ==
                    // type check. Hurts without such an argument end at the null check below.
                    foreach (var arg in __args)
                    {
                        if (arg == null) continue;

                        // Check direct GameObject or Component with SemiLaser
                        if (arg is GameObject go) sl = go.GetComponent(cachedSemiLaserType);
                        else if (arg is Component c && c.GetType() == cachedSemiLaserType) sl = c;

                        if (sl != null) break;
                    }

                    if (sl == null) return;

                    AudioSource laserAudioSource = null;
                    try
                    {
                        laserAudioSource = AccessTools.Field(sl.GetType(), "audioSource")?.GetValue(sl) as AudioSource;
                    }
                    catch (System.Exception ex) { Plugin.Logger.LogDebug("Could not access SemiLaser audioSource field: " + ex.Message); }

                    EnemyBeamer matchedBeamer;
                    if (!PlayerDamageResponder.TryResolveBeamerForSemiLaser(sl, out matchedBeamer))
                    {
                        Plugin.Logger.LogDebug("PlayerDamageResponder.PlayerHealthHurtPatch: Laser detected but owning Beamer not resolved; skipping sound.");
                        return;
                    }

                    Vector3 playPos;
                    try { playPos = (matchedBeamer.enemy != null && matchedBeamer.enemy.CenterTransform != null) ? matchedBeamer.enemy.CenterTransform.position : matchedBeamer.transform.position; }
                    catch (System.Exception) { playPos = matchedBeamer.transform.position; }

                    int uniqueId;
                    // The laser's ID matches the key used by the HurtCollider hook, so the shared
                    // throttle covers both hooks; here the beamer's ID is the fallback.
                    try { uniqueId = sl.GetInstanceID(); } catch (System.Exception) { uniqueId = matchedBeamer.GetInstanceID(); }

                    // Check throttle
                    if (ShouldThrottle(uniqueId)) return;

                    Plugin.Logger.LogInfo($"PlayerDamageResponder.PlayerHealthHurtPatch: Laser hit confirmed! Playing naiden at {playPos}");

                    // Play sound at the beamer position
                    Plugin.PlaySoundAtPosition("system/naiden", playPos, 1.0f, null, laserAudioSource, 2f);
                }
                catch (System.Exception ex) { Plugin.Logger.LogError("PlayerDamageResponder.PlayerHealthHurtPatch error: " + ex.Message); }
            }
        }

        /// <summary>
        /// Applies patches under a separate Harmony ID built from the plugin GUID; any exception is
        /// logged, not thrown, so a failure here does not stop the caller.
        /// </summary>
        public static void PatchPlayerDamage()
        {
            try
            {
                var harmony = new HarmonyLib.Harmony(MyPluginInfo.PLUGIN_GUID + ".playerdamage");
                // Only what this class itself declares with HarmonyPatch is processed, which is
                // nothing: its nested patch classes are applied by Plugin's PatchAll(), so no hook
                // is doubled, and the roulette patch elsewhere is not applied here.
                harmony.CreateClassProcessor(typeof(PlayerDamageResponder)).Patch();
                Plugin.Logger.LogInfo("PlayerDamageResponder: Patches applied via attributes.");
            }
            catch (System.Exception ex)
            {
                Plugin.Logger.LogError("PlayerDamageResponder patching failed: " + ex.Message);
            }
        }
    }
}
