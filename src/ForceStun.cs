/*
 * Registers a Stunned buff and hooks HealthComponent.TakeDamage around the original call. Before
 * the original runs, damage to a body that carries the buff is raised by the configured bonus.
 * After it runs, a hit that landed and was not rejected gives the target the buff for one second,
 * if the target is still alive and can be stunned. This needs a Stun1s damage type and an attacker
 * body whose base name token is Rey's. Init must run before the hook is needed, since the handler
 * skips all of this while Stunned is unset.
 */
using EntityStates;
using R2API;
using RoR2;
using RoR2.Projectile;
using RoR2.Skills;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Networking;

namespace Shadow.RayRisk {
    // Rey's stunning hits mark their target with a buff that amplifies damage taken
    // while it runs, so follow-up punches and blasts land harder.
    static class ForceStun {
        const float StunSeconds = 1f;

        internal static BuffDef? Stunned;

        internal static void Init() {
            Stunned = Template.Modules.Content.CreateAndAddBuff("RayRiskForceStunned",
                ReyHenryAssets.LoadIcon("RayRiskForceChoke") ?? ReyHenryAssets.LoadIcon("portrait"),
                new(0.55f, 0.8f, 1f), false, true);
            On.RoR2.HealthComponent.TakeDamage += TakeDamage;
        }

        static void TakeDamage(On.RoR2.HealthComponent.orig_TakeDamage orig, HealthComponent self, DamageInfo damageInfo) {
            // The bonus is applied before the original call, so everything after it sees the
            // raised value. With the default of 0.25, a hit of 100 becomes 125. The stunning hit
            // itself is not raised unless the target was already stunned.
            if (self && self.body && damageInfo != null && Stunned && self.body.HasBuff(Stunned))
                damageInfo.damage *= 1 + Plugin.StunnedDamageBonus.Value;
            orig(self, damageInfo);
            if (!self || !self.alive || !self.body || damageInfo == null || damageInfo.rejected ||
                !Stunned || (damageInfo.damageType.damageType & DamageType.Stun1s) == 0)
                return;
            CharacterBody? attacker = damageInfo.attacker ? damageInfo.attacker.GetComponent<CharacterBody>() : null;
            // Rey is recognised by her base name token, so stun hits from other characters never
            // apply the mark.
            if (!attacker || attacker.baseNameToken != Plugin.ReyNameToken) return;
            SetStateOnHurt? hurt = self.GetComponent<SetStateOnHurt>();
            if (!hurt || !hurt.canBeStunned) return;
            // Clearing first means a repeated stun restarts a single one-second timer instead of
            // adding another timed copy.
            self.body.ClearTimedBuffs(Stunned);
            self.body.AddTimedBuff(Stunned, StunSeconds);
        }
    }
}
