/*
 * Adds alternate Enforcer behaviour through hooks and two logging helpers. Awake first stores the
 * logger and loads the config file, then builds assets, content packs and modules, and finally
 * registers three hooks. Breacher slugs are marked by a static flag that BreacherSlug raises
 * around its projectile fire. While that flag is set, the projectile-init hook turns the spawned
 * projectile into a gravity-free piercing slug that carries a SlugMarker. The impact hook then
 * deals direct damage on the server instead of a blast. A third hook sets every Taunt's hold time
 * from config.
 */
using BepInEx;
using EntityStates;
using EntityStates.Enforcer;
using R2API.Utils;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace EnforcerAlts
{
    [BepInPlugin("com.Personal.EnforcerTweaks", "Enforcer Tweaks", "0.1.0")]
    [BepInDependency("com.bepis.r2api.language", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.content_management", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.recalculatestats", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.proctype", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.addressables", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.prefab", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.Personal.TauntAggroFix", BepInDependency.DependencyFlags.HardDependency)]
    [R2API.Utils.NetworkCompatibility(R2API.Utils.CompatibilityLevel.EveryoneMustHaveMod, R2API.Utils.VersionStrictness.EveryoneNeedSameModVersion)]
    [R2API.Utils.R2APISubmoduleDependency(nameof(R2API.LanguageAPI), nameof(R2API.RecalculateStatsAPI), nameof(R2API.ProcTypeAPI), nameof(R2API.PrefabAPI))]
    public class EnforcerAltsPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Holds the ContentPacks instance built in Awake, kept in a static field for the life of
        /// the plugin.
        /// </summary>
        static Core.ContentPacks contentPacks;

        /// <summary>
        /// Assigned in Awake; before that the null-conditional calls below drop messages silently.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource LogSource;
        public static void DebugLog(string msg)
        {
            // Only emit verbose info logs when debug logging is enabled in config
            if (Core.Config.DebugLogging != null && Core.Config.DebugLogging.Value)
            {
                LogSource?.LogInfo(msg);
            }
        }

        /// <summary>
        /// Gated by the same DebugLogging entry as DebugLog; a missing entry counts as disabled.
        /// </summary>
        public static void DebugLogWarning(string msg)
        {
            if (Core.Config.DebugLogging != null && Core.Config.DebugLogging.Value)
            {
                LogSource?.LogWarning(msg);
            }
        }
        void Awake()
        {
            LogSource = Logger;
            // Config is loaded before any hook is registered, so the hooks and states that later
            // read Core.Config entries find them already bound.
            Core.Config.Init(Paths.ConfigPath + "\\com.Personal.EnforcerTweaks.cfg");
            Core.EnforcerAssets.Create();
            contentPacks = new Core.ContentPacks();
            contentPacks.Initialize();
            Modules.RetaliationModule.Init();
            Modules.SkillsModule.Init();
            // Fix Ripcord eject distance by reducing Taunt duration
            On.EntityStates.TauntState.OnEnter += TauntState_OnEnter;
            // Make slug impact explosions proc without exploding
            On.RoR2.Projectile.ProjectileManager.InitializeProjectile += OnInitializeProjectile;
            On.RoR2.Projectile.ProjectileImpactExplosion.OnProjectileImpact += ProjectileImpactExplosion_OnProjectileImpact;
            Logger.LogInfo("Enforcer Tweaks 0.1.0 loaded.");
        }

        /// <summary>
        /// Lets orig set the projectile up first, then overrides its fields. Only projectiles
        /// initialized while BreacherSlug.firing is true are touched; every other projectile passes
        /// through unchanged.
        /// </summary>
        private static void OnInitializeProjectile(On.RoR2.Projectile.ProjectileManager.orig_InitializeProjectile orig, ProjectileController controller, FireProjectileInfo info)
        {
            orig(controller, info);
            if (States.BreacherSlug.firing && controller)
            {
                controller.procCoefficient = 1f;
                var impact = controller.GetComponent<ProjectileImpactExplosion>();
                if (impact)
                {
                    // Zero blast radius, no detonation or destruction on enemies and no child
                    // projectiles, so hitting a body neither explodes nor ends the slug; only
                    // world geometry or the 20 s lifetime ends it.
                    impact.blastRadius = 0f;
                    impact.destroyOnEnemy = false;
                    impact.detonateOnEnemy = false;
                    impact.destroyOnWorld = true;
                    impact.childrenCount = 0;
                    impact.childrenProjectilePrefab = null;
                    impact.lifetime = 20f;
                    impact.lifetimeAfterImpact = 0f;
                    impact.lifetimeRandomOffset = 0f;
                }
                var simple = controller.GetComponent<ProjectileSimple>();
                if (simple)
                {
                    simple.lifetime = 20f;
                }
                var rb = controller.GetComponent<Rigidbody>();
                if (rb)
                {
                    // Without gravity the slug keeps the straight line BreacherSlug aimed from the
                    // muzzle to the raycast target.
                    rb.useGravity = false;
                }
                // The marker is what the impact hook checks, and it holds the set of bodies
                // already hit; it is added only if the prefab lacks one.
                if (!controller.GetComponent<States.SlugMarker>())
                {
                    controller.gameObject.AddComponent<States.SlugMarker>();
                }
                // Every collider on the slug and its children becomes a trigger, so bodies no
                // longer block it physically.
                var cols = controller.GetComponentsInChildren<Collider>();
                foreach (var col in cols)
                {
                    col.isTrigger = true;
                }
            }
        }

        /// <summary>
        /// Server-only damage for marked slugs, applied after orig. Each health component takes
        /// damage at most once per slug, and the owner and its allies are never hit.
        /// </summary>
        private static void ProjectileImpactExplosion_OnProjectileImpact(On.RoR2.Projectile.ProjectileImpactExplosion.orig_OnProjectileImpact orig, ProjectileImpactExplosion self, ProjectileImpactInfo impactInfo)
        {
            orig(self, impactInfo);
            if (!NetworkServer.active || !self) return;
            var marker = self.GetComponent<States.SlugMarker>();
            if (!marker) return;
            var collider = impactInfo.collider;
            if (!collider) return;
            HurtBox hurt = collider.GetComponent<HurtBox>();
            if (!hurt || !hurt.healthComponent || !hurt.healthComponent.alive) return;
            // Add returning false means this health component was already hit by this slug. The
            // body is recorded before the owner and team checks, so those checks simply repeat on
            // later contacts.
            if (!marker.hitBodies.Add(hurt.healthComponent)) return;

            var controller = self.GetComponent<ProjectileController>();
            var pd = self.GetComponent<ProjectileDamage>();
            var attackerBody = controller && controller.owner ? controller.owner.GetComponent<CharacterBody>() : null;
            if (attackerBody && attackerBody.gameObject == hurt.healthComponent.gameObject) return;
            // Allies of the owner are not damaged either.
            var victimTeam = hurt.healthComponent.body ? hurt.healthComponent.body.teamComponent : null;
            if (attackerBody && attackerBody.teamComponent && victimTeam && victimTeam.teamIndex == attackerBody.teamComponent.teamIndex) return;
            // Damage, crit, force and damage type come from ProjectileDamage; without one the hit
            // does zero damage and no force. Force is the scalar force along the slug's forward
            // axis. The proc coefficient is the 1 set at initialization.
            var info = new DamageInfo
            {
                attacker = controller && controller.owner ? controller.owner : null,
                inflictor = self.gameObject,
                position = impactInfo.estimatedPointOfImpact,
                damage = pd ? pd.damage : 0f,
                crit = pd && pd.crit,
                force = (pd ? pd.force : 0f) * self.transform.forward,
                procChainMask = controller ? controller.procChainMask : default,
                procCoefficient = controller ? controller.procCoefficient : 1f,
                damageType = pd ? pd.damageType : DamageTypeCombo.Generic
            };
            hurt.healthComponent.TakeDamage(info);
            // TakeDamage alone does not run on-hit item effects, so both global hit events are
            // raised by hand with the same DamageInfo.
            GlobalEventManager.instance.OnHitEnemy(info, hurt.healthComponent.gameObject);
            GlobalEventManager.instance.OnHitAll(info, hurt.healthComponent.gameObject);
            // Set after orig has already run for this impact.
            self.alive = true; // prevent exploding
        }

        /// <summary>
        /// The duration is written before orig, so OnEnter works with the config value. This hook
        /// applies to every TauntState, not only to Ripcord.
        /// </summary>
        private static void TauntState_OnEnter(On.EntityStates.TauntState.orig_OnEnter orig, EntityStates.TauntState self)
        {
            // Shorten Ripcord vertical travel by reducing Taunt hold time
            if (self != null)
            {
                self.tauntDuration = Core.Config.RipcordTauntDuration.Value;
            }
            orig(self);
        }
    }
}
