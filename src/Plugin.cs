/*
 * BepInEx entry point for the Rey survivor. Awake stores the instance, starts logging and applies
 * the Harmony patches in ReySelection. It then binds every tuning value into static config fields
 * that the skill classes read at run time. After that it builds the survivor, starts loading the
 * punch assets, sets up the content packs and subscribes the Force-growth handler to HUD target
 * changes, which OnDestroy removes. The class also holds a shared line-of-sight test against world
 * geometry.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using R2API;
using R2API.Utils;
using RoR2;
using RoR2.Projectile;
using RoR2.UI;
using Shadow.RayRisk.Template;
using Shadow.RayRisk.Template.Modules;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Networking;

namespace Shadow.RayRisk {
    [BepInPlugin(MODUID, "REY Skywalker", MODVERSION)]
    [BepInDependency("com.bepis.r2api.content_management", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.language", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.prefab", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.recalculatestats", BepInDependency.DependencyFlags.HardDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.EveryoneNeedSameModVersion)]
    public sealed class Plugin : BaseUnityPlugin {
        public const string MODUID = "shadow.ror2.reyskywalker";
        public const string MODVERSION = "1.1.0";
        /// <summary>
        /// ForceStun compares an attacker's base name token with this to recognise Rey.
        /// </summary>
        internal const string ReyNameToken = "RAYRISK_REY_NAME";
        public static Plugin instance = null!;
        /// <summary>
        /// These fields stay null until Awake binds them. Reading one earlier fails, so code that
        /// uses them must run after Awake.
        /// </summary>
        internal static ConfigEntry<float> PullDamage = null!;
        internal static ConfigEntry<float> PushDamage = null!;
        internal static ConfigEntry<float> ChokeDamage = null!;
        internal static ConfigEntry<float> BaseRange = null!;
        internal static ConfigEntry<float> StormRange = null!;
        internal static ConfigEntry<float> BossScale = null!;
        internal static ConfigEntry<float> PunchDamage = null!;
        internal static ConfigEntry<float> FinisherDamage = null!;
        internal static ConfigEntry<float> DamagePerForceLevel = null!;
        internal static ConfigEntry<float> SaberDamage = null!;
        internal static ConfigEntry<float> GunDamage = null!;
        internal static ConfigEntry<float> GunChainRange = null!;
        internal static ConfigEntry<float> ForceLightningDamage = null!;
        internal static ConfigEntry<float> StrikeDamage = null!;
        internal static ConfigEntry<float> StrikeRadius = null!;
        internal static ConfigEntry<int> ForceLightningTargets = null!;
        internal static ConfigEntry<float> ForceLightningHold = null!;
        internal static ConfigEntry<float> ForceLightningSecondaryHold = null!;
        internal static ConfigEntry<float> DashPushRadius = null!;
        internal static ConfigEntry<float> DashPushSpeed = null!;
        internal static ConfigEntry<float> DashMaxHold = null!;
        internal static ConfigEntry<float> DashHoldSpeed = null!;
        internal static ConfigEntry<float> StunnedDamageBonus = null!;
        internal static ConfigEntry<float> RollSpeed = null!;
        internal static ConfigEntry<int> MaxTargets = null!;

        void Awake() {
            instance = this;
            Log.Init(this.Logger);
            // The selection patches are applied before any content is created.
            Harmony.CreateAndPatchAll(typeof(ReySelection));
            PullDamage = Config.Bind("Force", "PullDamage", 1.5f, "Force Pull damage multiplier.");
            PushDamage = Config.Bind("Force", "PushDamage", 2f, "Force Push damage multiplier.");
            // At the default of 0.015 per hit, the 120 pulses of a full Choke add up to a 1.8x
            // multiplier.
            ChokeDamage = Config.Bind("Force", "ChokeDamagePerHit", 0.015f, "Force Choke damage multiplier per hit (120 hits per full cast).");
            BaseRange = Config.Bind("Force", "StartingRange", 80f, "Fixed base range for Pull, Push, Choke and Meditation.");
            StormRange = Config.Bind("Force", "AscendantRange", 60f, "Fixed radius of Force Storm.");
            // The allowed range starts at 0, so a value of 0 passes the config's validation.
            MaxTargets = Config.Bind("Force", "MaxTargets", 8, new ConfigDescription("Maximum simultaneous Choke or Storm targets.", new AcceptableValueRange<int>(0, int.MaxValue)));
            BossScale = Config.Bind("Force", "BossScale", 0.35f, "Boss damage/control multiplier.");
            PunchDamage = Config.Bind("Spirit Punch", "PunchDamage", 3f, "Damage multiplier of the first two Spirit Punch hits.");
            FinisherDamage = Config.Bind("Spirit Punch", "FinisherDamage", 4.5f, "Damage multiplier of the third, exploding Spirit Punch hit.");
            // From the description, level n costs n times the base amount. Reaching level 10 costs
            // 1 + 2 + ... + 10 = 55 times in total, which is 55,000 damage at the default.
            DamagePerForceLevel = Config.Bind(
                "Force Growth",
                "DamagePerForceLevel",
                1000f,
                "Damage Rey must deal for Force level 1. Reaching level n costs n times this much more (level 10 at 55 times in total).");
            SaberDamage = Config.Bind("Saber and Pistol", "SaberDamage", 2.8f, "Damage multiplier of each Saber swing.");
            GunDamage = Config.Bind("Saber and Pistol", "GunDamage", 4f, "Damage multiplier of a Lightning Pistol bolt, also dealt by its jump.");
            GunChainRange = Config.Bind("Saber and Pistol", "GunChainRange", 25f, "How far a Lightning Pistol bolt jumps to its second enemy.");
            // From the description, 0.25 per bolt with a bolt every 0.1 s gives 2.5x damage per
            // second on each target.
            ForceLightningDamage = Config.Bind("Lightning", "ForceLightningDamage", 0.25f, "Force Lightning damage multiplier per bolt (each target is hit every 0.1 seconds).");
            StrikeDamage = Config.Bind("Lightning", "LightningStrikeBoltDamage", 3.5f, "Damage multiplier of each of Lightning Strike's five bolts.");
            // Limited to between 1 and 50 targets per pulse.
            ForceLightningTargets = Config.Bind("Lightning", "ForceLightningTargets", 3, new ConfigDescription("Enemies near the crosshair each Force Lightning bolt pulse hits.", new AcceptableValueRange<int>(1, 50)));
            StrikeRadius = Config.Bind("Lightning", "StrikeRadius", 9f, "Lightning Strike blast radius in meters.");
            ForceLightningHold = Config.Bind("Lightning", "ForceLightningHoldSeconds", 8f, "Longest the special Force Lightning can be held.");
            ForceLightningSecondaryHold = Config.Bind("Lightning", "ForceLightningSecondaryHoldSeconds", 4f, "Longest the secondary Force Lightning can be held.");
            DashPushRadius = Config.Bind("Force", "DashPushRadius", 8f, "Force Dash throws enemies and turns enemy projectiles within this many meters of Rey.");
            DashPushSpeed = Config.Bind("Force", "DashPushSpeed", 30f, "Speed Force Dash throws nearby enemies outward (bosses scaled by BossScale).");
            DashMaxHold = Config.Bind("Force", "DashMaxHoldSeconds", 3f, "Longest Force Dash lasts while the key is held.");
            // Limited to between 0.5x and 4x. The description says the distance covered does not
            // change.
            RollSpeed = Config.Bind(
                "Evade",
                "RollSpeed",
                1.6f,
                new ConfigDescription(
                    "How much faster Evade's rolls play than their animation; they still cover the same distance.",
                    new AcceptableValueRange<float>(0.5f, 4f)));
            DashHoldSpeed = Config.Bind("Force", "DashHoldSpeed", 32f, "Force Dash speed after the first burst, while the key is held (the burst is 46).");
            // ForceStun multiplies incoming damage by 1 + this value, so 0.25 turns 100 into 125.
            StunnedDamageBonus = Config.Bind("Force", "StunnedDamageBonus", 0.25f, "Extra damage taken by an enemy stunned by Rey's Force or lightning abilities (0.5 = +50%).");
            // Rey is built once the config is bound, and before the content pack provider that
            // hands what she registers to the game.
            new ReySurvivor().Initialize();
            // The game loads content some frames after the plug-ins wake, so the punch clones
            // are registered by then.
            StartCoroutine(ReyPunch.Load());
            // Content packs are set up after the survivor, so what the survivor registers already
            // exists when the provider is set up.
            new ContentPacks().Initialize();
            // The handler is static, so it would outlive this object. That is why OnDestroy
            // removes it.
            HUD.onHudTargetChangedGlobal += ForceGrowth.OnHudTargetChanged;
        }

        void OnDestroy() {
            HUD.onHudTargetChangedGlobal -= ForceGrowth.OnHudTargetChanged;
        }

        /// One ray from the origin to the candidate point, confirming no world geometry is in between.
        internal static bool HasLineOfSight(Vector3 origin, Vector3 point) {
            // Points less than 0.1 m apart (squared length under 0.01) count as visible without
            // casting, which also avoids normalising a near-zero vector.
            Vector3 delta = point - origin;
            // Only the world layer is tested and triggers are ignored, so characters and trigger
            // volumes never block the line.
            return delta.sqrMagnitude < 0.01f || !Physics.Raycast(origin, delta.normalized, delta.magnitude, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
        }
    }
}
