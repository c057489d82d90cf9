using System;
using System.Collections.Generic;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace Shadow.RayRisk.Template.Modules
{
    /// <summary>
    /// Everything the mod registers is collected here while it sets itself up, and ContentPacks
    /// hands it all to the game when the game loads content.
    /// </summary>
    internal static class Content
    {
        internal static readonly List<GameObject> bodyPrefabs = new List<GameObject>();
        internal static readonly List<GameObject> masterPrefabs = new List<GameObject>();
        internal static readonly List<GameObject> projectilePrefabs = new List<GameObject>();
        internal static readonly List<SurvivorDef> survivorDefs = new List<SurvivorDef>();
        internal static readonly List<SkillDef> skillDefs = new List<SkillDef>();
        internal static readonly List<SkillFamily> skillFamilies = new List<SkillFamily>();
        internal static readonly List<Type> entityStates = new List<Type>();
        internal static readonly List<BuffDef> buffDefs = new List<BuffDef>();
        internal static readonly List<EffectDef> effectDefs = new List<EffectDef>();
        internal static readonly List<NetworkSoundEventDef> networkSoundEventDefs = new List<NetworkSoundEventDef>();

        /// <summary>
        /// A stacking buff that is not a debuff.
        /// </summary>
        internal static BuffDef CreateAndAddBuff(string name, Sprite icon, Color color) =>
            CreateAndAddBuff(name, icon, color, true, false);

        internal static BuffDef CreateAndAddBuff(string name, Sprite icon, Color color, bool canStack, bool isDebuff)
        {
            var buff = ScriptableObject.CreateInstance<BuffDef>();
            buff.name = name;
            buff.buffColor = color;
            buff.canStack = canStack;
            buff.isDebuff = isDebuff;
            buff.iconSprite = icon;
            buffDefs.Add(buff);
            return buff;
        }

        /// <summary>
        /// Several skills share a state (Force Push has three defs), so each type is kept once.
        /// </summary>
        internal static void AddEntityState(Type state)
        {
            if (!entityStates.Contains(state)) entityStates.Add(state);
        }

        internal static void AddProjectilePrefab(GameObject prefab) => projectilePrefabs.Add(prefab);

        internal static void CreateAndAddEffectDef(GameObject prefab) => effectDefs.Add(new EffectDef(prefab));

        internal static NetworkSoundEventDef CreateAndAddNetworkSoundEventDef(string eventName)
        {
            var sound = ScriptableObject.CreateInstance<NetworkSoundEventDef>();
            sound.eventName = eventName;
            networkSoundEventDefs.Add(sound);
            return sound;
        }
    }
}
