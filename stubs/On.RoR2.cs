// Stands in for the hook library's generated events (On.RoR2): HealthComponent.TakeDamage, which
// each subscriber wraps; the latest subscriber runs first and the innermost orig is the game's
// own handling.
namespace On.RoR2
{
    public static class HealthComponent
    {
        public delegate void orig_TakeDamage(global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo);
        public delegate void hook_TakeDamage(orig_TakeDamage orig, global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo);

        public static event hook_TakeDamage TakeDamage;

        internal static void Run(global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo)
        {
            orig_TakeDamage next = (health, info) => health.TakeDamageProcess(info);
            foreach (hook_TakeDamage hook in TakeDamage?.GetInvocationList() ?? new System.Delegate[0])
            {
                orig_TakeDamage inner = next;
                next = (health, info) => hook(inner, health, info);
            }
            next(self, damageInfo);
        }
    }
}
