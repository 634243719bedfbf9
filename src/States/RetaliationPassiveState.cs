/*
 * Passes straight through: on entry the authority sets the machine back to main, and the Any
 * minimum priority lets any other state replace it at once.
 */
using EntityStates;
using EnforcerAlts.Components;
using EnforcerAlts.Core;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace EnforcerAlts.States
{
    public class RetaliationPassiveState : BaseSkillState
    {
        public override void OnEnter()
        {
            base.OnEnter();
            if (isAuthority)
            {
                outer.SetNextStateToMain();
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.Any;
        }
    }
}
