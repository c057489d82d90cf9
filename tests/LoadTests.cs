/*
 * Checks what loading leaves behind: the written config and the registered survivor with its skill
 * families and stats. It also covers the select-screen tint, the model parts and lights chosen by
 * skin and loadout, and Force Growth levelling from damage. Printed output is read through Out and
 * Status, and registration through the ContentManager collections.
 */
using System;
using System.IO;
using System.Linq;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Skills;
using RoR2.UI;
using Shadow.RayRisk;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace RayRisk.Tests
{
    /// <summary>What loading gives, the select screen, the model and Force Growth.</summary>
    public sealed class LoadTests : Scene
    {
        [Fact]
        public void LoadWritesTheConfigAndRegistersRey()
        {
            string path = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config", "shadow.ror2.reyskywalker.cfg");
            // Written by this run, not left from an earlier one.
            Assert.True(File.GetLastWriteTime(path) >= System.Diagnostics.Process.GetCurrentProcess().StartTime);
            string config = File.ReadAllText(path);
            Assert.Contains("DamagePerForceLevel = 1000", config);
            Assert.Contains("MaxTargets = 8", config);

            Run("survivors");
            string text = Out.ToString();
            Assert.Contains("RayRisk: Rey Skywalker", text);
            Assert.Contains("passive: Force Growth", text);
            Assert.Contains("skins: 0 Default, 1 Dark Rey", text);
            SurvivorDef rey = ContentManager.survivorDefs.Single(s => s.cachedName == "RayRisk");
            Assert.True(rey.displayPrefab);
            Assert.Contains(ContentManager.masterPrefabs, m => m.name == "RayRiskMonsterMaster");
            SkillLocator slots = rey.bodyPrefab.GetComponent<SkillLocator>();
            SkillDef[] defs = new[] { slots.primary, slots.secondary, slots.utility, slots.special }
                .SelectMany(s => s.skillFamily.variants).Select(v => v.skillDef).ToArray();
            // Variants per slot are 4, 5, 3 and 7; the variant numbers in the other tests index
            // into these families.
            Assert.Equal(new[] { 4, 5, 3, 7 }, new[] { slots.primary, slots.secondary, slots.utility, slots.special }.Select(s => s.skillFamily.variants.Length));
            // Every variant's skill def, and the state type it activates, must appear in the
            // registered content lists.
            Assert.All(defs, d => Assert.Contains(d, ContentManager.skillDefs));
            Assert.All(defs, d => Assert.Contains(d.activationState.stateType, ContentManager.entityStateTypes));

            Run("spawn", "tick 1");
            // Health, damage, armor and move speed; the 12 damage underlies every expected damage
            // value in the attack tests.
            Assert.Equal(new[] { 120f, 12f, 10f, 7f }, new[] { Rey.maxHealth, Rey.damage, Rey.armor, Rey.moveSpeed });
            Assert.Equal(2, Rey.maxJumpCount);
            Rey.level = 2f;
            // At level 2, health gains 36 (30% of 120) and damage gains 2.4 (20% of 12).
            Assert.Equal(156f, Rey.maxHealth, 3);
            Assert.Equal(14.4f, Rey.damage, 3);
        }

        [Fact]
        public void SelectTintsReyAndRestoresAnother()
        {
            Run("select Commando");
            Graphic[] graphics = Host.Select.GetComponentsInChildren<Graphic>(true);
            Color[] plain = graphics.Select(g => g.color).ToArray();

            Run("select RayRisk");
            Graphic header = graphics.First(g => g.name == "OverviewHeader");
            // The header turns gold but keeps the alpha it had under Commando.
            Assert.Equal(new Color(1f, 0.79f, 0.12f, plain[Array.IndexOf(graphics, header)].a), header.color);
            // Every graphic under a survivor icon must differ from its Commando colour while Rey
            // is selected.
            Assert.All(graphics.Where(g => g.GetComponentInParent<SurvivorIconController>()), g => Assert.NotEqual(plain[Array.IndexOf(graphics, g)], g.color));

            Run("select Commando");
            // Switching back must restore every colour exactly, so each graphic tinted for Rey
            // needs its old colour kept.
            Assert.Equal(plain, graphics.Select(g => g.color).ToArray());
        }

        [Fact]
        public void ModelSkinsAndWeaponsByLoadout()
        {
            Run("spawn", "tick 2");
            Assert.Contains("ReyHandL, ReyHandR", Out.ToString());
            string model = Status("model:");
            Assert.Contains("RayRiskBody #FFFFFFFF", model);
            Assert.Contains("RayRiskTeeth", model);
            Assert.Contains("RayRiskSaberBlade", model);
            Assert.DoesNotContain("RayRiskRobe", model);
            Assert.DoesNotContain("GunModel", model);
            Assert.Equal("lights: RayRiskSaberGlow #FFD140FF", Status("lights:"));
            // The saber turns with the hand that holds it.
            Transform hand = Rey.modelLocator.modelTransform.GetComponentsInChildren<Transform>(true).First(t => t.name == "hand.r");
            Transform sword = hand.parent.Find("SwordModel");
            // Grip is the sword's rotation relative to the hand. After the hand turns 90° about x,
            // the sword's forward and up axes must still match that grip within half a degree. Two
            // axes pin the whole orientation.
            Quaternion grip = Quaternion.Inverse(hand.rotation) * sword.rotation;
            hand.localRotation = Quaternion.AngleAxis(90f, Vector3.right) * hand.localRotation;
            Run("tick 1");
            Assert.All(new[] { Vector3.forward, Vector3.up }, v => Assert.True(Vector3.Angle(hand.rotation * grip * v, sword.rotation * v) < 0.5f));

            Run("spawn skin 1", "tick 2");
            model = Status("model:");
            Assert.Contains("RayRiskBody #4C474CFF", model);
            Assert.Contains("RayRiskRobe", model);
            // The robe is lit from both sides, and no sleeve ring shrinks to a point.
            Mesh robe = Rey.modelLocator.modelTransform.GetComponentsInChildren<SkinnedMeshRenderer>(true).First(r => r.name == "RayRiskRobe").sharedMesh;
            Assert.All(robe.normals, n => Assert.Equal(1f, n.magnitude, 3));
            Vector3[] corners = robe.vertices; int[] triangles = robe.triangles;
            // A triangle's edge cross product has twice its area as length, so a squared length
            // above 1e-10 requires an area above 5e-6.
            for (int i = 0; i < triangles.Length; i += 3)
                Assert.True(Vector3.Cross(corners[triangles[i + 1]] - corners[triangles[i]], corners[triangles[i + 2]] - corners[triangles[i]]).sqrMagnitude > 1e-10f);
            Assert.Equal("lights: RayRiskSaberGlow #FF1A0FFF", Status("lights:"));

            // These are the spirit punch and lightning pistol of the attack tests; together they
            // swap the saber for the gun.
            Run("spawn primary 2 secondary 4", "tick 2");
            model = Status("model:");
            Assert.Contains("GunModel", model);
            Assert.DoesNotContain("RayRiskSaber", model);
        }

        [Fact]
        public void ForceGrowthLevelsFromDamageDealt()
        {
            // At 25 damage per level, one 33.6 swing is enough for a single level.
            Set(Plugin.DamagePerForceLevel, 25f);
            Run("spawn", "enemy Lemurian 0 1 2.5", "tick 2", "press primary", "tick 40");
            Assert.Equal(33.6f, Dealt(Enemy()), 2);
            Assert.Equal(1, Buff(Rey, "RayRiskForceLevel"));
            // Level 1 gives damage 13.2, 10% over 12; armor 14, 4 over 10; and regen 2, one above
            // the base regen these numbers imply.
            Assert.Equal(13.2f, Rey.damage, 3);
            Assert.Equal(14f, Rey.armor, 3);
            Assert.Equal(2f, Rey.regen, 3);
            Assert.Equal("hud: <b><color=#FFCB46>Force Growth</color></b>  Force Lv. 1  <color=#BBBBBB>(17% to next)</color> | Damage +10%   Armor +4   Regen +1 HP/s",
                Status("hud:"));
        }
    }
}
