/*
 * Tracks the damage a Rey body deals to other teams on the server and turns the running total into
 * a Force level from 0 to MaxLevel. The level is stored as the stack count of a buff, so any code
 * holding the body can read it through Rank. Init registers the buff and three hooks. Damage
 * events add to a per-master record and republish the level. Body start republishes from the
 * stored total, so a new body of the same master gets its level back. The stat hook turns buff
 * stacks into armor, regen and damage. The class is also a HUD component whose Update redraws a
 * label only when rank or progress changes.
 */
using System;
using R2API;
using RoR2;
using RoR2.UI;
using Shadow.RayRisk.Template.Modules;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace Shadow.RayRisk
{
    internal sealed class ForceGrowth : MonoBehaviour
    {
        /// <summary>
        /// Per-level stat bonuses read by the stat hook and the HUD label. At MaxLevel 10 they add
        /// 40 armor, 10 regen and 100% damage.
        /// </summary>
        internal const float ArmorPerLevel = 4f;
        internal const float RegenPerLevel = 1f;
        const int DamagePercentPerLevel = 10;
        /// <summary>
        /// Used only by AbilityMultiplier to scale Force skill damage. At rank 10 that is 1 + 150 /
        /// 100 = 2.5.
        /// </summary>
        const int HiddenAbilityPercentPerLevel = 15;
        internal const int MaxLevel = 10;
        internal static BuffDef LevelBuff;
        CharacterBody target;
        TextMeshProUGUI label;
        /// <summary>
        /// The -1 values match no real rank or percent, so the first Update after a target change
        /// always writes the label.
        /// </summary>
        int displayedRank = -1;
        long displayedPercent = -1;

        /// <summary>
        /// The product is taken in integers before the float division: rank 3 gives 45 / 100f, a
        /// multiplier of 1.45.
        /// </summary>
        internal static float AbilityMultiplier(CharacterBody body) => 1f + (Rank(body) * HiddenAbilityPercentPerLevel / 100f);

        /// <summary>
        /// Yields 0 for a destroyed body or before Init has created the buff, so callers then get a
        /// multiplier of 1.
        /// </summary>
        internal static int Rank(CharacterBody body) => body && LevelBuff ? body.GetBuffCount(LevelBuff) : 0;

        /// <summary>
        /// Total damage needed to reach a level, growing as a triangular number. At 1000 per level,
        /// levels 1, 2 and 3 need 1000, 3000 and 6000.
        /// </summary>
        static double Cost(int level) => Plugin.DamagePerForceLevel.Value * level * (level + 1) / 2d;

        static int LevelFor(double damage)
        {
            // Clamped to at least 1 so the division below stays finite; Cost itself uses the raw
            // setting.
            var increment = Math.Max(1d, Plugin.DamagePerForceLevel.Value);
            // Closed-form inverse of Cost; the two loops correct rounding at exact boundaries. For
            // 3500 damage at 1000 per level: (sqrt(29) - 1) / 2 ≈ 2.19, which gives level 2. The
            // second stops at MaxLevel, as at a setting of 0 or below every level costs nothing.
            var level = (int)Math.Floor((Math.Sqrt(1 + (8 * damage / increment)) - 1) / 2);
            while (level > 0 && Cost(level) > damage) level--;
            while (level < MaxLevel && Cost(level + 1) <= damage) level++;
            return Math.Max(0, Math.Min(level, MaxLevel));
        }

        /// <summary>
        /// Must run before any Rey body is used, since Rank, Publish and the stat hook all read
        /// LevelBuff.
        /// </summary>
        internal static void Init()
        {
            // Falls back to the portrait icon when the dedicated icon fails to load.
            LevelBuff = Content.CreateAndAddBuff("RayRiskForceLevel",
                ReyHenryAssets.LoadIcon("RayRiskForceGrowth") ?? ReyHenryAssets.LoadIcon("portrait"),
                new Color(1f, 0.8f, 0.27f));
            GlobalEventManager.onServerDamageDealt += OnServerDamageDealt;
            CharacterBody.onBodyStartGlobal += OnBodyStart;
            RecalculateStatsAPI.GetStatCoefficients += (body, args) =>
            {
                var rank = Rank(body);
                // A body without stacks gets no bonus.
                if (rank <= 0) return;
                args.armorAdd += rank * ArmorPerLevel;
                args.baseRegenAdd += rank * RegenPerLevel;
                // Damage is additive to the multiplier, so rank 4 adds 0.4.
                args.damageMultAdd += rank * DamagePercentPerLevel / 100f;
            };
        }

        /// <summary>
        /// Rey is recognised only by the body's base name token, not by its type.
        /// </summary>
        static bool IsRey(CharacterBody body) => body && body.baseNameToken == Plugin.ReyNameToken;

        static void OnServerDamageDealt(DamageReport report)
        {
            // Counts only on the server, and only for a Rey attacker that has a master; the total
            // lives on the master.
            if (!NetworkServer.active || report == null || !IsRey(report.attackerBody) || !report.attackerMaster) return;
            // Self-hits, non-positive damage and same-team victims never raise the total.
            if (report.victimBody == report.attackerBody || report.damageDealt <= 0f) return;
            if (report.victimTeamIndex == report.attackerTeamIndex) return;
            var record = ForceDamageRecord.For(report.attackerMaster);
            record.Total += report.damageDealt;
            // Republishes on every counted hit; Publish itself skips the buff write when the rank
            // has not moved.
            Publish(report.attackerBody, record.Total);
        }

        static void OnBodyStart(CharacterBody body)
        {
            // Restores the level a master already earned when one of its Rey bodies starts, for
            // example after a respawn.
            if (!NetworkServer.active || !IsRey(body) || !body.master) return;
            Publish(body, ForceDamageRecord.For(body.master).Total);
        }

        static void Publish(CharacterBody body, double total)
        {
            var rank = LevelFor(total);
            // Sets the stack count outright, so the level can jump several steps after one large
            // hit.
            if (body.GetBuffCount(LevelBuff) != rank) body.SetBuffCount(LevelBuff.buffIndex, rank);
        }

        /// <summary>
        /// Computes how far the total is between the current level's cost and the next one's. At
        /// 1000 per level, 3500 damage gives level 2 (start 3000, next 6000): 100 * 500 / 3000,
        /// floored to 16. It returns false on a client without a server, so the HUD then shows no
        /// percentage.
        /// </summary>
        static bool Progress(CharacterBody body, out long percent)
        {
            percent = 0;
            if (!NetworkServer.active || !body || !body.master) return false;
            // GetComponent rather than ForceDamageRecord.For, so reading progress never adds a
            // record; a missing record counts as 0.
            var record = body.master.GetComponent<ForceDamageRecord>();
            var total = record ? record.Total : 0;
            var level = LevelFor(total);
            if (level >= MaxLevel)
            {
                percent = 100;
                return true;
            }
            var start = Cost(level);
            var next = Cost(level + 1);
            // Max(1, …) keeps the division finite when both costs are equal, as at a setting of 0
            // or below.
            percent = (long)Math.Floor(100 * (total - start) / Math.Max(1, next - start));
            return true;
        }

        /// <summary>
        /// Hides the readout for any non-Rey target but keeps the component for reuse. Otherwise it
        /// builds the readout once per HUD and points it at the new target.
        /// </summary>
        internal static void OnHudTargetChanged(HUD hud)
        {
            var target = hud.targetBodyObject ? hud.targetBodyObject.GetComponent<CharacterBody>() : null;
            var readout = hud.GetComponent<ForceGrowth>();
            if (!IsRey(target))
            {
                if (readout)
                {
                    readout.target = null;
                    readout.label.gameObject.SetActive(false);
                }
                return;
            }
            if (!readout)
            {
                // Creates the component and its label child under the HUD's main container,
                // anchored on the left edge at 30% of its height.
                readout = hud.gameObject.AddComponent<ForceGrowth>();
                var tray = new GameObject("Force Growth", typeof(RectTransform));
                var rect = (RectTransform)tray.transform;
                rect.SetParent(hud.mainContainer.transform, false);
                rect.anchorMin = rect.anchorMax = new Vector2(0f, 0.3f);
                rect.pivot = new Vector2(0f, 0.5f);
                rect.anchoredPosition = new Vector2(24f, 0f);
                rect.sizeDelta = new Vector2(420f, 64f);
                readout.label = tray.AddComponent<TextMeshProUGUI>();
                // Takes the level counter's font when the HUD has one, otherwise keeping the
                // default.
                if (hud.levelText && hud.levelText.targetText)
                    readout.label.font = hud.levelText.targetText.font;
                readout.label.fontSize = 17f;
                readout.label.raycastTarget = false;
            }
            readout.target = target;
            // Resetting the cached rank forces the immediate Update below to redraw for the new
            // target.
            readout.displayedRank = -1;
            readout.label.gameObject.SetActive(true);
            readout.Update();
        }

        /// <summary>
        /// Called by Unity every frame and by OnHudTargetChanged. It rebuilds the text only when
        /// rank or percent differs from what is shown. At rank 3 the second line reads Damage +30%,
        /// Armor +12 and Regen +3 HP/s.
        /// </summary>
        void Update()
        {
            if (!target) return;
            var rank = Rank(target);
            var hasProgress = Progress(target, out var percent);
            if (rank == displayedRank && percent == displayedPercent) return;
            displayedRank = rank;
            displayedPercent = percent;
            // The suffix is "(max)" at MaxLevel, the percent only when Progress succeeded, and
            // nothing otherwise.
            label.text = $"<b><color=#FFCB46>Force Growth</color></b>  Force Lv. {rank}{(rank >= MaxLevel ? "  <color=#BBBBBB>(max)</color>" : hasProgress ? $"  <color=#BBBBBB>({percent}% to next)</color>" : "")}\nDamage +{rank * DamagePercentPerLevel}%   Armor +{rank * ArmorPerLevel}   Regen +{rank * RegenPerLevel:0.#} HP/s";
        }
    }

    /// <summary>
    /// Holds one master's cumulative counted damage, so the total outlives the bodies that dealt
    /// it. For returns the existing record or adds one.
    /// </summary>
    internal sealed class ForceDamageRecord : MonoBehaviour
    {
        internal double Total;

        internal static ForceDamageRecord For(CharacterMaster master)
        {
            var record = master.GetComponent<ForceDamageRecord>();
            return record ? record : master.gameObject.AddComponent<ForceDamageRecord>();
        }
    }
}
