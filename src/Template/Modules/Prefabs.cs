using System;
using System.Linq;
using EntityStates;
using R2API;
using RoR2;
using Shadow.RayRisk.Template.Modules.Characters;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Shadow.RayRisk.Template.Modules
{
    internal static class Prefabs
    {
        /// <summary>
        /// A copy of the game's player body with the stats of info. Its model is removed; SetupModel
        /// puts the survivor's own in its place.
        /// </summary>
        internal static GameObject CreateBodyPrefab(BodyInfo info)
        {
            var body = PrefabAPI.InstantiateClone(LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/CommandoBody"), info.bodyName);
            var locator = body.GetComponent<ModelLocator>();
            if (locator.modelTransform) Object.DestroyImmediate(locator.modelTransform.gameObject);
            var stats = body.GetComponent<CharacterBody>();
            stats.baseNameToken = info.bodyNameToken;
            stats.subtitleNameToken = info.subtitleNameToken;
            stats.portraitIcon = info.characterPortrait;
            stats.bodyColor = info.bodyColor;
            stats._defaultCrosshairPrefab = info.crosshair;
            stats.preferredPodPrefab = info.podPrefab;
            stats.baseMaxHealth = info.maxHealth;
            stats.baseRegen = info.healthRegen;
            stats.baseArmor = info.armor;
            stats.baseDamage = info.damage;
            stats.baseMoveSpeed = info.moveSpeed;
            stats.baseJumpCount = info.jumpCount;
            // Read only when autoCalculateLevelStats is off; otherwise the game derives them.
            stats.autoCalculateLevelStats = info.autoCalculateLevelStats;
            stats.levelMaxHealth = info.healthGrowth;
            stats.levelRegen = info.regenGrowth;
            stats.levelDamage = info.damageGrowth;
            return body;
        }

        /// <summary>
        /// A copy of modelPrefab under the body's model base, as its model, with one hurt box
        /// around the body so that it can be hit.
        /// </summary>
        internal static GameObject SetupModel(GameObject body, GameObject modelPrefab)
        {
            var locator = body.GetComponent<ModelLocator>();
            var model = Object.Instantiate(modelPrefab, locator.modelBaseTransform);
            model.name = modelPrefab.name;
            model.transform.localPosition = Vector3.zero;
            model.transform.localRotation = Quaternion.identity;
            locator.modelTransform = model.transform;

            // The model brings no hurt box of its own; this one fills the two-metre body around
            // its middle, where the body's core is then measured from.
            var hurtObject = new GameObject("MainHurtbox") { layer = LayerIndex.entityPrecise.intVal };
            hurtObject.transform.SetParent(model.transform, false);
            hurtObject.transform.position = body.transform.position;
            var box = hurtObject.AddComponent<BoxCollider>();
            box.size = new Vector3(1f, 2f, 1f);
            var hurtBox = hurtObject.AddComponent<HurtBox>();
            var group = model.AddComponent<HurtBoxGroup>();
            hurtBox.healthComponent = body.GetComponent<HealthComponent>();
            hurtBox.hurtBoxGroup = group;
            hurtBox.isBullseye = true;
            hurtBox.damageModifier = HurtBox.DamageModifier.Normal;
            hurtBox.collider = box;
            group.hurtBoxes = new[] { hurtBox };
            group.mainHurtBox = hurtBox;
            return model;
        }

        /// <summary>
        /// The model's CharacterModel (added when it has none), drawing the renderer found on each
        /// named child of its ChildLocator with that renderer's own material. body is null for a
        /// display model.
        /// </summary>
        internal static CharacterModel SetupCharacterModel(GameObject model, CharacterBody body, CustomRendererInfo[] rendererInfos)
        {
            var characterModel = model.GetComponent<CharacterModel>();
            if (!characterModel) characterModel = model.AddComponent<CharacterModel>();
            characterModel.body = body;
            var children = model.GetComponentInChildren<ChildLocator>(true);
            characterModel.baseRendererInfos = rendererInfos
                .Select(info => { var child = children.FindChild(info.childName); return child ? child.GetComponent<Renderer>() : null; })
                .Where(renderer => renderer)
                .Select(renderer => new CharacterModel.RendererInfo
                {
                    renderer = renderer,
                    defaultMaterial = renderer.sharedMaterial,
                    defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On
                }).ToArray();
            return characterModel;
        }

        /// <summary>
        /// A hit box group on the model made of one hit box, on the ChildLocator child of that name.
        /// </summary>
        internal static void SetupHitBoxGroup(GameObject model, string groupName, string hitBoxChildName)
        {
            var child = model.GetComponentInChildren<ChildLocator>(true).FindChild(hitBoxChildName);
            var hitBox = child.GetComponent<HitBox>();
            if (!hitBox) hitBox = child.gameObject.AddComponent<HitBox>();
            var group = model.AddComponent<HitBoxGroup>();
            group.groupName = groupName;
            group.hitBoxes = new[] { hitBox };
        }

        /// <summary>
        /// Removes the copied body's machines, and the references to them in hurt and death handling.
        /// </summary>
        internal static void ClearEntityStateMachines(GameObject body)
        {
            foreach (var machine in body.GetComponents<EntityStateMachine>()) Object.DestroyImmediate(machine);
            var hurt = body.GetComponent<SetStateOnHurt>();
            if (hurt)
            {
                hurt.targetStateMachine = null;
                hurt.idleStateMachine = new EntityStateMachine[0];
            }
            var death = body.GetComponent<CharacterDeathBehavior>();
            if (death)
            {
                death.deathStateMachine = null;
                death.idleStateMachine = new EntityStateMachine[0];
            }
        }

        /// <summary>
        /// The machine that stuns and death take over.
        /// </summary>
        internal static void AddMainEntityStateMachine(GameObject body, string machineName, Type mainState, Type initialState)
        {
            var machine = AddMachine(body, machineName, mainState, initialState);
            var hurt = body.GetComponent<SetStateOnHurt>();
            if (hurt) hurt.targetStateMachine = machine;
            var death = body.GetComponent<CharacterDeathBehavior>();
            if (death) death.deathStateMachine = machine;
        }

        /// <summary>
        /// A machine idle by default (null states). Listed machines are set idle when the body is
        /// stunned (addToHurt) or dies (addToDeath).
        /// </summary>
        internal static void AddEntityStateMachine(GameObject body, string machineName, Type mainState, Type initialState,
            bool addToHurt, bool addToDeath)
        {
            var machine = AddMachine(body, machineName, mainState ?? typeof(Idle), initialState ?? typeof(Idle));
            var hurt = body.GetComponent<SetStateOnHurt>();
            if (addToHurt && hurt) hurt.idleStateMachine = hurt.idleStateMachine.Append(machine).ToArray();
            var death = body.GetComponent<CharacterDeathBehavior>();
            if (addToDeath && death) death.idleStateMachine = death.idleStateMachine.Append(machine).ToArray();
        }

        static EntityStateMachine AddMachine(GameObject body, string machineName, Type mainState, Type initialState)
        {
            var machine = body.AddComponent<EntityStateMachine>();
            machine.customName = machineName;
            machine.mainStateType = new SerializableEntityStateType(mainState);
            machine.initialStateType = new SerializableEntityStateType(initialState);
            return machine;
        }

        /// <summary>
        /// The AI master: a copy of the game's master for masterToCopy (e.g. "Merc") driving body.
        /// </summary>
        internal static void CloneDopplegangerMaster(GameObject body, string masterName, string masterToCopy)
        {
            var master = PrefabAPI.InstantiateClone(LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterMasters/" + masterToCopy + "MonsterMaster"), masterName);
            master.GetComponent<CharacterMaster>().bodyPrefab = body;
            Content.masterPrefabs.Add(master);
        }
    }
}
