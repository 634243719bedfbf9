/*
 * Keeps a hardening buff on the body in step with three conditions: the body holds the
 * PassiveBigMan item, is alive, and its EnforcerBodyState reports no active shield. The server
 * checks these every frame, adding or removing a single stack, and strips the buff when the
 * component is destroyed.
 */
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace EnforcerAlts.Components
{
    public class BigManHardeningController : MonoBehaviour
    {
        private CharacterBody body;
        private EnforcerBodyState state;

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
            state = GetComponent<EnforcerBodyState>();
        }

        private void Update()
        {
            if (!NetworkServer.active || !body || !state || !Core.EnforcerAssets.BigManHardeningBuff) return;

            // Inventory and health component are checked for existence first, so a body missing
            // either one never gets the buff.
            bool shouldHaveBuff = body.inventory && body.inventory.GetItemCountEffective(DLC4Content.Items.PassiveBigMan) > 0 && body.healthComponent && body.healthComponent.alive && !state.ShieldActive;
            if (shouldHaveBuff)
            {
                // AddBuff adds a stack on each call, so this check keeps the count at one instead
                // of growing every frame.
                if (!body.HasBuff(Core.EnforcerAssets.BigManHardeningBuff))
                {
                    body.AddBuff(Core.EnforcerAssets.BigManHardeningBuff);
                }
            }
            else if (body.HasBuff(Core.EnforcerAssets.BigManHardeningBuff))
            {
                body.RemoveBuff(Core.EnforcerAssets.BigManHardeningBuff);
            }
        }

        private void OnDestroy()
        {
            if (!NetworkServer.active || !body || !Core.EnforcerAssets.BigManHardeningBuff || !body.HasBuff(Core.EnforcerAssets.BigManHardeningBuff)) return;
            body.RemoveBuff(Core.EnforcerAssets.BigManHardeningBuff);
        }
    }
}
