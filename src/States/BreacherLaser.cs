/*
 * Runs a held laser burst as a skill state. OnEnter caches the muzzle, finds or adds a
 * LaserChargeController, builds the beam line, freezes a fire pose and blocks the skill cooldown;
 * on the authority it also fires the first round. FixedUpdate redraws the beam on every tick. On
 * the authority it also fires the remaining rounds on a timer scaled by attack speed, returning to
 * the main state when the burst finishes, the body sprints or the slot stops holding
 * BreacherLaserDef. Each round is a hitscan BulletAttack scaled by the charge multiplier, and
 * valid hits feed the controller. OnExit restores aim, animation, beam and cooldown, then sets the
 * skill's burst-ready delay.
 */
using EnforcerAlts.Components;
using EnforcerAlts.Core;
using EntityStates;
using RoR2;
using UnityEngine;

namespace EnforcerAlts.States
{
    public class BreacherLaser : BaseSkillState
    {
        private const string FireAnimationState = "FireRiotShotgun";
        private const float FireAnimationPlaybackRate = 0f;
        /// <summary>
        /// Aim-timer length in seconds. It is refreshed on every tick, so aiming lasts as long as
        /// the state.
        /// </summary>
        private const float LaserHoldDuration = 0.5f;
        /// <summary>
        /// Static, so all instances share it; it is reloaded from EnforcerAssets on every entry.
        /// </summary>
        private static GameObject hitEffectPrefab;

        private LaserChargeController charge;
        private LineRenderer laserBeam;
        private Transform muzzle;
        private float shotTimer;
        private float burstElapsed;
        private float burstRoundInterval;
        private float burstDuration;
        private int burstShots;
        /// <summary>
        /// Saved so that OnExit can put back the body's own alwaysAim value.
        /// </summary>
        private bool previousAlwaysAim;
        /// <summary>
        /// Stays -1 until FreezeFirePose finds the gesture layer.
        /// </summary>
        private int fireAnimationLayer = -1;
        private Animator modelAnimator;
        private LaserWeaponPose weaponPose;

        public override void OnEnter()
        {
            base.OnEnter();
            if (characterBody)
            {
                previousAlwaysAim = characterBody.alwaysAim;
                characterBody.alwaysAim = true;
            }
            muzzle = FindModelChild("MuzzleGun");
            charge = characterBody ? characterBody.GetComponent<LaserChargeController>() : null;
            // The controller is added only when missing, so later entries reuse the same component
            // and its accumulated stacks.
            if (!charge && characterBody) charge = characterBody.gameObject.AddComponent<LaserChargeController>();
            hitEffectPrefab = EnforcerAssets.LaserHitEffectPrefab;
            CreateBeam();
            // Keep the first-person firing silhouette for the full held-laser state.
            FreezeFirePose();
            StartAimMode(GetAimRay(), LaserHoldDuration);
            Util.PlaySound("Play_DLC4_Skills_Engi_LaserCutter_Shoot_Start", gameObject);
            // Only the authority blocks the cooldown and zeroes the stopwatch; OnExit lifts the
            // block under the same condition.
            if (isAuthority && activatorSkillSlot)
            {
                activatorSkillSlot.SetBlockedCooldownSkillState(true);
                activatorSkillSlot.rechargeStopwatch = 0f;
            }
            shotTimer = 0f;
            burstElapsed = 0f;
            burstShots = 0;
            // Both floors keep the divisions finite. Example: interval 0.2 and attack speed 2 give
            // a round interval of 0.1; with 3 rounds, burstDuration = 2 × 0.1 + 0.06 = 0.26 s, and
            // it is never below 0.05.
            float fireInterval = Mathf.Max(0.01f, Config.LaserFireInterval.Value);
            burstRoundInterval = fireInterval / Mathf.Max(0.01f, attackSpeedStat);
            int burstCount = Mathf.Max(1, Config.LaserBurstRounds.Value);
            burstDuration = Mathf.Max(0.05f, (burstCount - 1) * burstRoundInterval + 0.06f);
            if (laserBeam) laserBeam.enabled = true;
            UpdateBeam();
            if (isAuthority)
            {
                // Round 1 fires at once, so the timer in FixedUpdate only spaces rounds 2 onward.
                FireRound(1);
                burstShots = 1;
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (characterBody) characterBody.SetAimTimer(LaserHoldDuration);
            UpdateBeam();
            // Non-authority copies only draw the beam; firing and ending the state stay with the
            // authority.
            if (!isAuthority) return;
            burstElapsed += Time.fixedDeltaTime;
            shotTimer += Time.fixedDeltaTime;
            int burstCount = Mathf.Max(1, Config.LaserBurstRounds.Value);
            // The loop catches up when a tick spans several intervals, and subtracting keeps the
            // remainder so spacing does not drift. Example: shotTimer 0.25 with an interval of 0.1
            // fires two rounds and leaves 0.05.
            while (burstShots < burstCount && shotTimer >= burstRoundInterval)
            {
                shotTimer -= burstRoundInterval;
                burstShots++;
                FireRound(burstShots);
            }
            // Ending needs every round fired and burstDuration elapsed, which holds the beam about
            // 0.06 s past the last round.
            bool burstEnded = burstShots >= burstCount && burstElapsed >= burstDuration;
            // Sprinting, a missing slot or a swapped skill def cuts the burst short even when
            // rounds remain.
            bool interrupted = characterBody.isSprinting ||
                               !activatorSkillSlot ||
                               activatorSkillSlot.skillDef != EnforcerAssets.BreacherLaserDef;
            if (interrupted || burstEnded) outer.SetNextStateToMain();
        }

        /// <summary>
        /// Returns early with a warning when the gesture layer or the FireRiotShotgun state is
        /// missing, leaving the animation untouched. The bone-driven weapon pose is optional and is
        /// used only when all four bones are found.
        /// </summary>
        private void FreezeFirePose()
        {
            modelAnimator = GetModelAnimator();
            if (!modelAnimator) return;
            fireAnimationLayer = modelAnimator.GetLayerIndex("Gesture, UpperBody, Underride");
            int stateHash = Animator.StringToHash(FireAnimationState);
            if (fireAnimationLayer < 0 || !modelAnimator.HasState(fireAnimationLayer, stateHash))
            {
                EnforcerAltsPlugin.DebugLogWarning("Focus laser could not find the FireRiotShotgun animation state.");
                return;
            }

            Transform modelTransform = modelLocator ? modelLocator.modelTransform : null;
            Transform upperArm = FindBone(modelTransform, "upper_armR");
            Transform lowerArm = FindBone(modelTransform, "lower_armR");
            Transform hand = FindBone(modelTransform, "handR");
            Transform weaponProp = FindBone(modelTransform, "shotgun_prop");
            if (upperArm && lowerArm && hand && weaponProp)
            {
                weaponPose = gameObject.AddComponent<LaserWeaponPose>();
                weaponPose.SetPose(upperArm, lowerArm, hand, weaponProp);
                // The pose component stays disabled while frames are sampled and is enabled only
                // after the best frame has been chosen.
                weaponPose.enabled = false;
            }

            // Sample the fire animation and freeze the frame whose muzzle best
            // follows the aim, instead of replaying the moving gesture.
            float bestTime = 0.2f;
            // Samples 21 normalized times from 0 to 1. The score weights muzzle height ×1.5,
            // muzzle offset along the aim ×0.25 and muzzle facing ×1. Example: height 0.4,
            // offset-dot 0.8 and facing-dot 0.9 give 0.6 + 0.2 + 0.9 = 1.7.
            float bestScore = float.NegativeInfinity;
            Ray aim = GetAimRay();
            const int sampleCount = 20;
            for (int i = 0; i <= sampleCount; i++)
            {
                float time = i / (float)sampleCount;
                modelAnimator.Play(stateHash, fireAnimationLayer, time);
                // A zero-length Update applies the sampled frame at once, so the muzzle position
                // read next reflects that time.
                modelAnimator.Update(0f);
                // Without a muzzle no frame is scored, and bestTime keeps its default of 0.2.
                if (!muzzle) continue;
                Vector3 muzzleOffset = muzzle.position - characterBody.corePosition;
                float score = muzzleOffset.y * 1.5f +
                              Vector3.Dot(muzzleOffset, aim.direction) * 0.25f +
                              Vector3.Dot(muzzle.forward, aim.direction);
                if (score > bestScore)
                {
                    bestScore = score;
                    bestTime = time;
                    if (weaponPose) weaponPose.Capture();
                }
            }

            modelAnimator.Play(stateHash, fireAnimationLayer, bestTime);
            // A playback rate of 0 holds the chosen frame; OnExit sets it back to 1.
            modelAnimator.SetFloat("FireRiotShotgun.playbackRate", FireAnimationPlaybackRate);
            modelAnimator.Update(0f);
            if (weaponPose) weaponPose.enabled = true;
            EnforcerAltsPlugin.DebugLog(
                $"Focus laser fire pose frozen on layer {fireAnimationLayer} at {bestTime:0.00} " +
                $"directBonePose={weaponPose != null}.");
        }

        /// <summary>
        /// Depth-first, pre-order search that returns the first transform with a matching name, or
        /// null for a null root or no match.
        /// </summary>
        private static Transform FindBone(Transform root, string name)
        {
            if (!root) return null;
            if (root.name == name) return root;
            for (int i = 0; i < root.childCount; i++)
            {
                Transform found = FindBone(root.GetChild(i), name);
                if (found) return found;
            }
            return null;
        }

        private void CreateBeam()
        {
            // Without the beam material no line is drawn. The line is only
            // visual: damage comes from the hitscan in FireRound.
            if (!EnforcerAssets.LaserBeamMaterial) return;
            GameObject beamObject = new GameObject("BreacherLaserBeam");
            laserBeam = beamObject.AddComponent<LineRenderer>();
            laserBeam.sharedMaterial = EnforcerAssets.LaserBeamMaterial;
            laserBeam.positionCount = 2;
            laserBeam.useWorldSpace = true;
            laserBeam.startWidth = 0.18f;
            laserBeam.endWidth = 0.18f;
            laserBeam.startColor = new Color(1f, 0.55f, 0.15f, 1f);
            laserBeam.endColor = new Color(1f, 0.55f, 0.15f, 0.8f);
            laserBeam.enabled = false;
            UpdateBeam();
        }

        private void UpdateBeam()
        {
            if (!laserBeam) return;
            Ray aim = GetAimRay();
            // The beam starts at the muzzle, or at the aim origin if there is none. It ends at the
            // first bullet-layer hit, or at full range when nothing is hit.
            Vector3 start = muzzle ? muzzle.position : aim.origin;
            float range = Mathf.Max(1f, Config.LaserRange.Value);
            Vector3 end = aim.GetPoint(range);
            if (Util.CharacterRaycast(gameObject, aim, out RaycastHit hit,
                                      range, LayerIndex.CommonMasks.bullet,
                                      QueryTriggerInteraction.Ignore))
            {
                end = hit.point;
            }
            laserBeam.SetPosition(0, start);
            laserBeam.SetPosition(1, end);
        }

        private void FireRound(int roundNumber)
        {
            Ray aim = GetAimRay();
            Vector3 origin = aim.origin;
            Vector3 direction = aim.direction;
            // RegisterHealShot is called once per round before firing, whenever a controller
            // exists, whether or not that round heals.
            bool healThisRound = charge && charge.RegisterHealShot();
            float chargeMultiplier = charge
                ? charge.DamageMultiplier
                : 1f;
            // Damage is damageStat × LaserBaseDamage × charge multiplier; for example 12 × 1.5 × 2
            // = 36. Zero spread keeps the round on the aim line.
            BulletAttack bullet = new BulletAttack
            {
                owner = gameObject,
                weapon = gameObject,
                aimVector = direction,
                origin = origin,
                damage = damageStat * Mathf.Max(0f, Config.LaserBaseDamage.Value) * chargeMultiplier,
                bulletCount = 1,
                maxDistance = Mathf.Max(1f, Config.LaserRange.Value),
                radius = Mathf.Max(0f, Config.LaserRadius.Value),
                procCoefficient = Mathf.Max(0f, Config.LaserProcCoefficient.Value),
                falloffModel = BulletAttack.FalloffModel.None,
                // Only world geometry stops the laser.
                stopperMask = LayerIndex.world.mask,
                minSpread = 0f,
                maxSpread = 0f,
                force = Mathf.Max(0f, Config.LaserForce.Value),
                isCrit = RollCrit(),
                hitCallback = LaserHit,
                hitEffectPrefab = hitEffectPrefab,
                muzzleName = "MuzzleGun",
                smartCollision = false,
                queryTriggerInteraction = QueryTriggerInteraction.Ignore,
            };
            // Tags the damage as coming from the primary skill slot.
            bullet.damageType.damageSource = DamageSource.Primary;
            bullet.Fire();
            if (healThisRound && characterBody && characterBody.healthComponent)
            {
                // The heal is a fraction of max health; for example 500 × 0.05 = 25.
                float healAmount = characterBody.maxHealth *
                    Mathf.Max(0f, Config.LaserHealFraction.Value);
                characterBody.healthComponent.Heal(
                    healAmount, default(ProcChainMask), true);
                EnforcerAltsPlugin.DebugLog(
                    $"Focus laser heal: target={characterBody.name} amount={healAmount:0.0} " +
                    $"fullChargeShots={Mathf.Max(1, Config.LaserHealShots.Value)}");
            }
            EnforcerAltsPlugin.DebugLog(
                $"Focus laser round: burstShot={roundNumber}/{Mathf.Max(1, Config.LaserBurstRounds.Value)} " +
                $"stock={(activatorSkillSlot ? activatorSkillSlot.stock : 0)} " +
                $"stacks={(charge ? charge.stacks : 0f):0.0} " +
                $"damageMultiplier={chargeMultiplier:0.00}");
        }

        /// <summary>
        /// The default callback decides whether the hit counts, and its result passes through
        /// unchanged. Only valid hits on a living health component add charge.
        /// </summary>
        private bool LaserHit(BulletAttack attack, ref BulletAttack.BulletHit hit)
        {
            bool valid = BulletAttack.defaultHitCallback(attack, ref hit);
            HealthComponent health = hit.hitHurtBox ? hit.hitHurtBox.healthComponent : null;
            if (valid && health && health.alive && charge)
                charge.AddHit();
            return valid;
        }

        public override void OnExit()
        {
            // The beam lives on its own GameObject, outside the body, so it has to be destroyed
            // here.
            if (laserBeam) Destroy(laserBeam.gameObject);
            if (weaponPose) Destroy(weaponPose);
            if (characterBody) characterBody.alwaysAim = previousAlwaysAim;
            Animator animator = GetModelAnimator();
            if (animator) animator.SetFloat("FireRiotShotgun.playbackRate", 1f);
            Util.PlaySound("Stop_DLC4_Skills_Engi_LaserCutter_Shoot_Loop", gameObject);
            Util.PlaySound("Play_engi_R_walkingTurret_laser_end", gameObject);
            if (isAuthority && activatorSkillSlot)
                activatorSkillSlot.SetBlockedCooldownSkillState(false);
            var laserSkill = activatorSkillSlot
                ? activatorSkillSlot.skillDef as FocusLaserSkillDef
                : null;
            if (laserSkill)
            {
                // The next burst is delayed by LaserBurstInterval divided by attack speed; for
                // example 1.0 / 1.25 = 0.8 s.
                laserSkill.SetBurstReadyDelay(
                    activatorSkillSlot,
                    Mathf.Max(0f, Config.LaserBurstInterval.Value) /
                        Mathf.Max(0.01f, attackSpeedStat));
            }
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.PrioritySkill;
        }
    }
}
