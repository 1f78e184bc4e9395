using UnityEngine;

namespace garsaRio
{
    /// <summary>
    /// Shared interface for sound replacements.
    /// Defines all behavioral properties that can be configured per sound.
    /// Providers implement this interface to specify replacement behavior per event name.
    /// </summary>
    public interface ISoundReplacement
    {
        /// <summary>
        /// Resolve the replacement for an original sound event name (e.g., "EnemyMovingLoopBegin").
        /// </summary>
        string GetReplacement(string originalName);

        /// <summary>
        /// Context-aware resolution: resolve replacement considering the audio source's context.
        /// Defaults to GetReplacement(originalName) if not overridden.
        /// </summary>
        string GetReplacementForAudioSource(string originalName, AudioSource audioSource)
            => GetReplacement(originalName);

        /// <summary>
        /// Is this an additional sound that plays alongside the original?
        /// </summary>
        bool IsAdditional => false;

        /// <summary>
        /// Should the original sound be muted?
        /// </summary>
        bool ShouldMuteOriginal => true;

        /// <summary>
        /// Play as 2D (true) or 3D (false/spatial)?
        /// </summary>
        bool Is2D => false;

        /// <summary>
        /// Should time be reset when playing (useful for one-shots)?
        /// </summary>
        bool ResetTimeOnPlay => false;

        /// <summary>
        /// Play entire clip to end, even if original stops early?
        /// </summary>
        bool PlayToEnd => false;

        /// <summary>
        /// Optional pitch override (null = use original).
        /// </summary>
        float? Pitch => null;

        /// <summary>
        /// Optional volume override (null = use original).
        /// </summary>
        float? Volume => null;

        /// <summary>
        /// Optional min distance for 3D playback (null = use original or engine default).
        /// </summary>
        float? MinDistance => null;

        /// <summary>
        /// Optional max distance for 3D playback (null = use original or engine default).
        /// </summary>
        float? MaxDistance => null;

        /// <summary>
        /// Optional rolloff mode for 3D playback (null = use original or engine default).
        /// </summary>
        AudioRolloffMode? RolloffMode => null;
    }
}
