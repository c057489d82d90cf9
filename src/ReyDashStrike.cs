using EntityStates;
using R2API;
using RoR2;
using RoR2.Audio;
using Shadow.RayRisk.Template;
using UnityEngine;
using UnityEngine.Networking;

/*
	Dash Strike: a lunge in the direction Rey is aiming when it is pressed, with a blade swing played from
	kal_dash_attack.clip. On the ground the lunge stays flat; in the air it follows the aim, up or down. Without the
	clip, the lunge has no pose.
*/
namespace Shadow.RayRisk {
	public sealed class ReyDashStrike : BaseSkillState {
		private const float GroundDistance = 11f;

		private const float AirDistance = 12f;
		private const float Speed = 1.2f;

		/* An air aim at or below this picks the air-to-ground clip. */
		private const float AirDownAim = -0.3f;

		/* How much of the lunge's opening speed is left at the end of it. */
		private const float EndSpeedShare = 0.55f;

		private const float FallbackDuration = 0.3f;

		private const float MinDuration = 0.2f;

		public bool airborne;
		public Vector3 direction;

		private ReyClip clip;
		private float duration;
		private float startSpeed;

		private float launchAt;

		private bool shielded;

		private OverlapAttack attack;
		private ReyHenryModel rig;

		public override void OnEnter() {
			base.OnEnter();
			// Only the authority reads grounding and aim. Other copies get both from
			// OnDeserialize, so the clip choice below uses the same values everywhere.
			if (isAuthority) {
				airborne = characterMotor && !characterMotor.isGrounded;
				direction = AimDirection();
			}
			string name = !airborne ? ReyClips.DashAttackGround : direction.y <= AirDownAim ? ReyClips.DashAttackAirDown : ReyClips.DashAttackAir;
			clip = ReyClips.DashAttackClip(name);
			duration = FallbackDuration;
			launchAt = 0f;
			if (clip != null) {
				launchAt = LaunchTime(clip);
				// The lunge runs from launch to hit end at clip speed. For example, hit end 0.8 s,
				// launch 0.2 s and Speed 1.2 give 0.5 s. It is never shorter than 0.2 s.
				duration = Mathf.Max(MinDuration, (clip.HitEnd - launchAt) / Speed);
			}
			float length = airborne ? AirDistance : GroundDistance;
			// Speed eases linearly from start down to EndSpeedShare of it, so the mean is
			// (1 + EndSpeedShare) / 2 of start and the lunge covers its length within the duration.
			// For example, ground over 0.3 s: 11 / 0.2325 ≈ 47.3 at the start and 26.0 at the end.
			startSpeed = length / (duration * (1f + EndSpeedShare) * 0.5f);
			// The buff is added only on the server. The shielded flag records this so OnExit
			// removes only what was added.
			if (NetworkServer.active && characterBody) {
				characterBody.AddBuff(RoR2Content.Buffs.HiddenInvincibility);
				shielded = true;
			}
			/* Face the direction of travel. */
			Vector3 flat = direction;
			flat.y = 0f;
			if (characterDirection && flat.sqrMagnitude > 0.0001f) {
				characterDirection.forward = flat.normalized;
			}
			/* An upward aim lifts the body off the ground. */
			if (isAuthority && characterMotor && direction.y > 0f) {
				// The body is taken off the ground so the upward velocity can lift it.
				characterMotor.Motor.ForceUnground();
			}
			if (clip != null && Rig() != null) {
				rig.PlayClip(clip, Speed, loop: false, startAt: launchAt);
				rig.ClipLegWeight = 1f;
			}
			attack = new OverlapAttack {
				attacker = gameObject,
				inflictor = gameObject,
				teamIndex = GetTeam(),
				damage = damageStat * Plugin.SaberDamage.Value,
				procCoefficient = 1f,
				hitEffectPrefab = ReyLightning.SlashImpact,
				pushAwayForce = 600f,
				forceVector = Vector3.zero,
				hitBoxGroup = FindHitBoxGroup("SwordGroup"),
				isCrit = RollCrit(),
				damageType = new DamageTypeCombo(DamageType.Generic, DamageTypeExtended.Generic, DamageSource.Utility),
				impactSound = ReyLightning.SwordImpactSound ? ReyLightning.SwordImpactSound.index : NetworkSoundEventIndex.Invalid
			};
			Util.PlaySound("Play_merc_shift_start", gameObject);
		}

		/* The clip time where the root first rises to a twentieth of its peak height, a frame early, and never past
		   the hit start; 0 when the root barely rises. */
		private static float LaunchTime(ReyClip clip) {
			float peak = 0f;
			foreach (Vector3 at in clip.root ?? new Vector3[0]) {
				peak = Mathf.Max(peak, at.y);
			}
			if (peak < 0.05f) {
				return 0f;
			}
			for (int i = 0; i < clip.root.Length; i++) {
				if (clip.root[i].y >= peak * 0.05f) {
					// For example, with peak 2.0 the first frame at y 0.1 or more is frame 5. At
					// 30 fps that gives 4/30 ≈ 0.133 s, unless the hit starts earlier.
					return Mathf.Min(Mathf.Max(0, i - 1) / clip.fps, clip.HitStart);
				}
			}
			return 0f;
		}

		private ReyHenryModel Rig() {
			if (!rig) {
				Transform model = GetModelTransform();
				rig = model ? model.GetComponentInChildren<ReyHenryModel>() : null;
			}
			return rig;
		}

		/* Free in the air - any direction the player is aiming, including up - on the ground a downward aim is
		   kept straight ahead. */
		private Vector3 AimDirection() {
			Vector3 aim = inputBank ? inputBank.aimDirection : transform.forward;
			if (!airborne && aim.y < 0f) {
				aim.y = 0f;
			}
			return aim.sqrMagnitude > 0.0001f ? aim.normalized : transform.forward;
		}

		/* Full speed at the start, easing down to EndSpeedShare of it at the end. */
		private float SpeedAt(float time) {
			return startSpeed * Mathf.Lerp(1f, EndSpeedShare, Mathf.Clamp01(time / duration));
		}

		public override void FixedUpdate() {
			base.FixedUpdate();
			if (Rig() != null) {
				if (clip != null) {
					rig.ClipLegWeight = 1f;
				}
				rig.SetSaberTrail(fixedAge <= duration + 0.05f);
			}
			if (!isAuthority || !characterMotor) {
				return;
			}
			// The aim is read every tick, so the lunge can be steered. Velocity is set, not added,
			// so gravity does not build up during the lunge.
			direction = AimDirection();
			if (direction.y > 0f && characterMotor.isGrounded) {
				characterMotor.Motor.ForceUnground();
			}
			/* With a straight-up aim there is no horizontal part left, and the last flat direction stands instead:
			   the body turns when the aim has one again. */
			Vector3 flat = new Vector3(direction.x, 0f, direction.z);
			if (characterDirection && flat.sqrMagnitude > 0.0001f) {
				characterDirection.forward = flat.normalized;
			}
			characterMotor.velocity = direction * SpeedAt(fixedAge);
			attack.Fire();
			if (fixedAge >= duration) {
				// The last tick leaves the body moving at the end speed, carrying that momentum
				// into the main state.
				characterMotor.velocity = direction * SpeedAt(duration);
				outer.SetNextStateToMain();
			}
		}

		public override void OnExit() {
			if (shielded && characterBody) {
				characterBody.RemoveBuff(RoR2Content.Buffs.HiddenInvincibility);
			}
			shielded = false;
			/* The blade is the swing's; leaving it lit would trail light behind running. */
			if (Rig() != null) {
				rig.SetSaberTrail(false);
			}
			base.OnExit();
		}

		public override InterruptPriority GetMinimumInterruptPriority() {
			return fixedAge < duration ? InterruptPriority.PrioritySkill : InterruptPriority.Any;
		}

		/// <summary>
		/// The write order here must match the read order in OnDeserialize.
		/// </summary>
		public override void OnSerialize(NetworkWriter writer) {
			base.OnSerialize(writer);
			writer.Write(airborne);
			writer.Write(direction);
		}

		public override void OnDeserialize(NetworkReader reader) {
			base.OnDeserialize(reader);
			airborne = reader.ReadBoolean();
			direction = reader.ReadVector3();
		}
	}
}
