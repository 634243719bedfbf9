/*
 * Lets Enforcer bodies gather retaliation stacks from the hits they take, then spend them as a
 * shockwave when the defensive stance ends. When a body starts, the server adds per-body
 * components and subscribes a shield-block callback, which is removed when the body is destroyed.
 * Direct enemy hits and shield blocks notify EnforcerBodyState, and while stacks are held,
 * incoming damage is scaled down inside TakeDamage. Entering the stance saves the laser's ammo and
 * refills the override primaries. Leaving it reloads or restores the base primary, and the
 * deactivate state spends the stacks on a blast, an effect and a barrier.
 */
using R2API;
using RoR2;
using RoR2.Skills;
using static RoR2.BlastAttack;
using UnityEngine;
using UnityEngine.Networking;
using EnforcerAlts.Components;
using EnforcerAlts.Core;
using EnforcerAlts.States;

namespace EnforcerAlts.Modules
{
    public static class RetaliationModule
    {
        public static void Init()
        {
            // The proc type is reserved once here, and each retaliation blast puts it in its proc
            // chain mask.
            RetaliationProc = ProcTypeAPI.ReserveProcType();

            // The hooks are added with +=, so calling Init more than once would run every handler
            // more than once per event.
            On.RoR2.CharacterMaster.OnBodyStart += OnBodyStart;
            On.RoR2.CharacterMaster.OnBodyDestroyed += OnBodyDestroyed;
            RoR2.GlobalEventManager.onServerDamageDealt += OnDamageDealt;
            On.RoR2.HealthComponent.TakeDamage += HealthComponent_TakeDamage;
            On.EntityStates.Enforcer.ProtectAndServeActivate.OnEnter += ProtectAndServeActivate_OnEnter;
            On.EntityStates.Enforcer.ProtectAndServeActivate.OnExit += ProtectAndServeActivate_OnExit;
            On.EntityStates.Enforcer.ProtectAndServeDeactivate.OnEnter += ProtectAndServeDeactivate_OnEnter;
            On.RoR2.SurvivorCatalog.Init += SurvivorCatalog_Init;
        }

        private static void SurvivorCatalog_Init(On.RoR2.SurvivorCatalog.orig_Init orig)
        {
            orig();

            // Both relationships need all four defs, so if any def is null the whole catalog pass
            // is skipped. OnBodyStart still tries again per body, and EnsureRelationship skips any
            // null pair.
            if (EnforcerAssets.BreacherDef == null || EnforcerAssets.BreacherSlugDef == null ||
                EnforcerAssets.BreacherLaserDef == null || EnforcerAssets.FocusLaserSmashDef == null)
            {
                EnforcerAltsPlugin.DebugLog("EnforcerAlts: skill defs null in SurvivorCatalog_Init");
                return;
            }

            foreach (var survivor in SurvivorCatalog.allSurvivorDefs)
            {
                // Survivors are matched only by this exact display name token.
                if (!survivor || !survivor.bodyPrefab || survivor.displayNameToken != "ENFORCER2_BODY_NAME")
                    continue;

                // The body prefab must have a SkillTransformationController with the custom name
                // "ProtectAndServe"; survivors without one are skipped.
                if (!SkillTransformationController.TryFindByCustomName(
                        survivor.bodyPrefab, "ProtectAndServe", out var controller) || !controller)
                    continue;

                EnsureRelationship(controller, EnforcerAssets.BreacherDef, EnforcerAssets.BreacherSlugDef);
                EnsureRelationship(controller, EnforcerAssets.BreacherLaserDef, EnforcerAssets.FocusLaserSmashDef);
            }
        }

        /// <summary>
        /// Adds a base-to-override mapping at Upgrade priority so the controller can swap the
        /// primary while the stance is active.
        /// </summary>
        private static void EnsureRelationship(SkillTransformationController controller,
                                               SkillDef baseSkill,
                                               SkillDef overrideSkill)
        {
            if (!controller || !baseSkill || !overrideSkill)
                return;

            // Duplicates are checked by base skill only. If any entry already maps baseSkill,
            // nothing is added, even when that entry points to a different override. This is what
            // lets both the catalog pass and every body start call this without piling up entries.
            foreach (var existing in controller.transformationSkillDefs)
            {
                if (existing.skillDef == baseSkill)
                    return;
            }

            controller.transformationSkillDefs.Add(new SkillTransformationController.SkillDefRelationship
            {
                skillDef = baseSkill,
                overrideSkillDef = overrideSkill,
                priority = GenericSkill.SkillOverridePriority.Upgrade
            });

            EnforcerAltsPlugin.DebugLog($"EnforcerAlts: added {baseSkill.skillNameToken} -> {overrideSkill.skillNameToken} transformation.");
        }

        private static void ProtectAndServeActivate_OnEnter(
            On.EntityStates.Enforcer.ProtectAndServeActivate.orig_OnEnter orig,
            EntityStates.Enforcer.ProtectAndServeActivate self)
        {
            // The laser's stock and recharge progress are captured before orig runs, while the
            // primary still reports BreacherLaserDef; OnExit puts them back.
            if (NetworkServer.active && self.characterBody && self.characterBody.skillLocator)
            {
                var state = self.characterBody.GetComponent<EnforcerBodyState>();
                var primary = self.characterBody.skillLocator.primary;

                if (state && primary && primary.skillDef == EnforcerAssets.BreacherLaserDef)
                {
                    state.savedLaserStock = primary.stock;
                    state.savedLaserRechargeStopwatch = primary.rechargeStopwatch;
                }
            }

            orig(self);

            if (NetworkServer.active && self.characterBody && self.characterBody.skillLocator)
            {
                var primary = self.characterBody.skillLocator.primary;

                if (primary)
                {
                    if (primary.skillDef == EnforcerAssets.BreacherSlugDef ||
                        primary.skillDef == EnforcerAssets.FocusLaserSmashDef)
                    {
                        // Tops the stance primary up to full. For example, maxStock 4 and stock 1
                        // adds 3, and Max(0, ...) keeps the count from going negative if stock
                        // already exceeds maxStock.
                        primary.AddStocks(Mathf.Max(0, primary.maxStock - primary.stock));
                    }
                }
            }
        }
        /// <summary>
        /// After orig, the base shotgun gets a free full reload, while the laser only gets back the
        /// ammo it had before the stance.
        /// </summary>
        private static void ProtectAndServeActivate_OnExit(
            On.EntityStates.Enforcer.ProtectAndServeActivate.orig_OnExit orig,
            EntityStates.Enforcer.ProtectAndServeActivate self)
        {
            orig(self);

            if (!NetworkServer.active || !self.characterBody || !self.characterBody.skillLocator)
                return;

            var primary = self.characterBody.skillLocator.primary;
            var state = self.characterBody.GetComponent<EnforcerBodyState>();

            // This branch returns early, so the laser restore below never runs for the shotgun.
            if (primary && primary.skillDef == EnforcerAssets.BreacherDef)
            {
                primary.stock = primary.maxStock;
                primary.rechargeStopwatch = 0f;
                primary.cooldownOverride = 0f;
                EnforcerAltsPlugin.DebugLog($"Shotgun fully reloaded after Defensive Stance: {primary.stock}/{primary.maxStock}");
                return;
            }

            if (state &&
                primary &&
                primary.skillDef == EnforcerAssets.BreacherLaserDef &&
                state.savedLaserStock >= 0)
            {
                // The clamp keeps the saved stock within the current maxStock. Setting
                // savedLaserStock to -1 marks the snapshot as used, and the >= 0 check then blocks
                // a second restore until a new snapshot is taken.
                primary.stock = Mathf.Clamp(state.savedLaserStock, 0, primary.maxStock);
                primary.rechargeStopwatch = state.savedLaserRechargeStopwatch;
                state.savedLaserStock = -1;
                EnforcerAltsPlugin.DebugLog($"Focus Laser ammo restored after Defensive Stance: {primary.stock}/{primary.maxStock}");
            }
        }

        private static void ProtectAndServeDeactivate_OnEnter(On.EntityStates.Enforcer.ProtectAndServeDeactivate.orig_OnEnter orig, EntityStates.Enforcer.ProtectAndServeDeactivate self)
        {
            orig(self);

            if (!NetworkServer.active)
                return;

            var body = self.characterBody;
            if (!body)
                return;

            var state = body.GetComponent<EnforcerBodyState>();
            if (!state)
                return;

            // If ConsumeRetaliation returns fewer stacks than the configured minimum, nothing
            // fires: no blast, no effect and no barrier.
            int retaliationStacks = state.ConsumeRetaliation();
            if (retaliationStacks < Config.RetaliationMinStacks.Value)
                return;

            if (!RetaliationEffectPrefab)
            {
                // The effect prefab is loaded on the first qualifying shockwave and cached in the
                // static field. If loading fails, the blast and barrier still happen without the
                // visual, and the next shockwave tries again.
                RetaliationEffectPrefab = EnforcerAssets.TryLoad("RoR2/DLC4/Enforcer/EnfKineticChargeExplosionVFX.prefab");
            }

            // Only stacks above the minimum add damage. For example, with a minimum of 3, 5
            // stacks, a base multiplier of 2 and 0.5 per extra stack, extra is 2 and damage is
            // body.damage × 3.
            int extraStacks = Mathf.Max(0, retaliationStacks - Config.RetaliationMinStacks.Value);
            float damage = body.damage *
                           (Config.RetaliationBaseDamage.Value +
                                       extraStacks * Config.RetaliationDamagePerExtraStack.Value);

            // The new mask carries only the reserved retaliation proc type.
            var procMask = new ProcChainMask();
            ProcTypeAPI.AddModdedProc(ref procMask, RetaliationProc);

            // A little tweak in scale; at exactly the minimum stacks the radius stays the base radius.
            float radiusScale = 1f + (extraStacks * Config.RetaliationRadiusPerExtraStack.Value);

            
            EnforcerAltsPlugin.DebugLog($"Retaliation shockwave: stacks={retaliationStacks} extra={extraStacks} damage={damage:0.0} " +
                $"radius={Config.RetaliationRadius.Value * radiusScale:0.0} barrier={body.maxHealth * Config.RetaliationBarrierPerStack.Value * retaliationStacks:0.0}");

            // With FalloffModel.None, every enemy in the radius takes full damage. Force grows by
            // 5 per stack from 24, so 5 stacks gives 49. The blast never hits Enforcer itself, and
            // its team index comes from the body.
            new BlastAttack
            {
                attacker = body.gameObject,
                inflictor = body.gameObject,
                teamIndex = body.teamComponent.teamIndex,
                position = body.corePosition,
                radius = Config.RetaliationRadius.Value * radiusScale,
                baseDamage = damage,
                baseForce = 24f + retaliationStacks * 5f,
                bonusForce = Vector3.up * 3f,
                procCoefficient = 0.8f,
                falloffModel = FalloffModel.None,
                attackerFiltering = AttackerFiltering.NeverHitSelf,
                damageType = new DamageTypeCombo(DamageType.Generic, DamageTypeExtended.Generic, DamageSource.Special),
                procChainMask = procMask
            }.Fire();

           

            if (RetaliationEffectPrefab)
            {
                // The effect's scale is the radius multiplier, not the radius itself, so at
                // minimum stacks it is 1.
                RoR2.EffectData effectData = new RoR2.EffectData
                {
                    origin = body.corePosition,
                    scale = radiusScale
                };
                RoR2.EffectManager.SpawnEffect(RetaliationEffectPrefab, effectData, true);
            }

            // Barrier counts all stacks, not just the extra ones. For example, maxHealth 200, 0.02
            // per stack and 5 stacks gives 20 barrier.
            body.healthComponent.AddBarrier(body.maxHealth * Config.RetaliationBarrierPerStack.Value * retaliationStacks);

          
        }

        /// <summary>
        /// Runs on the server only, and only for bodies that have EnforcerSurvivorController. Each
        /// component is added only if it is missing, so a repeated start does not duplicate them.
        /// </summary>
        private static void OnBodyStart(On.RoR2.CharacterMaster.orig_OnBodyStart orig, CharacterMaster self, CharacterBody body)
        {
            orig(self, body);

            if (!NetworkServer.active || !body || !body.GetComponent<EnforcerSurvivorController>())
                return;

            var state = body.GetComponent<EnforcerBodyState>();
            if (!state)
                state = body.gameObject.AddComponent<EnforcerBodyState>();

            if (!body.GetComponent<BreacherSlugTracker>())
                body.gameObject.AddComponent<BreacherSlugTracker>();

            if (!body.GetComponent<BigManHardeningController>())
                body.gameObject.AddComponent<BigManHardeningController>();

            if (!body.GetComponent<LaserChargeController>())
                body.gameObject.AddComponent<LaserChargeController>();

            // The transformations are registered per body as well as in the catalog pass;
            // EnsureRelationship keeps this from adding duplicates.
            if (SkillTransformationController.TryFindByCustomName(body.gameObject, "ProtectAndServe", out var controller) && controller)
            {
                EnsureRelationship(controller, EnforcerAssets.BreacherDef, EnforcerAssets.BreacherSlugDef);
                EnsureRelationship(controller, EnforcerAssets.BreacherLaserDef, EnforcerAssets.FocusLaserSmashDef);
            }

            // The lambda captures this body's state. Passing true marks a shield block, compared
            // with the false that OnDamageDealt passes for ordinary hits.
            EnforcerSurvivorController.ShieldDamageCallbackFunction callback = damageInfo =>
            {
                state.NotifyDamageTaken(true);
            };

            // The exact delegate instance is stored so that OnBodyDestroyed can unsubscribe the
            // same one.
            state.blockCallback = callback;
            EnforcerSurvivorController enforcerController = body.GetComponent<EnforcerSurvivorController>();
            enforcerController.anyShieldDamageCallbackServer += callback;
        }

        /// <summary>
        /// Removes the callback stored at body start, before orig runs. Bodies that never stored
        /// one are skipped.
        /// </summary>
        private static void OnBodyDestroyed(On.RoR2.CharacterMaster.orig_OnBodyDestroyed orig, CharacterMaster self, CharacterBody body)
        {
            if (body)
            {
                var state = body.GetComponent<EnforcerBodyState>();
                if (state && state.blockCallback != null && body.GetComponent<EnforcerSurvivorController>())
                {
                    EnforcerSurvivorController enforcerController = body.GetComponent<EnforcerSurvivorController>();
                    enforcerController.anyShieldDamageCallbackServer -= state.blockCallback;
                }
            }

            orig(self, body);
        }

        /// <summary>
        /// Runs for every server-side damage report, but only victims that carry EnforcerBodyState
        /// are notified.
        /// </summary>
        private static void OnDamageDealt(DamageReport report)
        {
            if (!NetworkServer.active || report == null || !report.victimBody)
                return;

            // Only real direct incoming hits. No DoT, no self-damage, no friendly fire.
            if (report.dotType != DotController.DotIndex.None ||
                report.damageDealt <= 0f ||
                report.attacker == report.victimBody.gameObject ||
                report.attackerTeamIndex == report.victimTeamIndex)
            {
                return;
            }

            var state = report.victimBody.GetComponent<EnforcerBodyState>();
            if (state)
            {
                state.NotifyDamageTaken(false);
            }
        }

        /// <summary>
        /// Reduction is the stack ratio times the capped max DR. For example, 5 of 10 stacks with a
        /// max DR of 0.5 gives 0.25, so 100 damage becomes 75. Clamp01 caps the ratio at 1 once
        /// stacks reach the maximum. The damage is changed before orig so the game works with the
        /// reduced value.
        /// </summary>
        private static void HealthComponent_TakeDamage(On.RoR2.HealthComponent.orig_TakeDamage orig, HealthComponent self, DamageInfo damageInfo)
        {
            if (self && damageInfo != null)
            {
                var body = self.body;
                var state = body ? body.GetComponent<EnforcerBodyState>() : null;

                if (state && state.retaliationStacks > 0)
                {
                    float incomingDamage = damageInfo.damage;

                    float reduction =
                        Mathf.Clamp01(state.retaliationStacks / (float)Config.MaxRetaliationStacks.Value) *
                        Mathf.Clamp01(Config.RetaliationMaxDr.Value);

                    damageInfo.damage *= 1f - reduction;

                    // Log damage reduction
                    if (NetworkServer.active && reduction > 0f)
                    {
                        EnforcerAltsPlugin.DebugLog(
                            $"DR applied [Retaliation]: target={body.name} attacker={(damageInfo.attacker ? damageInfo.attacker.name : "none")} " +
                            $"incoming={incomingDamage:0.00} base={incomingDamage:0.00} " +
                            $"stacks={state.retaliationStacks} reduction={reduction * 100f:0.0}% " +
                            $"applied={damageInfo.damage:0.00}");
                    }
                }
            }

            orig(self, damageInfo);
        }

        /// <summary>
        /// Set once in Init and used to tag shockwave proc masks.
        /// </summary>
        public static ModdedProcType RetaliationProc;
        /// <summary>
        /// Empty until the first shockwave that reaches the stack minimum loads it.
        /// </summary>
        public static GameObject RetaliationEffectPrefab;
    }
}
