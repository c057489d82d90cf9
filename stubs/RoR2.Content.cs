// Stands in for the game's content (RoR2, RoR2.ContentManagement): content loading through
// IContentPackProvider, SurvivorDef, UnlockableDef, Language and LegacyResourcesAPI; and, stand-in
// only, GameCatalogue: the game's own prefabs and assets by path or address, made on first request
// as blank placeholders under HostLoop.PrefabRoot carrying the components the code reads.
//
// ContentManager.LoadContent (stand-in only) runs every provider's three steps to the end, the
// game's own content first, then publishes the results and numbers the buffs and sound events.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using EntityStates;
using KinematicCharacterController;
using RoR2.ContentManagement;
using RoR2.Projectile;
using RoR2.Skills;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace RoR2.ContentManagement
{
    public class NamedAssetCollection<T> : IEnumerable<T>
    {
        readonly List<T> items = new List<T>();

        public void Add(T[] newItems) => items.AddRange(newItems);
        public IEnumerator<T> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>
    /// The game's ContentPack holds many more collections, such as items, equipment and scenes, and
    /// only these ten are kept here. LoadContent publishes just six of them, so what a provider
    /// puts in bodyPrefabs, projectilePrefabs, skillFamilies or effectDefs is never read back.
    /// </summary>
    public class ContentPack
    {
        public readonly NamedAssetCollection<GameObject> bodyPrefabs = new NamedAssetCollection<GameObject>();
        public readonly NamedAssetCollection<GameObject> masterPrefabs = new NamedAssetCollection<GameObject>();
        public readonly NamedAssetCollection<GameObject> projectilePrefabs = new NamedAssetCollection<GameObject>();
        public readonly NamedAssetCollection<SurvivorDef> survivorDefs = new NamedAssetCollection<SurvivorDef>();
        public readonly NamedAssetCollection<SkillDef> skillDefs = new NamedAssetCollection<SkillDef>();
        public readonly NamedAssetCollection<SkillFamily> skillFamilies = new NamedAssetCollection<SkillFamily>();
        public readonly NamedAssetCollection<Type> entityStateTypes = new NamedAssetCollection<Type>();
        public readonly NamedAssetCollection<BuffDef> buffDefs = new NamedAssetCollection<BuffDef>();
        public readonly NamedAssetCollection<EffectDef> effectDefs = new NamedAssetCollection<EffectDef>();
        public readonly NamedAssetCollection<NetworkSoundEventDef> networkSoundEventDefs = new NamedAssetCollection<NetworkSoundEventDef>();
    }

    /// <summary>
    /// The game's static-content args carry a progress receiver that providers report to, and this
    /// empty class has none.
    /// </summary>
    public class LoadStaticContentAsyncArgs { }

    public class GetContentPackAsyncArgs
    {
        public ContentPack output { get; } = new ContentPack();
    }

    public class FinalizeAsyncArgs { }

    /// <summary>
    /// The game's interface also declares a string identifier property, which this stub omits, so
    /// nothing here reads or checks a provider's identifier.
    /// </summary>
    public interface IContentPackProvider
    {
        IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args);
        IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args);
        IEnumerator FinalizeAsync(FinalizeAsyncArgs args);
    }

    public static class ContentManager
    {
        public delegate void AddContentPackProviderDelegate(IContentPackProvider contentPackProvider);
        public delegate void CollectContentPackProvidersDelegate(AddContentPackProviderDelegate addContentPackProvider);
        public static event CollectContentPackProvidersDelegate collectContentPackProviders;

        public static SurvivorDef[] survivorDefs { get; private set; } = new SurvivorDef[0];
        public static GameObject[] masterPrefabs { get; private set; } = new GameObject[0];
        public static SkillDef[] skillDefs { get; private set; } = new SkillDef[0];
        public static Type[] entityStateTypes { get; private set; } = new Type[0];
        public static BuffDef[] buffDefs { get; private set; } = new BuffDef[0];
        public static NetworkSoundEventDef[] networkSoundEventDefs { get; private set; } = new NetworkSoundEventDef[0];

        // Each step of every provider runs before the next step of any, as in the game.
        public static void LoadContent()
        {
            var providers = new List<IContentPackProvider>();
            collectContentPackProviders?.Invoke(providers.Add);
            var packs = new List<ContentPack> { GameCatalogue.GameContent() };
            foreach (IContentPackProvider provider in providers) Run(provider.LoadStaticContentAsync(new LoadStaticContentAsyncArgs()));
            foreach (IContentPackProvider provider in providers)
            {
                var args = new GetContentPackAsyncArgs();
                Run(provider.GenerateContentPackAsync(args));
                packs.Add(args.output);
            }
            foreach (IContentPackProvider provider in providers) Run(provider.FinalizeAsync(new FinalizeAsyncArgs()));
            survivorDefs = packs.SelectMany(pack => pack.survivorDefs).ToArray();
            masterPrefabs = packs.SelectMany(pack => pack.masterPrefabs).ToArray();
            skillDefs = packs.SelectMany(pack => pack.skillDefs).ToArray();
            entityStateTypes = packs.SelectMany(pack => pack.entityStateTypes).ToArray();
            buffDefs = packs.SelectMany(pack => pack.buffDefs).ToArray();
            networkSoundEventDefs = packs.SelectMany(pack => pack.networkSoundEventDefs).ToArray();
            for (int i = 0; i < buffDefs.Length; i++) buffDefs[i].buffIndex = (BuffIndex)i;
            for (int i = 0; i < networkSoundEventDefs.Length; i++) networkSoundEventDefs[i].index = (Audio.NetworkSoundEventIndex)i;
        }

        // To the end at once, nested enumerators included.
        static void Run(IEnumerator routine)
        {
            var stack = new Stack<IEnumerator>();
            stack.Push(routine);
            while (stack.Count > 0)
            {
                if (!stack.Peek().MoveNext()) stack.Pop();
                else if (stack.Peek().Current is IEnumerator nested) stack.Push(nested);
            }
        }
    }
}

namespace RoR2
{
    /// <summary>
    /// The game's UnlockableDef carries a name token and a catalog index, but this one has no
    /// fields at all.
    /// </summary>
    public class UnlockableDef : ScriptableObject { }

    public class SurvivorDef : ScriptableObject
    {
        public string cachedName;
        public GameObject bodyPrefab;
        public GameObject displayPrefab;
        public string displayNameToken;
        public string descriptionToken;
        public string outroFlavorToken;
        public string mainEndingEscapeFailureFlavorToken;
        public Color primaryColor;
        public float desiredSortPosition;
        public UnlockableDef unlockableDef;
    }

    // The game's own strings, and those the mods add through R2API's LanguageAPI.
    public static class Language
    {
        static readonly Dictionary<string, string> strings = new Dictionary<string, string>
        {
            ["COMMANDO_BODY_NAME"] = "Commando",
            ["DEFAULT_SKIN"] = "Default",
        };

        // The token itself when there is no string for it.
        public static string GetString(string token) => token != null && strings.TryGetValue(token, out string value) ? value : token;
        internal static void Set(string token, string value) => strings[token] = value;
    }

    public static class LegacyResourcesAPI
    {
        public static T Load<T>(string path) where T : Object => (T)GameCatalogue.Find(path, typeof(T));
    }

    // Stand-in only: the game's prefabs and assets that the code and the host load.
    public static class GameCatalogue
    {
        const string Bodies = "Prefabs/CharacterBodies/", Seeker = "RoR2/DLC2/Seeker/";
        static readonly Dictionary<string, Object> made = new Dictionary<string, Object>();

        // Null for a key the game has nothing under, or an asset of another type.
        public static object Find(string key, Type type)
        {
            if (!made.TryGetValue(key, out Object found) || !found) made[key] = found = Make(key);
            return found && type.IsInstanceOfType(found) ? found : null;
        }

        static GameObject Get(string key) => (GameObject)Find(key, typeof(GameObject));

        static Object Make(string key)
        {
            switch (key)
            {
                case Bodies + "CommandoBody": return Body("CommandoBody", "COMMANDO_BODY_NAME", 110f, 12f, true);
                case Bodies + "LemurianBody": return Body("LemurianBody", "LEMURIAN_BODY_NAME", 80f, 11f, false);
                case Bodies + "GolemBody": return Body("GolemBody", "GOLEM_BODY_NAME", 480f, 20f, false);
                case "Prefabs/CharacterMasters/CommandoMaster": return Master("CommandoMaster", TeamIndex.Player, Get(Bodies + "CommandoBody"));
                case "Prefabs/CharacterMasters/MercMonsterMaster": return Master("MercMonsterMaster", TeamIndex.Monster, null);
                case "Prefabs/NetworkedObjects/SurvivorPod": return Prefab("SurvivorPod");
                case "Prefabs/Crosshair/StandardCrosshair": return Prefab("StandardCrosshair", null, true);
                case "Prefabs/HUDSimple": return Hud();
                case "Prefabs/UI/CharacterSelectUI": return CharacterSelect();
                case "Prefabs/Projectiles/LemurianFireball": return Projectile("LemurianFireball", null, 40f);
                case "SurvivorDefs/Commando": return Commando();
                case Seeker + "SeekerBody.prefab":
                    GameObject seeker = Prefab("SeekerBody");
                    seeker.AddComponent<SkillLocator>().primary = Skill(seeker, "SeekerPrimary");
                    return seeker;
                case Seeker + "SpiritPunchProjectile.prefab": return Projectile("SpiritPunchProjectile", Get(Seeker + "SpiritPunchGhost.prefab"), 80f);
                case Seeker + "SpiritPunchFinisherProjectile.prefab":
                    GameObject finisher = Projectile("SpiritPunchFinisherProjectile", Get(Seeker + "SpiritPunchFinisherGhost.prefab"), 80f);
                    ProjectileImpactExplosion explosion = finisher.AddComponent<ProjectileImpactExplosion>();
                    explosion.impactEffect = Get(Seeker + "SoulSearchExplosionVFX.prefab");
                    explosion.blastRadius = 6f;
                    return finisher;
                case Seeker + "SoulSearchExplosionVFX.prefab":
                    GameObject blast = Effect("SoulSearchExplosionVFX");
                    blast.GetComponent<EffectComponent>().applyScale = true;
                    blast.AddComponent<ParticleSystem>();
                    return blast;
            }
            string name = key.StartsWith(Seeker) && key.EndsWith(".prefab") ? key.Substring(Seeker.Length, key.Length - Seeker.Length - 7) : null;
            // The spirit punch ghosts and effects.
            if (name != null && name.EndsWith("Ghost")) return Prefab(name);
            return name != null && name.EndsWith("VFX") ? Effect(name) : null;
        }

        // An empty object under the prefab root (or parent), so nothing added to it wakes.
        static GameObject Prefab(string name, Transform parent = null, bool rect = false)
        {
            GameObject created = rect ? new GameObject(name, typeof(RectTransform)) : new GameObject(name);
            created.transform.SetParent(parent ? parent : HostLoop.PrefabRoot.transform, false);
            return created;
        }

        // The engine's editor sets these fields; the code has no setter for them.
        static void SetPrivate(object target, string field, object value) =>
            target.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(target, value);

        // A playable body two metres tall: its model stands on the ground under the body's
        // middle, with one hurt box around it. Monsters can be stunned; the player's body has
        // a spawn state, a skill with one variant in each slot and a default skin.
        static GameObject Body(string name, string token, float health, float damage, bool player)
        {
            GameObject body = Prefab(name);
            body.AddComponent<BoxCollider>().size = new Vector3(1f, 2f, 1f);
            body.AddComponent<KinematicCharacterMotor>();
            body.AddComponent<CharacterMotor>();
            body.AddComponent<InputBankTest>();
            body.AddComponent<TeamComponent>().teamIndex = player ? TeamIndex.Player : TeamIndex.Monster;
            CharacterBody stats = body.AddComponent<CharacterBody>();
            stats.baseNameToken = token;
            stats.baseMaxHealth = health;
            stats.baseDamage = damage;
            HealthComponent healthComponent = body.AddComponent<HealthComponent>();
            SkillLocator skills = body.AddComponent<SkillLocator>();
            EntityStateMachine main = body.AddComponent<EntityStateMachine>();
            main.customName = "Body";
            main.initialStateType = new SerializableEntityStateType(player ? typeof(SpawnTeleporterState) : typeof(GenericCharacterMain));
            main.mainStateType = new SerializableEntityStateType(typeof(GenericCharacterMain));
            EntityStateMachine weapon = body.AddComponent<EntityStateMachine>();
            weapon.customName = "Weapon";
            SetStateOnHurt hurt = body.AddComponent<SetStateOnHurt>();
            hurt.targetStateMachine = main;
            hurt.idleStateMachine = new[] { weapon };
            hurt.canBeStunned = !player;
            CharacterDeathBehavior death = body.AddComponent<CharacterDeathBehavior>();
            death.deathStateMachine = main;
            death.idleStateMachine = new[] { weapon };

            Transform modelBase = Prefab("ModelBase", body.transform).transform;
            modelBase.localPosition = Vector3.down;
            GameObject model = Prefab("mdl" + name.Replace("Body", ""), modelBase);
            model.AddComponent<CharacterModel>().body = stats;
            model.AddComponent<ChildLocator>();
            GameObject hurtObject = Prefab("HurtBox", model.transform);
            hurtObject.layer = LayerIndex.entityPrecise.intVal;
            hurtObject.transform.localPosition = Vector3.up;
            HurtBox hurtBox = hurtObject.AddComponent<HurtBox>();
            hurtBox.collider = hurtObject.AddComponent<SphereCollider>();
            hurtBox.healthComponent = healthComponent;
            hurtBox.isBullseye = true;
            HurtBoxGroup group = model.AddComponent<HurtBoxGroup>();
            group.hurtBoxes = new[] { hurtBox };
            group.mainHurtBox = hurtBox;
            hurtBox.hurtBoxGroup = group;
            ModelLocator locator = body.AddComponent<ModelLocator>();
            locator.modelTransform = model.transform;
            locator.modelBaseTransform = modelBase;
            body.AddComponent<CharacterDirection>().targetTransform = modelBase;
            if (!player) return body;

            string prefix = name.Replace("Body", "");
            skills.primary = Skill(body, prefix + "Primary");
            skills.secondary = Skill(body, prefix + "Secondary");
            skills.utility = Skill(body, prefix + "Utility");
            skills.special = Skill(body, prefix + "Special");
            SkinDef skin = ScriptableObject.CreateInstance<SkinDef>();
            skin.name = prefix + "Default";
            skin.nameToken = "DEFAULT_SKIN";
            skin.rootObject = model;
            skin.skinDefParams = ScriptableObject.CreateInstance<SkinDefParams>();
            model.AddComponent<ModelSkinController>().skins = new[] { skin };
            return body;
        }

        // A slot whose family has one variant, a skill that idles its Weapon machine.
        static GenericSkill Skill(GameObject body, string name)
        {
            SkillDef def = ScriptableObject.CreateInstance<SkillDef>();
            def.name = def.skillName = name;
            def.skillNameToken = name.ToUpperInvariant() + "_NAME";
            def.activationState = new SerializableEntityStateType(typeof(Idle));
            SkillFamily family = ScriptableObject.CreateInstance<SkillFamily>();
            family.name = name + "Family";
            family.variants = new[] { new SkillFamily.Variant { skillDef = def } };
            GenericSkill skill = body.AddComponent<GenericSkill>();
            skill.skillName = name;
            SetPrivate(skill, "_skillFamily", family);
            return skill;
        }

        static GameObject Master(string name, TeamIndex team, GameObject bodyPrefab)
        {
            GameObject master = Prefab(name);
            CharacterMaster characterMaster = master.AddComponent<CharacterMaster>();
            characterMaster.teamIndex = team;
            characterMaster.bodyPrefab = bodyPrefab;
            if (team == TeamIndex.Player) master.AddComponent<PlayerCharacterMasterController>();
            return master;
        }

        static SurvivorDef Commando()
        {
            SurvivorDef survivor = ScriptableObject.CreateInstance<SurvivorDef>();
            survivor.name = survivor.cachedName = "Commando";
            survivor.bodyPrefab = Get(Bodies + "CommandoBody");
            survivor.displayNameToken = "COMMANDO_BODY_NAME";
            survivor.primaryColor = new Color(0.93f, 0.62f, 0.25f);
            survivor.desiredSortPosition = 1f;
            return survivor;
        }

        static GameObject Effect(string name)
        {
            GameObject effect = Prefab(name);
            effect.AddComponent<EffectComponent>();
            effect.AddComponent<DestroyOnTimer>().duration = 1f;
            return effect;
        }

        // A small trigger sphere on the projectile layer that flies at speed.
        static GameObject Projectile(string name, GameObject ghost, float speed)
        {
            GameObject projectile = Prefab(name);
            projectile.layer = LayerIndex.projectile.intVal;
            SphereCollider sphere = projectile.AddComponent<SphereCollider>();
            sphere.radius = 0.3f;
            sphere.isTrigger = true;
            projectile.AddComponent<TeamFilter>();
            projectile.AddComponent<ProjectileController>().ghostPrefab = ghost;
            projectile.AddComponent<ProjectileSimple>().desiredForwardSpeed = speed;
            projectile.AddComponent<ProjectileDamage>();
            return projectile;
        }

        static GameObject Hud()
        {
            GameObject hud = Prefab("HUDSimple", null, true);
            HUD component = hud.AddComponent<HUD>();
            component.mainContainer = Prefab("MainContainer", hud.transform, true);
            GameObject level = Prefab("LevelDisplay", component.mainContainer.transform, true);
            component.levelText = level.AddComponent<LevelText>();
            component.levelText.targetText = level.AddComponent<TextMeshProUGUI>();
            component.levelText.targetText.font = ScriptableObject.CreateInstance<TMP_FontAsset>();
            return hud;
        }

        // Three headers (the last is the loadout's) with their highlight, and an icon for each
        // survivor loaded by then: request it after ContentManager.LoadContent.
        static GameObject CharacterSelect()
        {
            GameObject screen = Prefab("CharacterSelectUI", null, true);
            CharacterSelectController controller = screen.AddComponent<CharacterSelectController>();
            GameObject bar = Prefab("Headers", screen.transform, true);
            HGHeaderNavigationController navigation = bar.AddComponent<HGHeaderNavigationController>();
            foreach (string title in new[] { "Overview", "Skills", "Loadout" })
            {
                GameObject header = Prefab(title + "Header", bar.transform, true);
                MPButton button = Button<MPButton>(header, new Color(0.25f, 0.3f, 0.4f, 0.9f));
                Prefab("Label", header.transform, true).AddComponent<TextMeshProUGUI>().text = title;
                navigation.headers.Add(new HGHeaderNavigationController.Header { headerButton = button });
            }
            SetPrivate(controller, "loadoutHeaderButton", navigation.headers[2].headerButton.gameObject);
            navigation.headerHighlightObject = Images(Prefab("HeaderHighlight", bar.transform, true), new Color(0.6f, 0.8f, 1f, 0.8f));
            GameObject grid = Prefab("SurvivorChoiceGrid", screen.transform, true);
            foreach (SurvivorDef survivor in ContentManager.survivorDefs)
            {
                GameObject icon = Prefab(survivor.cachedName + "Icon", grid.transform, true);
                SurvivorIconController iconController = icon.AddComponent<SurvivorIconController>();
                iconController.survivorDef = survivor;
                iconController.hgButton = Button<HGButton>(icon, new Color(0.3f, 0.3f, 0.35f, 1f));
                iconController.survivorIsSelectedEffect = Images(Prefab("SelectedEffect", icon.transform, true), new Color(0.9f, 0.9f, 1f, 0.7f));
            }
            return screen;
        }

        static T Button<T>(GameObject owner, Color color) where T : Button
        {
            Image image = owner.AddComponent<Image>();
            image.color = color;
            T button = owner.AddComponent<T>();
            button.targetGraphic = image;
            return button;
        }

        // Two images under holder, in color.
        static GameObject Images(GameObject holder, Color color)
        {
            for (int i = 0; i < 2; i++) Prefab("Image" + i, holder.transform, true).AddComponent<Image>().color = color;
            return holder;
        }

        // The game's own content: its survivor with its skills, the monsters, their projectile and
        // the game's buffs.
        internal static ContentPack GameContent()
        {
            var pack = new ContentPack();
            GameObject commando = Get(Bodies + "CommandoBody");
            pack.bodyPrefabs.Add(new[] { commando, Get(Bodies + "LemurianBody"), Get(Bodies + "GolemBody") });
            pack.masterPrefabs.Add(new[] { Get("Prefabs/CharacterMasters/CommandoMaster"), Get("Prefabs/CharacterMasters/MercMonsterMaster") });
            pack.projectilePrefabs.Add(new[] { Get("Prefabs/Projectiles/LemurianFireball") });
            pack.survivorDefs.Add(new[] { (SurvivorDef)Find("SurvivorDefs/Commando", typeof(SurvivorDef)) });
            SkillFamily[] families = commando.GetComponents<GenericSkill>().Select(skill => skill.skillFamily).ToArray();
            pack.skillFamilies.Add(families);
            pack.skillDefs.Add(families.Select(family => family.defaultSkillDef).ToArray());
            pack.buffDefs.Add(new[] { RoR2Content.Buffs.HiddenInvincibility });
            return pack;
        }
    }
}
