using EnforcerAlts.Core;
using RoR2;
using UnityEngine;

namespace EnforcerAlts.Components
{
    /// <summary>
    /// Overcharge of the Focus Laser: hits add stacks (the laser buff shows the whole part), which
    /// hold after the last hit and then fall evenly to 0.
    /// </summary>
    public class LaserChargeController : MonoBehaviour
    {
        public float stacks;

        private CharacterBody body;
        private float lastHitTime = float.NegativeInfinity;
        private float decayFrom;
        private int fullChargeRounds;

        public float DamageMultiplier => 1f + stacks * Config.LaserDamagePerStack.Value;

        private bool FullyCharged => stacks >= Config.LaserMaxStacks.Value - 0.001f;

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
        }

        /// <summary>Half a clip of hits charges the laser fully.</summary>
        public void AddHit()
        {
            float perHit = Config.LaserMaxStacks.Value / Mathf.Max(1f, Config.LaserMaxAmmo.Value / 2f);
            stacks = Mathf.Min(Config.LaserMaxStacks.Value, stacks + perHit);
            lastHitTime = Time.time;
            decayFrom = stacks;
            SyncBuff();
        }

        /// <summary>Called once per round: at full charge every LaserHealShots-th round heals.</summary>
        public bool RegisterHealShot()
        {
            if (!FullyCharged)
            {
                fullChargeRounds = 0;
                return false;
            }
            fullChargeRounds++;
            if (fullChargeRounds < Mathf.Max(1, Config.LaserHealShots.Value)) return false;
            fullChargeRounds = 0;
            return true;
        }

        private void FixedUpdate()
        {
            if (stacks <= 0f || Time.time < lastHitTime + Config.LaserStackHoldDuration.Value) return;
            stacks -= decayFrom * Time.fixedDeltaTime / Mathf.Max(0.01f, Config.LaserStackDecayDuration.Value);
            if (stacks < 0.001f) stacks = 0f;
            SyncBuff();
        }

        private void SyncBuff() => BuffCount.Set(body, EnforcerAssets.LaserChargeBuff, Mathf.FloorToInt(stacks + 0.001f));
    }
}
