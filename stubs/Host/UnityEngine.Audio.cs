// Stand-in for Unity's audio (UnityEngine, UnityEngine.Audio): clips, sources and mixers. The
// stand-in AudioSource is the speaker: Play, PlayOneShot and Stop print one [Audio] line each, and a
// clip that is not looped stops playing once its length (at the source's pitch) has passed. The
// members that the plug-in patches are never inlined, or their patches would not be seen.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine.Audio;

namespace UnityEngine
{
    /// <summary>
    /// Silent; one second long unless told otherwise.
    /// </summary>
    public class AudioClip : Object
    {
        /// <summary>
        /// Length is settable here with a fixed one-second default, while in Unity it is read-only
        /// and comes from the clip's samples.
        /// </summary>
        public float length { get; set; } = 1f;
    }

    public enum AudioRolloffMode
    {
        Logarithmic,
        Linear,
        Custom
    }

    public enum AudioSourceCurveType
    {
        CustomRolloff,
        SpatialBlend,
        ReverbZoneMix,
        Spread
    }

    public class AnimationCurve
    {
    }

    public class AudioSource : Component
    {
        private AudioClip loadedClip;
        private float loadedPitch = 1f;
        private bool playing;
        private float endsAt;
        private readonly Dictionary<AudioSourceCurveType, AnimationCurve> curves = new Dictionary<AudioSourceCurveType, AnimationCurve>();

        public AudioClip clip
        {
            [MethodImpl(MethodImplOptions.NoInlining)] get => loadedClip;
            [MethodImpl(MethodImplOptions.NoInlining)] set => loadedClip = value;
        }

        public float pitch
        {
            get => loadedPitch;
            [MethodImpl(MethodImplOptions.NoInlining)] set => loadedPitch = value;
        }

        public bool isPlaying
        {
            [MethodImpl(MethodImplOptions.NoInlining)] get => playing && (loop || Time.time < endsAt);
        }

        public float volume { get; set; } = 1f;
        public bool mute { get; set; }
        public float time { get; set; }
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public float spread { get; set; }
        public bool spatialize { get; set; }
        public bool spatializePostEffects { get; set; }
        public float reverbZoneMix { get; set; } = 1f;
        public AudioMixerGroup outputAudioMixerGroup { get; set; }

        public AnimationCurve GetCustomCurve(AudioSourceCurveType type) => curves.TryGetValue(type, out var curve) ? curve : null;

        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve) => curves[type] = curve;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Play() => Sound("plays", loadedClip, 1f);

        /// <summary>
        /// This overload, PlayDelayed and PlayScheduled ignore their delay or time and sound at
        /// once in this stub, while Unity holds the clip back until then.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Play(ulong delay) => Sound("plays", loadedClip, 1f);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlayDelayed(float delay) => Sound("plays", loadedClip, 1f);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlayScheduled(double time) => Sound("plays", loadedClip, 1f);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlayOneShot(AudioClip clip) => Sound("plays one shot", clip, 1f);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlayOneShot(AudioClip clip, float volumeScale) => Sound("plays one shot", clip, volumeScale);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Stop()
        {
            playing = false;
            Console.WriteLine($"[Audio] {name} stops");
        }

        // What would be heard, with the source's own settings.
        private void Sound(string verb, AudioClip played, float volumeScale)
        {
            playing = true;
            endsAt = Time.time + (played?.length ?? 0f) / Math.Abs(loadedPitch);
            Console.WriteLine($"[Audio] {name} {verb} '{played?.name}' volume={volume * volumeScale} pitch={loadedPitch} mute={mute} at {transform.position} maxDistance={maxDistance} mixer={outputAudioMixerGroup?.name ?? "none"}");
        }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixer : Object
    {
    }

    public class AudioMixerGroup : Object
    {
        public AudioMixer audioMixer { get; set; }
    }
}
