// Stand-in for the assembly of On.* hooks (MonoMod's generated hook events): each event holds
// hooks around a game method; the method runs them with the last one added outermost, and the
// original innermost.
using System;

namespace StandIn
{
    /// <summary>
    /// These events run only when stub code calls one of the Run methods below with the method to
    /// wrap, unlike MonoMod's On hooks, which detour the game method itself so that every call to
    /// it, from anywhere, passes through the hooks.
    /// </summary>
    internal static class HookChain
    {
        public static TOrig Build<THook, TOrig>(THook hooks, TOrig orig, Func<THook, TOrig, TOrig> wrap) where THook : Delegate
        {
            if (hooks == null) return orig;
            foreach (THook hook in hooks.GetInvocationList())
            {
                TOrig inner = orig;
                orig = wrap(hook, inner);
            }
            return orig;
        }
    }
}

namespace On.RoR2
{
    public static class HealthComponent
    {
        public delegate void orig_TakeDamage(global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo);
        public delegate void hook_TakeDamage(orig_TakeDamage orig, global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo);
        public static event hook_TakeDamage TakeDamage;
        internal static void RunTakeDamage(global::RoR2.HealthComponent self, global::RoR2.DamageInfo info, orig_TakeDamage orig) =>
            StandIn.HookChain.Build(TakeDamage, orig, (h, inner) => (s, d) => h(inner, s, d))(self, info);
    }

    public static class CharacterMaster
    {
        public delegate void orig_OnBodyStart(global::RoR2.CharacterMaster self, global::RoR2.CharacterBody body);
        public delegate void hook_OnBodyStart(orig_OnBodyStart orig, global::RoR2.CharacterMaster self, global::RoR2.CharacterBody body);
        public delegate void orig_OnBodyDestroyed(global::RoR2.CharacterMaster self, global::RoR2.CharacterBody body);
        public delegate void hook_OnBodyDestroyed(orig_OnBodyDestroyed orig, global::RoR2.CharacterMaster self, global::RoR2.CharacterBody body);
        public static event hook_OnBodyStart OnBodyStart;
        public static event hook_OnBodyDestroyed OnBodyDestroyed;
        internal static void RunOnBodyStart(global::RoR2.CharacterMaster self, global::RoR2.CharacterBody body, orig_OnBodyStart orig) =>
            StandIn.HookChain.Build(OnBodyStart, orig, (h, inner) => (s, b) => h(inner, s, b))(self, body);
        internal static void RunOnBodyDestroyed(global::RoR2.CharacterMaster self, global::RoR2.CharacterBody body, orig_OnBodyDestroyed orig) =>
            StandIn.HookChain.Build(OnBodyDestroyed, orig, (h, inner) => (s, b) => h(inner, s, b))(self, body);
    }

    public static class SurvivorCatalog
    {
        public delegate void orig_Init();
        public delegate void hook_Init(orig_Init orig);
        public static event hook_Init Init;
        internal static void RunInit(orig_Init orig) => StandIn.HookChain.Build(Init, orig, (h, inner) => () => h(inner))();
    }
}

namespace On.RoR2.Projectile
{
    public static class ProjectileManager
    {
        public delegate void orig_InitializeProjectile(global::RoR2.Projectile.ProjectileController controller, global::RoR2.Projectile.FireProjectileInfo info);
        public delegate void hook_InitializeProjectile(orig_InitializeProjectile orig, global::RoR2.Projectile.ProjectileController controller, global::RoR2.Projectile.FireProjectileInfo info);
        public static event hook_InitializeProjectile InitializeProjectile;
        internal static void RunInitializeProjectile(global::RoR2.Projectile.ProjectileController controller, global::RoR2.Projectile.FireProjectileInfo info, orig_InitializeProjectile orig) =>
            StandIn.HookChain.Build(InitializeProjectile, orig, (h, inner) => (c, i) => h(inner, c, i))(controller, info);
    }
}

namespace On.EntityStates
{
    public static class TauntState
    {
        public delegate void orig_OnEnter(global::EntityStates.TauntState self);
        public delegate void hook_OnEnter(orig_OnEnter orig, global::EntityStates.TauntState self);
        public static event hook_OnEnter OnEnter;
        internal static void RunOnEnter(global::EntityStates.TauntState self, orig_OnEnter orig) =>
            StandIn.HookChain.Build(OnEnter, orig, (h, inner) => s => h(inner, s))(self);
    }
}

namespace On.EntityStates.Enforcer
{
    public static class ProtectAndServeActivate
    {
        public delegate void orig_OnEnter(global::EntityStates.Enforcer.ProtectAndServeActivate self);
        public delegate void hook_OnEnter(orig_OnEnter orig, global::EntityStates.Enforcer.ProtectAndServeActivate self);
        public delegate void orig_OnExit(global::EntityStates.Enforcer.ProtectAndServeActivate self);
        public delegate void hook_OnExit(orig_OnExit orig, global::EntityStates.Enforcer.ProtectAndServeActivate self);
        public static event hook_OnEnter OnEnter;
        public static event hook_OnExit OnExit;
        internal static void RunOnEnter(global::EntityStates.Enforcer.ProtectAndServeActivate self, orig_OnEnter orig) =>
            StandIn.HookChain.Build(OnEnter, orig, (h, inner) => s => h(inner, s))(self);
        internal static void RunOnExit(global::EntityStates.Enforcer.ProtectAndServeActivate self, orig_OnExit orig) =>
            StandIn.HookChain.Build(OnExit, orig, (h, inner) => s => h(inner, s))(self);
    }

    public static class ProtectAndServeDeactivate
    {
        public delegate void orig_OnEnter(global::EntityStates.Enforcer.ProtectAndServeDeactivate self);
        public delegate void hook_OnEnter(orig_OnEnter orig, global::EntityStates.Enforcer.ProtectAndServeDeactivate self);
        public static event hook_OnEnter OnEnter;
        internal static void RunOnEnter(global::EntityStates.Enforcer.ProtectAndServeDeactivate self, orig_OnEnter orig) =>
            StandIn.HookChain.Build(OnEnter, orig, (h, inner) => s => h(inner, s))(self);
    }
}
