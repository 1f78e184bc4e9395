using BepInEx.Configuration;
using System;
using System.Collections.Concurrent;
using UnityEngine;

namespace garsaRio
{
    /// <summary>
    /// A sound replacement that determines the sound name dynamically via a provider function
    /// This is useful when the sound must be determined at playback time based on runtime state
    /// </summary>
    public class DynamicSoundReplacement : ISoundReplacement
    {
        private readonly Func<string> replacementProvider;
        private readonly Func<bool> enabledProvider;
        private readonly float? pitch;
        private readonly float? volume;
        private readonly float? minDistance;
        private readonly float? maxDistance;
        private readonly AudioRolloffMode? rolloffMode;

        /// <summary>
        /// Creates a dynamic sound replacement
        /// </summary>
        /// <param name="replacementProvider">Function that returns the sound name to use for replacement</param>
        /// <param name="enabledProvider">Optional function to check if replacement is enabled</param>
        /// <param name="pitch">Optional pitch value</param>
        /// <param name="volume">Optional volume value</param>
        /// <param name="minDistance">Optional 3D minimum distance</param>
        /// <param name="maxDistance">Optional 3D maximum distance</param>
        /// <param name="rolloffMode">Optional 3D rolloff mode</param>
        public DynamicSoundReplacement(
            Func<string> replacementProvider,
            Func<bool> enabledProvider = null,
            float? pitch = null,
            float? volume = null,
            float? minDistance = null,
            float? maxDistance = null,
            AudioRolloffMode? rolloffMode = null)
        {
            // Rejecting null here lets GetReplacement invoke the provider without a check.
            this.replacementProvider = replacementProvider ?? throw new ArgumentNullException(nameof(replacementProvider));
            this.enabledProvider = enabledProvider;
            this.pitch = pitch;
            this.volume = volume;
            this.minDistance = minDistance;
            this.maxDistance = maxDistance;
            this.rolloffMode = rolloffMode;
        }

        /// <summary>
        /// Returning null means the original sound plays unchanged.
        /// </summary>
        public string GetReplacement(string originalName)
        {
            // Check if enabled
            if (enabledProvider != null && !enabledProvider.Invoke())
            {
                return null;
            }

            try
            {
                // Dynamically determine which sound to play
                string replacement = replacementProvider.Invoke();
                // An empty name is treated the same as null, so an empty string never reaches
                // playback.
                return string.IsNullOrEmpty(replacement) ? null : replacement;
            }
            catch
            {
                return null; // If provider fails, don't replace
            }
        }

        public float? Pitch => pitch;

        public float? Volume => volume;

        public float? MinDistance => minDistance;

        public float? MaxDistance => maxDistance;

        public AudioRolloffMode? RolloffMode => rolloffMode;
    }
}
