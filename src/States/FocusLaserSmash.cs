/*
 * Higher, stronger variant of the containment leap that lands into FocusLaserSmashSlam instead of
 * the field slam. It fixes the upward and forward velocities, both in the tuned fields and in a
 * launch velocity forced after the base leap runs. It also logs once per leap whether the landing
 * speed passed a fall-speed threshold.
 */
using EntityStates;
using EntityStates.Enforcer;
using UnityEngine;

namespace EnforcerAlts.States
{
    public class FocusLaserSmash : ContainmentLeap
    {
        private const float SmashUpwardVelocity = 55f;
        private const float SmashForwardVelocity = 22f;
        private bool landingVelocityLogged;

        // Logs the landing velocity once against the fall-speed threshold.
        public override void FixedUpdate()
        {
            if (isAuthority && !landingVelocityLogged && characterMotor && characterMotor.isGrounded && fixedAge >= minimumDuration)
            {
                landingVelocityLogged = true;
                // The threshold sits 20 below the negated base jump power; with jump power 15 it
                // is -35, and a landing at -40 would report true.
                float threshold = -characterBody.baseJumpPower - 20f;
                EnforcerAltsPlugin.DebugLog(
                    $"FocusLaserSmash landing velocity={characterMotor.velocity.y:0.00} " +
                    $"bigManThreshold={threshold:0.00} canTriggerBigMan={characterMotor.velocity.y <= threshold}");
            }
            base.FixedUpdate();
        }

        protected override void TuneLeapFields()
        {
            forwardVelocity = SmashForwardVelocity;
            upwardVelocity = SmashUpwardVelocity;
        }

        // Fixed upward launch velocity for the smash leap.
        public override float GetUpwardVelocityVector()
        {
            EnforcerAltsPlugin.DebugLog($"FocusLaserSmash upward velocity override={SmashUpwardVelocity}");
            return SmashUpwardVelocity;
        }

        // Forces the launch velocity: aim direction, fixed upward and forward components, plus part of
        // the inherited momentum.
        protected override void ApplyLaunchVelocity(Vector3 inheritedVelocity)
        {
            // Resets the once-per-leap log flag on every entry, including on non-authority copies.
            landingVelocityLogged = false;
            if (!isAuthority || !characterMotor)
            {
                return;
            }

            Ray aimRay = GetAimRay();
            Vector3 aim = aimRay.direction;
            // Clamping aim.y to minimumY keeps the launch from pointing further down than the
            // vanilla minimum.
            aim.y = Mathf.Max(aim.y, minimumY);
            Vector3 horizontalAim = new Vector3(aim.x, 0f, aim.z);
            // Aiming straight up or down leaves no horizontal direction, so the character's facing
            // is used instead.
            if (horizontalAim.sqrMagnitude < 0.001f)
            {
                horizontalAim = transform.forward;
            }
            horizontalAim.Normalize();
            // Sum of four parts: aim direction times aimVelocity scaled by move speed, a fixed 55
            // upward, a fixed 22 along the horizontal aim, and inheritedVelocityFraction of the
            // pre-leap velocity.
            characterMotor.velocity = aim.normalized * aimVelocity * moveSpeedStat
                                      + Vector3.up * SmashUpwardVelocity
                                      + horizontalAim * SmashForwardVelocity
                                      + inheritedVelocity * inheritedVelocityFraction;
            EnforcerAltsPlugin.DebugLog(
                $"FocusLaserSmash forced launch velocity={characterMotor.velocity:0.00} " +
                $"speed={characterMotor.velocity.magnitude:0.00}");
        }

        public override void SetNextState()
        {
            outer.SetNextState(new FocusLaserSmashSlam());
        }
    }
}
