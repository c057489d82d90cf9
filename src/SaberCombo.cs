/*
 * Runs the primary saber attack as a three-step melee combo, picking the step from swingIndex % 3
 * and making the third step hit harder. When airborne, aiming steeply down and at least
 * SlamMinHeight above world geometry, it sets up no hit window and hands off to ReySaberSlam on
 * the first authority tick. Otherwise it picks a ground or air ReyClip, derives its hit timings
 * from the clip's hit frames, and updates the rig's saber trail and leg weight each tick.
 */
using EntityStates;
using RoR2;
using Shadow.RayRisk.Template.Modules.BaseStates;
using UnityEngine;

namespace Shadow.RayRisk
{
    public sealed class SaberCombo : BaseMeleeAttack
    {
        private const float ChainDelay = 0.12f;
        private const float LegFadeSpeed = 3f;

        internal const float SlamAimDown = -0.82f;
        internal const float SlamMinHeight = 4f;

        private ReyClip clip;
        private ReyHenryModel rig;
        private bool slam;

        public override void OnEnter()
        {
            int slash = swingIndex % 3;
            bool air = characterMotor && !characterMotor.isGrounded;

            // For a unit aim vector, a y of -0.82 is about 55 degrees below horizontal.
            slam = air && inputBank
                && inputBank.aimDirection.y <= SlamAimDown && HighEnough();
            if (slam)
            {
                baseDuration = 1f;
                // All three percents sit at the very end, and FixedUpdate never runs the base tick
                // for a slam, so no sword hit fires.
                attackStartPercentTime = attackEndPercentTime = earlyExitPercentTime = 1f;
                hitboxGroupName = "SwordGroup";
                base.OnEnter();
                return;
            }

            clip = ReyClips.Combo != null ? ReyClips.Combo[slash] : null;
            // An air clip replaces the ground clip only when one exists: the middle step uses
            // AirSwing2 and the others AirSwing1.
            ReyClip airClip = air ? ReyClips.AirClip(slash == 1 ? ReyClips.AirSwing2 : ReyClips.AirSwing1) : null;
            if (airClip != null) clip = airClip;

            hitboxGroupName = "SwordGroup";
            damageType = new DamageTypeCombo(DamageType.Generic, DamageTypeExtended.Generic, DamageSource.Primary);
            damageCoefficient = Plugin.SaberDamage.Value * (slash == 2 ? 1.5f : 1f);
            procCoefficient = 1f;
            pushForce = slash == 2 ? 600f : 300f;
            bonusForce = Vector3.zero;
            hitStopDuration = 0.012f;
            attackRecoil = 0.5f;
            hitHopVelocity = airClip != null ? 7f : 4f;

            swingSoundString = "Play_merc_sword_swing";
            muzzleString = slash == 1 ? "SwingRight" : "SwingLeft";
            playbackRateParam = "Slash.playbackRate";
            swingEffectPrefab = null;
            hitEffectPrefab = ReyLightning.SlashImpact;
            impactSound = ReyLightning.SwordImpactSound
                ? ReyLightning.SwordImpactSound.index : RoR2.Audio.NetworkSoundEventIndex.Invalid;

            if (clip != null)
            {
                baseDuration = clip.Length;
                // The hit window is widened by one frame on each side, and early exit comes
                // ChainDelay after HitEnd. For a 0.5 s clip at 30 fps hitting from 0.15 to 0.25 s,
                // this gives about 0.233, 0.567 and 0.74.
                attackStartPercentTime = Mathf.Max(0f, clip.HitStart - 1f / clip.fps) / clip.Length;
                attackEndPercentTime = Mathf.Min(clip.Length, clip.HitEnd + 1f / clip.fps) / clip.Length;
                earlyExitPercentTime = Mathf.Min(1f, (clip.HitEnd + ChainDelay) / clip.Length);
            }
            else
            {
                baseDuration = slash == 2 ? 1.2f : 1f;
                attackStartPercentTime = 0.2f;
                attackEndPercentTime = 0.4f;
                earlyExitPercentTime = 0.6f;
            }

            base.OnEnter();

            if (clip != null && Rig())
                rig.PlayClip(clip, attackSpeedStat, false);
        }

        private bool HighEnough()
        {
            Vector3 from = (characterBody ? characterBody.footPosition : transform.position)
                + Vector3.up * 0.1f;
            // The ray starts 0.1 above the feet and reaches 4.1 down, so world geometry within 4 m
            // below the feet makes the slam unavailable; triggers are ignored.
            return !Physics.Raycast(from, Vector3.down, SlamMinHeight + 0.1f, LayerIndex.world.mask,
                QueryTriggerInteraction.Ignore);
        }

        protected override void PlayAttackAnimation()
        {
            // The animator fallback alternates Slash1 and Slash2 by swingIndex % 2.
            if (clip == null && !slam)
                PlayCrossfade("Gesture, Override", "Slash" + (1 + swingIndex % 2), playbackRateParam,
                    duration, 0.1f * duration);
        }

        protected override void PlaySwingEffect() { }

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
            // Only the authority changes state; other instances wait for it.
            if (slam)
            {
                if (isAuthority)
                    outer.SetNextState(new ReySaberSlam());
                return;
            }

            base.FixedUpdate();
            if (!Rig())
                return;

            float swingStart = duration * attackStartPercentTime;
            float swingEnd = duration * attackEndPercentTime;
            // The trail is lit from 5% of duration before the hit window until 5% after it.
            rig.SetSaberTrail(stopwatch >= swingStart - 0.05f * duration
                && stopwatch <= swingEnd + 0.05f * duration);

            if (clip != null && rig.CurrentClip == clip)
            {
                Vector3 planar = characterMotor ? characterMotor.velocity : Vector3.zero;
                planar.y = 0f;
                // Legs follow the clip fully when standing and fade with planar speed: 0 m/s gives
                // 1, 1.5 m/s gives 0.5, and 3 m/s or more gives 0.
                rig.ClipLegWeight = 1f - Mathf.Clamp01(planar.magnitude / 3f);
            }
        }

        public override void OnExit()
        {
            if (Rig())
            {
                rig.SetSaberTrail(false);
                // The clip is only stopped while it is still the one this swing started, so any
                // other clip keeps playing.
                if (clip != null && rig.CurrentClip == clip)
                    rig.StopClip();
            }
            base.OnExit();
        }
    }
}
