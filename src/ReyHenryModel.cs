/*
 * A component added by Attach that keeps Rey's model on Henry's animated rig. Setup records each
 * fitted bone's local position, the hand-relative grips of Henry's sword and gun, bind-relative
 * rest rotations, a fixed set of pose slots, and the bone about which the body turns. Each
 * LateUpdate, after the Animator has written the pose, it restores the fitted bone positions, lets
 * ReyPoses layer poses and clips on the slots with a heading derived from the thighs, puts the
 * weapons back in their grips, and can turn the blade toward a target. The play, release, look and
 * clip methods only forward to the shared ReyPoses object with Time.time. Until Setup has run,
 * LateUpdate only applies weapon visibility.
 */
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using Shadow.RayRisk.Template;
using Object = UnityEngine.Object;

namespace Shadow.RayRisk
{
    /// <summary>Keeps Rey's fitted bones, poses and weapons on Henry's rig each frame.</summary>
    public sealed class ReyHenryModel : MonoBehaviour
    {
        /// <summary>
        /// fitBones and fitPositions are parallel arrays; each entry is a bone and the local
        /// position it is pinned to every frame.
        /// </summary>
        [SerializeField] Transform[] fitBones;
        [SerializeField] Vector3[] fitPositions;
        /// <summary>
        /// poseBones and restRotations share 55 slot indices used by ReyPoses; only the slots Setup
        /// fills hold bones, and the others stay null or default.
        /// </summary>
        [SerializeField] Transform[] poseBones;
        [SerializeField] Quaternion[] restRotations;
        [SerializeField] Transform leftThigh;
        [SerializeField] Transform rightThigh;
        [SerializeField] Transform spinRoot;
        [SerializeField] Animator animator;
        [SerializeField] Transform sword;
        [SerializeField] Transform gun;
        [SerializeField] Vector3 swordScale;
        [SerializeField] Vector3 gunScale;
        [SerializeField] Light saberGlow;
        [SerializeField] Transform saberBase;
        [SerializeField] Transform saberTip;
        [SerializeField] Transform swordHand;
        [SerializeField] Transform gunHand;
        [SerializeField] Vector3 swordGripPosition;
        [SerializeField] Vector3 gunGripPosition;
        [SerializeField] Quaternion swordGripRotation;
        [SerializeField] Quaternion gunGripRotation;
        /// <summary>
        /// Created on the first SetSaberTrail call that finds both saber transforms.
        /// </summary>
        SaberTrail trail;
        CharacterModel characterModel;
        readonly ReyPoses poses = new ReyPoses();
        /// <summary>
        /// The spin root's rotation before and after last frame's turn, so LateUpdate can undo its
        /// own turn before applying a new one.
        /// </summary>
        Quaternion spinBefore, spinAfter;
        bool spinWritten;
        /// <summary>
        /// Set by ShowWeapons; they take effect at the next ApplyWeaponVisibility, which LateUpdate
        /// calls every frame.
        /// </summary>
        bool showSword, showGun;

        internal void SetSaber(Light glow, Transform bladeBase, Transform bladeTip)
        {
            saberGlow = glow; saberBase = bladeBase; saberTip = bladeTip;
            ApplyWeaponVisibility();
        }

        internal void SetSaberTrail(bool emitting)
        {
            if (trail == null && saberBase && saberTip) trail = new SaberTrail(saberBase, saberTip);
            // The trail only emits while the sword is shown, and its colour follows Dark each time
            // this is called.
            if (trail != null) { trail.emitting = emitting && showSword; trail.red = Dark; }
        }

        void OnDestroy()
        {
            if (trail != null) trail.Dispose();
        }

        /// <summary>
        /// Stores the weapon's pose in the hand's local frame, which Hold turns back into world
        /// space.
        /// </summary>
        static void Grip(Transform hand, Transform weapon, out Vector3 position, out Quaternion rotation)
        {
            position = hand.InverseTransformPoint(weapon.position);
            rotation = Quaternion.Inverse(hand.rotation) * weapon.rotation;
        }

        // Each frame the weapon keeps its hand-relative grip position and rotation.
        static void Hold(Transform hand, Transform weapon, Vector3 position, Quaternion rotation)
        {
            if (!hand || !weapon) return;
            weapon.rotation = hand.rotation * rotation;
            weapon.position = hand.TransformPoint(position);
        }

        internal bool Dark
        {
            get
            {
                // The CharacterModel is looked up once and cached; skin index 1 counts as Dark
                // Rey.
                if (!characterModel) characterModel = GetComponent<CharacterModel>() ?? GetComponentInChildren<CharacterModel>();
                return characterModel && characterModel.body && characterModel.body.skinIndex == 1;
            }
        }

        internal void ShowWeapons(bool swordShown, bool gunShown)
        {
            showSword = swordShown;
            showGun = gunShown;
        }

        void ApplyWeaponVisibility()
        {
            // Hidden weapons are scaled to zero rather than disabled, and shown ones get back the
            // scale captured in Setup.
            if (sword) sword.localScale = showSword ? swordScale : Vector3.zero;
            if (gun) gun.localScale = showGun ? gunScale : Vector3.zero;
            if (saberGlow && saberGlow.enabled != showSword) saberGlow.enabled = showSword;
            // Her saber is yellow by default; Dark Rey's is red.
            if (saberGlow && showSword) saberGlow.color = Dark ? ReyLooks.RedGlow : ReyLooks.YellowGlow;
        }

        internal void Setup(SkinnedMeshRenderer source, Dictionary<string, int> slots, Dictionary<string, Matrix4x4> bind,
            IEnumerable<string> fitted)
        {
            // parentBind.inverse times a fitted joint's bind position gives that joint in its
            // parent's space: with the parent at (0, 1, 0) and no rotation, a fitted joint at (0,
            // 1.5, 0.1) becomes local (0, 0.5, 0.1).
            animator = GetComponentInChildren<Animator>(true);
            // Move each fitted bone to its fitted joint position; a hand's
            // siblings travel with it.
            List<Transform> bones = new List<Transform>();
            List<Vector3> positions = new List<Vector3>();
            HashSet<string> fitNames = new HashSet<string>(fitted);
            List<KeyValuePair<Transform, Vector3>> carriedChildren = new List<KeyValuePair<Transform, Vector3>>();
            // Each fitted name must be in slots; a bone whose parent is not skinned is skipped
            // with a warning.
            foreach (string fittedBone in fitted)
            {
                Transform fittedTransform = source.bones[slots[fittedBone]];
                Transform parent = fittedTransform.parent;
                if (!parent || !bind.TryGetValue(parent.name, out Matrix4x4 parentBind)) { Log.Warning("Cannot fit " + fittedBone + ": its parent is not a skinned bone."); continue; }
                Matrix4x4 parentInverse = parentBind.inverse;
                Matrix4x4 own = bind[fittedBone];
                Vector3 fittedLocal = parentInverse.MultiplyPoint3x4(own.GetColumn(3));
                if (fittedBone.StartsWith("hand.", StringComparison.Ordinal))
                {
                    // Siblings of the hand that are not fitted themselves, such
                    // as the weapons, move with it.
                    Vector3 move = fittedLocal - fittedTransform.localPosition;
                    // Each carried sibling gets the same offset as the hand: a hand moved by (0,
                    // 0.02, 0) takes a sword at (0.1, 0, 0) to (0.1, 0.02, 0).
                    foreach (Transform child in parent)
                        if (child != fittedTransform && !fitNames.Contains(child.name))
                            carriedChildren.Add(new KeyValuePair<Transform, Vector3>(child, child.localPosition + move));
                }
                // Recorded so LateUpdate can pin the bone back after the Animator overwrites its
                // local position.
                bones.Add(fittedTransform); positions.Add(fittedLocal);
                fittedTransform.localPosition = fittedLocal;
                // Joint.connectedAnchor is in the connected body's local space;
                // keep it on the fitted position.
                UnityEngine.Joint physicsJoint = fittedTransform.GetComponent<UnityEngine.Joint>();
                if (physicsJoint && physicsJoint.connectedBody && physicsJoint.connectedBody.transform == parent)
                {
                    physicsJoint.autoConfigureConnectedAnchor = false;
                    physicsJoint.connectedAnchor = fittedLocal;
                }
            }
            // Carried children move only after every bone is fitted, so the grips below are
            // measured on the fitted hands.
            foreach (KeyValuePair<Transform, Vector3> child in carriedChildren)
            {
                child.Key.localPosition = child.Value;
                Log.Info("Moved " + child.Key.name + " into Rey's hand.");
                // A name containing sword is gripped by the right hand and one containing gun by
                // the left; a later match replaces an earlier one.
                if (child.Key.name.IndexOf("sword", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    sword = child.Key;
                    swordScale = sword.localScale;
                    swordHand = source.bones[slots["hand.r"]];
                    Grip(swordHand, sword, out swordGripPosition, out swordGripRotation);
                }
                else if (child.Key.name.IndexOf("gun", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    gun = child.Key;
                    gunScale = gun.localScale;
                    gunHand = source.bones[slots["hand.l"]];
                    Grip(gunHand, gun, out gunGripPosition, out gunGripRotation);
                }
            }
            // When both are missing, only the sword is named in the warning.
            if (!sword || !gun) Log.Warning("Could not find Henry's " + (!sword ? "sword" : "gun") + " to hide when it is not equipped.");
            ApplyWeaponVisibility();
            fitBones = bones.ToArray(); fitPositions = positions.ToArray();
            Func<string, Transform> bone = delegate (string name) { return source.bones[slots[name]]; };
            // Bind-pose rotations of the hands and feet relative to their parents.
            restRotations = new Quaternion[55];
            foreach (string side in new[] { "l", "r" })
            {
                bool left = side == "l";
                restRotations[left ? 17 : 18] = (bind["lower_arm." + side].inverse * bind["hand." + side]).rotation;
                restRotations[left ? 5 : 6] = (bind["calf." + side].inverse * bind["foot." + side]).rotation;
            }
            poseBones = new Transform[55];
            // Slots: 0 stomach, 8 chest, 10 head; in each pair below the left side takes the lower
            // number, for example 13 and 14 for the upper arms.
            poseBones[0] = bone("stomach"); poseBones[8] = bone("chest"); poseBones[10] = bone("head");
            foreach (string side in new[] { "l", "r" })
            {
                bool left = side == "l";
                poseBones[left ? 13 : 14] = bone("upper_arm." + side);
                poseBones[left ? 15 : 16] = bone("lower_arm." + side);
                poseBones[left ? 17 : 18] = bone("hand." + side);
                poseBones[left ? 1 : 2] = bone("thigh." + side);
                poseBones[left ? 3 : 4] = bone("calf." + side);
                poseBones[left ? 5 : 6] = bone("foot." + side);
            }
            // The body turns about the lowest bone above both the stomach and
            // the thighs.
            leftThigh = bone("thigh.l"); rightThigh = bone("thigh.r");
            spinRoot = leftThigh;
            Transform stomach = bone("stomach");
            while (spinRoot && (!stomach.IsChildOf(spinRoot) || !rightThigh.IsChildOf(spinRoot))) spinRoot = spinRoot.parent;
            if (!spinRoot) Log.Warning("Could not find the bone above Henry's hips and legs; pose clips will not turn the body.");
        }

        /// <summary>
        /// Every pose and clip is timed with Time.time, so its progress follows scaled game time.
        /// </summary>
        internal void PlayPose(ForcePose pose, Vector3 aim, float duration = 0f) => poses.Play(pose, aim, Time.time, duration);
        internal void ReleasePose(ForcePose pose) => poses.Release(pose, Time.time);

        internal void PlayClip(ReyClip clip, float speed, bool loop = false, float startAt = 0f, bool hold = false, bool turnBody = false, float blendOut = 0f) =>
            poses.PlayClip(clip, Time.time, speed, loop, startAt, hold, turnBody, blendOut);
        internal bool ClipPlaying => poses.ClipPlaying;
        internal ReyClip CurrentClip => poses.CurrentClip;

        internal void Look(Vector3 direction, float weight) { poses.LookDirection = direction; poses.LookWeight = weight; }
        internal void StopClip() => poses.StopClip(Time.time);
        internal float ClipLegWeight { set => poses.ClipLegWeight = value; }
        /// <summary>
        /// Disabling the component drops all poses and clips.
        /// </summary>
        void OnDisable() => poses.Clear();

        // Runs after the Animator writes this frame's pose and before the
        // renderers sample the bones.
        void LateUpdate()
        {
            // Visibility is applied before the early return, so weapon scale stays right even
            // while the Animator is disabled.
            ApplyWeaponVisibility();
            if (fitBones == null || (animator && !animator.enabled)) return;
            // Needed every frame because the Animator writes back the stock local positions.
            for (int i = 0; i < fitBones.Length; i++) if (fitBones[i]) fitBones[i].localPosition = fitPositions[i];
            if (poseBones != null && leftThigh && rightThigh)
            {
                // Heading from the line between the thighs, flattened onto the
                // horizontal plane.
                Vector3 facing = Vector3.ProjectOnPlane(rightThigh.position - leftThigh.position, Vector3.up);
                // When the thighs are almost vertically aligned the heading is undefined, so no
                // pose is applied that frame.
                if (facing.sqrMagnitude >= 1e-6f)
                {
                    Quaternion heading = Quaternion.LookRotation(Vector3.Cross(facing.normalized, Vector3.up), Vector3.up);
                    poses.SpinRoot = spinRoot;
                    // Undo last frame's turn unless something else wrote the
                    // spin root since.
                    if (spinRoot && spinWritten && spinRoot.localRotation == spinAfter) spinRoot.localRotation = spinBefore;
                    if (spinRoot) spinBefore = spinRoot.localRotation;
                    poses.Apply(heading, poseBones, restRotations, Time.time, Time.deltaTime);
                    // spinWritten is true only when Apply actually changed the spin root, so an
                    // untouched root is never restored.
                    spinWritten = spinRoot && spinRoot.localRotation != spinBefore;
                    if (spinWritten) spinAfter = spinRoot.localRotation;
                }
            }
            // The weapons follow their hands' grips.
            Hold(swordHand, sword, swordGripPosition, swordGripRotation);
            Hold(gunHand, gun, gunGripPosition, gunGripRotation);
            // Turn the blade toward the pose's target.
            if (poses.BladeWeight > 0f && sword && saberBase && saberTip)
            {
                Vector3 axis = saberTip.position - saberBase.position;
                if (axis.sqrMagnitude > 1e-6f)
                {
                    Quaternion turn = Quaternion.FromToRotation(axis, poses.BladeTarget);
                    sword.rotation = Quaternion.Slerp(Quaternion.identity, turn, poses.BladeWeight) * sword.rotation;
                    // The turned rotation is kept for this frame; the next frame's Hold sets the grip again.
                    Hold(swordHand, sword, swordGripPosition, Quaternion.Inverse(swordHand.rotation) * sword.rotation);
                }
            }
            // Updated last so the trail samples the blade after this frame's grip and turn.
            if (trail != null) trail.Update(Time.time);
        }
    }
}
