/*
 * Each frame it finds and caches the ReyHenryModel under the character's model, then shows saber
 * props, gun props, both or neither from the equipped base skills.
 */
using RoR2;
using UnityEngine;

namespace Shadow.RayRisk
{
    /// <summary>Saber props show while a saber skill is equipped, the gun while the gun skill is.</summary>
    public sealed class ReyWeaponLoadout : MonoBehaviour
    {
        SkillLocator skills;
        ModelLocator modelLocator;
        ReyHenryModel model;

        void Awake()
        {
            skills = GetComponent<SkillLocator>();
            modelLocator = GetComponent<ModelLocator>();
        }

        void Update()
        {
            // Retried every frame until found; nothing is shown or hidden before then.
            if (!model)
            {
                var modelTransform = modelLocator ? modelLocator.modelTransform : null;
                this.model = modelTransform ? modelTransform.GetComponentInChildren<ReyHenryModel>() : null;
                if (!this.model)
                {
                    return;
                }
            }
            // The two flags are independent, so a saber primary with the gun secondary shows both.
            var saber = skills
                && ((skills.primary && (skills.primary.baseSkill == ReySurvivor.SaberSkill || skills.primary.baseSkill == ReySurvivor.SaberComboSkill))
                    || (skills.secondary && skills.secondary.baseSkill == ReySurvivor.BlockSkill)
                    || (skills.utility && skills.utility.baseSkill == ReySurvivor.DashStrikeSkill));
            var gun = skills && skills.secondary && skills.secondary.baseSkill == ReySurvivor.GunSkill;
            model.ShowWeapons(saber, gun);
        }
    }
}
