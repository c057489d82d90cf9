/*
 * Implements a directional evade skill state and the effects used by a force dash. ReyEvade has
 * the authority pick the animation clip whose net movement best matches the input relative to
 * facing, then moves the character by that clip's root motion while the server grants hidden
 * invincibility, and it can chain from a dodge into a roll. ForceDashField holds per-dash state:
 * invincibility toggled by Begin and End, a one-time knockback of each enemy within a configured
 * radius, reversal of enemy projectiles, and rate-limited afterimages. ReyAfterimage bakes the
 * body pose into a tinted copy that fades out and frees its mesh.
 */
using BepInEx;
using BepInEx.Configuration;
using KinematicCharacterController;
using R2API;
using RoR2;
using RoR2.Projectile;
using RoR2.Skills;
using RoR2.UI;
using EntityStates;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace Shadow.RayRisk
{
    public sealed class ReyEvade : BaseSkillState
    {
        private ReyClip clip;
        /// <summary>
        /// Index into ReyClips.Evades; -1 means not chosen yet, so the authority picks one in
        /// OnEnter, or no clip was found and the timed fallback motion is used.
        /// </summary>
        public int clipIndex = -1;
        private float duration;
        public Vector3 facing;
        public Vector3 fallbackDirection;
        public bool isRoll;

        /// <summary>
        /// Root offset already applied on the previous tick; it starts at zero, so the first step
        /// is the whole first target offset.
        /// </summary>
        private Vector3 lastRoot;
        private ReyHenryModel rig;
        private bool shielded;
        /// <summary>
        /// Playback rate: 1 for dodges, the configured roll speed (at least 0.1) for rolls, applied
        /// to both animation and root sampling.
        /// </summary>
        private float speed = 1f;

        private const float RollInputDelay = 0.1f;
        private const float EndFraction = 0.85f;
        private const float FallbackDistance = 4f;
        private const float FallbackDuration = 0.35f;

        public override void OnEnter()
        {
            base.OnEnter();
            ReyClip[] clips = ReyClips.Evades;

            // Only the authority chooses; other peers get clipIndex, facing and fallbackDirection
            // through OnDeserialize, so all of them play the same clip. This relies on every peer
            // having ReyClips.Evades in the same order.
            if (isAuthority && clipIndex < 0)
            {
                facing = Flat(characterDirection ? characterDirection.forward : transform.forward, transform.forward);
                Vector3 wanted = DesiredDirection();
                clipIndex = clips != null ? Pick(clips, wanted, isRoll) : -1;
                // wanted is relative to facing, so rotating it by the facing rotation gives the
                // world direction used when there is no clip.
                fallbackDirection = Quaternion.LookRotation(facing) * wanted;
            }

            clip = clips != null && clipIndex >= 0 && clipIndex < clips.Length ? clips[clipIndex] : null;
            speed = isRoll ? Mathf.Max(0.1f, Plugin.RollSpeed.Value) : 1f;
            // The state ends before the clip does. Example: a 1 s clip rolled at speed 2 lasts 1 ×
            // 0.85 / 2 = 0.425 s; without a clip it lasts 0.35 s.
            duration = clip != null ? clip.Length * EndFraction / speed : FallbackDuration;

            // The buff is added only on the server, and shielded records it so OnExit removes only
            // what this state added.
            if (NetworkServer.active && characterBody)
            {
                characterBody.AddBuff(RoR2Content.Buffs.HiddenInvincibility);
                shielded = true;
            }

            if (clip != null && Rig())
            {
                rig.PlayClip(clip, speed);
                rig.ClipLegWeight = 1f;
            }

            Util.PlaySound(isRoll ? "Play_commando_shift" : "Play_huntress_shift_mini_blink", gameObject);
        }

        /// <summary>
        /// Returns the move input in facing-local space, with +z as forward. With no meaningful
        /// input it returns Vector3.back, so an idle evade goes backward.
        /// </summary>
        private Vector3 DesiredDirection()
        {
            Vector3 move = inputBank ? Flat(inputBank.moveVector, Vector3.zero) : Vector3.zero;
            return move.sqrMagnitude < 0.01f ? Vector3.back : Quaternion.Inverse(Quaternion.LookRotation(facing)) * move;
        }

        /// <summary>
        /// Chooses the clip of the requested kind whose flattened NetMove has the highest dot
        /// product with wanted. Example: with wanted = back, a clip moving (0,0,-2) scores 1 and a
        /// sideways one scores 0, so the backward clip wins. Returns -1 when no clip has the kind,
        /// which leads to fallback motion.
        /// </summary>
        private static int Pick(ReyClip[] clips, Vector3 wanted, bool roll)
        {
            int best = -1;
            float score = float.NegativeInfinity;
            for (int i = 0; i < clips.Length; i++)
            {
                if (ReyClips.IsRoll(clips[i]) != roll) continue;
                Vector3 dir = clips[i].NetMove;
                dir.y = 0f;
                float dot = Vector3.Dot(dir.normalized, wanted.normalized);
                if (dot > score) { score = dot; best = i; }
            }
            return best;
        }

        /// <summary>
        /// Drops the vertical part and normalizes. When the remainder is near zero (squared length
        /// ≤ 1e-4) it returns fallback instead, because normalizing it would be meaningless.
        /// </summary>
        private static Vector3 Flat(Vector3 v, Vector3 fallback)
        {
            v.y = 0f;
            return v.sqrMagnitude > 1e-4f ? v.normalized : fallback;
        }

        /// <summary>
        /// Finds the model component once, then reuses the cached reference.
        /// </summary>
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
            // Facing is reapplied every tick so the motor does not turn the body toward input
            // during the evade.
            if (characterDirection && facing.sqrMagnitude > 0.5f)
                characterDirection.forward = facing;
            if (clip != null && Rig())
                rig.ClipLegWeight = 1f;

            if (isAuthority && characterMotor)
            {
                // The clip's root offset at the scaled time, rotated into world space by facing.
                // Without a clip, the character eases 4 units along fallbackDirection over 0.35 s
                // using SmoothStep.
                Vector3 targetRoot = clip != null
                    ? Quaternion.LookRotation(facing) * clip.RootAt(fixedAge * speed)
                    : fallbackDirection * (FallbackDistance * Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(fixedAge / FallbackDuration)));
                // Only the change since the last tick is fed to the motor, because rootMotion is
                // added per tick and adding the full offset would move the character too far.
                Vector3 step = targetRoot - lastRoot;
                lastRoot = targetRoot;
                step.y = 0f;
                characterMotor.rootMotion += step;
                // Horizontal velocity is zeroed so that only root motion moves the character.
                // Vertical velocity is kept, so gravity and falling still apply.
                characterMotor.velocity = new Vector3(0f, characterMotor.velocity.y, 0f);

                // After 0.1 s, a grounded dodge can be turned into a roll by pressing the utility
                // key again. Rolls never chain.
                if (!isRoll && fixedAge >= RollInputDelay && inputBank && inputBank.skill3.justPressed
                    && characterMotor.isGrounded && ReyClips.Evades != null)
                {
                    // The new state keeps clipIndex at -1, so its OnEnter picks a roll clip for
                    // the current input.
                    outer.SetNextState(new ReyEvade { isRoll = true });
                    return;
                }
                if (fixedAge >= duration)
                {
                    outer.SetNextStateToMain();
                    return;
                }
            }
        }

        public override void OnExit()
        {
            if (shielded && characterBody)
                characterBody.RemoveBuff(RoR2Content.Buffs.HiddenInvincibility);
            shielded = false;
            if (clip != null && Rig())
                rig.StopClip();
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            // For the first 70% of the duration, only PrioritySkill or higher can interrupt.
            // Example: with duration 0.425 s that window ends at about 0.30 s.
            return fixedAge < duration * 0.7f ? InterruptPriority.PrioritySkill : InterruptPriority.Any;
        }

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            // The field order here must match the read order in OnDeserialize.
            writer.Write(clipIndex);
            writer.Write(isRoll);
            writer.Write(facing);
            writer.Write(fallbackDirection);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            clipIndex = reader.ReadInt32();
            isRoll = reader.ReadBoolean();
            facing = reader.ReadVector3();
            fallbackDirection = reader.ReadVector3();
        }
    }

    /// <summary>
    /// Per-dash state: each enemy and each projectile is handled at most once for the life of one
    /// instance.
    /// </summary>
    internal sealed class ForceDashField
    {
        private const float AfterimageInterval = 0.035f;
        private readonly HashSet<HealthComponent> pushed = new HashSet<HealthComponent>();
        private readonly HashSet<ProjectileController> deflected = new HashSet<ProjectileController>();
        /// <summary>
        /// Buffer shared by all instances; only the first 64 colliders found each call are
        /// examined.
        /// </summary>
        private static readonly Collider[] overlap = new Collider[64];
        private float nextAfterimage;

        /// <summary>
        /// Adds the buff only once, and only on the server; End removes it only when Begin added
        /// it.
        /// </summary>
        internal void Begin(CharacterBody body)
        {
            if (NetworkServer.active && body && !shielded)
            {
                body.AddBuff(RoR2Content.Buffs.HiddenInvincibility);
                shielded = true;
            }
        }
        private bool shielded;

        internal void End(CharacterBody body)
        {
            if (shielded && body && NetworkServer.active)
                body.RemoveBuff(RoR2Content.Buffs.HiddenInvincibility);
            shielded = false;
        }

        internal void Repel(CharacterBody body)
        {
            if (!NetworkServer.active || !body || !body.healthComponent || !body.healthComponent.alive)
                return;
            float radius = Plugin.DashPushRadius.Value;
            Vector3 center = body.corePosition;
            TeamIndex team = body.teamComponent ? body.teamComponent.teamIndex : TeamIndex.Player;
            // Iterates a copy, so changes to the instance list during the loop cannot break
            // enumeration.
            foreach (CharacterBody other in CharacterBody.readOnlyInstancesList.ToList())
            {
                if (!other || other == body || !other.healthComponent || !other.healthComponent.alive)
                    continue;
                if (other.teamComponent && other.teamComponent.teamIndex == team)
                    continue;
                Vector3 offset = other.corePosition - center;
                // pushed.Add fails for an enemy already knocked back, so each enemy is pushed once
                // per dash.
                if (offset.sqrMagnitude > radius * radius || !pushed.Add(other.healthComponent))
                    continue;

                Vector3 away = Vector3.ProjectOnPlane(offset, Vector3.up);
                // The push points horizontally away from the center and is tilted up by 0.45
                // before normalizing. An enemy directly above or below is pushed along the body's
                // forward direction instead.
                Vector3 dir = (away.sqrMagnitude > 0.01f ? away.normalized : body.transform.forward) + Vector3.up * 0.45f;
                // Strength falls from full at the center to half at the edge, then scales by push
                // speed and, for bosses, by BossScale. Example: radius 6, distance 3, push speed
                // 20 gives 0.75 × 20 = 15.
                float amount = Mathf.Lerp(1f, 0.5f, offset.magnitude / radius) * Plugin.DashPushSpeed.Value * (other.isBoss ? Plugin.BossScale.Value : 1f);
                IPhysMotor motor = other.GetComponent<IPhysMotor>();
                if (motor != null && !other.healthComponent.IsImmuneToPhysicsForces())
                {
                    Vector3 desiredVelocity = dir.normalized * amount;
                    Vector3 delta = desiredVelocity - motor.velocity;
                    // The force is the velocity change times mass, so the enemy ends up near the
                    // desired velocity whatever its current speed.
                    other.healthComponent.TakeDamageForce(delta * motor.mass, true, true);
                }
            }

            int count = Physics.OverlapSphereNonAlloc(center, radius, overlap, LayerIndex.projectile.mask, QueryTriggerInteraction.Collide);
            for (int i = 0; i < count; i++)
            {
                ProjectileController projectile = overlap[i] ? overlap[i].GetComponentInParent<ProjectileController>() : null;
                if (!projectile || deflected.Contains(projectile))
                    continue;
                TeamFilter filter = projectile.teamFilter;
                // Projectiles without a TeamFilter are skipped. A matched projectile is recorded
                // before turning, so it is not turned again while it stays in range.
                if (filter && filter.teamIndex != team)
                {
                    deflected.Add(projectile);
                    Deflect(projectile, body, center);
                }
            }
        }

        /// <summary>
        /// Points the projectile away from the dash center, or along the body's forward direction
        /// when it sits at the center.
        /// </summary>
        private static void Deflect(ProjectileController projectile, CharacterBody body, Vector3 center)
        {
            Vector3 away = projectile.transform.position - center;
            if (away.sqrMagnitude < 0.01f)
                away = body.transform.forward;
            Send(projectile, body, away.normalized);
        }

        /// <summary>
        /// Gives the projectile to body's team and owner, aims it along away, raises its speed to
        /// at least 20, and clears any homing target so it does not turn back.
        /// </summary>
        internal static void Send(ProjectileController projectile, CharacterBody body, Vector3 away)
        {
            away.Normalize();
            projectile.teamFilter.teamIndex = body.teamComponent ? body.teamComponent.teamIndex : TeamIndex.Player;
            projectile.owner = body.gameObject;
            projectile.transform.rotation = Util.QuaternionSafeLookRotation(away);
            Rigidbody rigidbody = projectile.GetComponent<Rigidbody>();
            if (rigidbody)
            {
                float speed = Mathf.Max(rigidbody.velocity.magnitude, 20f);
                rigidbody.velocity = away * speed;
            }
            ProjectileSimple simple = projectile.GetComponent<ProjectileSimple>();
            if (simple)
                simple.desiredForwardSpeed = Mathf.Max(simple.desiredForwardSpeed, 20f);
            ProjectileTargetComponent target = projectile.GetComponent<ProjectileTargetComponent>();
            if (target)
                target.target = null;
        }

        /// <summary>
        /// Spawns at most one afterimage every 0.035 s, which is about 28 per second.
        /// </summary>
        internal void Blur(Transform model, float time)
        {
            if (time < nextAfterimage || !model)
                return;
            nextAfterimage = time + AfterimageInterval;
            ReyAfterimage.Spawn(model);
        }
    }

    internal sealed class ReyAfterimage : MonoBehaviour
    {
        private static readonly Color Gold = new Color(1f, 0.78f, 0.35f);
        private static readonly Color Red = new Color(1f, 0.1f, 0.07f);
        /// <summary>
        /// One property block is shared by all afterimages. Each Fade call reads the renderer's
        /// current block into it before changing colors.
        /// </summary>
        private static readonly MaterialPropertyBlock block = new MaterialPropertyBlock();
        private static Material material;
        private static bool warned;
        private const float Life = 0.28f;
        private Mesh mesh;
        private MeshRenderer meshRenderer;
        private Color tint;
        private float born;

        internal static void Spawn(Transform model)
        {
            // The additive material is created once and shared; if neither shader is found, the
            // warning is logged once and no afterimage is made.
            if (!material)
            {
                Shader shader = Shader.Find("Legacy Shaders/Particles/Additive") ?? Shader.Find("Sprites/Default");
                if (!shader)
                {
                    if (!warned) Template.Log.Warning("No shader for Force Dash afterimages.");
                    warned = true;
                    return;
                }
                material = new Material(shader) { name = "RayRiskAfterimage" };
            }
            SkinnedMeshRenderer source = model.GetComponentsInChildren<SkinnedMeshRenderer>().FirstOrDefault(r => r.name == "RayRiskBody");
            // Nothing is spawned for a body that is not visible.
            if (!source || !source.isVisible)
                return;
            Mesh mesh = new Mesh { name = "RayRiskAfterimage" };
            // BakeMesh copies the current skinned pose into a static mesh, so the afterimage stays
            // frozen in this pose.
            source.BakeMesh(mesh);
            GameObject shadow = new GameObject("RayRiskAfterimage");
            shadow.transform.SetPositionAndRotation(source.transform.position, source.transform.rotation);
            // The object has no parent, so using lossyScale as its local scale matches the
            // source's world size.
            shadow.transform.localScale = source.transform.lossyScale;
            shadow.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = shadow.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            ReyAfterimage printed = shadow.AddComponent<ReyAfterimage>();
            ReyHenryModel rey = model.GetComponentInChildren<ReyHenryModel>();
            printed.tint = rey && rey.Dark ? Red : Gold;
            printed.mesh = mesh;
            printed.meshRenderer = renderer;
            printed.born = Time.time;
            printed.Fade(1f);
        }

        /// <summary>
        /// Sets both _TintColor and _Color, so the fade works with either fallback shader. At full
        /// amount the tint is scaled to 0.55 with alpha 0.5.
        /// </summary>
        private void Fade(float amount)
        {
            Color color = tint * (0.55f * amount);
            color.a = 0.5f * amount;
            meshRenderer.GetPropertyBlock(block);
            block.SetColor("_TintColor", color);
            block.SetColor("_Color", new Color(tint.r, tint.g, tint.b, 0.45f * amount));
            meshRenderer.SetPropertyBlock(block);
        }

        private void Update()
        {
            // Fraction of the 0.28 s life left. The fade is squared, so it dims quickly: at 0.14
            // s, left is 0.5 and amount is 0.25.
            float left = 1f - (Time.time - born) / Life;
            if (left <= 0f)
            {
                Destroy(gameObject);
                return;
            }
            Fade(left * left);
        }

        private void OnDestroy()
        {
            // The baked mesh was created at runtime, so it must be destroyed here; destroying the
            // GameObject does not free it.
            if (mesh)
                Destroy(mesh);
        }
    }
}
