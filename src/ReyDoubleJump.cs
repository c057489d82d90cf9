/*
 * Plays a force-flip pose on Rey's model for each air jump and keeps a spent air jump for skills
 * with a cooldown. FixedUpdate watches the motor's jump count on the authority and calls Flip when
 * it rises while airborne. Flip picks a clip from ReyClips by the move input relative to facing.
 * The flip is stopped when its time runs out or on landing. Awake caches the components that
 * OnEnable needs to hook the skill event.
 */
using EntityStates;
using RoR2;
using RoR2.Skills;
using Shadow.RayRisk.Template.Modules.BaseStates;
using UnityEngine;

/*
	Kal's force flips carried onto Rey's air jumps, direction for direction: the move input, seen from the way Rey
	faces, picks the forward (or running forward), left, right or backward flip from kal_flip.clip, the backward
	one alternating between its left and right halves. A skill with a cooldown used in the air gives back a spent
	air jump; the primary does not.
*/
namespace Shadow.RayRisk {
	public sealed class ReyDoubleJump : MonoBehaviour {
		private const float Speed = 0.95f;
		private const float EaseOut = 0.3f;

		/// <summary>
		/// Game time when the flip ends, e.g. a 1.9 s clip at 0.95 speed ends 2 s after it starts.
		/// </summary>
		private float flipEnd;
		private CharacterBody body;
		private CharacterMotor motor;
		private InputBankTest input;
		private ModelLocator modelLocator;
		private ReyHenryModel rig;
		private EntityStateMachine weaponMachine;
		private EntityStateMachine bodyMachine;
		private ReyClip flipClip;
		private int lastJumpCount;
		private bool flipping;
		private bool backLeft;
		/// <summary>
		/// Starting true means a jump taken from the ground never flips; only jumps that begin in
		/// the air do.
		/// </summary>
		private bool wasGrounded = true;

		private void Awake() {
			body = GetComponent<CharacterBody>();
			motor = GetComponent<CharacterMotor>();
			input = GetComponent<InputBankTest>();
			modelLocator = GetComponent<ModelLocator>();
		}

		private void OnEnable() {
			if (body) {
				body.onSkillActivatedAuthority += OnSkillUsed;
			}
		}

		private void OnDisable() {
			if (body) {
				body.onSkillActivatedAuthority -= OnSkillUsed;
			}
		}

		private void OnSkillUsed(GenericSkill skill) {
			// Only skills with a recharge interval, used in the air, give a jump back.
			if (!skill || !motor || motor.isGrounded || !skill.skillDef || skill.skillDef.baseRechargeInterval <= 0f) {
				return;
			}
			SkillLocator skills = body.skillLocator;
			if (skills && skill == skills.primary) {
				return;
			}
			RefundAirJump(motor, body);
		}

		internal static void RefundAirJump(CharacterMotor motor, CharacterBody body) {
			// With maxJumpCount 2 the count is capped at 1, leaving one air jump; the floor of 0
			// keeps it from going negative.
			int allowed = Mathf.Max(0, body.maxJumpCount - 1);
			if (motor.jumpCount > allowed) {
				motor.jumpCount = allowed;
			}
		}

		private void FixedUpdate() {
			if (!motor || !body || !body.hasEffectiveAuthority) {
				return;
			}
			int jumps = motor.jumpCount;
			if (jumps > lastJumpCount && !wasGrounded) {
				Flip();
			}
			lastJumpCount = jumps;
			// The clip is stopped only if it is still this flip, so a clip another state started
			// is left playing.
			if (flipping && Time.time >= flipEnd && Rig() != null) {
				if (rig.CurrentClip == flipClip) {
					rig.StopClip();
				}
				flipping = false;
			}
			if (motor.isGrounded && flipping && Rig() != null) {
				if (rig.CurrentClip == flipClip) {
					rig.StopClip();
				}
				flipping = false;
			}
			wasGrounded = motor.isGrounded;
		}

		private ReyHenryModel Rig() {
			if (!rig) {
				Transform model = modelLocator ? modelLocator.modelTransform : null;
				rig = model ? model.GetComponentInChildren<ReyHenryModel>() : null;
			}
			return rig;
		}

		private void Flip() {
			// Another clip blocks the flip unless it is a melee swing in the main body state.
			if (Rig() == null || rig.ClipPlaying && !Attacking()) {
				return;
			}
			Vector3 move = input ? input.moveVector : Vector3.zero;
			move.y = 0f;
			Vector3 facing = body.characterDirection ? body.characterDirection.forward : transform.forward;
			facing.y = 0f;
			// Move input turned into Rey's own frame: input along the facing gives (0, 0, 1); no
			// input counts as forward.
			Vector3 local = move.sqrMagnitude > 0.01f && facing.sqrMagnitude > 0.0001f
				? Quaternion.Inverse(Quaternion.LookRotation(facing.normalized)) * move.normalized
				: Vector3.forward;
			string name;
			// Backward is checked first, so a diagonal back-left input still gets a back flip.
			if (local.z < -0.5f) {
				name = backLeft ? "hero_ForceFlip_Back_L" : "hero_ForceFlip_Back_R";
				backLeft = !backLeft;
			} else if (local.x < -0.6f) {
				name = "hero_ForceFlip_Left";
			} else if (local.x > 0.6f) {
				name = "hero_ForceFlip_Right";
			} else {
				name = body.isSprinting ? "hero_ForceFlip_RunForward" : "hero_ForceFlip_Forward";
			}
			ReyClip clip = ReyClips.FlipClip(name);
			if (clip == null) {
				return;
			}
			rig.PlayClip(clip, Speed, false, 0f, true, true, EaseOut);
			rig.ClipLegWeight = 1f;
			flipping = true;
			flipClip = clip;
			flipEnd = Time.time + clip.Length / Speed;
		}

		/* A melee swing on the weapon machine while the body is in its main state. */
		private bool Attacking() {
			if (!weaponMachine) {
				weaponMachine = EntityStateMachine.FindByCustomName(gameObject, "Weapon");
			}
			if (!bodyMachine) {
				bodyMachine = EntityStateMachine.FindByCustomName(gameObject, "Body");
			}
			return weaponMachine && weaponMachine.state is BaseMeleeAttack && bodyMachine && bodyMachine.state is GenericCharacterMain;
		}
	}
}
