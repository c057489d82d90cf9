/*
 * Checks Rey's defensive and movement skills and the clips that drive her rig. Each test spawns
 * her with a chosen utility or secondary variant and issues timed inputs and enemy attacks. It
 * then reads positions, velocities, buffs, skill stock and state names. Several tests lean on her
 * base armor of 10 and on fifty ticks to a second.
 */
using RoR2;
using Shadow.RayRisk;
using UnityEngine;
using Xunit;

namespace RayRisk.Tests
{
    /// <summary>Guarding, dashing, evading, jumping, wall running, clips.</summary>
    public sealed class MoveTests : Scene
    {
        /// <summary>
        /// The rig component under her model; its CurrentClip is null when no clip plays.
        /// </summary>
        ReyHenryModel Rig => Rey.modelLocator.modelTransform.GetComponentInChildren<ReyHenryModel>();

        [Fact]
        public void BlockStopsHitsFromTheFrontAndMostFromBehind()
        {
            Run("spawn secondary 3", "enemy Lemurian 0 1 3", "enemy Lemurian 0 1 -3", "tick 2", "hold secondary", "tick 30");
            Assert.Equal("ReyBlock", State(Rey, "Weapon"));
            Run("attack Lemurian 50");
            Assert.Equal(120f, Health(Rey));
            Run("attack Lemurian2 50");
            // From behind, 20% of 50 gets through, which is 10; armor of 10 scales that by 100/110
            // to about 9.09, leaving about 110.91.
            Assert.Equal(120f - 50f * 0.2f * 100f / 110f, Health(Rey), 2);
            Assert.Equal("GenericCharacterMain", State(Enemy(), "Body"));
            Run("tick 1");
            // One tick later two GUI elements are drawn, the second in the blue block colour.
            Assert.Equal(2, GUI.Drawn.Count);
            Assert.EndsWith("in RGBA(0.350, 0.750, 1.000, 0.900)", GUI.Drawn[1]);
            Run("release secondary", "tick 10");
            Assert.Equal("Idle", State(Rey, "Weapon"));
            Run("attack Lemurian 50");
            Assert.True(Health(Rey) < 70f);
        }

        [Fact]
        public void ForceDashBurstsUntouchableThrowsEnemiesAndSlides()
        {
            Run("spawn", "enemy Lemurian 0 1 12", "tick 2", "press utility", "tick 3");
            Assert.Equal("ForceDash", State(Rey, "Body"));
            Assert.Equal(1, Buff(Rey, "HiddenInvincibility"));
            Run("attack Lemurian 50");
            Assert.Equal(120f, Health(Rey));
            Run("tick 10");
            Assert.Equal("ForceDashSlide", State(Rey, "Body"));
            // By the slide she has covered the burst's 46 × 0.18 = 8.28 m, plus up to 1 m more.
            Assert.InRange(Rey.transform.position.z, 46f * 0.18f, 46f * 0.18f + 1f);
            // The Lemurian 12 m ahead is thrown onward along positive z.
            Assert.True(Enemy().characterMotor.velocity.z > 10f);
            Assert.Contains("RayRiskAfterimage", Status("scene:"));
            Run("tick 20");
            Assert.Equal("GenericCharacterMain", State(Rey, "Body"));
            Assert.Equal(0, Buff(Rey, "HiddenInvincibility"));
            // The slide carries her on from the burst.
            Assert.True(Rey.transform.position.z > 46f * 0.18f + 0.8f);
        }

        [Fact]
        public void EvadeStepsBackUntouchableWithTwoCharges()
        {
            // Two charges: each step spends one and moves her 4 m back. Thirty ticks do not
            // recharge one, so a third press moves her nowhere.
            Run("spawn utility 1", "tick 2", "press utility", "tick 3");
            Assert.Equal("ReyEvade", State(Rey, "Body"));
            Assert.Equal(1, Buff(Rey, "HiddenInvincibility"));
            Assert.Equal(1, Rey.skillLocator.utility.stock);
            Run("tick 30");
            Assert.Equal(-4f, Rey.transform.position.z, 2);
            Assert.Equal(0, Buff(Rey, "HiddenInvincibility"));
            Run("press utility", "tick 30");
            Assert.Equal(-8f, Rey.transform.position.z, 2);
            Assert.Equal(0, Rey.skillLocator.utility.stock);
            Run("press utility", "tick 30");
            Assert.Equal(-8f, Rey.transform.position.z, 2);
        }

        [Fact]
        public void DashStrikeLungesAndCutsThroughUntouchable()
        {
            Run("spawn utility 2", "enemy Golem 0 1 6", "tick 2", "press utility", "tick 3");
            Assert.Equal("ReyDashStrike", State(Rey, "Body"));
            Assert.Equal(1, Buff(Rey, "HiddenInvincibility"));
            Run("tick 30");
            // She ends past the Golem at 6 m, beyond 11 m, after one hit of 12 × 2.8 = 33.6.
            Assert.True(Rey.transform.position.z > 11f);
            Assert.Equal(1, Hits(Enemy("Golem")));
            Assert.Equal(12f * 2.8f, Dealt(Enemy("Golem")), 2);
            Assert.Equal(0, Buff(Rey, "HiddenInvincibility"));
        }

        [Fact]
        public void AirJumpFlipsAndASkillGivesItBack()
        {
            // Writes a clip file so the airborne second jump has a flip to play; the grounded
            // first jump plays none.
            ClipFile("kal_flip.clip", Clip("hero_ForceFlip_Forward", 5));
            Run("spawn", "tick 2", "press jump", "tick 5");
            Assert.Null(Rig.CurrentClip);
            Run("press jump", "tick 1");
            Assert.Equal(2, Rey.characterMotor.jumpCount);
            Assert.Equal("hero_ForceFlip_Forward", Rig.CurrentClip?.name);
            // Force Push, the default secondary, has a cooldown: used in the air it refunds the air jump.
            Run("press secondary", "tick 1");
            // Using the skill in the air lowers jumpCount from 2 to 1, allowing one more air jump.
            Assert.Equal(1, Rey.characterMotor.jumpCount);
            Run("tick 10", "press jump", "tick 1");
            Assert.Equal(2, Rey.characterMotor.jumpCount);
            Assert.True(Rey.characterMotor.velocity.y > 10f);
        }

        [Fact]
        public void WallRunRidesAlongAWall()
        {
            // Running at 7 m/s beside a wall on her left, she jumps: the run takes her at 1.35 times
            // her sprint speed along the wall (a plain jump keeps 7 m/s), and holds her climb low:
            // 0.8 s on she is under 5 m up, where a plain jump would be nearly 10 m up.
            Run("spawn", "wall 1.3 5 30 0.2 10 80", "move 0 0 1", "tick 30", "press jump", "tick 10");
            // Ten ticks after the jump, her speed along the wall must exceed 12 m/s; thirty more
            // make the 0.8 s at which her height is checked.
            Assert.True(Rey.characterMotor.velocity.z > 12f);
            Run("tick 30");
            Assert.True(Rey.transform.position.y < 5f);
        }

        [Fact]
        public void LocalClipsDriveEvadeAndChainARoll()
        {
            ClipFile("kal_evade.clip", Clip("hero_Evade_Back", 7, rooted: 7, step: new Vector3(0f, 0f, -0.5f)),
                Clip("hero_Roll_Back", 7, rooted: 7, step: new Vector3(0f, 0f, -1f)));
            // The step follows the clip's root until 85% of its 0.6 s: 0.51 s at 5 m/s backward.
            Run("spawn utility 1", "tick 2", "press utility", "tick 30");
            // -0.5 × 10 × 0.6 × 0.85 = -2.55 m.
            Assert.Equal(-0.5f * 10f * 0.6f * 0.85f, Rey.transform.position.z, 1);

            // Pressed again during a step, she rolls on.
            Run("tick 10", "press utility", "tick 6", "press utility", "tick 1");
            var roll = Assert.IsType<ReyEvade>(EntityStateMachine.FindByCustomName(Rey.gameObject, "Body").state);
            Assert.True(roll.isRoll);
            Assert.Equal("hero_Roll_Back", Rig.CurrentClip?.name);
            Assert.Contains("Play_commando_shift", Util.PlayedSounds);
        }
    }
}
