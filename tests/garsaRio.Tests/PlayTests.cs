using System;
using UnityEngine;
using Xunit;

namespace garsaRio.Tests
{
    [Collection("plugin")]
    public class PlayTests
    {
        public PlayTests(LoadedPlugin plugin)
        {
        }

        [Fact]
        public void EveryPlayEntryPointSwapsARuledClip()
        {
            var entryPoints = new Action<AudioSource>[] { s => s.Play(), s => s.Play(0UL), s => s.PlayDelayed(0.5f), s => s.PlayScheduled(2.0) };
            foreach (var play in entryPoints)
            {
                var source = LoadedPlugin.Source("headman chase begin");
                Assert.Contains("plays 'smesharikibegin'", LoadedPlugin.Heard(() => play(source)));
            }
        }

        [Fact]
        public void AdditionalSoundEndsWithTheOriginalUnmutedAtItsOwnVolume()
        {
            var source = LoadedPlugin.Source("enemy slow walker death");
            source.volume = 0.7f;

            string heard = LoadedPlugin.Heard(source.Play);
            Assert.Contains("AdditionalAudio_timenyaposlal plays 'timenyaposlal' volume=0.7", heard);
            Assert.Contains("plays 'enemy slow walker death' volume=0 pitch=1 mute=True", heard);

            Time.Pass(1.6f);
            Assert.DoesNotContain(UnityEngine.Object.FindObjectsOfType<GameObject>(), o => o.name == "AdditionalAudio_timenyaposlal");
            Assert.False(source.mute);
            Assert.Equal(0.7f, source.volume);
        }
    }
}
