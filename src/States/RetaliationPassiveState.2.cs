/*
 * A skill state that, on the authority, switches its state machine straight to the main state and
 * lets any interrupt priority interrupt it.
 */
using EntityStates;

namespace EnforcerAlts.States
{
    public class RetaliationPassiveState : BaseSkillState
    {
        public override void OnEnter()
        {
            base.OnEnter();
            if (isAuthority)
                outer.SetNextStateToMain();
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
