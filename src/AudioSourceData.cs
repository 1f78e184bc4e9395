using UnityEngine;

namespace garsaRio
{
    /// <summary>
    /// Replacement state of one AudioSource, held in Plugin.audioSourceData.
    /// </summary>
    public class AudioSourceData
    {
        /// <summary>
        /// The clip the game last asked for through the clip setter.
        /// </summary>
        public AudioClip OriginalClip { get; set; }

        /// <summary>
        /// The replacement that the play prefix chose; Stop sets it back to OriginalClip, and a new
        /// clip from the game sets both.
        /// </summary>
        public AudioClip RealClip { get; set; }

        public bool ReplacementAttempted { get; set; }

        public float? CustomPitch { get; set; }

        public static AudioSourceData GetOrCreateData(AudioSource audioSource)
        {
            return Plugin.audioSourceData.GetOrCreateValue(audioSource);
        }
    }
}
