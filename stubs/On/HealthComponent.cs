// Stand-in for the MonoMod hook class On.RoR2.HealthComponent: hooks on TakeDamage form a chain
// (the last added runs first, each one's orig calls the next, the innermost is the game's own).
using System.Collections.Generic;

namespace On.RoR2
{
    public static class HealthComponent
    {
        public delegate void orig_TakeDamage(global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo);
        public delegate void hook_TakeDamage(orig_TakeDamage orig, global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo);

        static readonly List<hook_TakeDamage> takeDamage = new List<hook_TakeDamage>();

        public static event hook_TakeDamage TakeDamage
        {
            add => takeDamage.Add(value);
            remove => takeDamage.Remove(value);
        }

        // Called by the game's HealthComponent.TakeDamage with its own damage step as `original`.
        public static void InvokeTakeDamage(global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo, orig_TakeDamage original)
        {
            orig_TakeDamage next = original;
            foreach (hook_TakeDamage hook in takeDamage.ToArray())
            {
                orig_TakeDamage inner = next;
                next = (s, d) => hook(inner, s, d);
            }
            next(self, damageInfo);
        }
    }
}
