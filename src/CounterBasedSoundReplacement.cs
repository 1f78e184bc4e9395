/*
 * Decides which sound name should stand in for a played sound, with one class per selection rule,
 * each exposing GetReplacement plus optional playback settings such as pitch, volume, distances
 * and rolloff. Each concrete class first consults an optional config toggle and, except for the
 * roulette case, returns null when it is switched off. Conditional and both sequential
 * replacements share one counter map in Plugin keyed by original sound name. Each call both reads
 * and advances that play count, so replacements registered for the same name move the same count.
 * Weighted choice uses Unity's random generator, and the roulette case reads live enemy state from
 * the scene.
 */
using BepInEx.Configuration;
using System;
using System.Collections.Concurrent;
using System.Linq;
using UnityEngine;

namespace garsaRio
{
    public abstract class CounterBasedSoundReplacement : ISoundReplacement
    {
        /// <summary>
        /// Optional getter for an enable toggle; subclasses check it before touching the counter,
        /// so disabled calls do not advance the count.
        /// </summary>
        protected readonly Func<ConfigEntry<bool>> configGetter;

        protected CounterBasedSoundReplacement(Func<ConfigEntry<bool>> configGetter)
        {
            this.configGetter = configGetter;
        }

        /// <summary>
        /// The first call for a name stores and returns 1, and later calls return the previous
        /// value plus one, so counts are 1-based. The map lives in Plugin, so every counter-based
        /// replacement for the same name advances the same count.
        /// </summary>
        protected int GetAndIncrementCounter(string originalName)
        {
            return Plugin.playbackCounters.AddOrUpdate(originalName,
                addValue: 1,
                updateValueFactory: (key, oldValue) => oldValue + 1);
        }

        public abstract string GetReplacement(string originalName);
    }

    /// <summary>
    /// Fixed one-to-one replacement that returns replacementName whenever enabled, along with
    /// optional per-play overrides that stay null when not given.
    /// </summary>
    public class SimpleSoundReplacement : ISoundReplacement
    {
        private readonly string replacementName;
        private readonly Func<ConfigEntry<bool>> configGetter;
        private readonly float? pitch;
        private readonly float? volume;
        private readonly float? minDistance;
        private readonly float? maxDistance;
        private readonly AudioRolloffMode? rolloffMode;

        public SimpleSoundReplacement(
            string replacementName,
            Func<ConfigEntry<bool>> configGetter = null,
            float? pitch = null,
            float? volume = null,
            float? minDistance = null,
            float? maxDistance = null,
            AudioRolloffMode? rolloffMode = null)
        {
            this.replacementName = replacementName;
            this.configGetter = configGetter;
            this.pitch = pitch;
            this.volume = volume;
            this.minDistance = minDistance;
            this.maxDistance = maxDistance;
            this.rolloffMode = rolloffMode;
        }

        public string GetReplacement(string originalName)
        {
            // A null getter or null entry yields null, and null == false is false, so missing
            // config counts as enabled; only an explicit false returns null and keeps the original
            // sound.
            if (configGetter?.Invoke()?.Value == false) return null;
            return replacementName;
        }

        public float? Pitch => pitch;

        public float? Volume => volume;

        public float? MinDistance => minDistance;

        public float? MaxDistance => maxDistance;

        public AudioRolloffMode? RolloffMode => rolloffMode;
    }

    /// <summary>
    /// Chooses one of several sounds at random in proportion to each entry's Weight; sounds must
    /// hold at least one entry.
    /// </summary>
    public class WeightedRandomSoundReplacement : ISoundReplacement
    {
        private readonly WeightedSound[] sounds;
        private readonly int totalWeight;
        private readonly Func<ConfigEntry<bool>> configGetter;
        private readonly float? volume;
        private readonly float? minDistance;
        private readonly float? maxDistance;
        private readonly AudioRolloffMode? rolloffMode;

        public WeightedRandomSoundReplacement(
            WeightedSound[] sounds,
            Func<ConfigEntry<bool>> configGetter = null,
            float? volume = null,
            float? minDistance = null,
            float? maxDistance = null,
            AudioRolloffMode? rolloffMode = null)
        {
            this.sounds = sounds;
            // The sum of weights is the exclusive upper bound of the random draw; for example,
            // weights 3 and 1 give 4.
            this.totalWeight = sounds.Sum(s => s.Weight);
            this.configGetter = configGetter;
            this.volume = volume;
            this.minDistance = minDistance;
            this.maxDistance = maxDistance;
            this.rolloffMode = rolloffMode;
        }

        public string GetReplacement(string originalName)
        {
            if (configGetter?.Invoke()?.Value == false) return null;

            // The integer Range excludes its maximum, so the draw lies in [0, totalWeight). With
            // weights 3 and 1, draws 0 to 2 pick the first sound and 3 picks the second, a 3:1
            // ratio.
            int randomValue = UnityEngine.Random.Range(0, totalWeight);
            int currentWeight = 0;

            foreach (var sound in sounds)
            {
                // The running sum marks each entry's upper bound, and the first entry whose bound
                // exceeds the draw wins. A zero-weight entry adds nothing, so the loop can never
                // pick it.
                currentWeight += sound.Weight;
                if (randomValue < currentWeight)
                {
                    return sound.Name;
                }
            }

            // Reached only when no bound exceeded the draw, as when every weight is zero: Range(0,
            // 0) returns 0, nothing is below 0, and the first entry is returned.
            return sounds[0].Name;
        }

        public float? Volume => volume;

        public float? MinDistance => minDistance;

        public float? MaxDistance => maxDistance;

        public AudioRolloffMode? RolloffMode => rolloffMode;
    }

    /// <summary>
    /// Name and weight pair consumed by WeightedRandomSoundReplacement; Weight is a relative share,
    /// not a percentage.
    /// </summary>
    public struct WeightedSound
    {
        public string Name;
        public int Weight;

        public WeightedSound(string name, int weight)
        {
            Name = name;
            Weight = weight;
        }
    }

    /// <summary>
    /// Replaces only on plays where the supplied predicate accepts the 1-based play count; for
    /// example, count =&gt; count % 3 == 0 swaps the third, sixth and ninth plays.
    /// </summary>
    public class ConditionalSoundReplacement : CounterBasedSoundReplacement
    {
        private readonly string replacementName;
        private readonly Func<int, bool> condition;
        private readonly float? pitch;
        private readonly float? volume;
        private readonly float? minDistance;
        private readonly float? maxDistance;
        private readonly AudioRolloffMode? rolloffMode;

        public ConditionalSoundReplacement(
            string replacementName,
            Func<int, bool> condition,
            Func<ConfigEntry<bool>> configGetter = null,
            float? pitch = null,
            float? volume = null,
            float? minDistance = null,
            float? maxDistance = null,
            AudioRolloffMode? rolloffMode = null)
            : base(configGetter)
        {
            this.replacementName = replacementName;
            this.condition = condition;
            this.pitch = pitch;
            this.volume = volume;
            this.minDistance = minDistance;
            this.maxDistance = maxDistance;
            this.rolloffMode = rolloffMode;
        }

        public override string GetReplacement(string originalName)
        {
            if (configGetter?.Invoke()?.Value == false) return null;
            // The count advances on every enabled call, even when the condition then rejects it
            // and null keeps the original sound.
            int currentCount = GetAndIncrementCounter(originalName);
            return condition(currentCount) ? replacementName : null;
        }

        public float? Pitch => pitch;

        public float? Volume => volume;

        public float? MinDistance => minDistance;

        public float? MaxDistance => maxDistance;

        public AudioRolloffMode? RolloffMode => rolloffMode;
    }

    /// <summary>
    /// Cycles through sounds in order, one per play of the original name, and wraps to the start
    /// after the last.
    /// </summary>
    public class SequentialSoundReplacement : CounterBasedSoundReplacement
    {
        private readonly string[] sounds;
        private readonly float maxDistanceMultiplier;
        private readonly float? volume;
        private readonly float? minDistance;
        private readonly float? maxDistance;
        private readonly AudioRolloffMode? rolloffMode;
        private readonly bool playToEnd;
        private readonly float? pitch;
        
        public SequentialSoundReplacement(
            string[] sounds,
            System.Func<ConfigEntry<bool>> configGetter = null,
            float maxDistanceMultiplier = 1.0f,
            float? volume = null,
            bool playToEnd = false,
            float? pitch = null,
            float? minDistance = null,
            float? maxDistance = null,
            AudioRolloffMode? rolloffMode = null)
            : base(configGetter)
        {
            this.sounds = sounds;
            // The multiplier is floored at 0.01 so it is never zero or negative; for example, 0
            // becomes 0.01.
            this.maxDistanceMultiplier = Math.Max(0.01f, maxDistanceMultiplier);
            // Volume only loses negatives here, so values above 1 pass through unchanged, unlike
            // the additional replacements, which also cap at 1.
            this.volume = volume.HasValue ? Math.Max(0f, volume.Value) : null;
            this.playToEnd = playToEnd;
            this.pitch = pitch;
            this.minDistance = minDistance;
            this.maxDistance = maxDistance;
            this.rolloffMode = rolloffMode;
        }

        public override string GetReplacement(string originalName)
        {
            if (configGetter?.Invoke()?.Value == false) return null;

            int currentCount = GetAndIncrementCounter(originalName);
            // The count is 1-based, so one is subtracted before wrapping: with three sounds,
            // counts 1, 2, 3, 4 map to indices 0, 1, 2, 0. An empty array makes the modulo divide
            // by zero, so sounds must be non-empty.
            int index = (currentCount - 1) % sounds.Length;
            return sounds[index];
        }

        public bool PlayToEnd => playToEnd;

        public float? Pitch => pitch;

        /// <summary>
        /// The AudioSource is ignored, and the result matches GetReplacement, including the counter
        /// advance.
        /// </summary>
        public string GetReplacementForAudioSource(string originalName, AudioSource audioSource)
        {
            return GetReplacement(originalName);
        }

        public float MaxDistanceMultiplier => maxDistanceMultiplier;

        public float? Volume => volume;

        public float? MinDistance => minDistance;

        public float? MaxDistance => maxDistance;

        public AudioRolloffMode? RolloffMode => rolloffMode;
    }

    /// <summary>
    /// Fixed replacement flagged as additional, with IsAdditional always true. It carries extra
    /// playback hints: whether to mute the original, whether to play in 2D, and a mixer group name
    /// that stays null when not given.
    /// </summary>
    public class AdditionalSoundReplacement : ISoundReplacement
    {
        private readonly string replacementName;
        private readonly Func<ConfigEntry<bool>> configGetter;
        private readonly bool muteOriginal;
        private readonly bool is2D;
        private readonly string mixerGroupName;
        private readonly float? volume;
        private readonly float maxDistanceMultiplier;
        private readonly float? minDistance;
        private readonly float? maxDistance;
        private readonly AudioRolloffMode? rolloffMode;
        private readonly float? pitch;

        public AdditionalSoundReplacement(
            string replacementName,
            Func<ConfigEntry<bool>> configGetter = null,
            bool muteOriginal = true,
            bool is2D = false,
            string mixerGroupName = null,
            float? volume = null,
            float maxDistanceMultiplier = 1.0f,
            float? pitch = null,
            float? minDistance = null,
            float? maxDistance = null,
            AudioRolloffMode? rolloffMode = null)
        {
            this.replacementName = replacementName;
            this.configGetter = configGetter;
            this.muteOriginal = muteOriginal;
            this.is2D = is2D;
            this.mixerGroupName = mixerGroupName;
            // Volume is clamped into 0 to 1, so 1.5 becomes 1 and -0.2 becomes 0; null stays null.
            this.volume = volume.HasValue ? Math.Max(0f, Math.Min(1f, volume.Value)) : null;
            this.maxDistanceMultiplier = Math.Max(0.01f, maxDistanceMultiplier);
            this.pitch = pitch;
            this.minDistance = minDistance;
            this.maxDistance = maxDistance;
            this.rolloffMode = rolloffMode;
        }

        public string GetReplacement(string originalName)
        {
            if (configGetter?.Invoke()?.Value == false) return null;
            return replacementName;
        }

        public bool ShouldMuteOriginal => muteOriginal;

        public bool IsAdditional => true;

        public bool Is2D => is2D;

        public string MixerGroupName => mixerGroupName;

        public float? Volume => volume;

        public float MaxDistanceMultiplier => maxDistanceMultiplier;

        public float? MinDistance => minDistance;

        public float? MaxDistance => maxDistance;

        public AudioRolloffMode? RolloffMode => rolloffMode;

        public float? Pitch => pitch;
    }

    /// <summary>
    /// Picks between two sounds by the prize colour of the roulette enemy found in the scene: black
    /// gets blackPrizeSound, and every other colour gets otherPrizeSound.
    /// </summary>
    public class RouletteColorSoundReplacement : ISoundReplacement
    {
        private readonly string blackPrizeSound;
        private readonly string otherPrizeSound;
        private readonly Func<ConfigEntry<bool>> configGetter;
        private readonly bool resetTimeOnPlay;

        public RouletteColorSoundReplacement(
            string blackPrizeSound,
            string otherPrizeSound,
            Func<ConfigEntry<bool>> configGetter = null,
            bool resetTimeOnPlay = true)
        {
            this.blackPrizeSound = blackPrizeSound;
            this.otherPrizeSound = otherPrizeSound;
            this.configGetter = configGetter;
            this.resetTimeOnPlay = resetTimeOnPlay;
        }

        public string GetReplacement(string originalName)
        {
            // Unlike the other classes, a disabled toggle still returns a sound, otherPrizeSound,
            // instead of null, so the toggle only governs whether the black-prize sound can play.
            if (configGetter?.Invoke()?.Value == false)
            {
                return otherPrizeSound;
            }

            // Any exception during the lookup falls back to otherPrizeSound, so a failed lookup
            // still yields a name.
            try
            {
                // Find EnemySpinny in the scene
                EnemySpinny spinny = UnityEngine.Object.FindObjectOfType<EnemySpinny>();

                // FindObjectOfType returns only the first active instance it finds; with none
                // present, the default sound is used.
                if (spinny == null)
                {
                    Plugin.Logger?.LogWarning("[Roulette] EnemySpinny not found, using default sound");
                    return otherPrizeSound;
                }

                // Get the target angle from our tracking dictionary
                float targetAngle = Plugin.LastRouletteTargetAngle;
                // Starts from the plugin-wide last target angle and prefers the per-instance entry
                // when this spinny has one, so the angle matches the instance found.
                if (Plugin.rouletteAngles.TryGetValue(spinny, out var angleData))
                {
                    targetAngle = angleData.TargetAngle;
                }

                // Get the prize color using the game's method
                EnemySpinny.Colors prizeColor = spinny.GetCurrentColorbyAngle(targetAngle);

                Plugin.Logger?.LogDebug($"[Roulette] Angle: {targetAngle}°, Prize: {prizeColor}");

                // Black plays special sound, everything else plays default
                if (prizeColor == EnemySpinny.Colors.Black)
                {
                    Plugin.Logger?.LogDebug($"[Roulette] BLACK PRIZE! Playing: {blackPrizeSound}");
                    return blackPrizeSound;
                }
                else
                {
                    Plugin.Logger?.LogDebug($"[Roulette] Other prize: {prizeColor}. Playing: {otherPrizeSound}");
                    return otherPrizeSound;
                }
            }
            catch (Exception e)
            {
                Plugin.Logger?.LogError($"[Roulette] Error determining prize: {e.Message}");
                return otherPrizeSound;
            }
        }

        /// <summary>
        /// Exposed for the caller; GetReplacement does not read it.
        /// </summary>
        public bool ResetTimeOnPlay => resetTimeOnPlay;
    }

    /// <summary>
    /// Combines the wrapping sequence of SequentialSoundReplacement with the additional-sound hints
    /// of AdditionalSoundReplacement, and shares the same per-name counter.
    /// </summary>
    public class AdditionalSequentialSoundReplacement : CounterBasedSoundReplacement, ISoundReplacement
    {
        private readonly string[] sounds;
        private readonly bool muteOriginal;
        private readonly bool is2D;
        private readonly string mixerGroupName;
        private readonly float? volume;
        private readonly float maxDistanceMultiplier;
        private readonly float? pitch;
        private readonly float? minDistance;
        private readonly float? maxDistance;
        private readonly AudioRolloffMode? rolloffMode;
        private readonly bool playToEnd;

        public AdditionalSequentialSoundReplacement(
            string[] sounds,
            Func<ConfigEntry<bool>> configGetter = null,
            bool muteOriginal = true,
            bool is2D = false,
            string mixerGroupName = null,
            float? volume = null,
            float maxDistanceMultiplier = 1.0f,
            float? pitch = null,
            float? minDistance = null,
            float? maxDistance = null,
            AudioRolloffMode? rolloffMode = null,
            bool playToEnd = false)
            : base(configGetter)
        {
            // Null is rejected at construction, but an empty array still makes the index modulo
            // below divide by zero on first use.
            this.sounds = sounds ?? throw new ArgumentNullException(nameof(sounds));
            this.muteOriginal = muteOriginal;
            this.is2D = is2D;
            this.mixerGroupName = mixerGroupName;
            this.volume = volume.HasValue ? Math.Max(0f, Math.Min(1f, volume.Value)) : null;
            this.maxDistanceMultiplier = Math.Max(0.01f, maxDistanceMultiplier);
            this.pitch = pitch;
            this.minDistance = minDistance;
            this.maxDistance = maxDistance;
            this.rolloffMode = rolloffMode;
            this.playToEnd = playToEnd;
        }


        public override string GetReplacement(string originalName)
        {
            if (configGetter?.Invoke()?.Value == false) return null;

            int currentCount = GetAndIncrementCounter(originalName);
            // Uses the same 1-based wrap as the sequential class: with two sounds, counts 1, 2, 3
            // give indices 0, 1, 0.
            int index = (currentCount - 1) % sounds.Length;
            return sounds[index];
        }

        /// <summary>
        /// Ignores audioSource and returns GetReplacement's result, which advances the counter.
        /// </summary>
        public string GetReplacementForAudioSource(string originalName, AudioSource audioSource)
        {
            return GetReplacement(originalName);
        }

        public bool ShouldMuteOriginal => muteOriginal;

        public bool IsAdditional => true;

        public bool Is2D => is2D;

        public string MixerGroupName => mixerGroupName;

        public float? Volume => volume;

        public float MaxDistanceMultiplier => maxDistanceMultiplier;

        public float? MinDistance => minDistance;

        public float? MaxDistance => maxDistance;

        public AudioRolloffMode? RolloffMode => rolloffMode;

        public float? Pitch => pitch;

        public bool PlayToEnd => playToEnd;
    }
}
