using EntityStates;
using R2API;
using RoR2;
using System.Collections.Generic;
using Shadow.RayRisk.Template.Modules;
using UnityEngine;
using UnityEngine.Rendering;

namespace Shadow.RayRisk
{
    /// <summary>
    /// What the saber hits and the lightning skills share: the saber's hit effect and impact
    /// sound, where a hand is, which enemies are nearest the crosshair, and the bolt drawing.
    /// </summary>
    internal static class ReyLightning
    {
        internal const string BoltSound = "Play_item_proc_chain_lightning";
        internal static GameObject SlashImpact;
        internal static NetworkSoundEventDef SwordImpactSound;

        /// <summary>
        /// Nothing in the bundle is needed: the impact is a plain flash made here. It is built in
        /// the scene, cloned into a prefab and the scene copy dropped.
        /// </summary>
        internal static void Load(AssetBundle bundle)
        {
            var template = new GameObject("RayRiskSlashImpact");
            template.AddComponent<EffectComponent>();
            template.AddComponent<DestroyOnTimer>().duration = 0.25f;
            var flash = template.AddComponent<Light>();
            flash.type = LightType.Point;
            flash.color = ReyLooks.YellowGlow;
            flash.range = 4f;
            flash.intensity = 3f;
            SlashImpact = PrefabAPI.InstantiateClone(template, "RayRiskSlashImpact", false);
            Object.Destroy(template);
            Content.CreateAndAddEffectDef(SlashImpact);
            SwordImpactSound = Content.CreateAndAddNetworkSoundEventDef("Play_merc_sword_impact");
        }

        /// <summary>
        /// A child of the model's ChildLocator, such as ReyHandR; the body's core when the model
        /// or the child is missing.
        /// </summary>
        internal static Vector3 ChildPosition(EntityState state, string childName)
        {
            var owner = state.outer.gameObject;
            var models = owner.GetComponent<ModelLocator>();
            var locator = models && models.modelTransform ? models.modelTransform.GetComponent<ChildLocator>() : null;
            var child = locator ? locator.FindChild(childName) : null;
            if (child) return child.position;
            var body = owner.GetComponent<CharacterBody>();
            return body ? body.corePosition : owner.transform.position;
        }

        /// <summary>
        /// The enemies whose direction from the aim origin is closest to the aim, nearest the
        /// crosshair first, at most count of them. The list is complete before any hit lands.
        /// </summary>
        internal static List<HurtBox> NearestCrosshair(IEnumerable<HurtBox> enemies, Ray aim, int count)
        {
            var targets = new List<HurtBox>(enemies);
            float Closeness(HurtBox hurt) => Vector3.Dot((hurt.transform.position - aim.origin).normalized, aim.direction);
            targets.Sort((a, b) => Closeness(b).CompareTo(Closeness(a)));
            if (targets.Count > count) targets.RemoveRange(count, targets.Count - count);
            return targets;
        }

        /// <summary>
        /// Where the aim meets world geometry within reach (triggers ignored), else the point at
        /// full reach.
        /// </summary>
        internal static Vector3 CrosshairSpot(Ray aim, float reach)
        {
            return Physics.Raycast(aim.origin, aim.direction, out var hit, reach, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
                ? hit.point
                : aim.origin + aim.direction * reach;
        }
    }

    /// <summary>
    /// A jagged bolt of light from one point to another: one small mesh that lasts a blink and
    /// removes itself. Purely cosmetic.
    /// </summary>
    internal sealed class ReyBolt : MonoBehaviour
    {
        const float Life = 0.15f;
        const int Segments = 10;
        const float Width = 0.06f;
        static readonly Color Colour = new Color(0.6f, 0.78f, 1f, 1f);

        float born;
        Mesh mesh;

        internal static void Draw(Vector3 from, Vector3 to)
        {
            var line = to - from;
            if (line.sqrMagnitude < 1e-4f) return;
            var along = line.normalized;
            // Two ribbons at right angles, so the bolt shows from every side without facing a
            // camera.
            var side = Vector3.Cross(along, Mathf.Abs(along.y) > 0.9f ? Vector3.right : Vector3.up).normalized;
            var up = Vector3.Cross(side, along);
            // The bolt wanders up to 5% of its length, at most 0.8 m, and not at all at its ends.
            var jitter = Mathf.Min(0.8f, line.magnitude * 0.05f);
            var vertices = new Vector3[(Segments + 1) * 4];
            var colours = new Color[vertices.Length];
            var triangles = new int[Segments * 12];
            var filled = 0;
            for (int i = 0; i <= Segments; i++)
            {
                var t = (float)i / Segments;
                var point = from + line * t + (side * Random.Range(-1f, 1f) + up * Random.Range(-1f, 1f)) * (jitter * Mathf.Sin(t * Mathf.PI));
                vertices[i * 4] = point - side * Width;
                vertices[i * 4 + 1] = point + side * Width;
                vertices[i * 4 + 2] = point - up * Width;
                vertices[i * 4 + 3] = point + up * Width;
                colours[i * 4] = colours[i * 4 + 1] = colours[i * 4 + 2] = colours[i * 4 + 3] = Colour;
                if (i == Segments) continue;
                for (int ribbon = 0; ribbon < 4; ribbon += 2)
                {
                    var index = i * 4 + ribbon;
                    triangles[filled++] = index;
                    triangles[filled++] = index + 1;
                    triangles[filled++] = index + 4;
                    triangles[filled++] = index + 1;
                    triangles[filled++] = index + 5;
                    triangles[filled++] = index + 4;
                }
            }
            var host = new GameObject("RayRiskBolt");
            var bolt = host.AddComponent<ReyBolt>();
            bolt.born = Time.time;
            bolt.mesh = new Mesh { name = "RayRiskBolt", vertices = vertices, colors = colours, triangles = triangles };
            bolt.mesh.RecalculateBounds();
            host.AddComponent<MeshFilter>().sharedMesh = bolt.mesh;
            var shown = host.AddComponent<MeshRenderer>();
            shown.sharedMaterial = ReyLooks.Glow;
            shown.shadowCastingMode = ShadowCastingMode.Off;
            shown.receiveShadows = false;
        }

        void Update()
        {
            if (Time.time - born >= Life) Destroy(gameObject);
        }

        void OnDestroy()
        {
            // The mesh was made in code and is not freed with the object.
            if (mesh) Destroy(mesh);
        }
    }

    /// <summary>
    /// Lightning Pistol: a bolt from the gun hand at the enemy nearest the crosshair, jumping on
    /// to the enemy nearest that one. Both take damage × GunDamage as a Force hit. Holding the key
    /// fires again when the cooldown allows.
    /// </summary>
    public sealed class LightningShot : AimedForceState
    {
        const float BaseDuration = 0.25f;
        float duration;

        public override void OnEnter()
        {
            base.OnEnter();
            duration = BaseDuration / Mathf.Max(0.1f, attackSpeedStat);
            var aim = Aim;
            StartAimMode(aim, 2f, false);
            Util.PlaySound(ReyLightning.BoltSound, gameObject);
            // Every peer finds the same targets and draws the bolts; only the server deals damage.
            var hand = ReyLightning.ChildPosition(this, "ReyHandL");
            var found = ReyLightning.NearestCrosshair(Enemies(ForceRange, aim), aim, 1);
            if (found.Count == 0)
            {
                ReyBolt.Draw(hand, ReyLightning.CrosshairSpot(aim, ForceRange));
                return;
            }
            var first = found[0];
            var second = Jump(first);
            ReyBolt.Draw(hand, first.transform.position);
            if (second) ReyBolt.Draw(first.transform.position, second.transform.position);
            if (!CanAffectEnemies) return;
            Hit(first, Plugin.GunDamage.Value);
            if (second && second.healthComponent.alive) Hit(second, Plugin.GunDamage.Value);
        }

        /// <summary>
        /// The enemy nearest the first target within GunChainRange of it. Candidates come from
        /// Enemies, so Rey must see them too; searching ForceRange plus the chain range around her
        /// reaches every enemy near a first target in range.
        /// </summary>
        HurtBox Jump(HurtBox first)
        {
            var from = first.transform.position;
            var range = Plugin.GunChainRange.Value;
            var best = range * range;
            HurtBox nearest = null;
            foreach (var hurt in Enemies(ForceRange + range))
            {
                if (hurt == first || hurt.healthComponent == first.healthComponent) continue;
                var distance = (hurt.transform.position - from).sqrMagnitude;
                if (distance > best) continue;
                best = distance;
                nearest = hurt;
            }
            return nearest;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (fixedAge >= duration) Finish();
        }
    }

    /// <summary>
    /// Force Lightning, held: every 0.1 s each of up to ForceLightningTargets enemies nearest the
    /// live crosshair takes its own bolt, from alternate hands. It ends when the key is released
    /// or the hold runs out.
    /// </summary>
    public abstract class ForceLightningChannel : ForceState
    {
        const float Interval = 0.1f;
        int pulses;

        protected abstract float MaxHold { get; }

        public override void OnEnter()
        {
            base.OnEnter();
            PlayPose(ForcePose.Lightning, GetAimRay().direction);
            Util.PlaySound(ReyLightning.BoltSound, gameObject);
        }

        public override void OnExit()
        {
            ReleasePose(ForcePose.Lightning);
            base.OnExit();
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // A released key ends the channel before another pulse.
            if (isAuthority && !IsKeyDownAuthority())
            {
                Finish();
                return;
            }
            var hold = MaxHold;
            // Pulses are counted from fixedAge, as ForceChannel does, so steps of 0.02 s give
            // exactly ten a second; the epsilon lets the pulse at the hold's end land.
            var due = Mathf.FloorToInt((Mathf.Min(fixedAge, hold) + 0.001f) / Interval);
            while (pulses < due)
            {
                pulses++;
                Pulse();
            }
            if (fixedAge + 0.001f >= hold) Finish();
        }

        void Pulse()
        {
            var aim = GetAimRay();
            var targets = ReyLightning.NearestCrosshair(Enemies(ForceRange, aim), aim, Plugin.ForceLightningTargets.Value);
            for (int i = 0; i < targets.Count; i++)
            {
                var hurt = targets[i];
                if (!hurt || !hurt.healthComponent || !hurt.healthComponent.alive) continue;
                ReyBolt.Draw(ReyLightning.ChildPosition(this, i % 2 == 0 ? "ReyHandR" : "ReyHandL"), hurt.transform.position);
                if (CanAffectEnemies) Hit(hurt, Plugin.ForceLightningDamage.Value);
            }
        }
    }

    public sealed class ForceLightningSecondary : ForceLightningChannel
    {
        protected override float MaxHold => Plugin.ForceLightningSecondaryHold.Value;
    }

    public sealed class ForceLightning : ForceLightningChannel
    {
        protected override float MaxHold => Plugin.ForceLightningHold.Value;
    }

    /// <summary>
    /// Lightning Strike: five bolts come down one every 0.2 s on the spot under the crosshair,
    /// fixed when the skill starts. Each is a blast of StrikeRadius at StrikeDamage that spares
    /// Rey and her team.
    /// </summary>
    public sealed class LightningStrike : AimedForceState
    {
        const int Bolts = 5;
        const float Interval = 0.2f;
        const float SkyHeight = 30f;
        int fired;
        Vector3 spot;

        public override void OnEnter()
        {
            base.OnEnter();
            var aim = Aim;
            PlayPose(ForcePose.Strike, aim.direction);
            // With nothing under the crosshair the bolts fall at the end of the Force range.
            spot = ReyLightning.CrosshairSpot(aim, ForceRange);
        }

        public override void OnExit()
        {
            ReleasePose(ForcePose.Strike);
            base.OnExit();
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            var due = Mathf.Min(Bolts, Mathf.FloorToInt((fixedAge + 0.001f) / Interval));
            while (fired < due)
            {
                fired++;
                Strike();
            }
            if (fired >= Bolts) Finish();
        }

        void Strike()
        {
            ReyBolt.Draw(spot + Vector3.up * SkyHeight, spot);
            Util.PlaySound(ReyLightning.BoltSound, gameObject);
            if (!CanAffectEnemies) return;
            new BlastAttack
            {
                attacker = gameObject,
                inflictor = gameObject,
                teamIndex = GetTeam(),
                baseDamage = damageStat * ForceGrowth.AbilityMultiplier(characterBody) * Plugin.StrikeDamage.Value,
                baseForce = 0f,
                position = spot,
                radius = Plugin.StrikeRadius.Value,
                procCoefficient = 1f,
                crit = RollCrit(),
                falloffModel = BlastAttack.FalloffModel.None,
                damageType = new DamageTypeCombo(DamageType.Stun1s, DamageTypeExtended.Generic, DamageSource.Special),
                attackerFiltering = AttackerFiltering.NeverHitSelf,
            }.Fire();
        }
    }
}
