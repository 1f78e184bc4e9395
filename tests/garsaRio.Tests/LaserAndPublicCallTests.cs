/*
 * Checks the plug-in's behaviour outside plain clip swaps. A laser hurting the player plays
 * 'naiden' at the beamer's centre, with a wider reach than the laser source's own and at most once
 * a second. The static Plugin calls that play a clip or look one up by name return the cached
 * clips.
 */
using UnityEngine;
using Xunit;

namespace garsaRio.Tests
{
    [Collection("plugin")]
    public class LaserAndPublicCallTests
    {
        public LaserAndPublicCallTests(LoadedPlugin plugin)
        {
        }

        [Fact]
        public void LaserHurtPlaysNaidenAtTheBeamerAtMostOnceASecond()
        {
            var enemy = new GameObject("beamer").AddComponent<Enemy>();
            enemy.CenterTransform = new GameObject("beamer centre").transform;
            enemy.CenterTransform.position = new Vector3(3f, 1f, -2f);
            var laser = new GameObject("beamer laser");
            laser.AddComponent<AudioSource>().maxDistance = 25f;
            var beamer = enemy.gameObject.AddComponent<EnemyBeamer>();
            beamer.enemy = enemy;
            beamer.laser = laser.AddComponent<SemiLaser>();
            var hurtCollider = new GameObject("laser hurt collider").AddComponent<HurtCollider>();
            hurtCollider.transform.parent = laser.transform;
            var player = new GameObject("player").AddComponent<PlayerHealth>();

            // The sound is placed at the centre transform's (3, 1, -2), not at the laser object,
            // and reports maxDistance=50 where the laser's source was given 25.
            Assert.Contains("plays 'naiden' volume=1 pitch=1 mute=False at (3, 1, -2) maxDistance=50", LoadedPlugin.Heard(() => hurtCollider.PlayerHurt(player)));
            Time.Pass(0.5f);
            // Half a second after the first hurt, a second hurt is silent.
            Assert.DoesNotContain("naiden", LoadedPlugin.Heard(() => hurtCollider.PlayerHurt(player)));
            Time.Pass(0.6f);
            Assert.Contains("plays 'naiden'", LoadedPlugin.Heard(() => hurtCollider.PlayerHurt(player)));
            // Another 1.1 s lets the next sound through. The hurt below comes straight from
            // PlayerHealth.Hurt with the laser object as the hurter, and the HurtCollider call
            // right after it stays silent, so both paths share the one-second limit.
            Time.Pass(1.1f);
            Assert.Contains("plays 'naiden' volume=1 pitch=1 mute=False at (3, 1, -2) maxDistance=50", LoadedPlugin.Heard(() => player.Hurt(5, laser)));
            Assert.DoesNotContain("naiden", LoadedPlugin.Heard(() => hurtCollider.PlayerHurt(player)));
        }

        [Fact]
        public void PublicCallsPlayAndLookUpClips()
        {
            // PlaySound uses a source named Audio_ plus the clip name and reports the given 0.5 as
            // its volume.
            Assert.Contains("Audio_bing plays 'bing' volume=0.5", LoadedPlugin.Heard(() => Plugin.PlaySound("bing", 0.5f)));
            Assert.Contains("Audio_bing plays 'bing' volume=1 pitch=1 mute=False at (1, 2, 3) maxDistance=500", LoadedPlugin.Heard(() => Plugin.PlaySoundAtPosition("bing", new Vector3(1f, 2f, 3f))));

            // An unknown name gives null and logs the cache miss.
            Assert.Contains("Audio clip not found in cache: no such clip", LoadedPlugin.Heard(() => Assert.Null(Plugin.GetAudioClip("no such clip"))));
            // The replacement for 'headman chase begin' is the same cached clip object as
            // 'smesharikibegin'.
            Assert.Same(Plugin.GetAudioClip("smesharikibegin"), Plugin.GetReplacedSound("headman chase begin"));
            Assert.True(Plugin.HasReplacedSound("headman chase begin"));
            Assert.IsType<SimpleSoundReplacement>(Plugin.GetReplacementType("headman chase begin"));
        }
    }
}
