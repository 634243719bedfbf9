/*
 * Hooks damage intake and stat recalculation to give the Bulwark buffs their effects. Init
 * subscribes both hooks and copies a taunt armor value into the grenade state. On the server, the
 * damage hook first credits hits from taunted attackers to a cooldown controller. It then cuts
 * incoming damage by the hardening and per-taunted-enemy rage reductions before calling the
 * original method. The stat hook adds movement and jump bonuses while the rage buff is on.
 */
using EnforcerAlts.Components;
using EnforcerAlts.Core;
using EntityStates.Enforcer;
using R2API;
using RoR2;
using System;
using UnityEngine;
using UnityEngine.Networking;

namespace EnforcerAlts.Modules
{
    public static class BulwarkModule
    {
        /// <summary>
        /// Call this once: each call subscribes both handlers again, so a second call would run
        /// them twice per event.
        /// </summary>
        public static void Init()
        {
            On.RoR2.HealthComponent.TakeDamage += HealthComponent_TakeDamage;
            RecalculateStatsAPI.GetStatCoefficients += AddStats;
            // The config value is copied only here, so later changes to it are not seen by the
            // grenade state.
            FireTearGasGrenade.berserkBuffArmorReduction = Config.TauntArmorReduction.Value;
        }

        private static BulwarkRageController GetController(CharacterBody body)
        {
            return body ? body.GetComponent<BulwarkRageController>() : null;
        }

        private static void AddStats(CharacterBody body, RecalculateStatsAPI.StatHookEventArgs args)
        {
            // These are additive multipliers: a config value of 0.3 adds 30% to the multiplier the
            // game applies to base move speed.
            if (body && EnforcerAssets.RageBuff && body.HasBuff(EnforcerAssets.RageBuff))
            {
                args.moveSpeedMultAdd += Config.BulwarkMoveSpeedMultiplier.Value;
                args.jumpPowerMultAdd += Config.BulwarkJumpPowerMultiplier.Value;
            }
        }

        private static void HealthComponent_TakeDamage(On.RoR2.HealthComponent.orig_TakeDamage orig, HealthComponent self, DamageInfo damageInfo)
        {
            BulwarkRageController controller = self ? GetController(self.body) : null;
            float incomingDamage = damageInfo?.damage ?? 0f;

            // This block runs before any reduction, so the cooldown controller is credited for the
            // hit even when the damage is later cut.
            if (NetworkServer.active && damageInfo != null && self && self.body &&
                damageInfo.damage > 0f && !damageInfo.rejected && controller &&
                EnforcerAssets.BulwarkRageBuff && self.body.HasBuff(EnforcerAssets.BulwarkRageBuff))
            {
                CharacterBody attacker = damageInfo.attacker
                    ? damageInfo.attacker.GetComponent<CharacterBody>()
                    : null;
                // Only attackers in the controller's taunted set count, so hits from any other
                // source leave the cooldown alone.
                if (attacker && controller.tauntedBodies.Contains(attacker))
                {
                    BulwarkCooldownController cooldownController = self.body.GetComponent<BulwarkCooldownController>();
                    if (cooldownController)
                    {
                        cooldownController.RegisterHit();
                    }
                }
            }

            if (damageInfo != null && self && self.body)
            {
                float damageReduction = 0f;
                bool hardeningActive = (EnforcerAssets.HardeningBuff && self.body.HasBuff(EnforcerAssets.HardeningBuff))
                    || (EnforcerAssets.BigManHardeningBuff && self.body.HasBuff(EnforcerAssets.BigManHardeningBuff));

                if (hardeningActive)
                {
                    damageReduction += Config.BulwarkBaseDr.Value;
                }

                if (controller && EnforcerAssets.BulwarkRageBuff && self.body.HasBuff(EnforcerAssets.BulwarkRageBuff))
                {
                    damageReduction += controller.tauntedEnemies * Config.BulwarkDrPerEnemy.Value;
                }

                // Both sources add up. With a base of 0.2, 0.05 per enemy and 4 taunted enemies,
                // the reduction is 0.4 and 100 damage becomes 60. Clamp01 caps the reduction, so 1
                // or more zeroes the damage and it never goes negative.
                if (damageReduction > 0f)
                {
                    float baseDamage = damageInfo.damage;
                    damageInfo.damage *= 1f - Mathf.Clamp01(damageReduction);
                    if (NetworkServer.active)
                    {
                        EnforcerAltsPlugin.DebugLog("DR applied [Bulwark]: target=" + self.body.name + " attacker=" + (damageInfo.attacker ? damageInfo.attacker.name : "none") + " "
                            + $"incoming={incomingDamage:0.00} base={baseDamage:0.00} "
                            + $"reduction={damageReduction * 100f:0.0}% applied={damageInfo.damage:0.00} "
                            + $"hardening={hardeningActive} rageStacks={(controller ? controller.tauntedEnemies : 0)}");
                    }
                }
            }

            // The changed damageInfo is passed on, so the rest of damage handling sees the reduced
            // amount.
            orig(self, damageInfo);
        }
    }
}
