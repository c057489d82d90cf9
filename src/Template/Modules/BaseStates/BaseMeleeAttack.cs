/*
 * Runs one timed melee swing as an entity state. OnEnter scales the duration by attack speed and
 * builds a single OverlapAttack. FixedUpdate advances a stopwatch that opens the hit window and,
 * on reaching the duration, returns the machine to its main state. Only the authority fires the
 * attack, applies recoil and ends the state. swingIndex travels with the state's network data, so
 * other copies play the same slash.
 */
using EntityStates;
using RoR2;
using RoR2.Audio;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace Shadow.RayRisk.Template.Modules.BaseStates
{
    /// <summary>
    /// One melee swing: the subclass sets the fields before base.OnEnter. The hit box group is
    /// swept between attackStartPercentTime and attackEndPercentTime of the duration; the first
    /// hit hops an airborne body and holds the swing still for hitStopDuration. After
    /// earlyExitPercentTime any skill may interrupt, so a held key (the skill def not needing a
    /// fresh press) starts the next swing, and the SteppedSkillDef hands it the next swingIndex.
    /// </summary>
    public abstract class BaseMeleeAttack : BaseSkillState, SteppedSkillDef.IStepSetter
    {
        public int swingIndex;

        protected string hitboxGroupName;
        protected DamageTypeCombo damageType;
        protected float damageCoefficient;
        protected float procCoefficient;
        protected float pushForce;
        protected Vector3 bonusForce;
        protected float baseDuration;
        protected float attackStartPercentTime;
        protected float attackEndPercentTime;
        protected float earlyExitPercentTime;
        protected float hitStopDuration;
        protected float attackRecoil;
        protected float hitHopVelocity;
        protected string swingSoundString;
        protected string muzzleString;
        protected string playbackRateParam;
        protected GameObject swingEffectPrefab;
        protected GameObject hitEffectPrefab;
        protected NetworkSoundEventIndex impactSound;

        protected float duration;
        protected float stopwatch;
        OverlapAttack attack;
        bool swung, hit;
        float hitStopLeft;

        /// <summary>
        /// Sets the index from outside before OnEnter runs; PlayAttackAnimation uses it to
        /// alternate the slash.
        /// </summary>
        public void SetStep(int i) => swingIndex = i;

        public override void OnEnter()
        {
            base.OnEnter();
            // Attack speed shortens the whole swing: baseDuration 1 at attack speed 2 gives 0.5 s.
            // The start, end and early-exit points are fractions of this, so they scale with it.
            duration = baseDuration / attackSpeedStat;
            // Aim mode lasts half a second past the swing.
            StartAimMode(duration + 0.5f, false);
            PlayAttackAnimation();
            // Built once, so damage, team and crit are fixed on entry. OverlapAttack remembers
            // whom it has hit, so repeated Fire calls during the window strike each target once.
            attack = new OverlapAttack
            {
                damageType = damageType,
                attacker = gameObject,
                inflictor = gameObject,
                teamIndex = GetTeam(),
                damage = damageCoefficient * damageStat,
                procCoefficient = procCoefficient,
                hitEffectPrefab = hitEffectPrefab,
                forceVector = bonusForce,
                pushAwayForce = pushForce,
                hitBoxGroup = FindHitBoxGroup(hitboxGroupName),
                isCrit = RollCrit(),
                impactSound = impactSound
            };
        }

        protected virtual void PlayAttackAnimation()
        {
            // An even swingIndex plays Slash1 and an odd one plays Slash2.
            PlayCrossfade("Gesture, Override", "Slash" + (1 + swingIndex % 2), playbackRateParam, duration, 0.05f);
        }

        protected virtual void PlaySwingEffect()
        {
            if (swingEffectPrefab) EffectManager.SimpleMuzzleFlash(swingEffectPrefab, gameObject, muzzleString, false);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // A hit stop holds the swing where it is; the hit window and the end wait for it.
            if (hitStopLeft > 0f) hitStopLeft -= GetDeltaTime();
            else stopwatch += GetDeltaTime();

            if (stopwatch >= duration * attackStartPercentTime && stopwatch <= duration * attackEndPercentTime)
            {
                if (!swung)
                {
                    swung = true;
                    Util.PlaySound(swingSoundString, gameObject);
                    PlaySwingEffect();
                    // Recoil is added once per swing, on the authority only.
                    if (isAuthority) AddRecoil(-attackRecoil, -2f * attackRecoil, -0.5f * attackRecoil, 0.5f * attackRecoil);
                }
                // Fire runs on every authority step inside the window. hit limits the hop and the
                // hit stop to the first step that connects.
                if (isAuthority && attack.Fire() && !hit)
                {
                    hit = true;
                    if (characterMotor && !characterMotor.isGrounded && hitHopVelocity > 0f)
                    {
                        var velocity = characterMotor.velocity;
                        velocity.y = hitHopVelocity;
                        characterMotor.velocity = velocity;
                    }
                    // Hit stop also scales with attack speed: 0.1 at speed 2 gives 0.05 s, during
                    // which the stopwatch does not advance.
                    hitStopLeft = hitStopDuration / attackSpeedStat;
                }
            }

            // Only the authority ends the state; other copies follow it through the network.
            if (isAuthority && stopwatch >= duration) outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            // Before the early-exit point only Skill priority or higher can interrupt, and after
            // it anything can. With baseDuration 1, earlyExitPercentTime 0.6 and speed 1, that
            // point is stopwatch 0.6, and hit stop delays it.
            return stopwatch >= duration * earlyExitPercentTime ? InterruptPriority.Any : InterruptPriority.Skill;
        }

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            // OnDeserialize must read the index in the same order, after the base state's data.
            writer.Write(swingIndex);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            swingIndex = reader.ReadInt32();
        }
    }
}
