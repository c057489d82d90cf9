// Stands in for the modding API library (R2API, R2API.Utils): LanguageAPI, PrefabAPI,
// RecalculateStatsAPI and the NetworkCompatibility attribute.
using System;
using RoR2;
using UnityEngine;

namespace R2API
{
    public static class LanguageAPI
    {
        public static void Add(string key, string value) => Language.Set(key, value);
    }

    public static class PrefabAPI
    {
        // A prefab: the copy sits under HostLoop.PrefabRoot, out of the scene.
        public static GameObject InstantiateClone(GameObject g, string nameToSet, bool registerNetwork = true)
        {
            GameObject copy = UnityEngine.Object.Instantiate(g, HostLoop.PrefabRoot.transform);
            copy.name = nameToSet;
            return copy;
        }
    }

    public static class RecalculateStatsAPI
    {
        // What the subscribers add to a body's stats while they are recalculated.
        public class StatHookEventArgs
        {
            public float armorAdd;
            public float baseRegenAdd;
            public float damageMultAdd;
        }

        public delegate void StatHookEventHandler(CharacterBody sender, StatHookEventArgs args);
        public static event StatHookEventHandler GetStatCoefficients;

        internal static void Raise(CharacterBody body, StatHookEventArgs args) => GetStatCoefficients?.Invoke(body, args);
    }
}

namespace R2API.Utils
{
    public enum CompatibilityLevel
    {
        EveryoneMustHaveMod,
    }

    public enum VersionStrictness
    {
        EveryoneNeedSameModVersion,
    }

    // What the multiplayer check asks of the other players; the host plays alone.
    [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Class)]
    public class NetworkCompatibility : Attribute
    {
        public NetworkCompatibility(CompatibilityLevel compatibility, VersionStrictness versionStrictness) { }
    }
}
