/*
 * Tests check how single rules choose a replacement: a pick among several clips for one shots at
 * the caller's volume scale, a swap on every other play, ordered lists that wrap, and a choice
 * that depends on a spinny enemy's wheel.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace garsaRio.Tests
{
    [Collection("plugin")]
    public class RuleTests
    {
        public RuleTests(LoadedPlugin plugin)
        {
        }

        [Fact]
        public void OneShotPlaysTheReplacementAtTheCallersScale()
        {
            var source = LoadedPlugin.Source("one shots");
            var hammer = new AudioClip { name = "sledgehammer hit01" };

            string heard = LoadedPlugin.Heard(() =>
            {
                // Many calls give every variant a chance to appear; Distinct and OrderBy then
                // compare only which clips were heard, not their order or counts.
                for (int i = 0; i < 300; i++) source.PlayOneShot(hammer);
            });
            Assert.Equal(new[] { "armatura1", "armatura2", "armatura3" }, LoadedPlugin.Played(heard).Distinct().OrderBy(n => n));
            // The caller's volumeScale of 0.5 is kept on the replacement.
            Assert.Contains("plays one shot 'smesharikibegin' volume=0.5", LoadedPlugin.Heard(() => source.PlayOneShot(new AudioClip { name = "headman chase begin" }, 0.5f)));
        }

        [Fact]
        public void EveryOtherPlayIsSwappedFromTheFirstAndTheRestLeftAsTheyAre()
        {
            Plugin.playbackCounters.TryRemove("loading ui rev up", out _);
            var source = LoadedPlugin.Source("loading ui rev up");
            var clip = source.clip;

            string heard = LoadedPlugin.Heard(() =>
            {
                // Three plays of the same clip give swapped, left as it is, swapped.
                for (int i = 0; i < 3; i++) source.PlayOneShot(clip);
            });
            Assert.Equal(new[] { "vstroiku", "loading ui rev up", "vstroiku" }, LoadedPlugin.Played(heard));
        }

        [Fact]
        public void CyclingRulesGoInOrderAndWrap()
        {
            Plugin.playbackCounters.TryRemove("trap musicbox music", out _);
            Plugin.playbackCounters.TryRemove("extraction point surplus spawn", out _);

            // FirstPlayed makes a new source each time, so the position is kept per clip name:
            // nine clips, and the tenth play wraps to the first; below, six clips and the seventh
            // wraps.
            Assert.Equal(
                new[] { "9mm", "autist", "daleko", "daymne", "podomnoy", "sinyak", "vodila", "yapotyanu", "zerkalo", "9mm" },
                Enumerable.Range(0, 10).Select(_ => LoadedPlugin.FirstPlayed("trap musicbox music")));
            Assert.Equal(
                new[] { "herecomes", "platina01", "abba", "platina02", "gimmetheloot", "instasamka", "herecomes" },
                Enumerable.Range(0, 7).Select(_ => LoadedPlugin.FirstPlayed("extraction point surplus spawn")));
        }

        [Fact]
        public void SpinnyMusicPlaysTheJackpotWhenTheWheelStopsOnBlack()
        {
            var spinny = new GameObject("spinny").AddComponent<EnemySpinny>();
            try
            {
                // A rotation of 60 gives the jackpot clip; 100 gives the other one.
                spinny.GetAndSyncRandomRotationRPC(60f);
                Assert.Equal("jackpot", LoadedPlugin.FirstPlayed("enemy spinny music"));
                spinny.GetAndSyncRandomRotationRPC(100f);
                Assert.Equal("esli_hochesh", LoadedPlugin.FirstPlayed("enemy spinny music"));
            }
            finally
            {
                // Destroyed even on failure, so the later steps and other tests run with no
                // EnemySpinny in the scene.
                UnityEngine.Object.Destroy(spinny.gameObject);
            }

            // With no wheel to read, the rule logs that EnemySpinny is missing and still plays
            // esli_hochesh.
            string heard = LoadedPlugin.Heard(LoadedPlugin.Source("enemy spinny music").Play);
            Assert.Equal("esli_hochesh", LoadedPlugin.Played(heard)[0]);
            Assert.Contains("EnemySpinny not found", heard);
        }
    }
}
