// Stands in for the part of the patching library's API that the code calls
// (HarmonyLib.Harmony.CreateAndPatchAll and [HarmonyPatch]), which the served package lacks in
// that form. The patching itself is the package's (Lib.Harmony, aliased LibHarmony so its own
// HarmonyLib namespace stays apart): the target method is really rewritten, so Prefix, Postfix
// and Finalizer methods get __instance, __result and ___field arguments as usual.
extern alias LibHarmony;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Real = LibHarmony::HarmonyLib;

namespace HarmonyLib
{
    // On a patch class: the method to patch, by declaring type and name.
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class HarmonyPatch : Attribute
    {
        public HarmonyPatch(Type declaringType, string methodName)
        {
            DeclaringType = declaringType;
            MethodName = methodName;
        }
        public Type DeclaringType { get; }
        public string MethodName { get; }
    }

    public class Harmony
    {
        // A host that starts the plug-in again (each test does) must not stack the same patch.
        static readonly HashSet<(MethodBase, MethodInfo)> applied = new HashSet<(MethodBase, MethodInfo)>();
        readonly Real.Harmony harmony;

        public Harmony(string id) { harmony = new Real.Harmony(id); }

        public static Harmony CreateAndPatchAll(Type type, string harmonyInstanceId = null)
        {
            var harmony = new Harmony(harmonyInstanceId ?? Guid.NewGuid().ToString());
            harmony.PatchAll(type);
            return harmony;
        }

        // Patches each method named by the class's [HarmonyPatch] with its static Prefix, Postfix
        // and Finalizer.
        void PatchAll(Type type)
        {
            const BindingFlags any = BindingFlags.Static | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            foreach (HarmonyPatch patch in type.GetCustomAttributes<HarmonyPatch>())
            {
                MethodBase original = patch.DeclaringType.GetMethods(any).FirstOrDefault(m => m.Name == patch.MethodName)
                    ?? throw new MissingMethodException(patch.DeclaringType.FullName, patch.MethodName);
                Real.HarmonyMethod Part(string name)
                {
                    MethodInfo method = type.GetMethod(name, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                    return method != null && applied.Add((original, method)) ? new Real.HarmonyMethod(method) : null;
                }
                harmony.Patch(original, prefix: Part("Prefix"), postfix: Part("Postfix"), finalizer: Part("Finalizer"));
            }
        }
    }
}
