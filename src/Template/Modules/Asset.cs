using System.IO;
using RoR2;
using UnityEngine;

namespace Shadow.RayRisk.Template.Modules
{
    internal static class Asset
    {
        /// <summary>
        /// The game's crosshair by its short name, e.g. "Standard".
        /// </summary>
        internal static GameObject LoadCrosshair(string name) =>
            LegacyResourcesAPI.Load<GameObject>("Prefabs/Crosshair/" + name + "Crosshair");

        /// <summary>
        /// The bundle ships in the Assets folder beside the plug-in's own DLL.
        /// </summary>
        internal static AssetBundle LoadAssetBundle(string name) =>
            AssetBundle.LoadFromFile(Path.Combine(Path.GetDirectoryName(typeof(Asset).Assembly.Location), "Assets", name));
    }
}
