using System.Linq;
using System.Reflection;
using EntityStates;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace Shadow.RayRisk.Template.Modules
{
    internal static class Skills
    {
        internal static void ClearGenericSkills(GameObject body)
        {
            foreach (var skill in body.GetComponents<GenericSkill>()) Object.DestroyImmediate(skill);
        }

        /// <summary>
        /// An empty family in the given slot of the body's SkillLocator; the Add*Skills calls fill it.
        /// </summary>
        internal static void CreateGenericSkillWithSkillFamily(GameObject body, SkillSlot slot, bool hidden)
        {
            var family = ScriptableObject.CreateInstance<SkillFamily>();
            family.name = body.name + slot + "Family";
            family.variants = new SkillFamily.Variant[0];
            var skill = body.AddComponent<GenericSkill>();
            skill.skillName = body.name + slot;
            skill.hideInCharacterSelect = hidden;
            // The game's own prefabs set the family in the editor; it has no public setter.
            typeof(GenericSkill).GetField("_skillFamily", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(skill, family);
            var locator = body.GetComponent<SkillLocator>();
            switch (slot)
            {
                case SkillSlot.Primary: locator.primary = skill; break;
                case SkillSlot.Secondary: locator.secondary = skill; break;
                case SkillSlot.Utility: locator.utility = skill; break;
                case SkillSlot.Special: locator.special = skill; break;
            }
            Content.skillFamilies.Add(family);
        }

        internal static void AddPrimarySkills(GameObject body, params SkillDef[] skills) =>
            AddSkills(body.GetComponent<SkillLocator>().primary, skills);

        internal static void AddSecondarySkills(GameObject body, params SkillDef[] skills) =>
            AddSkills(body.GetComponent<SkillLocator>().secondary, skills);

        internal static void AddUtilitySkills(GameObject body, params SkillDef[] skills) =>
            AddSkills(body.GetComponent<SkillLocator>().utility, skills);

        internal static void AddSpecialSkills(GameObject body, params SkillDef[] skills) =>
            AddSkills(body.GetComponent<SkillLocator>().special, skills);

        /// <summary>
        /// Appended in order, so the first def of a slot's first call is its default variant.
        /// </summary>
        static void AddSkills(GenericSkill slot, SkillDef[] skills)
        {
            var family = slot.skillFamily;
            family.variants = family.variants.Concat(skills.Select(def => new SkillFamily.Variant { skillDef = def })).ToArray();
        }

        internal static SkillDef CreateSkillDef(SkillDefInfo info) => CreateSkillDef<SkillDef>(info);

        internal static T CreateSkillDef<T>(SkillDefInfo info) where T : SkillDef
        {
            var def = ScriptableObject.CreateInstance<T>();
            def.name = info.skillName;
            def.skillName = info.skillName;
            def.skillNameToken = info.skillNameToken;
            def.skillDescriptionToken = info.skillDescriptionToken;
            def.icon = info.skillIcon;
            def.activationState = info.activationState;
            def.activationStateMachineName = info.activationStateMachineName;
            def.interruptPriority = info.interruptPriority;
            def.baseRechargeInterval = info.baseRechargeInterval;
            def.baseMaxStock = info.baseMaxStock;
            def.rechargeStock = info.rechargeStock;
            def.requiredStock = info.requiredStock;
            def.stockToConsume = info.stockToConsume;
            def.mustKeyPress = info.mustKeyPress;
            def.cancelSprintingOnActivation = info.cancelSprintingOnActivation;
            def.canceledFromSprinting = info.canceledFromSprinting;
            Content.skillDefs.Add(def);
            return def;
        }
    }

    /// <summary>
    /// What a skill def is made from. The object initializer sets what it needs; the rest keep
    /// these defaults: one stock, recharged one at a time, ending a sprint.
    /// </summary>
    internal sealed class SkillDefInfo
    {
        public string skillName, skillNameToken, skillDescriptionToken;
        public Sprite skillIcon;
        public SerializableEntityStateType activationState;
        public string activationStateMachineName;
        public InterruptPriority interruptPriority = InterruptPriority.Any;
        public float baseRechargeInterval;
        public int baseMaxStock = 1, rechargeStock = 1, requiredStock, stockToConsume;
        public bool mustKeyPress, cancelSprintingOnActivation = true, canceledFromSprinting;

        public SkillDefInfo() { }

        /// <summary>
        /// A skill with no cooldown and no stock cost that fires again while the key is held, as
        /// the combo primaries are: each activation takes the next step. An agile one can be used
        /// while sprinting without ending the sprint.
        /// </summary>
        public SkillDefInfo(string skillName, string skillNameToken, string skillDescriptionToken, Sprite skillIcon,
            SerializableEntityStateType activationState, string activationStateMachineName, bool agile)
        {
            this.skillName = skillName;
            this.skillNameToken = skillNameToken;
            this.skillDescriptionToken = skillDescriptionToken;
            this.skillIcon = skillIcon;
            this.activationState = activationState;
            this.activationStateMachineName = activationStateMachineName;
            cancelSprintingOnActivation = !agile;
        }
    }
}
