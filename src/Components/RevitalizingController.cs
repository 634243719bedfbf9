/*
 * Tracks one body's containment-field state and its Revitalizing stacks, and shows both as buff
 * counts. EnterField and ExitField count overlapping fields, and RefreshLinger moves a deadline;
 * the ward buff is 1 while either holds. The ward is resynced every fixed update, so it drops once
 * the linger lapses. NotifyHit adds stacks, and FixedUpdate pays them out as one heal when the
 * first stack's timer ends, then clears them.
 */
using EnforcerAlts.Core;
using RoR2;
using UnityEngine;

namespace EnforcerAlts.Components
{
    /// <summary>
    /// A player's link to containment fields: the ward buff while inside one or lingering, and
    /// Revitalizing stacks from hits that heal when their timer ends.
    /// </summary>
    public class RevitalizingController : MonoBehaviour
    {
        private const int MaxStacks = 3;
        private const float HealPerStack = 0.02f;

        private CharacterBody body;
        private int fieldsInside;
        private float lingerEnd = float.NegativeInfinity;
        private int stacks;
        private float nextStackTime = float.NegativeInfinity;
        private float healTime;

        public bool LingerActive => Time.time < lingerEnd;

        /// <summary>
        /// Adds the controller on first use, so callers always get one for a live body.
        /// </summary>
        public static RevitalizingController Get(CharacterBody body)
        {
            RevitalizingController controller = body.GetComponent<RevitalizingController>();
            return controller ? controller : body.gameObject.AddComponent<RevitalizingController>();
        }

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
        }

        public void EnterField()
        {
            fieldsInside++;
            SyncWard();
        }

        public void ExitField()
        {
            // Clamped so an extra exit cannot push the count below zero and cancel a later entry.
            fieldsInside = Mathf.Max(0, fieldsInside - 1);
            SyncWard();
        }

        public void RefreshLinger(float seconds)
        {
            lingerEnd = Time.time + seconds;
            SyncWard();
        }

        /// <summary>One stack per hit, at most 3 and one per cooldown; the first starts the heal timer.</summary>
        public void NotifyHit()
        {
            if (stacks >= MaxStacks || Time.time < nextStackTime) return;
            nextStackTime = Time.time + Config.RevitalizingStackCooldown.Value;
            stacks++;
            // Only the first stack sets the heal time, so later stacks raise the heal without
            // delaying it.
            if (stacks == 1) healTime = Time.time + Config.RevitalizingHealDuration.Value;
            BuffCount.Set(body, EnforcerAssets.RevitalizingBuff, stacks);
            EnforcerAltsPlugin.DebugLog($"Revitalizing stack {stacks}/{MaxStacks}");
        }

        private void FixedUpdate()
        {
            SyncWard();
            if (stacks <= 0 || Time.time < healTime || !body) return;
            // Two percent of maximum health per stack: 3 stacks on a 500 health body heal 500 ×
            // 0.02 × 3 = 30.
            float amount = body.maxHealth * HealPerStack * stacks;
            if (body.healthComponent) body.healthComponent.Heal(amount, default(ProcChainMask), true);
            EnforcerAltsPlugin.DebugLog($"Revitalizing heal: stacks={stacks} amount={amount:0.0}");
            stacks = 0;
            BuffCount.Set(body, EnforcerAssets.RevitalizingBuff, 0);
        }

        private void SyncWard() => BuffCount.Set(body, EnforcerAssets.WardActiveBuff, fieldsInside > 0 || LingerActive ? 1 : 0);
    }
}
