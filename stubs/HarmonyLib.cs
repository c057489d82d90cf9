// Stands in for the one call of the patching library's API that the served package (Lib.Harmony)
// lacks: the static HarmonyLib.Harmony.CreateAndPatchAll(Type, string). The rest is the package's
// own: [HarmonyPatch] and its class processor, which really rewrites the target method, so Prefix,
// Postfix and Finalizer methods get __instance, __result and ___field arguments as usual.
using System;

namespace HarmonyLib
{
    public static class HarmonyStatics
    {
        extension(Harmony)
        {
            public static Harmony CreateAndPatchAll(Type type, string harmonyInstanceId = null)
            {
                var harmony = new Harmony(harmonyInstanceId ?? Guid.NewGuid().ToString());
                harmony.CreateClassProcessor(type).Patch();
                return harmony;
            }
        }
    }
}
