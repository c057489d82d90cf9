// Stands in for the game's bodies (RoR2): CharacterBody with its stats, level growth and buffs,
// CharacterMaster, teams, hurt boxes, the model (ModelLocator, CharacterModel, ChildLocator) and
// skins (ModelSkinController, SkinDef, SkinDefParams).
//
// A body's transform sits at its middle; its own collider gives its height and radius. Stats are
// recalculated on Start and whenever buffs, level or sprinting change, through R2API's stat hook.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using R2API;
using UnityEngine;
using UnityEngine.Rendering;

namespace RoR2
{
    /// <summary>
    /// Only three teams exist here, so masks built from Count cover just these. The game's enum
    /// also has Lunar and Void before Count.
    /// </summary>
    public enum TeamIndex : sbyte
    {
        None = -1,
        Neutral = 0,
        Player = 1,
        Monster = 2,
        Count = 3,
    }

    public struct TeamMask
    {
        int teams;

        public bool HasTeam(TeamIndex team) => team > TeamIndex.None && (teams & (1 << (int)team)) != 0;

        // Every team but the given one.
        public static TeamMask GetEnemyTeams(TeamIndex team)
        {
            var mask = new TeamMask { teams = (1 << (int)TeamIndex.Count) - 1 };
            if (team > TeamIndex.None) mask.teams &= ~(1 << (int)team);
            return mask;
        }
    }

    public class TeamComponent : MonoBehaviour
    {
        public TeamIndex teamIndex { get; set; }

        public static TeamIndex GetObjectTeam(GameObject gameObject)
        {
            TeamComponent team = gameObject ? gameObject.GetComponent<TeamComponent>() : null;
            return team ? team.teamIndex : TeamIndex.None;
        }
    }

    public class TeamFilter : MonoBehaviour
    {
        public TeamIndex teamIndex { get; set; }
    }

    public enum BuffIndex
    {
        None = -1,
    }

    public class BuffDef : ScriptableObject
    {
        public Color buffColor = Color.white;
        public bool canStack = true;
        public bool isDebuff;
        public Sprite iconSprite;
        public BuffIndex buffIndex = BuffIndex.None;
    }

    public static class RoR2Content
    {
        public static class Buffs
        {
            // While a body has it, every hit on it is rejected.
            public static BuffDef HiddenInvincibility = Make("HiddenInvincibility");

            static BuffDef Make(string name)
            {
                var buff = ScriptableObject.CreateInstance<BuffDef>();
                buff.name = name;
                buff.canStack = false;
                return buff;
            }
        }
    }

    public class CharacterBody : MonoBehaviour
    {
        [Flags]
        public enum BodyFlags
        {
            None = 0,
            IgnoreFallDamage = 1,
        }

        static readonly List<CharacterBody> instancesList = new List<CharacterBody>();
        public static readonly ReadOnlyCollection<CharacterBody> readOnlyInstancesList = instancesList.AsReadOnly();
        public static event Action<CharacterBody> onBodyStartGlobal;
        public event Action<GenericSkill> onSkillActivatedAuthority;

        public string baseNameToken;
        public string subtitleNameToken;
        public Texture portraitIcon;
        public Color bodyColor = Color.white;
        public GameObject _defaultCrosshairPrefab;
        public GameObject preferredPodPrefab;
        public BodyFlags bodyFlags;
        public uint skinIndex;

        public float baseMaxHealth = 100f, baseRegen = 1f, baseArmor, baseDamage = 12f, baseAttackSpeed = 1f, baseCrit;
        public float baseMoveSpeed = 7f, baseAcceleration = 80f, baseJumpPower = 15f;
        public int baseJumpCount = 1;
        public float levelMaxHealth, levelRegen, levelArmor, levelDamage, levelAttackSpeed, levelCrit, levelMoveSpeed, levelJumpPower;
        // On, the level growth of health, regen and damage is derived from the base values.
        public bool autoCalculateLevelStats = true;
        public float sprintingSpeedMultiplier = 1.45f;

        public float maxHealth { get; private set; }
        public float regen { get; private set; }
        public float armor { get; private set; }
        public float damage { get; private set; }
        public float attackSpeed { get; private set; }
        public float crit { get; private set; }
        public float moveSpeed { get; private set; }
        public float acceleration { get; private set; }
        public float jumpPower { get; private set; }
        public int maxJumpCount { get; private set; }

        float m_Level = 1f;
        bool m_Sprinting;
        // Buff counts by BuffIndex, and the running timers of timed buffs.
        [NonSerialized] int[] buffs = new int[0];
        readonly List<(BuffDef buff, float left)> timedBuffs = new List<(BuffDef, float)>();

        public float level
        {
            get => m_Level;
            set
            {
                m_Level = value;
                RecalculateStats();
            }
        }
        public bool isSprinting
        {
            get => m_Sprinting;
            set
            {
                if (m_Sprinting == value) return;
                m_Sprinting = value;
                RecalculateStats();
            }
        }

        public GameObject masterObject { get; set; }
        public CharacterMaster master => masterObject ? masterObject.GetComponent<CharacterMaster>() : null;
        public bool isPlayerControlled => master && master.GetComponent<PlayerCharacterMasterController>();
        public bool isBoss => master && master.isBoss;
        // The host is server and authority for every body.
        public bool hasEffectiveAuthority => true;

        public HealthComponent healthComponent => GetComponent<HealthComponent>();
        public CharacterMotor characterMotor => GetComponent<CharacterMotor>();
        public CharacterDirection characterDirection => GetComponent<CharacterDirection>();
        public InputBankTest inputBank => GetComponent<InputBankTest>();
        public SkillLocator skillLocator => GetComponent<SkillLocator>();
        public ModelLocator modelLocator => GetComponent<ModelLocator>();
        public TeamComponent teamComponent => GetComponent<TeamComponent>();
        public HurtBox mainHurtBox
        {
            get
            {
                Transform model = modelLocator ? modelLocator.modelTransform : null;
                HurtBoxGroup group = model ? model.GetComponent<HurtBoxGroup>() : null;
                return group ? group.mainHurtBox : null;
            }
        }

        public Vector3 corePosition => mainHurtBox ? mainHurtBox.transform.position : transform.position;
        public Vector3 footPosition => transform.position + Vector3.down * Extents().y;
        public float radius => Extents().x;

        internal Vector3 Extents()
        {
            Collider shape = GetComponent<Collider>();
            return shape ? shape.bounds.extents : new Vector3(0.5f, 1f, 0.5f);
        }

        void OnEnable() => instancesList.Add(this);
        void OnDisable() => instancesList.Remove(this);

        void Start()
        {
            RecalculateStats();
            if (healthComponent) healthComponent.health = maxHealth;
            onBodyStartGlobal?.Invoke(this);
        }

        void FixedUpdate()
        {
            for (int i = timedBuffs.Count - 1; i >= 0; i--)
            {
                var (buff, left) = timedBuffs[i];
                left -= Time.fixedDeltaTime;
                if (left > 0f)
                {
                    timedBuffs[i] = (buff, left);
                    continue;
                }
                timedBuffs.RemoveAt(i);
                RemoveBuff(buff);
            }
        }

        public void RecalculateStats()
        {
            float levels = m_Level - 1f;
            if (autoCalculateLevelStats)
            {
                levelMaxHealth = baseMaxHealth * 0.3f;
                levelRegen = baseRegen * 0.2f;
                levelDamage = baseDamage * 0.2f;
            }
            var args = new RecalculateStatsAPI.StatHookEventArgs();
            RecalculateStatsAPI.Raise(this, args);
            float oldMaxHealth = maxHealth;
            maxHealth = baseMaxHealth + levelMaxHealth * levels;
            regen = baseRegen + levelRegen * levels + args.baseRegenAdd;
            armor = baseArmor + levelArmor * levels + args.armorAdd;
            damage = (baseDamage + levelDamage * levels) * (1f + args.damageMultAdd);
            attackSpeed = baseAttackSpeed + levelAttackSpeed * levels;
            crit = baseCrit + levelCrit * levels;
            moveSpeed = (baseMoveSpeed + levelMoveSpeed * levels) * (m_Sprinting ? sprintingSpeedMultiplier : 1f);
            acceleration = baseAcceleration;
            jumpPower = baseJumpPower + levelJumpPower * levels;
            maxJumpCount = baseJumpCount;
            // Added health comes with the health to fill it, as when a body levels up.
            HealthComponent health = healthComponent;
            if (health && maxHealth > oldMaxHealth) health.health += maxHealth - oldMaxHealth;
        }

        public int GetBuffCount(BuffDef buffDef) => buffDef ? GetBuffCount(buffDef.buffIndex) : 0;
        public int GetBuffCount(BuffIndex buffIndex) => buffIndex >= 0 && (int)buffIndex < buffs.Length ? buffs[(int)buffIndex] : 0;
        public bool HasBuff(BuffDef buffDef) => GetBuffCount(buffDef) > 0;

        public void AddBuff(BuffDef buffDef)
        {
            if (buffDef) SetBuffCount(buffDef.buffIndex, buffDef.canStack ? GetBuffCount(buffDef) + 1 : 1);
        }
        public void RemoveBuff(BuffDef buffDef)
        {
            if (buffDef) SetBuffCount(buffDef.buffIndex, Math.Max(0, GetBuffCount(buffDef) - 1));
        }

        // A buff not yet given its index by content loading cannot be held.
        public void SetBuffCount(BuffIndex buffIndex, int newCount)
        {
            if (buffIndex < 0 || GetBuffCount(buffIndex) == newCount) return;
            if ((int)buffIndex >= buffs.Length) Array.Resize(ref buffs, (int)buffIndex + 1);
            buffs[(int)buffIndex] = newCount;
            RecalculateStats();
        }

        // A buff that cannot stack has one timer, which a new call extends.
        public void AddTimedBuff(BuffDef buffDef, float duration)
        {
            if (!buffDef) return;
            int running = timedBuffs.FindIndex(entry => entry.buff == buffDef);
            if (!buffDef.canStack && running >= 0)
            {
                timedBuffs[running] = (buffDef, Math.Max(timedBuffs[running].left, duration));
                return;
            }
            timedBuffs.Add((buffDef, duration));
            AddBuff(buffDef);
        }

        public void ClearTimedBuffs(BuffDef buffDef)
        {
            for (int i = timedBuffs.Count - 1; i >= 0; i--)
            {
                if (timedBuffs[i].buff != buffDef) continue;
                timedBuffs.RemoveAt(i);
                RemoveBuff(buffDef);
            }
        }

        internal void OnSkillActivated(GenericSkill skill) => onSkillActivatedAuthority?.Invoke(skill);
    }

    // Marks the master of a body that a player drives.
    public class PlayerCharacterMasterController : MonoBehaviour { }

    public class CharacterMaster : MonoBehaviour
    {
        public GameObject bodyPrefab;
        public TeamIndex teamIndex;
        public bool isBoss;
        [NonSerialized] GameObject bodyInstance;

        // A copy of bodyPrefab in the scene, on this master's team; it starts on the next step.
        public CharacterBody SpawnBody(Vector3 position, Quaternion rotation)
        {
            bodyInstance = Instantiate(bodyPrefab, position, rotation);
            CharacterBody body = bodyInstance.GetComponent<CharacterBody>();
            body.masterObject = gameObject;
            if (body.teamComponent) body.teamComponent.teamIndex = teamIndex;
            return body;
        }
    }

    public class HurtBox : MonoBehaviour
    {
        public enum DamageModifier
        {
            Normal,
            Weak,
        }

        public HealthComponent healthComponent;
        public HurtBoxGroup hurtBoxGroup;
        public bool isBullseye;
        public DamageModifier damageModifier;
        public Collider collider;
    }

    public class HurtBoxGroup : MonoBehaviour
    {
        public HurtBox[] hurtBoxes = new HurtBox[0];
        public HurtBox mainHurtBox;
    }

    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
        public Transform modelBaseTransform;
    }

    public class CharacterModel : MonoBehaviour
    {
        [Serializable]
        public struct RendererInfo
        {
            public Renderer renderer;
            public Material defaultMaterial;
            public ShadowCastingMode defaultShadowCastingMode;
            public bool ignoreOverlays;
        }

        public CharacterBody body;
        public RendererInfo[] baseRendererInfos = new RendererInfo[0];
        [SerializeField] SkinnedMeshRenderer mainSkinnedMeshRenderer;
    }

    public class ChildLocator : MonoBehaviour
    {
        [Serializable]
        public struct NameTransformPair
        {
            public string name;
            public Transform transform;
        }

        public NameTransformPair[] transformPairs = new NameTransformPair[0];

        public Transform FindChild(string childName)
        {
            foreach (NameTransformPair pair in transformPairs)
                if (pair.name == childName) return pair.transform;
            return null;
        }

        public void AddChild(string childName, Transform transform) =>
            transformPairs = transformPairs.Append(new NameTransformPair { name = childName, transform = transform }).ToArray();
    }

    public class SkinDefParams : ScriptableObject
    {
        [Serializable]
        public struct GameObjectActivation
        {
            public GameObject gameObject;
            public bool shouldActivate;
        }

        public CharacterModel.RendererInfo[] rendererInfos = new CharacterModel.RendererInfo[0];
        public GameObjectActivation[] gameObjectActivations = new GameObjectActivation[0];
    }

    public class SkinDef : ScriptableObject
    {
        public string nameToken;
        public Sprite icon;
        public GameObject rootObject;
        public SkinDefParams skinDefParams;

        // The skin names objects of rootObject; each is found at the same place under modelObject,
        // so a skin made on the prefab's model applies to any copy of it.
        public void Apply(GameObject modelObject)
        {
            if (!skinDefParams || !rootObject || !modelObject) return;
            CharacterModel model = modelObject.GetComponent<CharacterModel>();
            var infos = new List<CharacterModel.RendererInfo>();
            foreach (CharacterModel.RendererInfo info in skinDefParams.rendererInfos)
            {
                Transform found = info.renderer ? Counterpart(info.renderer.transform, modelObject.transform) : null;
                Renderer renderer = found ? found.GetComponent(info.renderer.GetType()) as Renderer : null;
                if (!renderer) continue;
                renderer.sharedMaterial = info.defaultMaterial;
                renderer.shadowCastingMode = info.defaultShadowCastingMode;
                CharacterModel.RendererInfo applied = info;
                applied.renderer = renderer;
                infos.Add(applied);
            }
            if (model) model.baseRendererInfos = infos.ToArray();
            foreach (SkinDefParams.GameObjectActivation activation in skinDefParams.gameObjectActivations)
            {
                Transform found = activation.gameObject ? Counterpart(activation.gameObject.transform, modelObject.transform) : null;
                if (found) found.gameObject.SetActive(activation.shouldActivate);
            }
        }

        // The object at the same child-index path under model as target is under rootObject.
        Transform Counterpart(Transform target, Transform model)
        {
            var path = new List<int>();
            for (Transform t = target; t != rootObject.transform; t = t.parent)
            {
                if (!t || !t.parent) return null;
                int index = 0;
                while (t.parent.GetChild(index) != t) index++;
                path.Insert(0, index);
            }
            Transform found = model;
            foreach (int index in path)
            {
                if (index >= found.childCount) return null;
                found = found.GetChild(index);
            }
            return found;
        }
    }

    // Applies the body's skin to the model it sits on when the body starts.
    public class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins = new SkinDef[0];

        void Start()
        {
            CharacterModel model = GetComponent<CharacterModel>();
            uint index = model && model.body ? model.body.skinIndex : 0;
            if (index < skins.Length && skins[index]) skins[index].Apply(gameObject);
        }
    }
}
