/*
 * Layers procedural rotations onto a humanoid rig each frame. The base layer is a keyframed
 * ReyClip, then a held "channel" pose, then a one-shot "cast" pose. Apply runs them in that order,
 * and each layer multiplies its rotation onto what the bones already hold. Callers start layers
 * with PlayClip and Play and end them with StopClip and Release, while Apply turns the recorded
 * time stamps into fade weights. Bones come from fixed slots of the passed array (0 stomach, 1–2
 * thighs, 3–4 shins, 5–6 feet, 8 chest, 10 head, 13–18 arm chain), and one static rest-rotation
 * array set in Apply is shared by every instance. A small component also rescales an effect to 0.7
 * of its requested scale each time the effect resets.
 */
using System;
using RoR2;
using UnityEngine;

namespace Shadow.RayRisk
{
    internal sealed class ReyPoses
    {
        /// <summary>
        /// One timed pose layer. release stays +infinity while the pose is held and becomes the
        /// Release time afterwards; start and duration feed the progress that drives the pose
        /// shape.
        /// </summary>
        private struct Motion
        {
            public bool active;
            public ForcePose pose;
            public Vector3 aim;
            public float start;
            public float release;
            public float duration;
        }

        /// <summary>
        /// Seconds a channel pose takes to fade in after its start, and to fade out again after
        /// Release.
        /// </summary>
        private const float ChannelRelease = 0.18f;
        /// <summary>
        /// Seconds a cast pose takes to fade out after Release, on top of its own progress-based
        /// envelope.
        /// </summary>
        private const float CastRelease = 0.08f;
        private Motion cast;
        private Motion channel;
        private ReyClip clip;
        /// <summary>
        /// Time at which clip phase 0 would fall, already shifted back by any startAt offset.
        /// </summary>
        private float clipStart;
        /// <summary>
        /// Start of the blend-in. PlayClip keeps it when it replaces a clip that is still playing,
        /// so chained clips do not dip to zero weight.
        /// </summary>
        private float clipFadeStart;
        /// <summary>
        /// +infinity means the clip is playing. A finite value is the StopClip time from which the
        /// blend-out runs.
        /// </summary>
        private float clipRelease = float.PositiveInfinity;
        private float clipSpeed = 1f;
        private float clipBlendOut = ClipBlendOut;
        private bool clipLoop;
        private bool clipHold;
        private bool clipTurnBody;
        /// <summary>
        /// Clamped to [0,1] and multiplied into the clip weight for the legs only, so arms and
        /// chest can follow a clip while the legs stay mostly as they are.
        /// </summary>
        internal float ClipLegWeight = 1f;
        /// <summary>
        /// World-space direction the head turns toward during a clip. Vectors shorter than about
        /// 0.01 are ignored.
        /// </summary>
        internal Vector3 LookDirection;
        /// <summary>
        /// Clamped to [0,1] and multiplied by the clip weight before the head turn is applied.
        /// Clear resets it to zero.
        /// </summary>
        internal float LookWeight;
        /// <summary>
        /// Most degrees the head may turn from the body's forward direction toward LookDirection.
        /// </summary>
        private const float MaxHeadTurn = 30f;
        private const float ClipBlendIn = 0.06f;
        private const float ClipBlendOut = 0.12f;
        /// <summary>
        /// Transform the clip turns so the live hips (and, with turnBody, the torso) match the
        /// clip's sampled orientation.
        /// </summary>
        internal Transform SpinRoot;
        /// <summary>
        /// Rest local rotations indexed by HumanBodyBones value. Apply stores the array here so the
        /// static Settle can reach it.
        /// </summary>
        private static Quaternion[] rest;

        internal bool ClipPlaying
        {
            // False once StopClip has been called, even while a stopped clip is still fading out
            // and being applied.
            get { return clip != null && float.IsPositiveInfinity(clipRelease); }
        }
        internal ReyClip CurrentClip
        {
            get { return ClipPlaying ? clip : null; }
        }
        /// <summary>
        /// World-space direction sampled from the clip's Blade channel and turned by the body
        /// rotation. It is only refreshed in frames where the clip weight is above zero.
        /// </summary>
        internal Vector3 BladeTarget
        {
            get;
            private set;
        }
        /// <summary>
        /// Clip weight from the last ApplyClip. It is reset to 0 at the start of each call, so it
        /// stays 0 once no clip runs.
        /// </summary>
        internal float BladeWeight
        {
            get;
            private set;
        }
        /// <summary>
        /// Starts or replaces the clip layer. hold is ignored when looping, a non-positive speed
        /// becomes 1, and a non-positive blendOut becomes the 0.12 s default.
        /// </summary>
        public void PlayClip(ReyClip value, float time, float speed, bool loop = false, float startAt = 0f, bool hold = false, bool turnBody = false, float blendOut = 0f)
        {
            // Only a clip still playing (not stopped) counts as continuing. Replacing a clip that
            // is fading out restarts the blend-in from zero.
            bool continuing = clip != null && float.IsPositiveInfinity(clipRelease);
            clip = value;
            clipBlendOut = blendOut > 0f ? blendOut : ClipBlendOut;
            clipLoop = loop;
            clipTurnBody = turnBody;
            clipHold = hold && !loop;
            clipSpeed = speed > 0f ? speed : 1f;
            // startAt is in clip time, so it is divided by speed. With time 10, startAt 0.5 and
            // speed 2, clipStart is 9.75, and phase at time 10 is (10−9.75)·2 = 0.5.
            clipStart = time - startAt / clipSpeed;
            if (!continuing)
            {
                clipFadeStart = time;
            }
            clipRelease = float.PositiveInfinity;
        }
        public void StopClip(float time)
        {
            // Only the first stop counts, so calling it again does not push the fade-out later. It
            // does nothing when no clip is playing.
            if (clip != null && float.IsPositiveInfinity(clipRelease))
            {
                clipRelease = time;
            }
        }

        /// <summary>
        /// These poses go to the separate channel slot, so they can run alongside a cast and last
        /// until Release.
        /// </summary>
        private static bool IsChannel(ForcePose pose)
        {
            return pose == ForcePose.Choke || pose == ForcePose.Storm ||
                pose == ForcePose.Meditate || pose == ForcePose.Lightning;
        }
        /// <summary>
        /// Cast lengths in seconds. Push, Dash and any pose not listed use 0.34.
        /// </summary>
        private static float DefaultDuration(ForcePose pose)
        {
            switch (pose)
            {
                case ForcePose.Pull:
                    return 0.27f;
                case ForcePose.PunchRight:
                case ForcePose.PunchLeft:
                    return 0.30f;
                case ForcePose.PunchBoth:
                    return 0.42f;
                case ForcePose.Strike:
                    return 0.60f;
                default:
                    return 0.34f;
            }
        }
        public void Play(ForcePose pose, Vector3 aim, float time, float duration = 0f)
        {
            Motion motion = new Motion
            {
                active = true,
                pose = pose,
                aim = aim,
                start = time,
                release = float.PositiveInfinity,
                duration = duration > 0f ? duration : DefaultDuration(pose)
            };
            // A channel pose always replaces the current channel, whatever its state.
            if (IsChannel(pose))
            {
                channel = motion;
                return;
            }
            // A new cast is dropped, and the running one kept, when the current cast is active,
            // unreleased, still inside its duration, and is either the same pose or a Dash. A Dash
            // request skips this check and always replaces the cast.
            if (pose != ForcePose.Dash && pose != ForcePose.Choke && pose != ForcePose.Storm &&
                cast.active && float.IsPositiveInfinity(cast.release) &&
                time - cast.start < cast.duration &&
                (cast.pose == pose || cast.pose == ForcePose.Dash))
            {
                return;
            }
            cast = motion;
        }
        /// <summary>
        /// Marks the release time only on a slot that holds this same pose and is still unreleased.
        /// Both slots are checked on their own.
        /// </summary>
        public void Release(ForcePose pose, float time)
        {
            if (channel.active && channel.pose == pose && float.IsPositiveInfinity(channel.release))
            {
                channel.release = time;
            }
            if (cast.active && cast.pose == pose && float.IsPositiveInfinity(cast.release))
            {
                cast.release = time;
            }
        }
        /// <summary>
        /// Drops every layer at once with no blend-out. SpinRoot, BladeTarget and LookDirection
        /// keep their current values.
        /// </summary>
        public void Clear()
        {
            cast.active = false;
            channel.active = false;
            clip = null;
            BladeWeight = 0f;
            LookWeight = 0f;
        }

        /// <summary>
        /// Each layer premultiplies world rotations onto the current bone rotations. The clip
        /// result is therefore the base that the channel and cast poses bend further, and calling
        /// this twice in a frame would stack the offsets.
        /// </summary>
        public void Apply(
            Quaternion body,
            Transform[] bones,
            Quaternion[] restRotations,
            float time,
            float deltaTime)
        {
            // Must be set before any pose runs, because Settle reads it for hands and feet.
            rest = restRotations;
            ApplyClip(body, bones, time);
            if (channel.active)
            {
                // Channel phase is seconds since start and freezes at the release time, so the
                // pose keeps its released shape while it fades.
                float phase = Math.Max(
                    0f,
                    Math.Min(time, channel.release) - channel.start);
                // Before release, time − release is −infinity and the fade-out term stays 1. With
                // start 2 and release 3, at time 3.09 the weight is 1·(1−Ramp(0,0.18,0.09)) = 0.5.
                float weight = Ramp(0f, ChannelRelease, phase) *
                    (1f - Ramp(0f, ChannelRelease, time - channel.release));
                if (weight > 0f)
                {
                    ApplyPose(channel, body, bones, phase, weight);
                }
                // The slot is freed only after the full fade-out, so a released channel still
                // shows until then.
                if (time >= channel.release + ChannelRelease)
                {
                    channel.active = false;
                }
            }
            if (!cast.active)
            {
                return;
            }
            // Fraction of the cast's duration that has passed. Values of 1 or more end the cast
            // below.
            float progress = (time - cast.start) / cast.duration;
            if (cast.pose == ForcePose.Dash)
            {
                // Dash progress is pinned at 0.5 for two seconds, so its short duration cannot end
                // it early; after that it becomes 1 and the cast ends. With the 0.34 s default,
                // progress is 0.29 at 0.1 s and stays 0.5 at 1 s.
                progress = time - cast.start > 2f ? 1f : Math.Min(progress, 0.5f);
            }
            if (progress >= 1f || time >= cast.release + CastRelease)
            {
                cast.active = false;
                return;
            }
            // Fades in over the first 16% of progress and out over the last 38%, and also fades
            // across CastRelease after Release. At progress 0.8, Ramp(0.62,1,0.8) ≈ 0.46, so the
            // envelope is about 0.54.
            float envelope = Ramp(0f, 0.16f, progress) *
                (1f - Ramp(0.62f, 1f, progress)) *
                (1f - Ramp(0f, CastRelease, time - cast.release));
            if (cast.pose == ForcePose.Dash)
            {
                // Dash progress is pinned, so its fade-in runs on elapsed seconds (0.1 s) and only
                // Release fades it out.
                envelope = Ramp(0f, 0.10f, time - cast.start) *
                    (1f - Ramp(0f, CastRelease, time - cast.release));
            }
            if (envelope > 0f)
            {
                ApplyPose(cast, body, bones, progress, envelope);
            }
        }
        /// <summary>
        /// Samples the clip at the current phase and turns the body, chest, limbs and head toward
        /// the sampled directions, all scaled by one blend weight.
        /// </summary>
        private void ApplyClip(Quaternion body, Transform[] bones, float time)
        {
            BladeWeight = 0f;
            if (clip == null)
            {
                return;
            }
            // Phase is clip time. Speed scales how fast it advances from clipStart.
            float phase = (time - clipStart) * clipSpeed;
            if (clipLoop && clip.Length > 0f)
            {
                phase = Mathf.Repeat(phase, clip.Length);
            }
            // A held clip freezes on its last frame instead of ending.
            if (clipHold)
            {
                phase = Mathf.Min(phase, clip.Length);
            }
            bool held = clipLoop || clipHold;
            // The fade-out ramp is passed through smoothstep a second time, so it leaves and
            // reaches zero more gently than the fade-in.
            float releaseBlend = Ramp(0f, clipBlendOut, time - clipRelease);
            // The third factor fades a clip that is neither looped nor held across its last
            // clipBlendOut seconds of real time. With length 1, speed 2 and blendOut 0.12, it
            // starts at phase 0.76.
            float weight = Ramp(0f, ClipBlendIn, time - clipFadeStart) *
                (1f - releaseBlend * releaseBlend * (3f - 2f * releaseBlend)) *
                (held ? 1f : 1f - Ramp(clip.Length - clipBlendOut * clipSpeed, clip.Length, phase));
            // Dropping the reference here makes later calls return at once. Past the end, the tail
            // factor above has already reached zero.
            if ((!held && phase >= clip.Length) || time >= clipRelease + clipBlendOut)
            {
                clip = null;
                return;
            }
            if (weight <= 0f)
            {
                return;
            }
            Transform leftThigh = bones[1];
            Transform rightThigh = bones[2];
            Transform stomach = bones[0];
            Transform head = bones[10];
            // With turnBody, the whole torso frame (hip line and stomach-to-head up) is matched to
            // the clip's HipRight and ChestUp axes. The weighted difference is applied to
            // SpinRoot.
            if (clipTurnBody && SpinRoot && leftThigh && rightThigh && stomach && head)
            {
                Vector3 hipRight = rightThigh.position - leftThigh.position;
                Vector3 up = head.position - stomach.position;
                Vector3 clipHipRight = body * clip.Sample(phase, ReyClip.HipRight);
                Vector3 clipUp = body * clip.Sample(phase, ReyClip.ChestUp);
                // Guards LookRotation against zero-length live axes when bones overlap.
                if (hipRight.sqrMagnitude > 0.000001f && up.sqrMagnitude > 0.000001f)
                {
                    Quaternion live = Quaternion.LookRotation(Vector3.Cross(hipRight, up), up);
                    Quaternion sampled = Quaternion.LookRotation(Vector3.Cross(clipHipRight, clipUp), clipUp);
                    SpinRoot.rotation = Quaternion.Slerp(Quaternion.identity, sampled * Quaternion.Inverse(live), weight) * SpinRoot.rotation;
                }
            }
            else if (SpinRoot && leftThigh && rightThigh)
            {
                // Without body turning, only the yaw between the live thigh-to-thigh line and the
                // sampled hip axis is applied, taken after both are flattened onto the ground
                // plane.
                Vector3 from = Vector3.ProjectOnPlane(rightThigh.position - leftThigh.position, Vector3.up);
                Vector3 to = Vector3.ProjectOnPlane(body * clip.Sample(phase, ReyClip.HipRight), Vector3.up);
                if (from.sqrMagnitude > 0.000001f && to.sqrMagnitude > 0.000001f)
                {
                    Quaternion turn = Quaternion.AngleAxis(Vector3.SignedAngle(from, to, Vector3.up), Vector3.up);
                    SpinRoot.rotation = Quaternion.Slerp(Quaternion.identity, turn, weight) * SpinRoot.rotation;
                }
            }
            // This runs after SpinRoot has turned, so the live chest axes already include that
            // turn and only the remaining difference is applied to the chest.
            Transform chest = bones[8];
            Transform leftUpperArm = bones[13];
            Transform rightUpperArm = bones[14];
            if (chest && stomach && head && leftUpperArm && rightUpperArm)
            {
                Vector3 chestUp = head.position - stomach.position;
                Vector3 chestRight = rightUpperArm.position - leftUpperArm.position;
                Vector3 clipChestUp = body * clip.Sample(phase, ReyClip.ChestUp);
                Vector3 clipChestRight = body * clip.Sample(phase, ReyClip.ChestRight);
                if (chestUp.sqrMagnitude > 0.000001f && chestRight.sqrMagnitude > 0.000001f)
                {
                    Quaternion live = Quaternion.LookRotation(Vector3.Cross(chestRight, chestUp), chestUp);
                    Quaternion sampled = Quaternion.LookRotation(Vector3.Cross(clipChestRight, clipChestUp), clipChestUp);
                    chest.rotation = Quaternion.Slerp(Quaternion.identity, sampled * Quaternion.Inverse(live), weight) * chest.rotation;
                }
            }
            // Each arm gets the clip's upper- and lower-arm directions, expressed in the body
            // frame.
            Arm(bones, false, body, clip.Sample(phase, ReyClip.LeftUpperArm), clip.Sample(phase, ReyClip.LeftLowerArm), weight);
            Arm(bones, true, body, clip.Sample(phase, ReyClip.RightUpperArm), clip.Sample(phase, ReyClip.RightLowerArm), weight);
            // Legs are skipped entirely when ClipLegWeight is zero, which also leaves the feet
            // unsettled.
            float legWeight = weight * Mathf.Clamp01(ClipLegWeight);
            if (legWeight > 0f)
            {
                Leg(bones, false, body, clip.Sample(phase, ReyClip.LeftThigh), clip.Sample(phase, ReyClip.LeftShin), legWeight);
                Leg(bones, true, body, clip.Sample(phase, ReyClip.RightThigh), clip.Sample(phase, ReyClip.RightShin), legWeight);
            }
            BladeTarget = body * clip.Sample(phase, ReyClip.Blade);
            BladeWeight = weight;
            float lookWeight = weight * Mathf.Clamp01(LookWeight);
            // The head turn is limited against body-forward, not the head's current facing. A look
            // 90° to the side turns the head 30° at full weight, or about 15° at weight 0.5.
            if (head && lookWeight > 0f && LookDirection.sqrMagnitude > 0.0001f)
            {
                Vector3 current = body * Vector3.forward;
                Vector3 limited = Vector3.RotateTowards(
                    current,
                    LookDirection.normalized,
                    MaxHeadTurn * Mathf.Deg2Rad,
                    0f);
                head.rotation = Quaternion.Slerp(
                    Quaternion.identity,
                    Quaternion.FromToRotation(current, limited),
                    lookWeight) * head.rotation;
            }
        }
        /// <summary>
        /// Target directions are in aim-frame space (x right, y up, z forward), and pitch is added
        /// to y to raise or lower reaching limbs. Phase is progress in 0..1 for casts but seconds
        /// for channel poses.
        /// </summary>
        private static void ApplyPose(
            Motion motion,
            Quaternion body,
            Transform[] bones,
            float phase,
            float weight)
        {
            float pitch;
            Quaternion frame = AimFrame(body, motion.aim, out pitch);
            switch (motion.pose)
            {
                case ForcePose.Pull:
                {
                    // The right arm goes from reaching forward to drawn back and across between
                    // 26% and 63% of the cast.
                    float t = Ramp(0.26f, 0.63f, phase);
                    Arm(
                        bones,
                        true,
                        frame,
                        Vector3.Lerp(
                            new Vector3(0.24f, -0.23f + pitch, 0.95f),
                            new Vector3(0.50f, -0.65f, 0.35f),
                            t),
                        Vector3.Lerp(
                            new Vector3(-0.04f, 0.06f + pitch, 1f),
                            new Vector3(-0.74f, 0.54f, 0.42f),
                            t),
                        weight);
                    break;
                }
                case ForcePose.Push:
                {
                    // Both arms push from drawn-in to forward while the chest tilts up to 10°
                    // about the frame's right axis.
                    float t = Ramp(0.15f, 0.44f, phase);
                    TiltChest(bones, frame, 10f * t, weight);
                    // side −1 is the left arm and +1 the right, and x is mirrored by side.
                    for (int side = -1; side <= 1; side += 2)
                    {
                        Arm(
                            bones,
                            side > 0,
                            frame,
                            Vector3.Lerp(
                                new Vector3(side * 0.55f, -0.56f, 0.54f),
                                new Vector3(side * 0.28f, -0.10f + pitch, 0.95f),
                                t),
                            Vector3.Lerp(
                                new Vector3(-side * 0.63f, 0.66f, 0.50f),
                                new Vector3(side * 0.04f, 0.13f + pitch, 0.99f),
                                t),
                            weight);
                    }
                    break;
                }
                case ForcePose.PunchRight:
                case ForcePose.PunchLeft:
                {
                    // sign mirrors the whole pose, so one case serves both punches.
                    float sign = motion.pose == ForcePose.PunchRight ? 1f : -1f;
                    float t = Ramp(0.05f, 0.30f, phase);
                    // The chest twists against the punching side, up to 18° at full extension.
                    TwistChest(bones, frame, -sign * 18f * t, weight);
                    Arm(
                        bones,
                        sign > 0f,
                        frame,
                        Vector3.Lerp(
                            new Vector3(sign * 0.35f, -0.75f, -0.35f),
                            new Vector3(sign * 0.08f, -0.05f + pitch, 1f),
                            t),
                        Vector3.Lerp(
                            new Vector3(-sign * 0.10f, 0.15f, 1f),
                            new Vector3(-sign * 0.02f, pitch, 1f),
                            t),
                        weight);
                    // The other arm holds a fixed guard at 85% of the weight.
                    Arm(
                        bones,
                        sign < 0f,
                        frame,
                        new Vector3(-sign * 0.45f, -0.80f, 0.30f),
                        new Vector3(sign * 0.35f, 0.75f, 0.55f),
                        weight * 0.85f);
                    break;
                }
                case ForcePose.PunchBoth:
                {
                    // Both fists travel from chambered low and back to straight ahead, with the
                    // chest leaning up to 14°.
                    float t = Ramp(0.08f, 0.34f, phase);
                    TiltChest(bones, frame, 14f * t, weight);
                    for (int side = -1; side <= 1; side += 2)
                    {
                        Arm(
                            bones,
                            side > 0,
                            frame,
                            Vector3.Lerp(
                                new Vector3(side * 0.40f, -0.80f, -0.30f),
                                new Vector3(side * 0.18f, -0.08f + pitch, 0.98f),
                                t),
                            Vector3.Lerp(
                                new Vector3(-side * 0.05f, 0.20f, 1f),
                                new Vector3(side * 0.02f, 0.05f + pitch, 1f),
                                t),
                            weight);
                    }
                    break;
                }
                case ForcePose.Dash:
                {
                    // The lean depends on aim pitch: about 13° at pitch 0.42 and about 45° at
                    // −0.42. The arms sweep back (negative z), and the legs get only 70% weight.
                    TiltChest(bones, frame, 29f - pitch * 38f, weight);
                    Arm(
                        bones,
                        false,
                        frame,
                        new Vector3(-0.30f, -0.31f, -0.91f),
                        new Vector3(-0.08f, -0.63f, -0.68f),
                        weight);
                    Arm(
                        bones,
                        true,
                        frame,
                        new Vector3(0.28f, -0.46f, -0.83f),
                        new Vector3(0.08f, -0.57f, -0.72f),
                        weight);
                    Leg(
                        bones,
                        false,
                        frame,
                        new Vector3(-0.14f, -0.88f, 0.45f),
                        new Vector3(-0.05f, -0.72f, -0.65f),
                        weight * 0.7f);
                    Leg(
                        bones,
                        true,
                        frame,
                        new Vector3(0.14f, -0.86f, -0.50f),
                        new Vector3(0.05f, -0.90f, -0.35f),
                        weight * 0.7f);
                    break;
                }
                case ForcePose.Choke:
                {
                    // Phase is seconds here, so the raised hand reaches its height about 0.42 s
                    // in. The tremor wobbles at 12 rad/s with amplitude 0.07, scaled by t.
                    float t = Ramp(0.04f, 0.42f, phase);
                    float tremor = Mathf.Sin(phase * 12f) * 0.07f * t;
                    Arm(
                        bones,
                        true,
                        frame,
                        new Vector3(0.32f, -0.35f + 0.50f * t + pitch + tremor, 0.90f),
                        new Vector3(-0.18f, 0.45f + 0.27f * t + pitch, 0.78f),
                        weight);
                    Arm(
                        bones,
                        false,
                        frame,
                        new Vector3(-0.36f, -0.83f, 0.24f),
                        new Vector3(0.29f, -0.22f, 0.87f),
                        weight * 0.7f);
                    break;
                }
                case ForcePose.Storm:
                {
                    // wave swings between ±0.13 at 6 rad/s and moves both raised arms in opposite
                    // directions while the chest leans back around −11°.
                    float wave = Mathf.Sin(phase * 6f) * 0.13f;
                    TiltChest(bones, frame, -11f + wave * 15f, weight);
                    Arm(
                        bones,
                        false,
                        frame,
                        new Vector3(-0.65f, 0.61f + wave, 0.35f),
                        new Vector3(0.29f, 0.93f, 0.23f + wave),
                        weight);
                    Arm(
                        bones,
                        true,
                        frame,
                        new Vector3(0.65f, 0.61f - wave, 0.35f),
                        new Vector3(-0.29f, 0.93f, 0.23f - wave),
                        weight);
                    break;
                }
                case ForcePose.Meditate:
                {
                    // Slow breathing sway of ±0.03 at 2.2 rad/s, which tilts the chest between
                    // −5.2° and −2.8°.
                    float t = Mathf.Sin(phase * 2.2f) * 0.03f;
                    TiltChest(bones, frame, -4f + t * 40f, weight);
                    for (int side = -1; side <= 1; side += 2)
                    {
                        Leg(
                            bones,
                            side > 0,
                            frame,
                            new Vector3(side * 0.62f, -0.12f, 0.78f),
                            new Vector3(-side * 0.86f, -0.30f, 0.40f),
                            weight);
                        Arm(
                            bones,
                            side > 0,
                            frame,
                            new Vector3(side * 0.28f, -0.88f, 0.38f),
                            new Vector3(side * 0.25f, -0.55f + t, 0.80f),
                            weight);
                    }
                    break;
                }
                case ForcePose.Lightning:
                {
                    // Both arms rise within 0.22 s. The fast 47 rad/s tremor is mirrored by side
                    // on the upper arm.
                    float t = Ramp(0f, 0.22f, phase);
                    float tremor = Mathf.Sin(phase * 47f) * 0.035f * t;
                    TiltChest(bones, frame, 7f * t, weight);
                    for (int side = -1; side <= 1; side += 2)
                    {
                        Arm(
                            bones,
                            side > 0,
                            frame,
                            Vector3.Lerp(
                                new Vector3(side * 0.45f, -0.8f, 0.30f),
                                new Vector3(side * 0.32f, -0.2f + pitch + tremor * side, 0.92f),
                                t),
                            Vector3.Lerp(
                                new Vector3(side * 0.10f, -0.4f, 0.9f),
                                new Vector3(side * 0.14f, -0.02f + pitch - tremor, 1f),
                                t),
                            weight);
                    }
                    break;
                }
                case ForcePose.Strike:
                {
                    // gather raises the arm over the first 30% of progress, and release swings it
                    // forward between 42% and 62%. The nested lerp chains those two stages.
                    float gather = Ramp(0f, 0.30f, phase);
                    float release = Ramp(0.42f, 0.62f, phase);
                    Vector3 heldLower = new Vector3(0.22f, 0.96f, 0.12f);
                    Vector3 heldHand = new Vector3(0.05f, 1f, 0.10f);
                    Arm(
                        bones,
                        true,
                        frame,
                        Vector3.Lerp(
                            Vector3.Lerp(new Vector3(0.30f, -0.9f, 0.2f), heldLower, gather),
                            new Vector3(0.2f, -0.08f + pitch, 0.97f),
                            release),
                        Vector3.Lerp(
                            Vector3.Lerp(new Vector3(0.05f, -0.5f, 0.85f), heldHand, gather),
                            new Vector3(0.04f, -0.12f + pitch, 1f),
                            release),
                        weight);
                    // The chest leans back up to 8° while gathered and forward 12° once released.
                    TiltChest(bones, frame, -8f * gather * (1f - release) + 12f * release, weight);
                    Arm(
                        bones,
                        false,
                        frame,
                        new Vector3(-0.42f, -0.82f, 0.30f),
                        new Vector3(0.25f, -0.30f, 0.90f),
                        weight * 0.7f);
                    break;
                }
            }
        }

        // Straight-ahead on the horizontal heading, capped at 65 degrees to
        // either side, plus the vertical aim as a pitch in [-0.42, 0.42].
        private static Quaternion AimFrame(Quaternion body, Vector3 aim, out float pitch)
        {
            Vector3 flat = Vector3.ProjectOnPlane(aim, Vector3.up);
            Vector3 ahead = body * Vector3.forward;
            // An aim that is vertical or nearly zero has no heading and is treated as straight
            // ahead. An aim 90° to the right gives a frame turned 65°.
            float turn = flat.sqrMagnitude < 0.001f ? 0f : Vector3.SignedAngle(ahead, flat, Vector3.up);
            // pitch is the raw y component of aim, clamped, not an angle.
            pitch = Mathf.Clamp(aim.y, -0.42f, 0.42f);
            return Quaternion.AngleAxis(Mathf.Clamp(turn, -65f, 65f), Vector3.up) * body;
        }

        /// <summary>
        /// Tilts about the aim frame's right axis in world space. Weight scales the angle directly.
        /// </summary>
        private static void TiltChest(Transform[] bones, Quaternion frame, float angle, float weight)
        {
            Transform chest = bones[8];
            if (chest)
            {
                chest.rotation = Quaternion.AngleAxis(angle * weight, frame * Vector3.right) * chest.rotation;
            }
        }

        /// <summary>
        /// Twists about world up rather than any frame axis.
        /// </summary>
        private static void TwistChest(Transform[] bones, Quaternion frame, float angle, float weight)
        {
            Transform chest = bones[8];
            if (chest)
            {
                chest.rotation = Quaternion.AngleAxis(angle * weight, Vector3.up) * chest.rotation;
            }
        }

        /// <summary>
        /// The shoulder is aimed first. Because the elbow-to-hand vector is measured after the
        /// shoulder has moved, the second aim corrects only the forearm. The hand is then eased
        /// toward its rest rotation.
        /// </summary>
        private static void Arm(
            Transform[] bones,
            bool right,
            Quaternion frame,
            Vector3 upper,
            Vector3 lower,
            float weight)
        {
            Transform shoulder = bones[right ? 14 : 13];
            Transform elbow = bones[right ? 16 : 15];
            Transform hand = bones[right ? 18 : 17];
            AimBone(shoulder, elbow, frame * upper, weight);
            AimBone(elbow, hand, frame * lower, weight);
            Settle(hand, right ? HumanBodyBones.RightHand : HumanBodyBones.LeftHand, weight);
        }

        /// <summary>
        /// The rest array is indexed by the HumanBodyBones value. An out-of-range slot, a missing
        /// bone, or a zero quaternion (no valid rotation) leaves the bone untouched.
        /// </summary>
        private static void Settle(Transform bone, HumanBodyBones slot, float weight)
        {
            if (!bone || rest == null || (int)slot >= rest.Length)
            {
                return;
            }
            Quaternion captured = rest[(int)slot];
            if (captured.x == 0f && captured.y == 0f && captured.z == 0f && captured.w == 0f)
            {
                return;
            }
            bone.localRotation = Quaternion.Slerp(bone.localRotation, captured, weight);
        }

        /// <summary>
        /// Same two-stage aim as Arm, using the thigh, shin and foot slots, with the foot settled
        /// toward its rest rotation.
        /// </summary>
        private static void Leg(
            Transform[] bones,
            bool right,
            Quaternion frame,
            Vector3 upper,
            Vector3 lower,
            float weight)
        {
            Transform thigh = bones[right ? 2 : 1];
            Transform shin = bones[right ? 4 : 3];
            Transform foot = bones[right ? 6 : 5];
            AimBone(thigh, shin, frame * upper, weight);
            AimBone(shin, foot, frame * lower, weight);
            Settle(foot, right ? HumanBodyBones.RightFoot : HumanBodyBones.LeftFoot, weight);
        }

        /// <summary>
        /// Rotates the bone in world space so that the vector to the next joint points along
        /// direction, partly by weight. direction need not be normalized. Missing bones or joints
        /// that coincide are skipped.
        /// </summary>
        private static void AimBone(
            Transform bone,
            Transform nextJoint,
            Vector3 direction,
            float weight)
        {
            if (!bone || !nextJoint)
            {
                return;
            }
            Vector3 from = nextJoint.position - bone.position;
            if (from.sqrMagnitude < 0.00001f)
            {
                return;
            }
            Quaternion aim = Quaternion.FromToRotation(from, direction);
            bone.rotation = Quaternion.Slerp(Quaternion.identity, aim, weight) * bone.rotation;
        }

        /// <summary>
        /// Smoothstep of value's position between start and end, clamped to 0..1. For example,
        /// Ramp(0,0.18,0.09) = 0.5, and −infinity gives 0.
        /// </summary>
        private static float Ramp(float start, float end, float value)
        {
            return Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(start, end, value));
        }
    }

    /// <summary>
    /// Subscribes in Awake. Whenever the effect component resets with ready set and has effect
    /// data, the object's scale becomes that data's scale times 0.7; for example, scale 10 becomes
    /// 7.
    /// </summary>
    internal sealed class FinisherExplosionScale : MonoBehaviour
    {
        internal const float Multiplier = 0.7f;
        private EffectComponent effect;

        private void Awake()
        {
            effect = GetComponent<EffectComponent>();
            effect.OnEffectComponentReset += ApplySpawnScale;
        }
        private void ApplySpawnScale(bool ready)
        {
            if (ready && effect.effectData != null)
            {
                transform.localScale = Vector3.one * (effect.effectData.scale * Multiplier);
            }
        }
        /// <summary>
        /// Unsubscribes so the event no longer holds this handler after destruction. The check
        /// covers an effect component that is already gone.
        /// </summary>
        private void OnDestroy()
        {
            if (effect)
            {
                effect.OnEffectComponentReset -= ApplySpawnScale;
            }
        }
    }
}
