/*
 * Boots the mod as a BepInEx plugin. Awake stores the logger, loads the config file, builds the
 * shared assets and content packs, initializes the three modules and installs two hooks. One hook
 * rewrites every projectile spawned while BreacherSlug.firing is set: the projectile flies
 * straight at the configured speed, passes through colliders as triggers and carries a SlugMarker.
 * The other hook writes the configured taunt duration before TauntState runs its own OnEnter.
 * DebugLog and DebugLogWarning write only when the DebugLogging setting exists and is on.
 */
using BepInEx;
using R2API;
using R2API.Utils;
using EnforcerAlts.Core;
using EnforcerAlts.Modules;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using BepInEx.Logging;
using EnforcerAlts.States;
using EntityStates;

namespace EnforcerAlts
{
    [BepInDependency("com.bepis.r2api.language")]
    [BepInDependency("com.bepis.r2api.content_management")]
    [BepInDependency("com.bepis.r2api.recalculatestats")]
    [BepInDependency("com.bepis.r2api.proctype")]
    [BepInDependency("com.bepis.r2api.addressables")]
    [BepInDependency("com.bepis.r2api.prefab")]
    [BepInDependency("com.Personal.TauntAggroFix")]
    [BepInPlugin("com.Personal.EnforcerTweaks", "Enforcer Tweaks", "1.1.0")]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.EveryoneNeedSameModVersion)]
    public class EnforcerAltsPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Held in a static field so the content pack object stays referenced after Awake returns.
        /// </summary>
        private static ContentPacks contentPacks;
        internal static ManualLogSource LogSource;
        public static void DebugLog(string msg)
        {
            // A null setting or a null LogSource turns the call into a no-op rather than an
            // exception, so logging before Config.Init or Awake is harmless.
            if (Core.Config.DebugLogging != null && Core.Config.DebugLogging.Value)
                LogSource?.LogInfo(msg);
        }
        public static void DebugLogWarning(string msg)
        {
            if (Core.Config.DebugLogging != null && Core.Config.DebugLogging.Value)
                LogSource?.LogWarning(msg);
        }

        private void Awake()
        {
            // Assigned first so that Config.Init and every later step already have a log sink.
            LogSource = Logger;
            Core.Config.Init(Paths.ConfigPath + "\\com.Personal.EnforcerTweaks.cfg");
            // Assets are created before the content packs, the modules and the hooks, which all
            // run after this point.
            EnforcerAssets.Create();

            contentPacks = new ContentPacks();
            contentPacks.Initialize();

            RetaliationModule.Init();
            SkillsModule.Init();
            BulwarkModule.Init();

            On.EntityStates.TauntState.OnEnter += TauntState_OnEnter;
            On.RoR2.Projectile.ProjectileManager.InitializeProjectile += OnInitializeProjectile;

            Logger.LogInfo("Enforcer Tweaks 1.1.0 loaded.");
        }

        /// <summary>
        /// The original runs first so the values below overwrite its defaults. Nothing changes
        /// unless the static BreacherSlug.firing flag is set around the fire call.
        /// </summary>
        private static void OnInitializeProjectile(On.RoR2.Projectile.ProjectileManager.orig_InitializeProjectile orig, ProjectileController controller, FireProjectileInfo info)
        {
            orig(controller, info);
            if (BreacherSlug.firing && controller)
            {
                controller.procCoefficient = 1f;
                // With impact-on-collision off and every collider turned into a trigger below, the
                // slug passes through what it touches instead of being stopped.
                controller.doNotPerformImpactOnCollision = true;

                ProjectileSimple simple = controller.GetComponent<ProjectileSimple>();
                if (simple)
                {
                    simple.lifetime = Core.Config.SlugLifetime.Value;
                    simple.desiredForwardSpeed = Core.Config.SlugSpeed.Value;
                    // Turning off updateAfterFiring keeps the configured speed fixed after launch.
                    simple.updateAfterFiring = false;

                    // A fallback expiry effect is loaded only when the prefab has none.
                    if (!simple.lifetimeExpiredEffect)
                    {
                        simple.lifetimeExpiredEffect = EnforcerAssets.TryLoad(
                            "RoR2/DLC4/Enforcer/EnfKineticChargeExplosionHitVFX.prefab");
                    }
                }

                Rigidbody rb = controller.GetComponent<Rigidbody>();
                if (rb)
                {
                    rb.useGravity = false;
                    rb.freezeRotation = false;
                }

                // The marker is added only once, even if the same controller is initialized again.
                if (!controller.GetComponent<SlugMarker>())
                {
                    controller.gameObject.AddComponent<SlugMarker>();
                }

                foreach (Collider col in controller.GetComponentsInChildren<Collider>()) col.isTrigger = true;
            }
        }

        private static void TauntState_OnEnter(On.EntityStates.TauntState.orig_OnEnter orig, TauntState self)
        {
            // The duration is written before orig, so TauntState's OnEnter already sees the
            // configured value.
            if (self != null) self.tauntDuration = Core.Config.RipcordTauntDuration.Value;
            orig(self);
        }
    }
}
