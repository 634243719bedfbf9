/*
 * Runs the Retaliation passive on the server. Damage an Enforcer body takes goes to
 * EnforcerBodyState, and so do hits blocked by its shield. The stored stacks add armor through the
 * stat hook, and leaving Protect and Serve spends them on a blast, an effect and a barrier. Init
 * must be called once to reserve the proc type and attach the hooks. The Breacher-to-slug
 * transformation is added to the "ProtectAndServe" controller in two places: on the survivor's
 * body prefab when the survivor catalog initialises, and on each body instance when it starts.
 */
using EnforcerAlts.Components;
using EnforcerAlts.Core;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace EnforcerAlts.Modules
{
    public static class RetaliationModule
    {
        /// <summary>
        /// Added to the release blast's proc chain mask, so that damage can be told apart from
        /// other hits. RetaliationEffectPrefab is loaded lazily the first time stacks are released.
        /// </summary>
        public static ModdedProcType RetaliationProc;
        public static GameObject RetaliationEffectPrefab;

        public static void Init()
        {
            RetaliationProc = ProcTypeAPI.ReserveProcType();

            On.RoR2.CharacterMaster.OnBodyStart += OnBodyStart;
            On.RoR2.CharacterMaster.OnBodyDestroyed += OnBodyDestroyed;
            GlobalEventManager.onServerDamageDealt += OnDamageDealt;
            RecalculateStatsAPI.GetStatCoefficients += AddArmor;

            // leaving defensive stance releases the stored retaliation stacks
            On.EntityStates.Enforcer.ProtectAndServeDeactivate.OnEnter +=
                ProtectAndServeDeactivate_OnEnter;

            On.RoR2.SurvivorCatalog.Init += SurvivorCatalog_Init;
        }

        /// <summary>
        /// Runs after the vanilla catalog init. It patches the body prefab of each survivor whose
        /// display token is ENFORCER2_BODY_NAME. It stops if Create has not produced the Breacher
        /// defs. The existing-entry check means a second run does not add a duplicate relationship.
        /// </summary>
        private static void SurvivorCatalog_Init(
            On.RoR2.SurvivorCatalog.orig_Init orig)
        {
            orig();

            if (EnforcerAssets.BreacherDef == null || EnforcerAssets.BreacherSlugDef == null)
            {
                EnforcerAltsPlugin.DebugLog("EnforcerAlts: skill defs null in SurvivorCatalog_Init");
                return;
            }

            foreach (var survivorDef in SurvivorCatalog.allSurvivorDefs)
            {
                if (!survivorDef || !survivorDef.bodyPrefab)
                    continue;
                if (survivorDef.displayNameToken != "ENFORCER2_BODY_NAME")
                    continue;

                if (!SkillTransformationController.TryFindByCustomName(
                    survivorDef.bodyPrefab, "ProtectAndServe",
                    out SkillTransformationController controller))
                    continue;

                if (!controller)
                    continue;

                bool already = false;
                foreach (var ts in controller.transformationSkillDefs)
                {
                    if (ts.skillDef == EnforcerAssets.BreacherDef)
                    {
                        already = true;
                        break;
                    }
                }
                if (!already)
                {
                    var rel = new SkillTransformationController.SkillDefRelationship();
                    rel.skillDef = EnforcerAssets.BreacherDef;
                    rel.overrideSkillDef = EnforcerAssets.BreacherSlugDef;
                    // While the transformation is active, BreacherDef is overridden by
                    // BreacherSlugDef at Upgrade priority.
                    rel.priority = GenericSkill.SkillOverridePriority.Upgrade;
                    controller.transformationSkillDefs.Add(rel);
                    EnforcerAltsPlugin.DebugLog("EnforcerAlts: added Breacher transformation relationship");
                }
            }
        }

        /// <summary>
        /// The vanilla exit logic runs first. Only the server releases stacks. Nothing happens
        /// below RetaliationMinStacks. Damage is body.damage * RetaliationDamagePerStack * stacks,
        /// so 12 damage, 1.5 per stack and 4 stacks give 72.
        /// </summary>
        private static void ProtectAndServeDeactivate_OnEnter(
            On.EntityStates.Enforcer.ProtectAndServeDeactivate.orig_OnEnter orig,
            EntityStates.Enforcer.ProtectAndServeDeactivate self)
        {
            orig(self);

            if (!NetworkServer.active)
            {
                return;
            }

            CharacterBody body = self.characterBody;
            if (!body)
            {
                return;
            }

            EnforcerBodyState state = body.GetComponent<EnforcerBodyState>();
            if (!state)
            {
                return;
            }

            int stacks = state.ConsumeRetaliation();
            if (stacks < Config.RetaliationMinStacks.Value)
            {
                return;
            }

            if (RetaliationEffectPrefab == null)
            {
                RetaliationEffectPrefab = EnforcerAssets.TryLoad(
                    "RoR2/DLC4/Enforcer/EnfKineticChargeExplosionVFX.prefab");
            }

            float damage = body.damage *
                Config.RetaliationDamagePerStack.Value * stacks;

            ProcChainMask procMask = new ProcChainMask();
            ProcTypeAPI.AddModdedProc(ref procMask, RetaliationProc);

            // Mathf.Lerp clamps its factor, so the scale runs from 0.5 to 1.2 and stops at 1.2
            // once stacks reach the maximum. For example, 4 of 10 stacks gives 0.5 + 0.7 * 0.4 =
            // 0.78, which scales both the radius and the effect.
            float scale = Mathf.Lerp(0.5f, 1.2f,
                stacks / (float)Config.MaxRetaliationStacks.Value);

            // Force grows by 5 per stack, so 4 stacks give 44. Damage has no falloff, and the
            // blast never hits the Enforcer.
            BlastAttack blast = new BlastAttack()
            {
                attacker = body.gameObject,
                inflictor = body.gameObject,
                teamIndex = body.teamComponent.teamIndex,
                position = body.corePosition,
                radius = Config.RetaliationRadius.Value * scale,
                baseDamage = damage,
                baseForce = 24f + stacks * 5f,
                bonusForce = Vector3.up * 3f,
                procCoefficient = 0.8f,
                falloffModel = BlastAttack.FalloffModel.None,
                attackerFiltering = AttackerFiltering.NeverHitSelf,
                damageType = new DamageTypeCombo(DamageType.Generic, 0, DamageSource.Special),
                procChainMask = procMask
            };
            blast.Fire();

            if (RetaliationEffectPrefab)
            {
                EffectData effectData = new EffectData
                {
                    origin = body.corePosition,
                    scale = scale
                };
                EffectManager.SpawnEffect(RetaliationEffectPrefab, effectData, true);
            }

            // Barrier is maxHealth * RetaliationBarrierPerStack * stacks, and it is granted after
            // the blast.
            body.healthComponent.AddBarrier(
                body.maxHealth * Config.RetaliationBarrierPerStack.Value * stacks);
        }

        /// <summary>
        /// Runs only on the server and only for bodies that have an EnforcerSurvivorController. It
        /// adds EnforcerBodyState if the body lacks it. It also ensures the live body's
        /// transformation controller holds the Breacher relationship.
        /// </summary>
        private static void OnBodyStart(
            On.RoR2.CharacterMaster.orig_OnBodyStart orig,
            CharacterMaster self,
            CharacterBody body)
        {
            orig(self, body);
            if (!NetworkServer.active || !body)
                return;
            if (!body.GetComponent<EnforcerSurvivorController>())
                return;

            EnforcerBodyState state = body.GetComponent<EnforcerBodyState>();
            if (!state)
            {
                state = body.gameObject.AddComponent<EnforcerBodyState>();
            }

            if (SkillTransformationController.TryFindByCustomName(
                    body.gameObject, "ProtectAndServe",
                    out SkillTransformationController stc) && stc)
            {
                bool present = false;
                foreach (var ts in stc.transformationSkillDefs)
                {
                    if (ts.skillDef == EnforcerAssets.BreacherDef)
                    {
                        present = true;
                        break;
                    }
                }
                if (!present)
                {
                    var rel = new SkillTransformationController.SkillDefRelationship
                    {
                        skillDef = EnforcerAssets.BreacherDef,
                        overrideSkillDef = EnforcerAssets.BreacherSlugDef,
                        priority = GenericSkill.SkillOverridePriority.Upgrade
                    };
                    stc.transformationSkillDefs.Add(rel);
                }
            }

            // Blocked hits notify the state with true. The delegate is stored on the state so that
            // OnBodyDestroyed can unsubscribe this exact instance.
            EnforcerSurvivorController.ShieldDamageCallbackFunction blockCallback = (d) =>
            {
                state.NotifyDamageTaken(true);
            };
            state.blockCallback = blockCallback;

            EnforcerSurvivorController c = body.GetComponent<EnforcerSurvivorController>();
            c.anyShieldDamageCallbackServer += blockCallback;
        }

        /// <summary>
        /// The callback is removed before the vanilla teardown, while the components can still be
        /// fetched.
        /// </summary>
        private static void OnBodyDestroyed(
            On.RoR2.CharacterMaster.orig_OnBodyDestroyed orig,
            CharacterMaster self,
            CharacterBody body)
        {
            if (body)
            {
                EnforcerBodyState state = body.GetComponent<EnforcerBodyState>();
                if (state && state.blockCallback != null &&
                    body.GetComponent<EnforcerSurvivorController>())
                {
                    EnforcerSurvivorController c = body.GetComponent<EnforcerSurvivorController>();
                    c.anyShieldDamageCallbackServer -= state.blockCallback;
                }
            }
            orig(self, body);
        }

        /// <summary>
        /// Counts only direct, positive damage from another team, and ignores self-hits and damage
        /// over time. It works for any body that has an EnforcerBodyState. Unblocked damage
        /// notifies the state with false.
        /// </summary>
        private static void OnDamageDealt(DamageReport report)
        {
            if (!NetworkServer.active || report == null || !report.victimBody)
                return;
            if (report.dotType != DotController.DotIndex.None || report.damageDealt <= 0f)
                return;
            if (report.attacker == report.victimBody.gameObject)
                return;
            if (report.attackerTeamIndex == report.victimTeamIndex)
                return;

            EnforcerBodyState state = report.victimBody.GetComponent<EnforcerBodyState>();
            if (state)
            {
                state.NotifyDamageTaken(false);
            }
        }

        /// <summary>
        /// Armor is added each time stats are recalculated. For example, 5 stacks at 3 armor per
        /// stack add 15.
        /// </summary>
        private static void AddArmor(CharacterBody sender, RecalculateStatsAPI.StatHookEventArgs args)
        {
            EnforcerBodyState state = sender ? sender.GetComponent<EnforcerBodyState>() : null;
            if (state)
            {
                args.armorAdd += state.retaliationStacks * Config.RetaliationArmorPerStack.Value;
            }
        }
    }
}
