/*
 * Performs an aerial downward slam as an entity state. It pins the character in mid-air for a
 * short hang, then drives it straight down at a fixed speed with limited horizontal steering until
 * the motor reports ground. On landing it fires one blast whose damage grows with the height
 * fallen, then holds briefly before returning to the main state. SaberCombo hands off to this
 * state, and fall damage is suppressed from entry to exit.
 */
using EntityStates;
using RoR2;
using UnityEngine;

namespace Shadow.RayRisk
{
    public sealed class ReySaberSlam : BaseSkillState
    {
        private const float HangDuration = 0.18f;
        private const float DiveSpeed = 60f;
        /// <summary>
        /// Dive time allowed after the hang: with HangDuration 0.18, the state gives up once
        /// fixedAge passes 3.18 s without touching ground.
        /// </summary>
        private const float MaxDive = 3f;
        private const float LandDuration = 0.45f;

        private const float Radius = 9f;
        private const float BaseDamage = 3f;
        /// <summary>
        /// The multiplier is BaseDamage plus this per metre fallen, capped at MaxDamage: a 20 m
        /// fall gives 3 + 3 = 6, and any fall beyond about 26.7 m gives 7.
        /// </summary>
        private const float DamagePerMeter = 0.15f;
        private const float MaxDamage = 7f;

        private const float SteerSpeed = 6f;

        private ReyHenryModel rig;
        private bool diving;
        private bool landed;
        private float landedAt;
        private float startHeight;
        private bool ignoredFall;

        public override void OnEnter()
        {
            base.OnEnter();

            startHeight = transform.position.y;

            // The flag is only set when it was clear, and ignoredFall records that, so OnExit
            // never strips immunity the body already had.
            if (characterBody && (characterBody.bodyFlags & CharacterBody.BodyFlags.IgnoreFallDamage) == 0)
            {
                characterBody.bodyFlags |= CharacterBody.BodyFlags.IgnoreFallDamage;
                ignoredFall = true;
            }

            ReyClip enter = ReyClips.AirClip(ReyClips.SlamEnter);
            // The rate is scaled by the clip's own length, so a 1 s clip gets 1 / 0.18 * 0.6,
            // about 3.3.
            if (enter != null && Rig())
                rig.PlayClip(enter, enter.Length / HangDuration * 0.6f, false);

            Util.PlaySound("Play_merc_m1_hard_swing", gameObject);
        }

        private ReyHenryModel Rig()
        {
            if (!rig)
            {
                Transform model = GetModelTransform();
                rig = model ? model.GetComponentInChildren<ReyHenryModel>() : null;
            }
            return rig;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (Rig())
                rig.ClipLegWeight = 1f;

            // After landing, horizontal motion is zeroed and only downward vertical velocity is
            // kept on every instance, but only the authority leaves once LandDuration has passed.
            if (landed)
            {
                if (characterMotor)
                    characterMotor.velocity = new Vector3(0f, Mathf.Min(0f, characterMotor.velocity.y), 0f);
                if (isAuthority && fixedAge - landedAt >= LandDuration)
                    outer.SetNextStateToMain();
                return;
            }

            // The switch to the looping dive clip sits before the authority check, so it happens
            // on every instance.
            if (!diving && fixedAge >= HangDuration)
            {
                diving = true;
                ReyClip loop = ReyClips.AirClip(ReyClips.SlamLoop);
                if (loop != null && Rig())
                    rig.PlayClip(loop, 1f, true);
            }

            if (!isAuthority || !characterMotor)
                return;

            // During the hang the character is held still, cancelling gravity and any momentum
            // carried in.
            if (!diving)
            {
                characterMotor.velocity = Vector3.zero;
                return;
            }

            Vector3 steer = inputBank ? inputBank.moveVector : Vector3.zero;
            steer.y = 0f;
            characterMotor.velocity = steer * SteerSpeed + Vector3.down * DiveSpeed;

            if (characterMotor.isGrounded)
            {
                Land();
                return;
            }

            // Reaching the dive limit without ground ends the state with no blast.
            if (fixedAge > HangDuration + MaxDive)
                outer.SetNextStateToMain();
        }

        private void Land()
        {
            landed = true;
            landedAt = fixedAge;
            characterMotor.velocity = Vector3.zero;

            // Clamped at zero, so landing above the starting height still deals the base
            // multiplier of 3, times the SaberDamage setting.
            float fallen = Mathf.Max(0f, startHeight - transform.position.y);
            float mult = Mathf.Min(MaxDamage, BaseDamage + fallen * DamagePerMeter) * Plugin.SaberDamage.Value;
            Vector3 at = characterBody ? characterBody.footPosition : transform.position;

            new BlastAttack
            {
                attacker = gameObject,
                inflictor = gameObject,
                teamIndex = GetTeam(),
                baseDamage = damageStat * mult,
                baseForce = 1500f,
                bonusForce = Vector3.up * 800f,
                position = at,
                radius = Radius,
                procCoefficient = 1f,
                crit = RollCrit(),
                falloffModel = BlastAttack.FalloffModel.SweetSpot,
                damageType = new DamageTypeCombo(DamageType.Generic, DamageTypeExtended.Generic, DamageSource.Primary),
                attackerFiltering = AttackerFiltering.NeverHitSelf,
            }.Fire();

            Util.PlaySound("Play_merc_sword_impact", gameObject);

            ReyClip exit = ReyClips.AirClip(ReyClips.SlamLand);
            if (exit != null && Rig())
                rig.PlayClip(exit, exit.Length / 0.7f, false);
        }

        public override void OnExit()
        {
            if (ignoredFall && characterBody)
                characterBody.bodyFlags &= ~CharacterBody.BodyFlags.IgnoreFallDamage;
            ignoredFall = false;

            if (Rig())
                rig.StopClip();

            base.OnExit();
        }

        /// <summary>
        /// The hang and dive can only be interrupted at PrioritySkill or above, while the landing
        /// hold drops to Skill so ordinary skills can cut it short.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return landed ? InterruptPriority.Skill : InterruptPriority.PrioritySkill;
        }
    }
}
