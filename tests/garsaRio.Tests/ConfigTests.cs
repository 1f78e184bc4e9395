/*
 * Checks that the plug-in's config entries steer replacement while the game runs. Switching all
 * sound off, or switching the crazy-frog group off, leaves the game's clip as it is. The hunter
 * shot type picks the shot clip, and the debug switch adds [DebugAudio] log lines. Each test sets
 * a static Value and puts it back in a finally block, because every class in the "plugin"
 * collection shares one loaded plug-in fixture.
 */
using UnityEngine;
using Xunit;

namespace garsaRio.Tests
{
    [Collection("plugin")]
    public class ConfigTests
    {
        public ConfigTests(LoadedPlugin plugin)
        {
        }

        /// <summary>
        /// Heard is given the Play method of the source named after the clip, so the check reads
        /// what playing that clip logs.
        /// </summary>
        private static string Heard(string clipName) => LoadedPlugin.Heard(LoadedPlugin.Source(clipName).Play);

        [Fact]
        public void SwitchedOffSoundsAndGroupsLeaveTheirClipsAlone()
        {
            Plugin.ConfigSound.Value = false;
            try
            {
                Assert.Equal("headman chase begin", LoadedPlugin.FirstPlayed("headman chase begin"));
            }
            finally
            {
                Plugin.ConfigSound.Value = true;
            }

            Plugin.ConfigEnableCrazyFrog.Value = false;
            try
            {
                Assert.Equal("enemy tumbler hurt01", LoadedPlugin.FirstPlayed("enemy tumbler hurt01"));
            }
            finally
            {
                Plugin.ConfigEnableCrazyFrog.Value = true;
            }
            // With the group back on, the same hurt sound becomes 'bing', which shows that the
            // unchanged name above came from the switch.
            Assert.Equal("bing", LoadedPlugin.FirstPlayed("enemy tumbler hurt01"));
        }

        [Fact]
        public void HunterShotTypePicksTheShot()
        {
            Plugin.HunterShotType.Value = "kraber";
            try
            {
                Assert.Equal("kraber shot", LoadedPlugin.FirstPlayed("enemy hunter shoot"));
            }
            finally
            {
                Plugin.HunterShotType.Value = "standard";
            }
            Assert.Equal("enemy hunter shoot", LoadedPlugin.FirstPlayed("enemy hunter shoot"));
        }

        [Fact]
        public void DebugAudioLogsWhatThePatchesDo()
        {
            // Before the switch is set, a plain play logs nothing tagged [DebugAudio], relying on
            // the default false that LoadTests finds in the config file.
            Assert.DoesNotContain("[DebugAudio]", Heard("bing"));
            Plugin.DebugAudio.Value = true;
            try
            {
                Assert.Contains("[DebugAudio] PlayPrefix called", Heard("bing"));
            }
            finally
            {
                Plugin.DebugAudio.Value = false;
            }
        }
    }
}
