// Stands in for the game's attacks and effects (RoR2, RoR2.Projectile, RoR2.Audio): hit boxes and
// OverlapAttack, BlastAttack, projectiles (ProjectileManager, ProjectileController, ProjectileSimple,
// ProjectileDamage, ProjectileImpactExplosion, ProjectileTargetComponent), effects (EffectManager,
// EffectComponent, EffectData, EffectDef, DestroyOnTimer, OmniEffect), network sound events, Util
// and CameraRigController.
//
// Attacks find hurt boxes (colliders on LayerIndex.entityPrecise) through the physics queries and
// hit the living bodies of the teams hostile to theirs. A hit box is the unit cube of its
// transform. Sounds and effects are recorded in Util.PlayedSounds and EffectManager.Spawned
// (stand-in only) for the host to print.
using System;
using System.Collections.Generic;
using RoR2.Audio;
using RoR2.ContentManagement;
using UnityEngine;
using Object = UnityEngine.Object;

namespace RoR2.Audio
{
    public enum NetworkSoundEventIndex
    {
        Invalid = -1,
    }
}

namespace RoR2
{
    public class NetworkSoundEventDef : ScriptableObject
    {
        public string eventName;
        public NetworkSoundEventIndex index = NetworkSoundEventIndex.Invalid;
    }

    public static class Util
    {
        public static readonly List<string> PlayedSounds = new List<string>();

        /// <summary>
        /// This stub always returns 0 and plays nothing. In the game the event is posted to the
        /// sound engine, which returns its playing id.
        /// </summary>
        public static uint PlaySound(string soundString, GameObject gameObject)
        {
            if (!string.IsNullOrEmpty(soundString)) PlayedSounds.Add(soundString);
            return 0u;
        }

        public static Quaternion QuaternionSafeLookRotation(Vector3 forward) =>
            forward.sqrMagnitude > 1e-10f ? Quaternion.LookRotation(forward) : Quaternion.identity;
    }

    // There is no camera rig in the host, so the aim stays as it is.
    public static class CameraRigController
    {
        public static Ray ModifyAimRayIfApplicable(Ray originalAimRay, GameObject target, out float extraRaycastDistance)
        {
            extraRaycastDistance = 0f;
            return originalAimRay;
        }
    }

    public class EffectData
    {
        public Vector3 origin;
        public Quaternion rotation = Quaternion.identity;
        public float scale = 1f;
    }

    public class EffectDef
    {
        public EffectDef(GameObject prefab)
        {
            this.prefab = prefab;
        }

        public GameObject prefab;
    }

    public class EffectComponent : MonoBehaviour
    {
        public bool applyScale;
        public bool noEffectData;
        [NonSerialized] public EffectData effectData;
        public event Action<bool> OnEffectComponentReset;

        void Start()
        {
            if (applyScale && effectData != null) transform.localScale = Vector3.one * effectData.scale;
            OnEffectComponentReset?.Invoke(true);
        }
    }

    public class DestroyOnTimer : MonoBehaviour
    {
        public float duration;

        void Start() => Destroy(gameObject, duration);
    }

    public class OmniEffect : MonoBehaviour
    {
        [Serializable]
        public class OmniEffectElement
        {
            public Material particleSystemOverrideMaterial;
        }

        [Serializable]
        public class OmniEffectGroup
        {
            public OmniEffectElement[] omniEffectElements = new OmniEffectElement[0];
        }

        public OmniEffectGroup[] omniEffectGroups = new OmniEffectGroup[0];
    }

    public static class EffectManager
    {
        public static readonly List<string> Spawned = new List<string>();

        /// <summary>
        /// transmit goes unread here, so the effect only ever spawns locally. In the game a true
        /// transmit also sends the effect to the clients.
        /// </summary>
        public static void SpawnEffect(GameObject effectPrefab, EffectData effectData, bool transmit)
        {
            if (!effectPrefab) return;
            Spawned.Add(effectPrefab.name);
            GameObject effect = Object.Instantiate(effectPrefab, effectData.origin, effectData.rotation);
            EffectComponent component = effect.GetComponent<EffectComponent>();
            if (component) component.effectData = effectData;
        }

        // At the named child of the object's model, or at the object when there is none.
        public static void SimpleMuzzleFlash(GameObject effectPrefab, GameObject obj, string muzzleName, bool transmit)
        {
            if (!obj) return;
            ModelLocator models = obj.GetComponent<ModelLocator>();
            ChildLocator children = models && models.modelTransform ? models.modelTransform.GetComponent<ChildLocator>() : null;
            Transform muzzle = children ? children.FindChild(muzzleName) : null;
            if (!muzzle) muzzle = obj.transform;
            SpawnEffect(effectPrefab, new EffectData { origin = muzzle.position, rotation = muzzle.rotation }, transmit);
        }

        /// <summary>
        /// soundPosition and transmit go unread here, so only the event name is recorded. The game
        /// plays the sound at soundPosition.
        /// </summary>
        public static void SimpleSoundEffect(NetworkSoundEventIndex soundEventIndex, Vector3 soundPosition, bool transmit)
        {
            NetworkSoundEventDef[] sounds = ContentManager.networkSoundEventDefs;
            if (soundEventIndex >= 0 && (int)soundEventIndex < sounds.Length) Util.PlaySound(sounds[(int)soundEventIndex].eventName, null);
        }
    }

    public class HitBox : MonoBehaviour { }

    public class HitBoxGroup : MonoBehaviour
    {
        public string groupName;
        public HitBox[] hitBoxes = new HitBox[0];
    }

    public enum AttackerFiltering
    {
        Default,
        NeverHitSelf,
    }

    static class Targets
    {
        // The living body behind a hurt box collider, when the team may hit it; never the attacker.
        internal static HealthComponent Find(Collider collider, TeamIndex team, GameObject attacker)
        {
            HurtBox hurt = collider ? collider.GetComponent<HurtBox>() : null;
            HealthComponent health = hurt ? hurt.healthComponent : null;
            if (!health || !health.alive || attacker && health.gameObject == attacker) return null;
            return TeamMask.GetEnemyTeams(team).HasTeam(TeamComponent.GetObjectTeam(health.gameObject)) ? health : null;
        }
    }

    // Each body is hit once per attack, however often Fire is called.
    public class OverlapAttack
    {
        public GameObject attacker;
        public GameObject inflictor;
        public TeamIndex teamIndex;
        public float damage;
        public float procCoefficient = 1f;
        public bool isCrit;
        public DamageTypeCombo damageType;
        public GameObject hitEffectPrefab;
        public NetworkSoundEventIndex impactSound = NetworkSoundEventIndex.Invalid;
        public float pushAwayForce;
        public Vector3 forceVector;
        public HitBoxGroup hitBoxGroup;
        readonly HashSet<HealthComponent> ignored = new HashSet<HealthComponent>();

        public bool Fire(List<HurtBox> hitResults = null)
        {
            if (!hitBoxGroup) return false;
            bool hit = false;
            foreach (HitBox box in hitBoxGroup.hitBoxes)
            {
                if (!box || !box.gameObject.activeInHierarchy) continue;
                Transform t = box.transform;
                Vector3 size = t.lossyScale;
                var half = new Vector3(Mathf.Abs(size.x), Mathf.Abs(size.y), Mathf.Abs(size.z)) * 0.5f;
                foreach (Collider collider in Physics.OverlapBox(t.position, half, t.rotation, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
                {
                    HealthComponent health = Targets.Find(collider, teamIndex, attacker);
                    if (!health || !ignored.Add(health)) continue;
                    HurtBox hurt = collider.GetComponent<HurtBox>();
                    Vector3 position = hurt.transform.position;
                    Vector3 away = attacker ? (position - attacker.transform.position).normalized : Vector3.zero;
                    var info = new DamageInfo
                    {
                        attacker = attacker,
                        inflictor = inflictor,
                        inflictedHurtbox = hurt,
                        damage = damage,
                        crit = isCrit,
                        position = position,
                        force = forceVector + away * pushAwayForce,
                        procCoefficient = procCoefficient,
                        damageType = damageType,
                    };
                    info.ModifyDamageInfo(hurt.damageModifier);
                    health.TakeDamage(info);
                    if (hitEffectPrefab) EffectManager.SpawnEffect(hitEffectPrefab, new EffectData { origin = position }, true);
                    EffectManager.SimpleSoundEffect(impactSound, position, true);
                    hitResults?.Add(hurt);
                    hit = true;
                }
            }
            return hit;
        }
    }

    public class BlastAttack
    {
        public enum FalloffModel
        {
            None,
            Linear,
            SweetSpot,
        }

        public GameObject attacker;
        public GameObject inflictor;
        public TeamIndex teamIndex;
        public Vector3 position;
        public float radius;
        public float baseDamage;
        public float baseForce;
        public Vector3 bonusForce;
        public float procCoefficient = 1f;
        public bool crit;
        public FalloffModel falloffModel = FalloffModel.Linear;
        public DamageTypeCombo damageType;
        public AttackerFiltering attackerFiltering;

        // Damage and force fall off with distance from the centre: linearly to nothing at the
        // edge, or by half beyond the inner half of the radius (SweetSpot).
        public void Fire()
        {
            var hit = new HashSet<HealthComponent>();
            foreach (Collider collider in Physics.OverlapSphere(position, radius, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
            {
                HealthComponent health = Targets.Find(collider, teamIndex, attacker);
                if (!health || !hit.Add(health)) continue;
                Vector3 at = collider.transform.position;
                float fraction = radius > 0f ? Mathf.Clamp01((at - position).magnitude / radius) : 0f;
                float falloff = falloffModel == FalloffModel.Linear ? 1f - fraction
                    : falloffModel == FalloffModel.SweetSpot && fraction > 0.5f ? 0.5f : 1f;
                var info = new DamageInfo
                {
                    attacker = attacker,
                    inflictor = inflictor,
                    inflictedHurtbox = collider.GetComponent<HurtBox>(),
                    damage = baseDamage * falloff,
                    crit = crit,
                    position = at,
                    force = (at - position).normalized * (baseForce * falloff) + bonusForce,
                    procCoefficient = procCoefficient,
                    damageType = damageType,
                };
                info.ModifyDamageInfo(info.inflictedHurtbox.damageModifier);
                health.TakeDamage(info);
            }
        }
    }
}

namespace RoR2.Projectile
{
    public struct FireProjectileInfo
    {
        public GameObject projectilePrefab;
        public Vector3 position;
        public Quaternion rotation;
        public GameObject owner;
        public float damage;
        public float force;
        public bool crit;
    }

    public class ProjectileManager
    {
        public static readonly ProjectileManager instance = new ProjectileManager();

        // A copy of the prefab in the scene, on its owner's team.
        public void FireProjectile(FireProjectileInfo fireProjectileInfo)
        {
            GameObject projectile = Object.Instantiate(fireProjectileInfo.projectilePrefab, fireProjectileInfo.position, fireProjectileInfo.rotation);
            ProjectileController controller = projectile.GetComponent<ProjectileController>();
            if (controller)
            {
                controller.owner = fireProjectileInfo.owner;
                if (controller.teamFilter) controller.teamFilter.teamIndex = TeamComponent.GetObjectTeam(fireProjectileInfo.owner);
            }
            ProjectileDamage damage = projectile.GetComponent<ProjectileDamage>();
            if (!damage) return;
            damage.damage = fireProjectileInfo.damage;
            damage.force = fireProjectileInfo.force;
            damage.crit = fireProjectileInfo.crit;
        }
    }

    public class ProjectileTargetComponent : MonoBehaviour
    {
        public Transform target;
    }

    public class ProjectileDamage : MonoBehaviour
    {
        public float damage;
        public float force;
        public bool crit;
        public DamageTypeCombo damageType;
    }

    public class ProjectileController : MonoBehaviour
    {
        static readonly Collider[] touching = new Collider[32];

        public GameObject owner;
        public GameObject ghostPrefab;
        // The address the game loads the ghost from when ghostPrefab is not set.
        public string ghostPrefabAddress;

        public TeamFilter teamFilter => GetComponent<TeamFilter>();

        // The first enemy hurt box or world collider within radius ends the projectile: it explodes
        // if it can, or else deals its damage to the enemy hit.
        internal bool CheckImpact(float radius)
        {
            TeamIndex team = teamFilter ? teamFilter.teamIndex : TeamIndex.None;
            int count = Physics.OverlapSphereNonAlloc(transform.position, radius, touching,
                LayerIndex.world.mask | LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide);
            for (int i = 0; i < count; i++)
            {
                Collider collider = touching[i];
                HealthComponent enemy = Targets.Find(collider, team, owner);
                if (!enemy && (collider.isTrigger || collider.gameObject.layer != LayerIndex.world.intVal)) continue;
                ProjectileImpactExplosion explosion = GetComponent<ProjectileImpactExplosion>();
                ProjectileDamage damage = GetComponent<ProjectileDamage>();
                if (explosion) explosion.Explode(team);
                else if (enemy && damage)
                {
                    HurtBox hurt = collider.GetComponent<HurtBox>();
                    var info = new DamageInfo
                    {
                        attacker = owner,
                        inflictor = gameObject,
                        inflictedHurtbox = hurt,
                        damage = damage.damage,
                        crit = damage.crit,
                        position = transform.position,
                        force = transform.forward * damage.force,
                        damageType = damage.damageType,
                    };
                    info.ModifyDamageInfo(hurt.damageModifier);
                    enemy.TakeDamage(info);
                }
                Destroy(gameObject);
                return true;
            }
            return false;
        }
    }

    // Flies along its forward; it moves no further than its own radius between checks, so it
    // cannot pass through a hurt box.
    public class ProjectileSimple : MonoBehaviour
    {
        public float desiredForwardSpeed = 40f;
        public float lifetime = 5f;
        [NonSerialized] float stopwatch;

        /// <summary>
        /// This stub moves the transform itself and finds hits by overlap checks. The game's
        /// ProjectileSimple instead drives the rigidbody's velocity, and its hits come from physics
        /// collisions.
        /// </summary>
        void FixedUpdate()
        {
            stopwatch += Time.fixedDeltaTime;
            if (stopwatch > lifetime)
            {
                Destroy(gameObject);
                return;
            }
            ProjectileController controller = GetComponent<ProjectileController>();
            Collider shape = GetComponent<Collider>();
            float radius = shape ? shape.bounds.extents.x : 0.25f;
            float distance = desiredForwardSpeed * Time.fixedDeltaTime;
            int steps = Mathf.Max(1, Mathf.CeilToInt(distance / Mathf.Max(0.1f, radius)));
            for (int i = 0; i < steps; i++)
            {
                transform.position += transform.forward * (distance / steps);
                if (controller && controller.CheckImpact(radius)) return;
            }
        }
    }

    public class ProjectileImpactExplosion : MonoBehaviour
    {
        public GameObject impactEffect;
        public float blastRadius = 1f;
        public float blastDamageCoefficient = 1f;
        public BlastAttack.FalloffModel falloffModel = BlastAttack.FalloffModel.Linear;

        internal void Explode(TeamIndex team)
        {
            ProjectileController controller = GetComponent<ProjectileController>();
            ProjectileDamage damage = GetComponent<ProjectileDamage>();
            new BlastAttack
            {
                attacker = controller ? controller.owner : null,
                inflictor = gameObject,
                teamIndex = team,
                position = transform.position,
                radius = blastRadius,
                baseDamage = damage ? damage.damage * blastDamageCoefficient : 0f,
                baseForce = damage ? damage.force : 0f,
                crit = damage && damage.crit,
                falloffModel = falloffModel,
                damageType = damage ? damage.damageType : default,
            }.Fire();
            if (impactEffect) EffectManager.SpawnEffect(impactEffect, new EffectData { origin = transform.position, scale = blastRadius }, true);
        }
    }
}
