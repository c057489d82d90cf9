/*
 * Defines three channelled Force abilities as subclasses of ForceChannel that set its tuning
 * values: pose, duration, pulse count, per-pulse damage, lift speed and optional radius, proc or
 * range values. Choke and Meditation take their damage from the Choke config entry, and Storm
 * takes its range from the Storm config entry. Meditation also replaces the lift with its own
 * hover control. It records a hover height for each target the first time that target is lifted,
 * then pushes the target toward that height.
 */
using EntityStates;
using R2API;
using RoR2;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Networking;

namespace Shadow.RayRisk {
    public sealed class ForceChoke : ForceChannel {
        internal override ForcePose Pose => ForcePose.Choke;
        protected override float Duration => 2.4f;
        /// <summary>
        /// 120 pulses matches the "120 hits per full cast" in the ChokeDamagePerHit config
        /// description.
        /// </summary>
        protected override int PulseCount => 120;
        protected override float Damage => Plugin.ChokeDamage.Value;
        protected override float LiftSpeed => 5f;
        protected override float RadiusMultiplier => 2f;
        protected override float ProcCoefficient => 0.1f;
        protected override int PulsesPerLift => 10;
    }
    public sealed class ForceMeditation : ForceChannel {
        internal override ForcePose Pose => ForcePose.Meditate;
        protected override float Duration => 3.2f;
        protected override int PulseCount => 32;
        /// <summary>
        /// Four times the Choke per-pulse value, so the default of 0.015 gives 0.06 per pulse.
        /// </summary>
        protected override float Damage => Plugin.ChokeDamage.Value * 4;
        protected override float LiftSpeed => 8f;
        protected override float RadiusMultiplier => 1.35f;
        protected override float ProcCoefficient => 0.1f;

        /// <summary>
        /// Each cast keeps its own table, and a body's first hover height is kept for the whole
        /// cast.
        /// </summary>
        readonly Dictionary<CharacterBody, float> hoverHeights = new();

        protected override void Lift(CharacterBody target) {
            IPhysMotor motor = target.GetComponent<IPhysMotor>();
            if (motor == null) return;
            // The first lift stores the target's current core height plus 3 times
            // BossMultiplier(target). Later lifts reuse that stored height.
            if (!this.hoverHeights.TryGetValue(target, out float height)) this.hoverHeights[target] =
                height = target.corePosition.y + 3 * BossMultiplier(target);
            // The desired vertical speed is 5 per metre of height error, plus a small upward term
            // against gravity, clamped between -5 and LiftSpeed. With gravity at -9.81 and a
            // target 2 m low, that is 10 + 0.49 = 10.49, clamped to 8. Once the target is level,
            // only the 0.49 term is left.
            float speed = Mathf.Clamp((height - target.corePosition.y) * 5f - Physics.gravity.y * 0.05f, -5f, this.LiftSpeed);
            // Subtracting the current velocity turns the desired speed into the change that is
            // still needed. Multiplying by mass below keeps that change the same for light and
            // heavy targets.
            Vector3 push = Vector3.up * speed - motor.velocity;
            target.healthComponent.TakeDamageForce(
                push * motor.mass,
                alwaysApply: true,
                disableAirControlUntilCollision: false);
        }
    }
    public sealed class ForceStorm : ForceChannel {
        internal override ForcePose Pose => ForcePose.Storm;
        protected override float Duration => 5;
        protected override int PulseCount => 20;
        protected override float Damage => 1.25f;
        protected override float LiftSpeed => 8f;
        protected override float ForceRange => Plugin.StormRange.Value;
    }
}
