/*
 * Checks the Force skills that channel or strike from above, and the stun buff that raises damage
 * taken. Each test spawns Rey with a special or primary variant and places enemies at set
 * distances. It then counts hits and damage after fixed ticks. A farther enemy in most tests marks
 * the edge of each skill's reach.
 */
using RoR2;
using Xunit;

namespace RayRisk.Tests
{
    /// <summary>The channelled and called-down Force skills, and the stun mark.</summary>
    public sealed class ForceTests : Scene
    {
        [Fact]
        public void LightningStrikeCallsFiveBoltsUnderTheCrosshair()
        {
            // Aimed toward the near Golem, all five bolts land on it and none on the one 25 m out;
            // each bolt is 12 × 3.5 = 42.
            Run("spawn special 0", "enemy Golem 0 1 10", "enemy Golem 0 1 25", "tick 2", "aim 0 -1 10", "press special", "tick 60");
            Assert.Equal(5, Hits(Enemy("Golem")));
            Assert.Equal(Marked(5, 12f * 3.5f), Dealt(Enemy("Golem")), 2);
            Assert.Equal(0, Hits(Enemy("Golem2")));
            Assert.Equal(5, Util.PlayedSounds.FindAll(s => s == "Play_item_proc_chain_lightning").Count);
        }

        [Fact]
        public void ForceStormLiftsAndHurtsAcrossItsRadius()
        {
            Run("spawn special 2", "enemy Golem 0 1 30", "enemy Golem 0 1 70", "tick 2", "press special", "tick 30");
            Assert.Equal("ForceStorm", State(Rey, "RayRiskForceChannel"));
            // Spawned at 1 m, the Golem must be lifted above 2 m within 30 ticks.
            Assert.True(Enemy("Golem").transform.position.y > 2f);
            Run("tick 240");
            // Twenty hits over 270 ticks at 15 each; the Golem at 70 m stays out of reach.
            Assert.Equal(20, Hits(Enemy("Golem")));
            Assert.Equal(Marked(20, 12f * 1.25f), Dealt(Enemy("Golem")), 1);
            Assert.Equal(0, Hits(Enemy("Golem2")));
        }

        [Fact]
        public void ForceMeditationHoldsEnemiesHovering()
        {
            Run("spawn special 5", "enemy Lemurian 0 1 10", "tick 2", "press special", "tick 100");
            // After 100 ticks the Lemurian hovers at 4 m, checked to the nearest whole metre.
            Assert.Equal(4f, Enemy().transform.position.y, 0);
            Run("tick 80");
            Assert.Equal(32, Hits(Enemy()));
            Assert.Equal(Marked(32, 12f * 0.06f), Dealt(Enemy()), 1);
        }

        [Fact]
        public void ForceChokeSuspendsAndChipsWithinDoubleRange()
        {
            Run("spawn special 6", "enemy Lemurian 0 1 100", "enemy Lemurian 0 1 170", "tick 2", "press special", "tick 60");
            Assert.True(Enemy().transform.position.y > 1.5f);
            Run("tick 70");
            Assert.Equal(120, Hits(Enemy()));
            Assert.Equal(Marked(120, 12f * 0.015f), Dealt(Enemy()), 1);
            Assert.Equal(0, Hits(Enemy("Lemurian2")));
        }

        [Fact]
        public void ForceStunMarkRaisesDamageTakenForASecond()
        {
            Run("spawn primary 3", "enemy Golem 0 1 5", "tick 2", "press primary", "tick 1");
            Assert.Equal(1, Buff(Enemy("Golem"), "RayRiskForceStunned"));
            Run("press primary", "tick 1");
            // The first hit is 24; the second lands while the mark is up and is raised by a
            // quarter to 30.
            Assert.Equal(24f + 24f * 1.25f, Dealt(Enemy("Golem")), 2);
            Run("tick 60");
            Assert.Equal(0, Buff(Enemy("Golem"), "RayRiskForceStunned"));
        }
    }
}
