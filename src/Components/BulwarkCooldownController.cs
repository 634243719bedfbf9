/*
 * Holds back the start of a skill's cooldown for a delay, counts hits taken during that wait, and
 * then starts the cooldown already partly elapsed. DelayCooldown attaches a fresh controller and
 * RegisterHit is called from outside during the wait. Each server frame, Update pins the recharge
 * stopwatch; at the start time it unblocks the cooldown, applies the reduction and removes the
 * controller.
 */
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace EnforcerAlts.Components
{
    public class BulwarkCooldownController : MonoBehaviour
    {
        /// <summary>
        /// The hit cap and per-hit value meet the reduction cap exactly: 10 × 0.05 = 0.5, so the
        /// Min in CooldownReduction only matters if these constants change.
        /// </summary>
        private const int MaxCooldownHits = 10;
        private const float CooldownReductionPerHit = 0.05f;
        private const float MaxCooldownReduction = 0.5f;

        private RoR2.GenericSkill utility;
        private float cooldownStartTime;
        private int hitsTaken;

        public static void DelayCooldown(CharacterBody body, RoR2.GenericSkill skill, float delay)
        {
            if (!body || !skill) return;

            // Only one controller per body: a new call replaces the old wait and discards its hit
            // count.
            var existing = body.GetComponent<BulwarkCooldownController>();
            if (existing) Destroy(existing);

            var controller = body.gameObject.AddComponent<BulwarkCooldownController>();
            controller.utility = skill;
            controller.cooldownStartTime = Time.time + Mathf.Max(0f, delay);
            controller.HideCooldown();
            EnforcerAltsPlugin.DebugLog($"Bulwark cooldown waiting delay={delay:0.00}s startAt={controller.cooldownStartTime:0.00}");
        }

        public void RegisterHit()
        {
            if (!NetworkServer.active) return;
            // Hits after the start time, or beyond the tenth, are ignored.
            if (hitsTaken >= MaxCooldownHits || Time.time >= cooldownStartTime) return;

            hitsTaken++;
            EnforcerAltsPlugin.DebugLog($"Bulwark cooldown hit {hitsTaken}/{MaxCooldownHits} reduction={CooldownReduction * 100f:0}%");
        }

        private float CooldownReduction => Mathf.Min(MaxCooldownReduction, hitsTaken * CooldownReductionPerHit);

        private void HideCooldown()
        {
            if (utility)
            {
                utility.rechargeStopwatch = utility.GetFinalRechargeInterval();
            }
        }

        private void Update()
        {
            if (!NetworkServer.active || !utility) return;
            HideCooldown();
            if (Time.time < cooldownStartTime) return;

            utility.SetBlockedCooldownSkillState(false);
            float duration = utility.GetFinalRechargeInterval();
            // The stopwatch is set to the share already counted as elapsed: a 12 s interval with 4
            // hits gives reduction 0.2, stopwatch 2.4 s and 9.6 s left.
            utility.rechargeStopwatch = duration * CooldownReduction;
            EnforcerAltsPlugin.DebugLog($"Bulwark cooldown start duration={duration:0.00}s hits={hitsTaken} reduction={CooldownReduction * 100f:0}% " +
                $"remaining={duration * (1f - CooldownReduction):0.00}s");
            Destroy(this);
        }
    }
}
