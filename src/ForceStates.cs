/*
 * Entity states for Rey's Force skills, built on a shared base. ForceState finds living enemies in
 * range with line of sight and deals stunning damage scaled by Force level and the boss setting.
 * It also drives the model's poses and clips. AimedForceState freezes the cast direction on entry
 * and sends it to other peers. ForceCast adds camera-aligned targeting and, within OnEnter, plays
 * visuals, applies its effect on the server and requests the exit. ForcePull and ForcePush are the
 * two casts. ForceDash moves the body by displacement for a burst, then while the key is held, and
 * may hand off to ForceDashSlide. ForceChannel spreads timed damage pulses with optional lifts
 * over its duration.
 */
using EntityStates;
using RoR2;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace Shadow.RayRisk
{
    public abstract class ForceState : BaseSkillState
    {
        /// <summary>
        /// Found lazily by PosedModel and kept for the rest of the state.
        /// </summary>
        ReyHenryModel posedModel;
        const float ForceClipSpeed = 1.2f;
        const float PhaseDashSpeed = 1.8f;
        const float PhaseExitSpeed = 1.5f;
        /// <summary>
        /// Static, so it is shared by every dash and alternates the left and right clips across
        /// consecutive dashes. phaseLeftNow keeps the side this dash used so its exit clip matches.
        /// </summary>
        static bool phaseLeft;
        bool phaseLeftNow;

        protected virtual float ForceRange => Plugin.BaseRange.Value;

        /// <summary>
        /// Damage and forces are applied only on the server while the caster is alive; visuals
        /// still run on every peer.
        /// </summary>
        protected bool CanAffectEnemies => NetworkServer.active && characterBody && characterBody.healthComponent &&
                                           characterBody.healthComponent.alive;

        /// <summary>
        /// Scales both damage and applied forces on bosses by the configured factor.
        /// </summary>
        protected static float BossMultiplier(CharacterBody body) => body.isBoss ? Plugin.BossScale.Value : 1f;

        /// <summary>
        /// Damage is damageStat × Force multiplier × coefficient × boss factor. For damageStat 12
        /// at rank 2 with coefficient 2 on a non-boss, that is 12 × 1.3 × 2 = 31.2. Every hit stuns
        /// for one second. It returns the victim's body so callers can act on it after the damage
        /// lands.
        /// </summary>
        protected CharacterBody Hit(HurtBox hurt, float coefficient, float procCoefficient = 1.0f)
        {
            var health = hurt.healthComponent;
            var body = health.body;
            var ability = ForceGrowth.AbilityMultiplier(characterBody);
            health.TakeDamage(new DamageInfo
            {
                attacker = gameObject,
                inflictor = gameObject,
                damage = damageStat * ability * coefficient * BossMultiplier(body),
                position = hurt.transform.position,
                procCoefficient = procCoefficient,
                damageType = DamageType.Stun1s,
                damageColorIndex = DamageColorIndex.Fragile
            });
            return body;
        }

        /// <summary>
        /// Lazily yields the main hurt box of each living enemy-team body within the radius and in
        /// line of sight. With no aim the check is a sphere around the caster's core. With an aim
        /// ray it starts at the ray origin and keeps only targets in the half-space ahead of it.
        /// Since the results are produced while the caller iterates, ForcePush and ForceChannel
        /// collect them into a list before applying any hit.
        /// </summary>
        protected IEnumerable<HurtBox> Enemies(float radius, Ray? aim = null)
        {
            var team = GetTeam();
            var enemyTeams = TeamMask.GetEnemyTeams(team);
            var origin = aim?.origin ?? characterBody.corePosition;
            // Comparing squared lengths avoids a square root per candidate.
            var radiusSquared = radius * radius;
            foreach (var candidate in CharacterBody.readOnlyInstancesList)
            {
                if (!candidate || !candidate.healthComponent || !candidate.healthComponent.alive ||
                    !candidate.teamComponent || !enemyTeams.HasTeam(candidate.teamComponent.teamIndex)) continue;
                var hurt = candidate.mainHurtBox;
                if (!hurt) continue;
                var position = hurt.transform.position;
                var offset = position - origin;
                if (offset.sqrMagnitude > radiusSquared) continue;
                if (aim.HasValue)
                {
                    // With an aim ray, bodies on the caster's own team are also skipped.
                    if (candidate.teamComponent.teamIndex == team) continue;
                    var dot = Vector3.Dot(offset, aim.Value.direction);
                    if (dot <= 0f) continue;
                }
                if (!Plugin.HasLineOfSight(origin, position)) continue;
                yield return hurt;
            }
        }

        /// <summary>
        /// Only the authority changes state; on other peers this does nothing.
        /// </summary>
        protected void Finish()
        {
            if (isAuthority) outer.SetNextStateToMain();
        }

        /// <summary>
        /// Searches the model hierarchy again on each call while nothing has been found, then
        /// reuses the cached result.
        /// </summary>
        ReyHenryModel PosedModel()
        {
            if (!posedModel)
            {
                var model = GetModelTransform();
                posedModel = model ? model.GetComponentInChildren<ReyHenryModel>() : null;
            }
            return posedModel;
        }

        internal void PlayPose(ForcePose pose, Vector3 aim, float duration = 0f)
        {
            if (PosedModel())
                posedModel.PlayPose(pose, aim, duration);
        }
        /// <summary>
        /// Only Push and Pull have clips, chosen by whether the caster is airborne. It returns
        /// false so the caller can fall back to a static pose. On the ground the clip's leg weight
        /// falls linearly with horizontal speed: 1 at rest, 0.5 at 1.5 and 0 from 3 upward. In the
        /// air it stays 1.
        /// </summary>
        internal bool PlayForceClip(ForcePose pose)
        {
            var push = pose == ForcePose.Push;
            var pull = pose == ForcePose.Pull;
            if (!push && !pull || !PosedModel()) return false;
            var aerial = characterMotor && !characterMotor.isGrounded;
            var clip = ReyClips.ForceClip(push
                ? aerial ? ReyClips.PushAir : ReyClips.PushGround
                : aerial ? ReyClips.PullAir : ReyClips.PullGround);
            if (clip == null) return false;
            posedModel.PlayClip(clip, ForceClipSpeed, false, 0f, false);
            var horizontalSpeed = 0f;
            if (characterMotor)
            {
                var velocity = characterMotor.velocity;
                velocity.y = 0f;
                horizontalSpeed = velocity.magnitude;
            }
            posedModel.ClipLegWeight = aerial
                ? 1f
                : 1f - Mathf.Clamp01(horizontalSpeed / 3f);
            return true;
        }

        /// <summary>
        /// Flips the shared side before choosing the clip, so each call uses the side opposite to
        /// the previous dash.
        /// </summary>
        internal bool PlayPhaseDash()
        {
            if (!PosedModel()) return false;
            phaseLeft = !phaseLeft;
            phaseLeftNow = phaseLeft;
            var clip = ReyClips.PhaseDashClip(phaseLeftNow
                ? "hero_NAV_PhaseDash_FwdAir_4m_L"
                : "hero_NAV_PhaseDash_FwdAir_4m_R");
            if (clip == null) return false;
            posedModel.PlayClip(clip, PhaseDashSpeed, false, 0f, true, true);
            posedModel.ClipLegWeight = 1f;
            return true;
        }

        /// <summary>
        /// Plays the exit clip for the side the dash started on, or stops the clip when that exit
        /// is missing. A grounded exit keeps only 0.3 of its leg weight.
        /// </summary>
        internal void EndPhaseDash()
        {
            if (!PosedModel()) return;
            var clip = ReyClips.PhaseDashClip(phaseLeftNow
                ? "hero_NAV_PhaseDash_FwdAir_Exit_L"
                : "hero_NAV_PhaseDash_FwdAir_Exit_R");
            if (clip == null)
            {
                posedModel.StopClip();
                return;
            }
            posedModel.PlayClip(clip, PhaseExitSpeed, false, 0f, false, true, 0.2f);
            var grounded = characterMotor && characterMotor.isGrounded;
            posedModel.ClipLegWeight = grounded ? 0.3f : 1f;
        }
        internal void ReleasePose(ForcePose pose) { if (PosedModel()) posedModel.ReleasePose(pose); }
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
    }

    public abstract class AimedForceState : ForceState
    {
        Vector3 castDirection;
        /// <summary>
        /// The origin follows the body each time it is read, while the direction stays frozen from
        /// OnEnter.
        /// </summary>
        protected Ray Aim => new Ray(GetAimRay().origin, castDirection);

        public override void OnEnter()
        {
            base.OnEnter();
            // Capture aim once, on the authority, then freeze it. The camera swings freely in body-attached-
            // camera mode without the body turning, so re-reading aim later decouples cone/LOS from what you saw.
            if (isAuthority || castDirection == Vector3.zero) castDirection = GetAimRay().direction;
        }

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            // Written after the base data; OnDeserialize must read in the same order.
            writer.Write(castDirection);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            // A squared length outside (0.001, 4), that is a magnitude below about 0.03 or of 2 or
            // more, becomes zero, which makes OnEnter fall back to local aim. Any other value is
            // normalized.
            var serializedDirection = reader.ReadVector3();
            var magnitudeSquared = serializedDirection.sqrMagnitude;
            castDirection = magnitudeSquared > 0.001f && magnitudeSquared < 4f
                ? serializedDirection.normalized
                : Vector3.zero;
        }
    }

    public abstract class ForceCast : AimedForceState
    {
        /// <summary>
        /// About 0.9945: a target must lie within 6 degrees of the camera's forward direction.
        /// </summary>
        static readonly float MinAimDot = Mathf.Cos(6f * Mathf.Deg2Rad);

        protected Vector3 CameraForward { get; private set; }
        /// <summary>
        /// Offset from the body's aim origin to the camera-adjusted origin, measured on the
        /// authority and serialized with CameraForward.
        /// </summary>
        Vector3 cameraOffset;

        internal abstract ForcePose Pose { get; }

        protected abstract void Cast(Ray aim);

        /// <summary>
        /// The order is: capture the frozen aim; on the authority, record the camera ray; play a
        /// clip or fall back to a pose; show effects on every peer; apply the cast only on the
        /// server; request the exit.
        /// </summary>
        public override void OnEnter()
        {
            base.OnEnter();
            var aim = Aim;
            if (isAuthority)
            {
                // Converts the body aim into the camera rig's aim; the out value is discarded.
                var rigAim = CameraRigController.ModifyAimRayIfApplicable(aim, gameObject, out _);
                cameraOffset = rigAim.origin - aim.origin;
                CameraForward = rigAim.direction.normalized;
            }
            if (!PlayForceClip(Pose)) PlayPose(Pose, aim.direction);
            Present(aim);
            if (CanAffectEnemies) Cast(aim);
            Finish();
        }

        protected virtual void Present(Ray aim) { }

        /// <summary>
        /// Written after the aim direction, matching the read order in OnDeserialize.
        /// </summary>
        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            writer.Write(cameraOffset);
            writer.Write(CameraForward);
        }
        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            cameraOffset = reader.ReadVector3();
            CameraForward = reader.ReadVector3().normalized;
        }

        /// <summary>
        /// Targets must pass the forward-cone check of Enemies, sit within 6 degrees of the
        /// camera's forward direction and be visible from the camera origin. It returns an empty
        /// list when the offset exceeds 100 units or the forward vector is not about unit length,
        /// as with the zero default before any camera data is set. Written as negated comparisons,
        /// the checks also reject NaN.
        /// </summary>
        protected List<HurtBox> CrosshairTargets(Ray aim, float range)
        {
            var victims = new List<HurtBox>();
            if (!(cameraOffset.sqrMagnitude <= 100f * 100f) || !(CameraForward.sqrMagnitude > 0.99f)) return victims;
            var cameraOrigin = aim.origin + cameraOffset;
            foreach (var hurt in Enemies(range, aim))
            {
                var position = hurt.transform.position;
                if (Vector3.Dot((position - cameraOrigin).normalized, CameraForward) < MinAimDot) continue;
                if (!Plugin.HasLineOfSight(cameraOrigin, position)) continue;
                victims.Add(hurt);
            }
            return victims;
        }
    }

    public sealed class ForcePull : ForceCast
    {
        internal override ForcePose Pose => ForcePose.Pull;
        protected override void Present(Ray aim)
        {
            // The wind effect starts at the right hand, toward the frozen aim.
            ReyWind.Pull(ReyLightning.ChildPosition(this, "ReyHandR"), aim.direction);
            Util.PlaySound("Play_huntress_shift_mini_blink", gameObject);
        }
        /// <summary>
        /// Pulls each crosshair target toward the caster and damages it. The damage lands even when
        /// the target cannot be moved.
        /// </summary>
        protected override void Cast(Ray aim)
        {
            foreach (var hurt in CrosshairTargets(aim, ForceRange))
            {
                if (!hurt || !hurt.healthComponent || !hurt.healthComponent.alive) continue;
                var health = hurt.healthComponent;
                var body = health.body;
                var motor = body.GetComponent<IPhysMotor>();
                if (motor != null && !health.IsImmuneToPhysicsForces())
                {
                    var displacement = characterBody.corePosition - body.corePosition;
                    const float PullVelocity = 3.5f;
                    const float MaximumDesiredSpeed = 24f * 1.75f;
                    // Desired speed is (distance − 2) × 3.5, clamped to 0..42. A target 10 away
                    // gets 28, anything beyond 14 gets the cap, and one within 2 gets none.
                    var desiredSpeed = Mathf.Clamp((displacement.magnitude - 2f) * PullVelocity, 0f, MaximumDesiredSpeed);
                    if (desiredSpeed > 0f)
                    {
                        var desiredVelocity = displacement.normalized * desiredSpeed;
                        // The impulse is the velocity change times mass and boss factor, so the
                        // target's own velocity is replaced rather than added to.
                        health.TakeDamageForce((desiredVelocity - motor.velocity) * (motor.mass * BossMultiplier(body)), true);
                    }
                }
                Hit(hurt, Plugin.PullDamage.Value);
            }
        }
    }

    public class ForcePush : ForceCast
    {
        internal override ForcePose Pose => ForcePose.Push;
        protected override void Present(Ray aim)
        {
            ReyWind.Push(characterBody ? characterBody.corePosition : aim.origin, aim.direction);
            Util.PlaySound("Play_huntress_shift_mini_blink", gameObject);
        }
        /// <summary>
        /// Pushes every enemy in a sphere around the caster, not just those under the crosshair. A
        /// range of 0 or less returns early, before distance / range is computed.
        /// </summary>
        protected override void Cast(Ray aim)
        {
            var range = ForceRange;
            if (range <= 0) return;
            var origin = characterBody.corePosition;
            foreach (var victim in new List<HurtBox>(Enemies(range)))
            {
                if (!victim || !victim.healthComponent || !victim.healthComponent.alive) continue;
                var toEnemy = victim.transform.position - origin;
                var distance = toEnemy.magnitude;
                // A target on top of the caster, or straight above or below, falls back to the aim
                // direction.
                var radial = Vector3.ProjectOnPlane(distance > 1e-3f ? toEnemy / distance : aim.direction, Vector3.up);
                var direction = (radial.sqrMagnitude > 1e-3f ? radial.normalized : aim.direction) + (Vector3.up * 0.35f);
                // Direction is horizontal outward plus 0.35 up. Speed falls from 36 at the centre
                // to 14 at the edge: at range 20 and distance 10 it is lerp(36, 14, 0.5) = 25.
                ApplyPush(victim, direction.normalized * Mathf.Lerp(24f * 1.5f, 14f, distance / range));
            }
        }
        /// <summary>
        /// Applies the push as its own impulse and leaves the damage info without force. It runs
        /// the hurt box's damage modifier before dealing damage. It then calls the global on-hit
        /// handlers itself, which Hit does not do.
        /// </summary>
        protected void ApplyPush(HurtBox hurt, Vector3 velocity)
        {
            var health = hurt.healthComponent;
            var body = health.body;
            var motor = body ? body.GetComponent<IPhysMotor>() : null;
            if (motor != null && !health.IsImmuneToPhysicsForces()) health.TakeDamageForce((velocity - motor.velocity) * (motor.mass * BossMultiplier(body)), true, true);
            var info = new DamageInfo
            {
                attacker = gameObject,
                inflictor = gameObject,
                inflictedHurtbox = hurt,
                position = hurt.transform.position,
                force = Vector3.zero,
                damage = damageStat * ForceGrowth.AbilityMultiplier(characterBody) * Plugin.PushDamage.Value,
                damageType = DamageType.Stun1s,
                canRejectForce = true,
                procCoefficient = 1f
            };
            info.ModifyDamageInfo(hurt.damageModifier);
            health.TakeDamage(info);
            var global = GlobalEventManager.instance;
            if (!global) return;
            global.OnHitEnemy(info, health.gameObject);
            global.OnHitAll(info, health.gameObject);
        }
    }
    public sealed class ForceDash : AimedForceState
    {
        /// <summary>
        /// Burst time left; the first 0.18 s move at 46 units per second, about 8.3 units in all.
        /// </summary>
        float remaining = ForceDash.BurstDuration;
        const float BurstDuration = 0.18f;
        const float BurstSpeed = 46f;
        /// <summary>
        /// The last tick's step and start position, kept for CarryMomentum to measure the real
        /// speed.
        /// </summary>
        float lastStep;
        Vector3 lastPosition;
        Vector3 direction;
        readonly ForceDashField field = new ForceDashField();
        bool phased;

        public override void Update()
        {
            base.Update();
            field.Blur(GetModelTransform(), Time.time);
        }

        /// <summary>
        /// Freezes the dash direction from the cast aim and turns the body to its horizontal part.
        /// The authority then clears movement so only the dash displacement moves the body. Aiming
        /// even slightly upward ungrounds the motor so the body can lift off.
        /// </summary>
        public override void OnEnter()
        {
            base.OnEnter();
            field.Begin(characterBody);
            field.Repel(characterBody);
            Util.PlaySound("Play_huntress_shift_mini_blink", gameObject);
            direction = Aim.direction;
            phased = PlayPhaseDash();
            if (!phased) PlayPose(ForcePose.Dash, direction);
            var facing = Vector3.ProjectOnPlane(direction, Vector3.up);
            if (characterDirection && facing.sqrMagnitude > 0.001f) characterDirection.forward = facing.normalized;
            if (isAuthority && characterMotor)
            {
                characterMotor.moveDirection = Vector3.zero;
                characterMotor.velocity = Vector3.zero;
                if (direction.y > 0.03f && characterMotor.Motor) characterMotor.Motor.ForceUnground(0.1f);
            }
        }
        /// <summary>
        /// Repel runs on every peer; movement runs only on the authority. During the burst each
        /// step is Min(remaining, dt), so the last tick covers exactly what is left. After the
        /// burst the dash continues at DashHoldSpeed and re-aims each tick, while the key is held
        /// and fixedAge is below DashMaxHold. Otherwise it hands off to CarryMomentum.
        /// </summary>
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            field.Repel(characterBody);
            if (!isAuthority) return;
            if (!characterMotor || !characterMotor.Motor)
            {
                Finish();
                return;
            }

            var speed = ForceDash.BurstSpeed;
            if (remaining <= 0f)
            {
                if (!IsKeyDownAuthority() || fixedAge >= Plugin.DashMaxHold.Value)
                {
                    CarryMomentum();
                    return;
                }
                direction = GetAimRay().direction;
                var facing = Vector3.ProjectOnPlane(direction, Vector3.up);
                if (characterDirection && facing.sqrMagnitude > 1e-3f) characterDirection.forward = facing.normalized;
                if (direction.y > 0.03f && characterMotor.isGrounded) characterMotor.Motor.ForceUnground(0.1f);
                speed = Plugin.DashHoldSpeed.Value;
                lastStep = GetDeltaTime();
            }
            else
            {
                lastStep = Mathf.Min(remaining, GetDeltaTime());
                remaining -= lastStep;
            }

            lastPosition = characterMotor.Motor.TransientPosition;
            // Velocity is cleared each tick, so motion comes only from the displacement below.
            characterMotor.velocity = Vector3.zero;
            characterMotor.AddDisplacement(direction * (speed * lastStep));
        }

        /// <summary>
        /// Measures the speed actually gained along the dash direction on the last tick, which
        /// includes any blocking by collisions.
        /// </summary>
        void CarryMomentum()
        {
            var traveled = Vector3.Dot(characterMotor.Motor.TransientPosition - lastPosition, direction) / lastStep;
            // Retain a single bounded burst frame of projected momentum, not the accumulated hold speed.
            var carried = Mathf.Clamp(traveled, 0f, ForceDash.BurstSpeed);
            var sprint = characterBody ? characterBody.moveSpeed * characterBody.sprintingSpeedMultiplier : 10f;
            // Exit speed is capped at the larger of 1.35 × sprint speed and 14. A sprint speed of
            // 10.15 gives about 13.7, so the cap is 14, and a full burst of 46 leaves at 14.
            var expectedSpeed = Mathf.Min(carried, Mathf.Max(sprint * 1.35f, 14f));
            var velocity = direction * expectedSpeed;
            // Grounded exits drop vertical speed; airborne exits keep it within ±10.
            velocity.y = characterMotor.isGrounded ? 0f : Mathf.Clamp(velocity.y, -10f, 10f);
            characterMotor.velocity = velocity;
            if (characterBody) characterBody.isSprinting = true;
            // On the ground the dash runs on into its slide; in the air it ends here.
            if (characterMotor.isGrounded) outer.SetNextState(new ForceDashSlide());
            else Finish();
        }

        /// <summary>
        /// Ends whichever animation OnEnter started: the phase-dash exit clip or the dash pose.
        /// </summary>
        public override void OnExit()
        {
            if (phased) EndPhaseDash(); else ReleasePose(ForcePose.Dash);
            field.End(characterBody);
            base.OnExit();
        }
    }

    /// <summary>
    /// Keeps the dash field for up to 0.32 s while the body stays grounded, letting normal move
    /// input steer. It ends early on leaving the ground.
    /// </summary>
    public sealed class ForceDashSlide : ForceState
    {
        const float Duration = 0.32f;
        readonly ForceDashField field = new ForceDashField();
        public override void OnEnter() { base.OnEnter(); field.Begin(characterBody); }
        public override void Update() { base.Update(); field.Blur(GetModelTransform(), Time.time); }
        public override void OnExit() { ReleasePose(ForcePose.Dash); field.End(characterBody); base.OnExit(); }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            field.Repel(characterBody);
            if (!isAuthority) return;
            if (!characterMotor || !characterMotor.isGrounded || fixedAge >= ForceDashSlide.Duration)
            {
                Finish();
                return;
            }
            characterMotor.moveDirection = inputBank ? inputBank.moveVector : Vector3.zero;
        }
    }

    public abstract class ForceChannel : ForceState
    {
        readonly List<HurtBox> targets = new List<HurtBox>();
        int pulsesApplied;

        protected abstract float Duration { get; }
        protected abstract int PulseCount { get; }
        protected abstract float Damage { get; }
        protected abstract float LiftSpeed { get; }
        internal abstract ForcePose Pose { get; }
        protected virtual float RadiusMultiplier => 1f;
        protected virtual float ProcCoefficient => 1f;
        protected virtual int PulsesPerLift => 1;
        protected virtual void BeginPresentation() => PlayPose(Pose, GetAimRay().direction);
        protected virtual void EndPresentation() => ReleasePose(Pose);
        public override void OnEnter()
        {
            base.OnEnter();
            BeginPresentation();
        }
        public override void OnExit()
        {
            EndPresentation();
            base.OnExit();
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (CanAffectEnemies)
            {
                // Pulses due by now are floor((age + 0.001) × count / duration), capped at the
                // count. For 4 pulses over 2 s, one is due at 0.5 s. The 0.001 lets a tick landing
                // on a boundary count despite rounding.
                var due = Mathf.Min(PulseCount, Mathf.FloorToInt((fixedAge + 0.001f) * PulseCount / Duration));
                // Catches up when one tick covers several pulses. Every PulsesPerLift-th pulse
                // also lifts; at 2, pulses 2 and 4 lift.
                while (pulsesApplied < due) { pulsesApplied++; Pulse(pulsesApplied % PulsesPerLift == 0); }
            }
            // Ends on time even when no pulse could be applied.
            if (fixedAge + 0.001f >= Duration) Finish();
        }

        void Pulse(bool lift)
        {
            var maximumTargets = Plugin.MaxTargets.Value;
            // A MaxTargets of 0 disables pulses. A negative value never reaches 0 when
            // decremented, so it leaves the count unlimited.
            if (maximumTargets == 0) return;
            targets.Clear();
            foreach (var hurt in Enemies(ForceRange * RadiusMultiplier))
            {
                targets.Add(hurt);
                if (--maximumTargets == 0) break;
            }
            foreach (var hurt in targets)
            {
                if (!hurt || !hurt.healthComponent || !hurt.healthComponent.alive) continue;
                // Targets are collected first and hit afterwards; a lift applies only to those
                // that survive the hit.
                var target = Hit(hurt, Damage, ProcCoefficient);
                if (lift && target.healthComponent.alive) Lift(target);
            }
        }

        /// <summary>
        /// Sets vertical velocity to LiftSpeed through a velocity-change impulse scaled by mass and
        /// boss factor, cancelling any horizontal motion too.
        /// </summary>
        protected virtual void Lift(CharacterBody target)
        {
            var motor = target.characterMotor;
            if (!motor) return;
            var delta = (Vector3.up * LiftSpeed) - motor.velocity;
            motor.ApplyForce(delta * (motor.mass * BossMultiplier(target)), true);
        }
    }
}
