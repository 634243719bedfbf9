/*
 * Adds a per-slot time gate to the standard skill readiness check, so the laser fires only after a
 * burst delay set from outside has passed. Executing the skill reopens the gate until
 * SetBurstReadyDelay pushes it forward.
 */
using RoR2.Skills;
using UnityEngine;

namespace EnforcerAlts.Core
{
    public class FocusLaserSkillDef : SkillDef
    {
        public override BaseSkillInstanceData OnAssigned(RoR2.GenericSkill skillSlot)
        {
            return new InstanceData();
        }

        public override bool IsReady(RoR2.GenericSkill skillSlot)
        {
            if (!base.IsReady(skillSlot)) return false;

            // A slot whose instance data is missing or of another type falls back to the base
            // check alone.
            if (skillSlot.skillInstanceData is InstanceData data)
            {
                return Time.time >= data.nextReadyTime;
            }

            return true;
        }

        public override void OnExecute(RoR2.GenericSkill skillSlot)
        {
            base.OnExecute(skillSlot);
            if (skillSlot.skillInstanceData is InstanceData data)
            {
                data.nextReadyTime = Time.time;
            }
        }

        public void SetBurstReadyDelay(RoR2.GenericSkill skillSlot, float delay)
        {
            if (skillSlot.skillInstanceData is InstanceData data)
            {
                // Negative delays count as 0; a 0.1 s delay set at t = 5 s makes the skill ready
                // again at 5.1 s.
                data.nextReadyTime = Time.time + Mathf.Max(0f, delay);
            }
        }

        private class InstanceData : BaseSkillInstanceData
        {
            public float nextReadyTime;
        }
    }
}
