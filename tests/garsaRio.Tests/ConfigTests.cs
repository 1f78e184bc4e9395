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

        private static string Heard(string clipName) => LoadedPlugin.Heard(LoadedPlugin.Source(clipName).Play);

        [Fact]
        public void SwitchedOffSoundsAndGroupsLeaveTheirClipsAlone()
        {
            Plugin.ConfigSound.Value = false;
            try
            {
                Assert.Equal("headman chase begin", LoadedPlugin.Played(Heard("headman chase begin"))[0]);
            }
            finally
            {
                Plugin.ConfigSound.Value = true;
            }

            Plugin.ConfigEnableCrazyFrog.Value = false;
            try
            {
                Assert.Equal("enemy tumbler hurt01", LoadedPlugin.Played(Heard("enemy tumbler hurt01"))[0]);
            }
            finally
            {
                Plugin.ConfigEnableCrazyFrog.Value = true;
            }
            Assert.Equal("bing", LoadedPlugin.Played(Heard("enemy tumbler hurt01"))[0]);
        }

        [Fact]
        public void HunterShotTypePicksTheShot()
        {
            Plugin.HunterShotType.Value = "kraber";
            try
            {
                Assert.Equal("kraber shot", LoadedPlugin.Played(Heard("enemy hunter shoot"))[0]);
            }
            finally
            {
                Plugin.HunterShotType.Value = "standard";
            }
            Assert.Equal("enemy hunter shoot", LoadedPlugin.Played(Heard("enemy hunter shoot"))[0]);
        }

        [Fact]
        public void DebugAudioLogsWhatThePatchesDo()
        {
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
