// Stands in for the game's skills (RoR2, RoR2.Skills): SkillDef, SteppedSkillDef, SkillFamily,
// GenericSkill, SkillLocator and SkillSlot.
//
// A GenericSkill starts from its family's default variant. ExecuteIfReady needs requiredStock and
// a target machine (named by the def) that is free of a pending state and whose state lets the
// def's interrupt priority through; it then hands that machine a new activation state, spends
// stockToConsume and tells the body. Stock comes back rechargeStock at a time every
// baseRechargeInterval.
using System;
using EntityStates;
using RoR2.Skills;
using UnityEngine;

namespace RoR2.Skills
{
    public class SkillDef : ScriptableObject
    {
        public string skillName;
        public string skillNameToken;
        public string skillDescriptionToken;
        public Sprite icon;
        public string activationStateMachineName = "Weapon";
        public SerializableEntityStateType activationState;
        public InterruptPriority interruptPriority = InterruptPriority.Any;
        public float baseRechargeInterval = 1f;
        public int baseMaxStock = 1;
        public int rechargeStock = 1;
        public int requiredStock = 1;
        public int stockToConsume = 1;
        public bool fullRestockOnAssign = true;
        public bool cancelSprintingOnActivation = true;
        public bool canceledFromSprinting;
        public bool mustKeyPress;
        public bool hideCooldown;

        internal virtual void OnExecute(GenericSkill skill, EntityState state) { }
        internal virtual void OnFixedUpdate(GenericSkill skill) { }
    }

    // Each activation hands its state the next step; the count starts over once stepGraceDuration
    // passes with the skill's state not running.
    public class SteppedSkillDef : SkillDef
    {
        public interface IStepSetter
        {
            void SetStep(int i);
        }

        public int stepCount = 2;
        public float stepGraceDuration = 0.1f;

        internal override void OnExecute(GenericSkill skill, EntityState state)
        {
            if (state is IStepSetter setter) setter.SetStep(skill.step);
            skill.step = (skill.step + 1) % Math.Max(1, stepCount);
            skill.stepGrace = 0f;
        }

        internal override void OnFixedUpdate(GenericSkill skill)
        {
            EntityStateMachine machine = skill.stateMachine;
            if (machine && machine.state != null && machine.state.activatorSkillSlot == skill) skill.stepGrace = 0f;
            else if ((skill.stepGrace += Time.fixedDeltaTime) >= stepGraceDuration) skill.step = 0;
        }
    }

    public class SkillFamily : ScriptableObject
    {
        [Serializable]
        public struct Variant
        {
            public SkillDef skillDef;
        }

        public Variant[] variants = new Variant[0];
        public uint defaultVariantIndex;

        public SkillDef defaultSkillDef => defaultVariantIndex < variants.Length ? variants[defaultVariantIndex].skillDef : null;
    }
}

namespace RoR2
{
    public enum SkillSlot
    {
        None = -1,
        Primary,
        Secondary,
        Utility,
        Special,
    }

    public class SkillLocator : MonoBehaviour
    {
        [Serializable]
        public struct PassiveSkill
        {
            public bool enabled;
            public string skillNameToken;
            public string skillDescriptionToken;
            public string keywordToken;
            public Sprite icon;
        }

        public GenericSkill primary;
        public GenericSkill secondary;
        public GenericSkill utility;
        public GenericSkill special;
        public PassiveSkill passiveSkill;
    }

    public class GenericSkill : MonoBehaviour
    {
        [SerializeField] SkillFamily _skillFamily;
        public string skillName;
        public bool hideInCharacterSelect;

        [NonSerialized] internal int step;
        [NonSerialized] internal float stepGrace;
        [NonSerialized] float rechargeStopwatch;

        public SkillFamily skillFamily => _skillFamily;
        public SkillDef baseSkill { get; private set; }
        public SkillDef skillDef { get; private set; }
        public int stock { get; set; }
        public int maxStock { get; private set; }
        public float cooldownRemaining => stock >= maxStock || !skillDef ? 0f : Mathf.Max(0f, skillDef.baseRechargeInterval - rechargeStopwatch);
        internal EntityStateMachine stateMachine => skillDef ? EntityStateMachine.FindByCustomName(gameObject, skillDef.activationStateMachineName) : null;

        void Awake()
        {
            if (!baseSkill && _skillFamily) SetBaseSkill(_skillFamily.defaultSkillDef);
        }

        public void SetBaseSkill(SkillDef skillDef)
        {
            baseSkill = skillDef;
            this.skillDef = skillDef;
            step = 0;
            rechargeStopwatch = 0f;
            // Only baseMaxStock counts here. In the game, the extra stock that the body's items
            // give is added on top.
            maxStock = skillDef ? skillDef.baseMaxStock : 0;
            stock = skillDef && skillDef.fullRestockOnAssign ? maxStock : Math.Min(stock, maxStock);
        }

        public bool ExecuteIfReady()
        {
            if (!skillDef || stock < skillDef.requiredStock) return false;
            EntityStateMachine machine = stateMachine;
            if (!machine || machine.HasPendingState() || !machine.CanInterruptState(skillDef.interruptPriority)) return false;
            EntityState state = EntityStateMachine.Create(skillDef.activationState);
            state.activatorSkillSlot = this;
            skillDef.OnExecute(this, state);
            machine.SetNextState(state);
            stock -= skillDef.stockToConsume;
            CharacterBody body = GetComponent<CharacterBody>();
            if (body && skillDef.cancelSprintingOnActivation) body.isSprinting = false;
            if (body) body.OnSkillActivated(this);
            return true;
        }

        void FixedUpdate()
        {
            if (!skillDef) return;
            skillDef.OnFixedUpdate(this);
            if (stock >= maxStock || skillDef.rechargeStock <= 0)
            {
                rechargeStopwatch = 0f;
                return;
            }
            rechargeStopwatch += Time.fixedDeltaTime;
            // The interval is used unchanged. The game shortens it by the body's cooldown
            // reduction but keeps it from dropping below half a second, unless the base interval
            // is already shorter.
            float interval = skillDef.baseRechargeInterval;
            while (stock < maxStock && rechargeStopwatch >= interval)
            {
                stock = Math.Min(maxStock, stock + skillDef.rechargeStock);
                rechargeStopwatch = interval > 0f ? rechargeStopwatch - interval : 0f;
            }
        }
    }
}
