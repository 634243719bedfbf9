/*
 * Tracks an Enforcer body's Retaliation stacks and a one-shot Breacher Shot flag, and mirrors both
 * onto the body as buff counts. Damage reports through NotifyDamageTaken raise or lower the
 * stacks, FixedUpdate decays them after a quiet spell, and ConsumeRetaliation empties them. All
 * stack changes pass through SetStacks, which clamps the count and syncs the buff.
 */
using EnforcerAlts.Core;
using EntityStates.Enforcer;
using RoR2;
using UnityEngine;

namespace EnforcerAlts.Components
{
    /// <summary>
    /// Per-body state of the Enforcer: Retaliation stacks (shown by the Retaliation buff), the
    /// pending Breacher Shot, the laser ammo saved across Defensive Stance and the block callback.
    /// </summary>
    public class EnforcerBodyState : MonoBehaviour
    {
        public int retaliationStacks;
        public EnforcerSurvivorController.ShieldDamageCallbackFunction blockCallback;
        public int savedLaserStock = -1;
        public float savedLaserRechargeStopwatch;

        private CharacterBody body;
        /// <summary>
        /// Starting at negative infinity means the first gain is never held back by the gain
        /// cooldown.
        /// </summary>
        private float lastGainTime = float.NegativeInfinity;
        private float lastCombatTime;
        /// <summary>
        /// Holds the fractional stacks lost to decay between fixed steps, so slow rates still
        /// remove whole stacks.
        /// </summary>
        private float decayProgress;
        private bool breacherShotPending;

        /// <summary>True while Defensive Stance is up.</summary>
        public bool ShieldActive
        {
            get
            {
                // Every state machine on the object is checked, so the stance counts in whichever
                // machine runs it.
                foreach (EntityStateMachine machine in GetComponents<EntityStateMachine>())
                {
                    if (machine.state is ProtectAndServeActivate) return true;
                }
                return false;
            }
        }

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
        }

        private bool HasRetaliationPassive()
        {
            foreach (GenericSkill slot in GetComponents<GenericSkill>())
            {
                if (slot.skillDef && slot.skillDef == EnforcerAssets.RetaliationDef) return true;
            }
            return false;
        }

        public void NotifyDamageTaken(bool blocked)
        {
            // Without the passive in any slot, damage changes nothing, not even the decay timer.
            if (!HasRetaliationPassive()) return;
            lastCombatTime = Time.time;
            decayProgress = 0f;

            // An unblocked hit in the stance takes a stack away; it is no gain, so no cooldown.
            if (!blocked && ShieldActive)
            {
                SetStacks(retaliationStacks - 1);
                return;
            }

            // With a cooldown of 0.5, a gain at time 1.0 makes hits before 1.5 give nothing,
            // though they still reset decay.
            if (Time.time < lastGainTime + Config.RetaliationGainCooldown.Value) return;
            lastGainTime = Time.time;
            SetStacks(retaliationStacks + (blocked ? Config.RetaliationPerBlock.Value : Config.RetaliationPerHit.Value));
            EnforcerAltsPlugin.DebugLog($"Retaliation {(blocked ? "block" : "hit")}: stacks={retaliationStacks}");
        }

        public int ConsumeRetaliation()
        {
            // The count is read before zeroing so the caller gets what was spent.
            int stacks = retaliationStacks;
            SetStacks(0);
            return stacks;
        }

        public void GrantBreacherShot()
        {
            breacherShotPending = true;
            BuffCount.Set(body, EnforcerAssets.BreacherShotBuff, 1);
        }

        public bool ConsumeBreacherShot()
        {
            // Returns true once per grant.
            if (!breacherShotPending) return false;
            breacherShotPending = false;
            BuffCount.Set(body, EnforcerAssets.BreacherShotBuff, 0);
            return true;
        }

        private void FixedUpdate()
        {
            // Stacks fall at the decay rate once no hit was taken or blocked for the decay delay.
            if (retaliationStacks <= 0 || Time.time < lastCombatTime + Config.RetaliationDecayDelay.Value) return;
            decayProgress += Config.RetaliationDecayRate.Value * Time.fixedDeltaTime;
            // With a rate of 2 and a 0.02 s step, progress grows 0.04 per step, so one stack goes
            // after 25 steps. The small epsilon lets a float sum such as 0.99999 count as 1.
            int lost = Mathf.FloorToInt(decayProgress + 0.0001f);
            if (lost <= 0) return;
            decayProgress -= lost;
            SetStacks(retaliationStacks - lost);
        }

        private void SetStacks(int stacks)
        {
            retaliationStacks = Mathf.Clamp(stacks, 0, Config.MaxRetaliationStacks.Value);
            // Clearing progress at zero keeps leftover fractions from eating into the next
            // build-up.
            if (retaliationStacks == 0) decayProgress = 0f;
            BuffCount.Set(body, EnforcerAssets.RetaliationBuff, retaliationStacks);
        }
    }
}
