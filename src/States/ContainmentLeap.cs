/*
 * Runs the leap skill as a CrowdControlLeap whose tuning comes from the vanilla leap state.
 * OnEnter copies that state's configured fields, lets a subclass adjust them, runs the base leap
 * and then lets the subclass overwrite the launch velocity. Subclasses hook in through
 * TuneLeapFields, ApplyLaunchVelocity and SetNextState; this class leaves the first two empty and
 * lands into ContainmentSlam.
 */
using EntityStates;
using EntityStates.Enforcer;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace EnforcerAlts.States
{
    // Shared leap for the grounded finishers. It copies the vanilla leap's fields, lets subclasses tune
    // them and the launch velocity, and picks the landing state in SetNextState():
    //   - ContainmentLeap -> ContainmentSlam -> containment field.
    //   - FocusLaserSmash -> FocusLaserSmashSlam.
    public class ContainmentLeap : CrowdControlLeap
    {
        public override void OnEnter()
        {
            // Read before any field copying or base.OnEnter, so ApplyLaunchVelocity receives the
            // velocity the character had when the state began.
            Vector3 inheritedVelocity = characterMotor ? characterMotor.velocity : Vector3.zero;
            CopyVanillaLeapFields(this);
            // Runs after the copy so subclass values win, and before base.OnEnter so the base leap
            // uses them.
            TuneLeapFields();
            EnforcerAltsPlugin.DebugLog(
                $"ContainmentLeap tuned fields type={GetType().Name} fwd={forwardVelocity} up={upwardVelocity}");
            base.OnEnter();
            ApplyLaunchVelocity(inheritedVelocity);
            if (characterMotor)
                EnforcerAltsPlugin.DebugLog(
                    $"ContainmentLeap actual launch type={GetType().Name} " +
                    $"velocity={characterMotor.velocity:0.00} speed={characterMotor.velocity.magnitude:0.00}");
        }

        /// <summary>
        /// Empty by default, leaving whatever velocity base.OnEnter produced.
        /// </summary>
        protected virtual void ApplyLaunchVelocity(Vector3 inheritedVelocity) { }

        protected virtual void TuneLeapFields()
        {
        }

        // Copies the vanilla leap's configured fields (duration, velocities, sounds) onto this state.
        private static void CopyVanillaLeapFields(ContainmentLeap target)
        {
            // A throwaway instance whose fields InitializeStateFields fills from the catalog's
            // configured values; when it cannot be made, this state keeps its own field values.
            CrowdControlLeap vanilla = EntityStateCatalog.InstantiateState(typeof(CrowdControlLeap)) as CrowdControlLeap;
            if (vanilla == null)
            {
                EnforcerAltsPlugin.DebugLogWarning("ContainmentLeap: could not read vanilla leap fields.");
                return;
            }
            EntityStateCatalog.InitializeStateFields(vanilla);
            target.minimumDuration = vanilla.minimumDuration;
            target.leapSoundString = vanilla.leapSoundString;
            target.airControl = vanilla.airControl;
            target.aimVelocity = vanilla.aimVelocity;
            target.upwardVelocity = vanilla.upwardVelocity;
            target.forwardVelocity = vanilla.forwardVelocity;
            target.minimumY = vanilla.minimumY;
            target.inheritedVelocityFraction = vanilla.inheritedVelocityFraction;
            target.minYVelocityForAnim = vanilla.minYVelocityForAnim;
            target.maxYVelocityForAnim = vanilla.maxYVelocityForAnim;
            target.soundLoopStartEvent = vanilla.soundLoopStartEvent;
            target.soundLoopStopEvent = vanilla.soundLoopStopEvent;
            target.detonateOnWallImpact = vanilla.detonateOnWallImpact;
            target.landingSound = vanilla.landingSound;
            EnforcerAltsPlugin.DebugLog(
                $"ContainmentLeap base fields aim={target.aimVelocity} fwd={target.forwardVelocity} " +
                $"up={target.upwardVelocity} height={CrowdControlLeap.heightOverride}");
        }

        /// <summary>
        /// Overridden by subclasses to swap the landing state.
        /// </summary>
        public override void SetNextState()
        {
            outer.SetNextState(new ContainmentSlam());
        }
    }
}
