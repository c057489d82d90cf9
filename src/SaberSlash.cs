using EntityStates;
using RoR2;
using Shadow.RayRisk.Template.Modules.BaseStates;
using UnityEngine;

namespace Shadow.RayRisk
{
    /// <summary>
    /// The Saber primary: two plain swings on the sword hit box (swingIndex % 2), with the blade's
    /// trail lit around each hit window. SaberCombo is the longer three-hit version. The base
    /// state's Slash1/Slash2 animation serves, and the trail is the only swing effect.
    /// </summary>
    public sealed class SaberSlash : BaseMeleeAttack
    {
        private ReyHenryModel rig;

        public override void OnEnter()
        {
            hitboxGroupName = "SwordGroup";
            damageType = new DamageTypeCombo(DamageType.Generic, DamageTypeExtended.Generic, DamageSource.Primary);
            damageCoefficient = Plugin.SaberDamage.Value;
            procCoefficient = 1f;
            pushForce = 300f;
            bonusForce = Vector3.zero;
            baseDuration = 1f;
            attackStartPercentTime = 0.2f;
            attackEndPercentTime = 0.4f;
            earlyExitPercentTime = 0.6f;
            hitStopDuration = 0.012f;
            attackRecoil = 0.5f;
            hitHopVelocity = 4f;

            swingSoundString = "Play_merc_sword_swing";
            muzzleString = swingIndex % 2 == 0 ? "SwingLeft" : "SwingRight";
            playbackRateParam = "Slash.playbackRate";
            swingEffectPrefab = null;
            hitEffectPrefab = ReyLightning.SlashImpact;
            impactSound = ReyLightning.SwordImpactSound
                ? ReyLightning.SwordImpactSound.index : RoR2.Audio.NetworkSoundEventIndex.Invalid;

            base.OnEnter();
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
            // The trail shows 5% of the duration before and after the hit window, as in
            // SaberCombo.
            if (Rig())
                rig.SetSaberTrail(stopwatch >= duration * (attackStartPercentTime - 0.05f)
                    && stopwatch <= duration * (attackEndPercentTime + 0.05f));
        }

        public override void OnExit()
        {
            if (Rig())
                rig.SetSaberTrail(false);
            base.OnExit();
        }
    }
}
