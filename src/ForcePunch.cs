/*
 * Implements a three-hit combo punch. The stepped skill sets the step, and the step picks the pose
 * and projectile: step 0 is the right hand, step 1 the left, and step 2 is a slower two-handed
 * finisher. On entry the duration is scaled by attack speed. FixedUpdate fires exactly once at 28%
 * of that duration, and the authority returns to the main state when the duration ends. The muzzle
 * flash plays on every peer, but only the authority launches the projectile. The step is sent over
 * the network so other peers show the same hand.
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
    public sealed class ForcePunch : ForceState, SteppedSkillDef.IStepSetter {
        const float BaseDuration = 0.42f;
        const float FireFraction = 0.28f;
        int step;
        float duration;
        bool fired;

        public void SetStep(int i) {
            // Taking the remainder by 3 keeps an ever-growing combo counter cycling through 0, 1,
            // 2.
            this.step = i % 3;
        }

        bool IsFinisher => this.step == 2;

        public override void OnEnter() {
            base.OnEnter();
            // At attack speed 1 a normal punch lasts 0.42 s and the finisher 0.546 s. At attack
            // speed 2 they last 0.21 s and 0.273 s. The 0.1 floor avoids dividing by zero and caps
            // the time at 4.2 s (5.46 s for the finisher).
            this.duration = BaseDuration * (this.IsFinisher ? 1.3f : 1f) / Mathf.Max(0.1f, this.attackSpeedStat);
            Ray aim = this.GetAimRay();
            this.StartAimMode(aim, 2f, false);
            this.PlayPose(this.IsFinisher ? ForcePose.PunchBoth : this.step == 0 ? ForcePose.PunchRight : ForcePose.PunchLeft, aim.direction, this.duration);
        }

        public override void FixedUpdate() {
            base.FixedUpdate();
            // The fired flag makes sure each punch fires only once. At 0.42 s the hit lands after
            // about 0.118 s.
            if (!this.fired && this.fixedAge >= this.duration * FireFraction) this.Fire();
            if (this.isAuthority && this.fixedAge >= this.duration) this.outer.SetNextStateToMain();
        }

        void Fire() {
            this.fired = true;
            // Step 1 flashes at the left hand; steps 0 and 2 flash at the right.
            if (ReyPunch.Muzzle) EffectManager.SimpleMuzzleFlash(
                ReyPunch.Muzzle,
                this.gameObject,
                this.step == 1 ? "ReyHandL" : "ReyHandR",
                false);
            // Only the authority launches the projectile, so each punch makes one projectile
            // across all peers.
            if (!this.isAuthority) return;
            GameObject prefab = this.IsFinisher ? ReyPunch.Finisher : ReyPunch.Shot;
            if (!prefab) return;
            Ray aim = this.GetAimRay();
            ProjectileManager.instance.FireProjectile(new() {
                projectilePrefab = prefab,
                position = aim.origin,
                rotation = Util.QuaternionSafeLookRotation(aim.direction),
                owner = this.gameObject,
                damage = this.damageStat * (this.IsFinisher ? Plugin.FinisherDamage.Value : Plugin.PunchDamage.Value),
                force = this.IsFinisher ? 600f : 200f,
                crit = this.RollCrit()
            });
        }

        public override void OnSerialize(NetworkWriter writer) {
            base.OnSerialize(writer);
            // The step is sent as a single byte. The reader applies the same modulo, so a received
            // value stays between 0 and 2.
            writer.Write((byte)this.step);
        }

        public override void OnDeserialize(NetworkReader reader) {
            base.OnDeserialize(reader);
            this.step = reader.ReadByte() % 3;
        }

        public override InterruptPriority GetMinimumInterruptPriority() {
            // Until the punch has fired, only Skill priority or higher can cut it off. After
            // firing, any state can take over.
            return this.fired ? InterruptPriority.Any : InterruptPriority.Skill;
        }
    }
}
