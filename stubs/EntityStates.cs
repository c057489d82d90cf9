// Stands in for the game's state machines (RoR2.EntityStateMachine) and states (EntityStates):
// EntityState, BaseState, BaseSkillState, GenericCharacterMain, SpawnTeleporterState, StunState,
// Idle and GenericCharacterDeath.
//
// A machine enters its initial state on Start. SetNextState takes effect at the machine's next
// FixedUpdate, which then runs the new state's FixedUpdate too; so a state may hand on from its
// own OnEnter. The host is server and authority, so isAuthority is always true.
using System;
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace EntityStates
{
    public enum InterruptPriority
    {
        Any,
        Skill,
        PrioritySkill,
        Pain,
        Stun,
        Death,
    }

    [Serializable]
    public struct SerializableEntityStateType
    {
        public SerializableEntityStateType(Type stateType) { this.stateType = stateType; }
        public Type stateType { get; set; }
    }

    public class EntityState
    {
        public EntityStateMachine outer;
        public float fixedAge;
        public float age;
        public GenericSkill activatorSkillSlot { get; set; }

        public GameObject gameObject => outer.gameObject;
        public Transform transform => outer.transform;
        public bool isAuthority => true;
        public CharacterBody characterBody => GetComponent<CharacterBody>();
        public CharacterMotor characterMotor => GetComponent<CharacterMotor>();
        public CharacterDirection characterDirection => GetComponent<CharacterDirection>();
        public InputBankTest inputBank => GetComponent<InputBankTest>();
        public SkillLocator skillLocator => GetComponent<SkillLocator>();
        public ModelLocator modelLocator => GetComponent<ModelLocator>();

        public virtual void OnEnter() { }
        public virtual void OnExit() { }
        public virtual void FixedUpdate() => fixedAge += Time.fixedDeltaTime;
        public virtual void Update() => age += Time.deltaTime;
        public virtual void OnSerialize(NetworkWriter writer) { }
        public virtual void OnDeserialize(NetworkReader reader) { }
        public virtual InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;

        public T GetComponent<T>() => outer.GetComponent<T>();
        public float GetDeltaTime() => Time.deltaTime;
        public Transform GetModelTransform() => modelLocator ? modelLocator.modelTransform : null;
        public TeamIndex GetTeam() => TeamComponent.GetObjectTeam(gameObject);

        // The model has no clips to play.
        public void PlayCrossfade(string layerName, string animationStateName, string playbackRateParam, float duration, float crossfadeDuration) { }

        public HitBoxGroup FindHitBoxGroup(string groupName)
        {
            Transform model = GetModelTransform();
            if (!model) return null;
            foreach (HitBoxGroup group in model.GetComponents<HitBoxGroup>())
                if (group.groupName == groupName) return group;
            return null;
        }
    }

    public class BaseState : EntityState
    {
        public float attackSpeedStat = 1f;
        public float damageStat;
        public float critStat;

        public override void OnEnter()
        {
            base.OnEnter();
            CharacterBody body = characterBody;
            if (!body) return;
            attackSpeedStat = body.attackSpeed;
            damageStat = body.damage;
            critStat = body.crit;
        }

        public Ray GetAimRay() => inputBank ? new Ray(inputBank.aimOrigin, inputBank.aimDirection) : new Ray(transform.position, transform.forward);
        public bool RollCrit() => UnityEngine.Random.value * 100f < critStat;

        // The body faces the aim.
        public void StartAimMode(float duration = 2f, bool snap = false) => StartAimMode(GetAimRay(), duration, snap);
        /// <summary>
        /// Only the body's facing changes here, and duration and snap go unread; in the game the
        /// body is also held in aim mode for duration through its aim timer, and the facing is
        /// snapped at once only when snap is set.
        /// </summary>
        public void StartAimMode(Ray aimRay, float duration = 2f, bool snap = false)
        {
            if (characterDirection) characterDirection.forward = aimRay.direction;
        }

        // No camera follows the body, so there is nothing to kick.
        public void AddRecoil(float verticalMin, float verticalMax, float horizontalMin, float horizontalMax) { }
    }

    public class BaseSkillState : BaseState
    {
        // The key of the slot that activated this state is still held.
        public bool IsKeyDownAuthority()
        {
            SkillLocator skills = skillLocator;
            InputBankTest input = inputBank;
            if (!skills || !input || !activatorSkillSlot) return false;
            GenericSkill slot = activatorSkillSlot;
            return slot == skills.primary ? input.skill1.down : slot == skills.secondary ? input.skill2.down
                : slot == skills.utility ? input.skill3.down : slot == skills.special && input.skill4.down;
        }
    }

    // A machine's resting state.
    public class Idle : EntityState { }

    // The body's main state: it walks, jumps and uses its skills as the input bank says.
    public class GenericCharacterMain : BaseState
    {
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            InputBankTest input = inputBank;
            if (!input) return;
            Vector3 move = input.moveVector;
            if (characterMotor) characterMotor.moveDirection = move;
            if (characterDirection) characterDirection.moveVector = move;
            CharacterBody body = characterBody;
            if (body && move.sqrMagnitude < 0.01f) body.isSprinting = false;
            if (body && characterMotor && input.jump.justPressed && characterMotor.jumpCount < body.maxJumpCount)
            {
                Vector3 velocity = characterMotor.velocity;
                velocity.y = body.jumpPower;
                characterMotor.velocity = velocity;
                characterMotor.jumpCount++;
            }
            SkillLocator skills = skillLocator;
            if (!skills) return;
            Use(skills.primary, input.skill1);
            Use(skills.secondary, input.skill2);
            Use(skills.utility, input.skill3);
            Use(skills.special, input.skill4);
        }

        static void Use(GenericSkill skill, InputBankTest.ButtonState button)
        {
            if (skill && skill.skillDef && (skill.skillDef.mustKeyPress ? button.justPressed : button.down)) skill.ExecuteIfReady();
        }
    }

    // The survivor's arrival; the host has no teleporter to wait for, so the body goes straight to main.
    public class SpawnTeleporterState : BaseState
    {
        public override void OnEnter()
        {
            base.OnEnter();
            outer.SetNextStateToMain();
        }
    }

    public class StunState : BaseState
    {
        public float stunDuration = 1f;

        public override void OnEnter()
        {
            base.OnEnter();
            if (characterMotor) characterMotor.moveDirection = Vector3.zero;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (fixedAge >= stunDuration) outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Pain;
    }

    // A dead body stops where it is and does nothing more.
    public class GenericCharacterDeath : BaseState
    {
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            CharacterMotor motor = characterMotor;
            if (!motor) return;
            motor.moveDirection = Vector3.zero;
            motor.velocity = new Vector3(0f, motor.velocity.y, 0f);
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }
}

namespace RoR2
{
    public class EntityStateMachine : MonoBehaviour
    {
        public string customName;
        public SerializableEntityStateType initialStateType;
        public SerializableEntityStateType mainStateType;
        [NonSerialized] EntityState m_State, m_NextState;

        public EntityState state => m_State;

        public static EntityStateMachine FindByCustomName(GameObject gameObject, string customName)
        {
            foreach (EntityStateMachine machine in gameObject.GetComponents<EntityStateMachine>())
                if (machine.customName == customName) return machine;
            return null;
        }

        // A new state of that type; Idle when there is none.
        internal static EntityState Create(SerializableEntityStateType type) =>
            type.stateType != null ? (EntityState)Activator.CreateInstance(type.stateType) : new Idle();

        public void SetNextState(EntityState newNextState)
        {
            if (newNextState != null) m_NextState = newNextState;
        }
        public void SetNextStateToMain() => SetNextState(Create(mainStateType));
        public bool HasPendingState() => m_NextState != null;
        public bool CanInterruptState(InterruptPriority interruptPriority) =>
            (m_NextState ?? m_State) == null || (m_NextState ?? m_State).GetMinimumInterruptPriority() <= interruptPriority;
        public bool SetInterruptState(EntityState newNextState, InterruptPriority interruptPriority)
        {
            if (!CanInterruptState(interruptPriority)) return false;
            SetNextState(newNextState);
            return true;
        }

        public void SetState(EntityState newState)
        {
            m_NextState = null;
            m_State?.OnExit();
            m_State = newState;
            newState.outer = this;
            newState.OnEnter();
        }

        void Start()
        {
            if (m_State == null) SetState(Create(initialStateType.stateType != null ? initialStateType : mainStateType));
        }

        void FixedUpdate()
        {
            if (m_NextState != null) SetState(m_NextState);
            m_State?.FixedUpdate();
        }

        void Update() => m_State?.Update();

        void OnDestroy()
        {
            m_State?.OnExit();
            m_State = null;
        }
    }
}
