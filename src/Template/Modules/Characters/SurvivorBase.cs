using R2API;
using RoR2;
using UnityEngine;

namespace Shadow.RayRisk.Template.Modules.Characters
{
    /// <summary>
    /// A survivor built from a model bundle: T is the survivor class itself. InitializeCharacter
    /// builds and registers the body, model, display and survivor def; the subclass then calls
    /// the other Initialize* members in its own order.
    /// </summary>
    public abstract class SurvivorBase<T> where T : SurvivorBase<T>
    {
        public abstract string assetBundleName { get; }
        public abstract string bodyName { get; }
        public abstract string masterName { get; }
        public abstract string modelPrefabName { get; }
        public abstract string displayPrefabName { get; }
        public abstract string survivorTokenPrefix { get; }
        public abstract UnlockableDef characterUnlockableDef { get; }
        public abstract BodyInfo bodyInfo { get; }
        public abstract CustomRendererInfo[] customRendererInfos { get; }
        public abstract AssetBundle assetBundle { get; protected set; }
        public abstract GameObject bodyPrefab { get; protected set; }
        public abstract CharacterBody prefabCharacterBody { get; protected set; }
        public abstract GameObject characterModelObject { get; protected set; }
        public abstract CharacterModel prefabCharacterModel { get; protected set; }
        public abstract GameObject displayPrefab { get; protected set; }

        public virtual void Initialize()
        {
            InitializeCharacter();
        }

        public virtual void InitializeCharacter()
        {
            // bodyInfo builds a new BodyInfo (loading its textures) on each read.
            var info = bodyInfo;
            assetBundle = Asset.LoadAssetBundle(assetBundleName);
            bodyPrefab = Prefabs.CreateBodyPrefab(info);
            prefabCharacterBody = bodyPrefab.GetComponent<CharacterBody>();
            characterModelObject = Prefabs.SetupModel(bodyPrefab, assetBundle.LoadAsset<GameObject>(modelPrefabName));
            prefabCharacterModel = Prefabs.SetupCharacterModel(characterModelObject, prefabCharacterBody, customRendererInfos);
            // "RayRiskBody" gives "RayRisk", the survivor's name in the game.
            var survivorName = bodyName.EndsWith("Body") ? bodyName.Substring(0, bodyName.Length - 4) : bodyName;
            displayPrefab = PrefabAPI.InstantiateClone(assetBundle.LoadAsset<GameObject>(displayPrefabName), survivorName + "Display", false);
            Prefabs.SetupCharacterModel(displayPrefab, null, customRendererInfos);

            var survivor = ScriptableObject.CreateInstance<SurvivorDef>();
            survivor.name = survivorName;
            survivor.cachedName = survivorName;
            survivor.bodyPrefab = bodyPrefab;
            survivor.displayPrefab = displayPrefab;
            survivor.displayNameToken = survivorTokenPrefix + "NAME";
            survivor.descriptionToken = survivorTokenPrefix + "DESCRIPTION";
            survivor.outroFlavorToken = survivorTokenPrefix + "OUTRO_FLAVOR";
            survivor.mainEndingEscapeFailureFlavorToken = survivorTokenPrefix + "OUTRO_FAILURE";
            survivor.primaryColor = info.bodyColor;
            survivor.desiredSortPosition = info.sortPosition;
            survivor.unlockableDef = characterUnlockableDef;
            Content.bodyPrefabs.Add(bodyPrefab);
            Content.survivorDefs.Add(survivor);
        }

        public abstract void InitializeEntityStateMachines();
        public abstract void InitializeSkills();
        public abstract void InitializeSkins();
        public abstract void InitializeCharacterMaster();
    }

    /// <summary>
    /// The body's names, looks and stats. With autoCalculateLevelStats off, the *Growth values are
    /// what each level adds.
    /// </summary>
    public sealed class BodyInfo
    {
        public string bodyName, bodyNameToken, subtitleNameToken;
        public Texture characterPortrait;
        public Color bodyColor;
        public float sortPosition;
        public GameObject crosshair, podPrefab;
        public float maxHealth, healthRegen, armor, damage, moveSpeed;
        public int jumpCount;
        public bool autoCalculateLevelStats;
        public float healthGrowth, regenGrowth, damageGrowth;
    }

    /// <summary>
    /// A renderer of the model, named by its ChildLocator entry.
    /// </summary>
    public sealed class CustomRendererInfo
    {
        public string childName;
    }
}
