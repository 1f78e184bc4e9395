/*
 * Tests drive game audio sources through the loaded plug-in and read the host's printed [Audio]
 * lines to learn which clip was actually heard. Each test builds a fresh source with
 * LoadedPlugin.Source, plays it inside Heard and inspects the captured text. Some tests first
 * reset the plug-in's per-clip counter, because its state lasts for the whole process and the
 * collection runs its tests one at a time. Together they cover every Play entry point, one swap
 * per play cycle ending at Stop or at the clip's own end, and extra sounds that mute the original
 * and then restore it.
 */
using System;
using UnityEngine;
using UnityEngine.Audio;
using Xunit;

namespace garsaRio.Tests
{
    [Collection("plugin")]
    public class PlayTests
    {
        /// <summary>
        /// Asking for the fixture makes sure the plug-in is loaded before any test runs; the
        /// parameter itself is not used.
        /// </summary>
        public PlayTests(LoadedPlugin plugin)
        {
        }

        [Fact]
        public void EveryPlayEntryPointSwapsARuledClip()
        {
            var entryPoints = new Action<AudioSource>[] { s => s.Play(), s => s.Play(0UL), s => s.PlayDelayed(0.5f), s => s.PlayScheduled(2.0) };
            foreach (var play in entryPoints)
            {
                // A new source for each entry point, so each call starts its own play cycle
                // instead of repeating the swap of the previous one.
                var source = LoadedPlugin.Source("headman chase begin");
                Assert.Contains("plays 'smesharikibegin'", LoadedPlugin.Heard(() => play(source)));
            }
        }

        [Fact]
        public void SwapLeavesTheGameItsClipAndKeepsTheRulesPitch()
        {
            var source = LoadedPlugin.Source("enemy hidden man player pickup");
            var gameClip = source.clip;
            // The game's 1.4 must not reach the swap, which plays at pitch 1; the later write of 2
            // reads back as 1, so the game cannot change the rule's pitch while the swap holds.
            source.pitch = 1.4f;

            Assert.Contains("plays 'dejavu' volume=1 pitch=1 ", LoadedPlugin.Heard(source.Play));
            Assert.Same(gameClip, source.clip);
            source.pitch = 2f;
            Assert.Equal(1f, source.pitch);
        }

        [Fact]
        public void OneSwapAPlayCycleAndStopEndsIt()
        {
            // Removing the counter restarts the cycle at loop01 whatever earlier tests played.
            Plugin.playbackCounters.TryRemove("headman chase loop", out _);
            var source = LoadedPlugin.Source("headman chase loop");

            Assert.Equal("smesharikiloop01", LoadedPlugin.Played(LoadedPlugin.Heard(source.Play))[0]);
            // A second Play without a Stop is still in the same cycle, so it gets the same clip
            // again; only the Stop lets the next Play advance to 02.
            Assert.Equal("smesharikiloop01", LoadedPlugin.Played(LoadedPlugin.Heard(source.Play))[0]);
            source.Stop();
            Assert.Equal("smesharikiloop02", LoadedPlugin.Played(LoadedPlugin.Heard(source.Play))[0]);
        }

        [Fact]
        public void APlayAfterTheSwapEndedOnItsOwnSwapsAgain()
        {
            Plugin.playbackCounters.TryRemove("headman chase loop", out _);
            var source = LoadedPlugin.Source("headman chase loop");

            source.Play();
            // Enough time passes for the swapped clip to finish on its own, which ends the cycle
            // just as Stop would.
            Time.Pass(1.5f);
            Assert.Equal("smesharikiloop02", LoadedPlugin.Played(LoadedPlugin.Heard(source.Play))[0]);
        }

        [Fact]
        public void ANewClipFromTheGameMidCycleIsSwappedByItsOwnRule()
        {
            var source = LoadedPlugin.Source("headman chase begin");

            source.Play();
            // The game changes the clip without a Stop, and the next Play is matched against the
            // new name's rule, not the old swap.
            source.clip = new AudioClip { name = "enemy hidden man player pickup" };
            Assert.Equal("dejavu", LoadedPlugin.Played(LoadedPlugin.Heard(source.Play))[0]);
        }

        [Fact]
        public void APlayNoRuleSwapsAfterStopIsHeardAsTheGamesClip()
        {
            // This rule swaps every other play, so after one swapped Play and a Stop, the second
            // Play passes through and only the game's clip is printed.
            Plugin.playbackCounters.TryRemove("loading ui rev up", out _);
            var source = LoadedPlugin.Source("loading ui rev up");

            source.Play();
            source.Stop();
            Assert.Equal(new[] { "loading ui rev up" }, LoadedPlugin.Played(LoadedPlugin.Heard(source.Play)));
        }

        [Fact]
        public void AdditionalRuleWithAGroupTheSceneLacksPlaysWithTheOriginalsGroupAndLeavesItHeard()
        {
            var source = LoadedPlugin.Source("enemy ceiling eye staring start");
            // The rule asks for a 'Sound Effects' group the mixer lacks, so the extra sound falls
            // back to the original's Music group while keeping the rule's own volume 0.4 and
            // maxDistance 2 rather than the source's 200.
            source.outputAudioMixerGroup = new AudioMixerGroup { name = "Music", audioMixer = new AudioMixer() };
            source.maxDistance = 200f;

            string heard = LoadedPlugin.Heard(source.Play);
            Assert.Contains("Mixer group 'Sound Effects' not found", heard);
            Assert.Contains("AdditionalAudio_tvoya_popochka_vozbuzdaet plays 'tvoya_popochka_vozbuzdaet' volume=0.4 pitch=1 mute=False at (0, 0, 0) maxDistance=2 mixer=Music", heard);
            Assert.Contains("plays 'enemy ceiling eye staring start' volume=1 pitch=1 mute=False", heard);
        }

        [Fact]
        public void AdditionalSoundEndsWithTheOriginalUnmutedAtItsOwnVolume()
        {
            var source = LoadedPlugin.Source("enemy slow walker death");
            // At 0.7, the extra sound plays at 0.7 while the original plays muted at volume 0;
            // after 1.6 s the extra object is gone and the original is back to 0.7 and unmuted.
            source.volume = 0.7f;

            string heard = LoadedPlugin.Heard(source.Play);
            Assert.Contains("AdditionalAudio_timenyaposlal plays 'timenyaposlal' volume=0.7", heard);
            Assert.Contains("plays 'enemy slow walker death' volume=0 pitch=1 mute=True", heard);

            Time.Pass(1.6f);
            Assert.DoesNotContain(UnityEngine.Object.FindObjectsOfType<GameObject>(), o => o.name == "AdditionalAudio_timenyaposlal");
            Assert.False(source.mute);
            Assert.Equal(0.7f, source.volume);
        }

        [Fact]
        public void AReplayDuringTheMuteLeavesNeitherASilentExtraNorASilentSource()
        {
            // The first Play leaves the source muted at volume 0; the replay must take 1 as the
            // game's volume, not the 0 set by the mute.
            var source = LoadedPlugin.Source("enemy slow walker death");
            source.Play();
            source.Stop();

            Assert.Contains("AdditionalAudio_timenyaposlal plays 'timenyaposlal' volume=1 ", LoadedPlugin.Heard(source.Play));
            Time.Pass(1.6f);
            Assert.Equal(1f, source.volume);
        }
    }
}
