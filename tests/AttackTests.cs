/*
 * Drives Rey's attack skills through scripted scenes. Each test spawns her with a chosen variant,
 * places enemies by position, then advances ticks and presses or holds inputs through Run. It then
 * checks hit counts, damage dealt, spawned effects and state names. Expected damage is her base
 * damage of 12 times each skill's coefficient, so a change to either shows up here.
 */
using RoR2;
using UnityEngine;
using Xunit;

namespace RayRisk.Tests
{
    /// <summary>The attacks, each pressed as the player would on the example's enemies.</summary>
    public sealed class AttackTests : Scene
    {
        [Fact]
        public void SaberSwingsTwice()
        {
            // The 35-tick gap lets the first swing end before the second press; two swings at 12 ×
            // 2.8 make 67.2.
            Run("spawn", "enemy Lemurian 0 1 2.5", "tick 2", "press primary", "tick 35", "press primary", "tick 60");
            Assert.Equal(2, Hits(Enemy()));
            Assert.Equal(2 * 12f * 2.8f, Dealt(Enemy()), 2);
        }

        [Fact]
        public void SaberComboHitsThreeTimesThenSlams()
        {
            // Only the sum of the three combo hits is fixed, at 3.5 times one swing: 117.6.
            Run("spawn primary 1", "enemy Golem 0 1 2.5", "tick 2", "press primary", "tick 35", "press primary", "tick 35", "press primary", "tick 80");
            Assert.Equal(3, Hits(Enemy("Golem")));
            Assert.Equal(12f * 2.8f * 3.5f, Dealt(Enemy("Golem")), 2);

            // Twelve metres up and aiming straight down, the next primary press becomes the slam
            // rather than another combo hit.
            Run("at 0 12 0", "aim 0 -1 0", "press primary", "tick 2");
            Assert.Equal("ReySaberSlam", State(Rey, "Weapon"));
            Run("tick 60");
            Assert.True(Rey.characterMotor.isGrounded);
            // The landing blast reaches the Golem beside her.
            Assert.Equal(4, Hits(Enemy("Golem")));
            Assert.Equal("GenericCharacterMain", State(Rey, "Body"));
        }

        [Fact]
        public void SpiritPunchFiresThreeShotsAndTheThirdExplodes()
        {
            Run("spawn primary 2", "enemy Golem 0 1 8", "tick 2", "press primary", "tick 30", "press primary", "tick 30", "press primary", "tick 60");
            Assert.Equal(3, EffectManager.Spawned.FindAll(e => e == "RayRiskWhiteSpiritPunchMuzzleFlashVFX").Count);
            // Every punch flashes, but exactly one explosion may spawn, so the first two shots
            // must not explode.
            Assert.Equal(new[] { "RayRiskWhiteSoulSearchExplosionVFX" }, EffectManager.Spawned.FindAll(e => e.Contains("Explosion")));
            // Two shots, then the finisher's blast, which falls off from its centre.
            Assert.Equal(3, Hits(Enemy("Golem")));
            // Two shots of 36 plus a blast of 42 to 54 give 114 to 126.
            Assert.InRange(Dealt(Enemy("Golem")), 12f * (3f + 3f + 3.5f), 12f * (3f + 3f + 4.5f));
        }

        [Theory]
        [InlineData("primary", 3)]
        [InlineData("secondary", 0)]
        [InlineData("special", 3)]
        public void ForcePushThrowsEnemiesOutward(string slot, int variant)
        {
            // The test takes Rey to stand at the origin, so each enemy's normalised position
            // points away from her; the second Lemurian is named Lemurian2.
            Run($"spawn {slot} {variant}", "enemy Lemurian 0 1 5", "enemy Lemurian -6 1 0", "tick 2", "press " + slot);
            foreach (string name in new[] { "Lemurian", "Lemurian2" })
            {
                CharacterBody enemy = Enemy(name);
                Vector3 outward = enemy.transform.position.normalized;
                Assert.True(Vector3.Dot(enemy.characterMotor.velocity, outward) > 20f, name + " flies outward");
                Assert.True(enemy.characterMotor.velocity.y > 0f);
                Assert.Equal(12f * 2f, Dealt(enemy), 2);
            }
        }

        [Theory]
        [InlineData("secondary", 1)]
        [InlineData("special", 4)]
        public void ForcePullDrawsTheEnemyIn(string slot, int variant)
        {
            // The Golem is about 8 m past the 2 m mark, so the pull comes to about 28 m/s toward
            // her, along negative z.
            Run($"spawn {slot} {variant}", "enemy Golem 0 1 10", "tick 2", "press " + slot);
            // 3.5 m/s for each metre past 2 m, less one step of ground friction.
            Assert.InRange(Enemy("Golem").characterMotor.velocity.z, -28f, -25f);
            Assert.Equal(12f * 1.5f, Dealt(Enemy("Golem")), 2);
        }

        [Fact]
        public void LightningPistolBoltJumpsToASecondEnemy()
        {
            Run("spawn secondary 4", "enemy Golem 0 1 10", "enemy Golem 4 1 14", "enemy Golem 0 1 -10", "tick 2", "press secondary", "tick 5");
            // The bolt hits the near Golem, then jumps about 5.7 m to Golem2; Golem3 is 20 m from
            // the first and is never reached.
            Assert.Equal(12f * 4f, Dealt(Enemy("Golem")), 2);
            Assert.Equal(12f * 4f, Dealt(Enemy("Golem2")), 2);
            Assert.Equal(0f, Dealt(Enemy("Golem3")));
        }

        [Theory]
        [InlineData("secondary", 2, "Weapon2", 4)]
        [InlineData("special", 1, "RayRiskForceChannel", 8)]
        public void ForceLightningPoursWhileHeldUpToItsLimit(string slot, int variant, string machine, int seconds)
        {
            // At fifty ticks a second the channel is still running five ticks short of its limit;
            // ten more ticks must leave it Idle.
            Run($"spawn {slot} {variant}", "enemy Golem 0 1 10", "tick 2", "hold " + slot, $"tick {seconds * 50 - 5}");
            Assert.StartsWith("ForceLightning", State(Rey, machine));
            Run("tick 10");
            Assert.Equal("Idle", State(Rey, machine));
            // Ten hits a second gives 40 for the four-second variant and 80 for the eight-second
            // one, at 3 each.
            Assert.Equal(seconds * 10, Hits(Enemy("Golem")));
            Assert.Equal(Marked(seconds * 10, 12f * 0.25f), Dealt(Enemy("Golem")), 1);
        }
    }
}
