/*
 * Drives a scripted scene, inherited from Scene, through text commands such as spawn, enemy, tick,
 * press and hold, then checks buffs, entity states, hit counts and damage dealt. Most tests first
 * set a plugin option with Set, then build the scene and run it for a number of ticks. The clip
 * tests are different: they write clip files with ClipFile and read back what ReyClips parsed. Two
 * tests use reflection to reach private members: the cast direction field and the CrosshairTargets
 * method.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using RoR2;
using Shadow.RayRisk;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace RayRisk.Tests
{
    /// <summary>The rules the skills rest on, each at and around its edges.</summary>
    public sealed class RuleTests : Scene
    {
        // At 1000 a level, level n costs 1000 n (n + 1) / 2 in all: 1000, 3000, ... 55000 for ten, the cap.
        // At 0 a level every level costs nothing, so any total is the cap.
        [Theory]
        [InlineData(999d, 0, "(99% to next)")]
        [InlineData(1000d, 1, "(0% to next)")]
        [InlineData(54999d, 9, "(99% to next)")]
        [InlineData(55000d, 10, "(max)")]
        [InlineData(1e9d, 10, "(max)")]
        [InlineData(1d, 10, "(max)", 0f)]
        public void ForceGrowthCostsGrowByOneStepPerLevelUpToTen(double total, int level, string progress, float perLevel = 1000f)
        {
            // The default perLevel of 1000 gives the cost table in the comment above. The last row
            // passes 0, so a total of 1 already reaches the cap.
            Set(Plugin.DamagePerForceLevel, perLevel);
            Run("spawn", "enemy Golem 0 1 30", "tick 1");
            // The running total on Rey's master, brought to the mark by one last point of damage.
            ForceDamageRecord.For(Rey.master).Total = total - 1d;
            // One point of damage from Rey lifts the total to exactly `total`. For example, 999 -
            // 1 = 998 plus 1 gives 999, which is 99% of the first 1000, so the level stays 0.
            Enemy("Golem").healthComponent.TakeDamage(new DamageInfo { attacker = Rey.gameObject, damage = 1f, position = Enemy("Golem").corePosition });
            Run("tick 1");
            Assert.Equal(level, Buff(Rey, "RayRiskForceLevel"));
            Assert.Contains($"Force Lv. {level}  <color=#BBBBBB>{progress}</color>", Status("hud:"));
            // Damage grows by 10% of the base 12 per level, so level 10 gives 24.
            Assert.Equal(12f * (1f + level * 0.1f), Rey.damage, 3);
        }

        // A bad line anywhere (a short row, a short header, a number that is none) drops the file.
        [Theory]
        [InlineData(3, null, 3)]
        [InlineData(2, null, 0)]
        [InlineData(4, "0 1 0 0 1 0", 0)]
        [InlineData(3, "clip short", 0)]
        [InlineData(3, "clip bad 2 ten 0 1", 0)]
        public void SaberComboTakesThreeSwingsOnlyFromAWholeFile(int swings, string badLine, int kept)
        {
            // Only the first of the generated clips carries the bad line. One broken clip is
            // enough to drop every swing in the file.
            ClipFile(ReyClips.FileName, Enumerable.Range(0, swings).Select(i => Clip("swing" + i, 4, extra: i == 0 ? badLine : null)).ToArray());
            // A null Combo counts as zero swings kept.
            Assert.Equal(kept, ReyClips.Combo?.Length ?? 0);
        }

        /// <summary>
        /// All four rows carry a root when rooted is 4. With three of the four rooted, the clip
        /// loads without a root.
        /// </summary>
        [Theory]
        [InlineData(4, true)]
        [InlineData(3, false)]
        public void ClipRootIsKeptOnlyWhenEveryRowHasOne(int rooted, bool kept)
        {
            ClipFile(ReyClips.BlockFileName, Clip(ReyClips.BlockHold, 4, rooted: rooted, step: Vector3.forward));
            Assert.Equal(kept, ReyClips.BlockClip(ReyClips.BlockHold).root != null);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void BlockClipsNeedTheirHoldPose(bool withHold)
        {
            // Passing an empty string in place of the hold clip leaves the file with only the
            // enter clip.
            ClipFile(ReyClips.BlockFileName, Clip(ReyClips.BlockEnter, 3), withHold ? Clip(ReyClips.BlockHold, 3) : "");
            Assert.Equal(withHold, ReyClips.BlockClip(ReyClips.BlockEnter) != null);
        }

        /// <summary>
        /// A clip with no net step is dropped. Here only the sideways roll, not the sideways step,
        /// gains a mirrored copy.
        /// </summary>
        [Theory]
        [InlineData("hero_Roll_L", 1f, 1f, 2)]
        [InlineData("hero_Roll_F", 0f, 1f, 1)]
        [InlineData("hero_Step_L", 1f, 1f, 1)]
        [InlineData("hero_Roll_Still", 0f, 0f, 0)]
        public void EvadeKeepsTravellingClipsAndMirrorsSidewaysRolls(string name, float sideways, float forward, int count)
        {
            ClipFile(ReyClips.EvadeFileName, Clip(name, 4, rooted: 4, step: new Vector3(sideways, 0f, forward)));
            ReyClip[] evades = ReyClips.Evades ?? new ReyClip[0];
            Assert.Equal(count, evades.Length);
            if (count < 2) return;
            Assert.Equal(name + "_Mirrored", evades[1].name);
            // Four rooted rows each stepping (1, 0, 1) travel three steps, (3, 0, 3). The mirrored
            // copy negates x.
            Assert.Equal(new Vector3(-3f, 0f, 3f), evades[1].NetMove);
        }

        [Theory]
        [InlineData(-1f, 0f, 1f, 0f, 0f)]
        [InlineData(0.05f, 0.5f, 0.7071f, 0.7071f, 0f)]
        [InlineData(5f, 3f, 0f, 0f, 1f)]
        public void ClipSamplingHoldsItsEndsAndBlendsBetweenFrames(float time, float rootZ, float x, float y, float z)
        {
            // Four frames at 10 fps sit 0.1 s apart, and root z equals the frame index. At -1 s
            // both values hold frame 0 and at 5 s they hold frame 3. At 0.05 s they are halfway
            // between frames 0 and 1: root z is 0.5, and the blade lies between right and up at
            // unit length (0.7071, 0.7071).
            Vector3[] directions = { Vector3.right, Vector3.up, Vector3.up, Vector3.forward };
            var clip = new ReyClip
            {
                name = "sample", fps = 10f,
                frames = directions.Select(d => Enumerable.Repeat(d, ReyClip.SegmentCount).ToArray()).ToArray(),
                root = Enumerable.Range(0, 4).Select(i => new Vector3(0f, 0f, i)).ToArray()
            };
            Assert.Equal(rootZ, clip.RootAt(time).z, 4);
            Vector3 segment = clip.Sample(time, ReyClip.Blade);
            Assert.Equal(x, segment.x, 3);
            Assert.Equal(y, segment.y, 3);
            Assert.Equal(z, segment.z, 3);
        }

        // Aim directions between about 0.03 and 2 long are taken, normalised; any other is dropped.
        [Theory]
        [InlineData(0f, 0.1f, 0f, true)]
        [InlineData(1.9f, 0f, 0f, true)]
        [InlineData(0f, 0f, 0.03f, false)]
        [InlineData(0f, 0f, 2.5f, false)]
        [InlineData(float.NaN, 0f, 1f, false)]
        public void AimedForceStatesRejectUnusableAims(float x, float y, float z, bool kept)
        {
            // The serialized vector is the aim direction that OnDeserialize reads. For example,
            // 0.03 is too short and 2.5 too long, and both leave a zero direction. A length of 1.9
            // is kept and normalised.
            var writer = new NetworkWriter();
            writer.Write(new Vector3(x, y, z));
            var dash = new ForceDash();
            dash.OnDeserialize(new NetworkReader(writer.ToArray()));
            // castDirection is private on the AimedForceState base, so it is read by reflection.
            var direction = (Vector3)typeof(AimedForceState).GetField("castDirection", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(dash);
            Assert.Equal(kept ? new Vector3(x, y, z).normalized : Vector3.zero, direction);
        }

        // The camera's offset must be within 100 m and its forward usable, or the cast finds no one.
        [Theory]
        [InlineData(0f, 0f, 0f, 1f, 1)]
        [InlineData(0f, 0f, -5f, 5f, 1)]
        [InlineData(0f, 0f, -150f, 1f, 0)]
        [InlineData(float.NaN, 0f, 0f, 1f, 0)]
        [InlineData(0f, 0f, 0f, 0f, 0)]
        public void ForceCastsRejectUnusableCameraViews(float offsetX, float offsetY, float offsetZ, float forward, int targets)
        {
            Run("spawn", "enemy Golem 0 1 10", "tick 2");
            // The writes follow the order the cast reads them: aim, camera offset, then camera
            // forward. A forward of length 5 passes, while a zero forward, a NaN offset or an
            // offset 150 m away yields no targets.
            var writer = new NetworkWriter();
            writer.Write(Vector3.forward);
            writer.Write(new Vector3(offsetX, offsetY, offsetZ));
            writer.Write(new Vector3(0f, 0f, forward));
            // Assigning outer ties the pull to Rey's Weapon state machine before it is
            // deserialized.
            var pull = new ForcePull { outer = EntityStateMachine.FindByCustomName(Rey.gameObject, "Weapon") };
            pull.OnDeserialize(new NetworkReader(writer.ToArray()));
            // The private CrosshairTargets is called with a ray from Rey straight ahead and a
            // range of 80 m. The Golem 10 m ahead is inside that range.
            var found = (List<HurtBox>)typeof(ForceCast).GetMethod("CrosshairTargets", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(pull, new object[] { new Ray(Rey.transform.position, Vector3.forward), 80f });
            Assert.Equal(targets, found.Count);
        }

        // A Lemurian 5 m in front, another 3 m behind; the parry window is the guard's first 0.3 s
        // (15 ticks) and the gauge breaks after about 2.7 s of guard.
        [Theory]
        [InlineData(30, "attack Lemurian 50", 0f, false, false)]
        [InlineData(30, "attack Lemurian2 50", 0.2f, false, false)]
        [InlineData(5, "attack Lemurian 50", 0f, true, false)]
        [InlineData(5, "attack Lemurian2 50", 0.2f, false, false)]
        [InlineData(5, "shoot Lemurian", 0f, false, true)]
        [InlineData(30, "shoot Lemurian", 0f, false, false)]
        [InlineData(160, "attack Lemurian 50", 1f, false, false)]
        public void BlockJudgesEachHitBySideParryWindowAndGauge(int ticks, string hit, float share, bool stunned, bool shotBack)
        {
            // The rows cover each case. A front hit after 30 ticks is fully blocked. A front hit
            // after 5 ticks, inside the parry window, stuns the attacker. A hit from behind always
            // lets 20% through. A shot inside the window is sent back for 11. After 160 ticks the
            // gauge has broken, so the whole hit lands.
            Run("spawn secondary 3", "enemy Lemurian 0 1 5", "enemy Lemurian 0 1 -3", "tick 2", "hold secondary", $"tick {ticks}", hit, "tick 20");
            // Every expected share of the 50 damage is scaled by 100/110. A full hit is about
            // 45.45.
            Assert.Equal(50f * share * 100f / 110f, Dealt(Rey), 2);
            Assert.Equal(stunned, State(Enemy(), "Body") == "StunState");
            Assert.Equal(shotBack ? 11f : 0f, Dealt(Enemy()), 2);
        }

        [Fact]
        public void BlockGaugeBreaksWhenEmptyAndComesBackOnceRefilled()
        {
            // Holding for 140 ticks empties the gauge and drops the block to Idle. The gauge is
            // the second of three drawn items and is painted red.
            Run("spawn secondary 3", "tick 2", "hold secondary", "tick 140");
            Assert.Equal("Idle", State(Rey, "Weapon"));
            Assert.Equal(3, GUI.Drawn.Count);
            Assert.EndsWith("in RGBA(0.900, 0.200, 0.150, 0.900)", GUI.Drawn[1]);
            // Forty ticks after release the gauge is still short, so the press is refused. After
            // 70 more ticks the block starts again.
            Run("release secondary", "tick 40", "press secondary", "tick 1");
            Assert.Equal("Idle", State(Rey, "Weapon"));
            Run("tick 70", "press secondary", "tick 1");
            Assert.Equal("ReyBlock", State(Rey, "Weapon"));
        }

        // Choke pulses 120 times; a MaxTargets of 0 stops the pulses.
        [Theory]
        [InlineData(8, 3)]
        [InlineData(2, 2)]
        [InlineData(0, 0)]
        public void ForceChannelsStrikeAtMostMaxTargetsEachPulse(int maxTargets, int struck)
        {
            Set(Plugin.MaxTargets, maxTargets);
            // There are three Lemurians, so a MaxTargets of 8 still strikes only three. The 125
            // ticks cover the whole channel.
            Run("spawn special 6", "enemy Lemurian 0 1 10", "enemy Lemurian 5 1 10", "enemy Lemurian -5 1 10", "tick 2", "press special", "tick 125");
            int[] hits = Host.Enemies.Values.Select(Hits).ToArray();
            // Each struck enemy takes exactly 120 hits, and the sum rules out stray or partial
            // pulses.
            Assert.Equal(struck, hits.Count(h => h == 120));
            Assert.Equal(struck * 120, hits.Sum());
        }

        // Golems at each "x y z" in turn: the bolt takes the one nearest the crosshair (straight
        // ahead), not the one nearest Rey, and jumps on only to an enemy within 25 m of it.
        [Theory]
        [InlineData("0 1 20, 4 1 4, 0 1 24", "1 0 1")]
        [InlineData("0 1 10, 10 1 40", "1 0")]
        public void LightningPistolBoltsTheEnemyNearestTheCrosshairThenJumpsWithinRange(string golems, string hits)
        {
            Run("spawn secondary 4");
            // In the second row the Golem at (10, 1, 40) is about 31.6 m from the first target at
            // (0, 1, 10). That is beyond 25 m, so the bolt does not jump to it. In the first row
            // the Golem at (0, 1, 24) is 4 m from the first target.
            foreach (string golem in golems.Split(", ")) Run("enemy Golem " + golem);
            Run("tick 2", "press secondary", "tick 5");
            Assert.Equal(hits, string.Join(" ", Host.Enemies.Values.Select(Hits)));
        }

        // Held 1 s and let go: ten pulses, each on the three enemies nearest the crosshair
        // (ForceLightningTargets), so the fourth, farthest off it, is spared.
        [Fact]
        public void ForceLightningEndsOnReleaseAndStrikesAtMostItsTargets()
        {
            // At 50 ticks a second, the hold lasts 1 s. The Golem at x = 4 is the farthest off the
            // crosshair.
            Run("spawn special 1", "enemy Golem -1 1 10", "enemy Golem 0 1 10", "enemy Golem 1 1 10", "enemy Golem 4 1 10", "tick 2", "hold special", "tick 50", "release special", "tick 50");
            Assert.Equal("Idle", State(Rey, "RayRiskForceChannel"));
            Assert.Equal("10 10 10 0", string.Join(" ", Host.Enemies.Values.Select(Hits)));
        }

        // A swing that lands in the air hops her up (4 m/s with no air clip) instead of letting her fall.
        [Fact]
        public void SaberComboHopsOnItsFirstHitInTheAir()
        {
            // Placing her 3 m up puts her in the air, with the Golem 2.5 m ahead.
            Run("spawn primary 1", "enemy Golem 0 1 2.5", "tick 2", "at 0 3 0", "press primary", "tick 15");
            Assert.Equal(1, Hits(Enemy("Golem")));
            Assert.True(Rey.characterMotor.velocity.y > 0f);
        }

        [Theory]
        [InlineData(5f, false, true)]
        [InlineData(7f, false, false)]
        [InlineData(0f, true, false)]
        public void ForcePullReachesOnlyVisibleEnemiesWithinSixDegrees(float degrees, bool wall, bool pulled)
        {
            float angle = degrees * Mathf.Deg2Rad;
            // The Golem stands 10 m away at the given angle off forward.
            // FormattableString.Invariant keeps the decimal point fixed whatever the culture.
            Run("spawn secondary 1", FormattableString.Invariant($"enemy Golem {10f * Mathf.Sin(angle)} 1 {10f * Mathf.Cos(angle)}"));
            // The wall stands between Rey and the Golem placed straight ahead.
            if (wall) Run("wall 0 1 5 4 4 0.5");
            Run("tick 2", "press secondary", "tick 1");
            Assert.Equal(pulled ? 1 : 0, Hits(Enemy("Golem")));
            // A pulled Golem moves back toward Rey at more than 1 m/s.
            Assert.Equal(pulled, Enemy("Golem").characterMotor.velocity.z < -1f);
        }

        [Theory]
        [InlineData(6f, true)]
        [InlineData(40f, false)]
        public void ForceDashTurnsEnemyShotsWithinItsRadius(float distance, bool turned)
        {
            // The Lemurian shoots at Rey and she then dashes. At 6 m the shot is turned: the
            // Lemurian takes 11 and Rey takes nothing.
            Run("spawn", FormattableString.Invariant($"enemy Lemurian 0 1 {distance}"), "tick 2", "aim 0 0 -1", "shoot Lemurian", "press utility", "tick 100");
            Assert.Equal(turned ? 11f : 0f, Dealt(Enemy()), 2);
            Assert.Equal(turned, Dealt(Rey) == 0f);
        }

        // Each Force hit clears and re-adds one mark of 1 s; the second push lands on the first mark.
        [Theory]
        [InlineData(1, 40, 1)]
        [InlineData(1, 60, 0)]
        [InlineData(2, 60, 1)]
        [InlineData(2, 90, 0)]
        public void ForceStunRefreshesOneMarkWithoutStacking(int pushes, int ticks, int marks)
        {
            // After the first push and 24 ticks, the Golem has taken 24 damage and holds one mark.
            // A second push adds 30 damage but leaves the mark count at one.
            Run("spawn primary 3", "enemy Golem 0 1 5", "tick 2", "press primary", "tick 24");
            if (pushes == 2) Run("press primary");
            Assert.Equal(1, Buff(Enemy("Golem"), "RayRiskForceStunned"));
            Assert.Equal(pushes == 2 ? 24f + 30f : 24f, Dealt(Enemy("Golem")), 2);
            // The 25 ticks already run are subtracted. With one push, the mark is still there at
            // tick 40 and gone by tick 60. The refresh from the second push keeps it until tick 60
            // and lets it lapse by tick 90.
            Run($"tick {ticks - 25}");
            Assert.Equal(marks, Buff(Enemy("Golem"), "RayRiskForceStunned"));
        }

        [Theory]
        [InlineData("primary 3", "primary")]
        [InlineData("special 0", "special")]
        public void ReysForceSparesHerselfAndHerTeam(string loadout, string slot)
        {
            Run($"spawn {loadout}", "enemy Lemurian 0 1 4", "enemy Lemurian 1 1 4", "tick 2");
            // Moving Lemurian2 onto the player team makes it Rey's teammate.
            Enemy("Lemurian2").teamComponent.teamIndex = TeamIndex.Player;
            Run("aim 0 -0.25 1", "press " + slot, "tick 60");
            Assert.True(Hits(Enemy()) > 0);
            Assert.Equal(0, Hits(Enemy("Lemurian2")));
            Assert.Equal(0, Hits(Rey));
        }

        [Theory]
        [InlineData("secondary", 2, 1)]
        [InlineData("secondary special", 2, 1)]
        [InlineData("secondary", 1, 1)]
        [InlineData("utility", 2, 2)]
        public void AnAirSkillWithACooldownGivesBackOneAirJumpAtMost(string slots, int jumps, int left)
        {
            Run("spawn", "tick 2");
            // Jumps are taken before the skills. Two pressed skills still return at most one jump,
            // and the utility skill returns none.
            for (int i = 0; i < jumps; i++) Run("press jump", "tick 3");
            foreach (string slot in slots.Split(' ')) Run("press " + slot, "tick 1");
            Assert.False(Rey.characterMotor.isGrounded);
            Assert.Equal(left, Rey.characterMotor.jumpCount);
        }
    }
}
