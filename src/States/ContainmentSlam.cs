using EntityStates;
using EntityStates.Enforcer;
using EnforcerAlts.Components;
using EnforcerAlts.Core;
using RoR2;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;

namespace EnforcerAlts.States
{
    /// <summary>
    /// Landing slam of the containment leap: plays the Shield Slam animation scaled by attack speed,
    /// reuses the vanilla slam's blast effect and sound, stuns nearby enemies and deploys the
    /// containment field once on the server.
    /// </summary>
    public class ContainmentSlam : BaseCharacterMain
    {
        public static float baseDuration = 1f;
        public static float minimumDuration = 0.1f;
        public static string animationString = "ShieldSlam";
        public static string animationParamString = "ShieldSlam.playbackRate";
        public static float slamAnimationDuration = 1f;

        private bool hasDeployedServer;
        private int slamStateHash;
        private int slamParamHash;
        private float duration;
        private Vector3 footPositionFromAuthority;

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.Any;
        }

        /// <summary>
        /// The foot position is sent from authority so the server stuns and deploys at the landing
        /// point the authority saw.
        /// </summary>
        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            writer.Write(footPositionFromAuthority);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            footPositionFromAuthority = reader.ReadVector3();
        }

        // Enter: resolve string-path animator hashes for the native slam clip; enter audio; play the reused
        // slam animation at a duration scaled by attack speed so attack-speed buffs shrink the window; fire
        // the landing via Detonate().
        public override void OnEnter()
        {
            base.OnEnter();
            if (isAuthority)
            {
                footPositionFromAuthority = characterBody.footPosition;
            }
            // A zero vector counts as "not received", and the local foot position is used instead.
            if (footPositionFromAuthority == default(Vector3))
            {
                footPositionFromAuthority = characterBody.footPosition;
            }
            slamStateHash = Animator.StringToHash(animationString);
            slamParamHash = Animator.StringToHash(animationParamString);
            // For example, an attack speed of 2 gives a 0.5s slam.
            duration = baseDuration / attackSpeedStat;
            Util.PlaySound(CrowdControlSlamGround.enterSoundString, gameObject);
            PlayAnimation("FullBody, Override", slamStateHash, slamParamHash, slamAnimationDuration / attackSpeedStat);
            Detonate();
        }

        // FixedUpdate: freeze motion while the slam plays; the first server frame at or past minimumDuration
        // deploys the field; authority restores control and exits at the scaled duration.
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (characterMotor && isAuthority)
            {
                characterMotor.moveDirection = Vector3.zero;
                characterMotor.velocity = Vector3.zero;
            }
            // The field deploys on the first server tick where fixedAge is at least 0.1, not at
            // landing.
            if (!hasDeployedServer && NetworkServer.active && fixedAge >= minimumDuration)
            {
                DeployOnceServer();
            }
            if (isAuthority)
            {
                // With interrupt priority Any, skills can cut the slam short. OnExit still deploys
                // the field.
                Util.HandlePerformSkills(skillLocator, inputBank);
                if (fixedAge >= duration)
                {
                    outer.SetNextStateToMain();
                }
            }
        }

        // Landing FX + server-side stun around the foot position.
        private void Detonate()
        {
            if (isAuthority && characterMotor)
            {
                characterMotor.moveDirection = Vector3.zero;
                characterMotor.velocity = Vector3.zero;
            }
            GameObject blastPrefab = GetStatePrefab(CrowdControlSlamGround.blastEffectPrefab);
            if (blastPrefab)
            {
                // Not transmitted: every peer running this state spawns its own copy.
                EffectManager.SpawnEffect(blastPrefab, new EffectData
                {
                    origin = footPositionFromAuthority,
                    scale = CrowdControlSlamGround.blastRadius
                }, false);
            }

            if (NetworkServer.active)
            {
                float blastRadius = Mathf.Max(0.1f, CrowdControlSlamGround.blastRadius);
                Collider[] hits = Physics.OverlapSphere(
                    footPositionFromAuthority,
                    blastRadius,
                    LayerIndex.entityPrecise.mask,
                    QueryTriggerInteraction.Collide);
                // One body can have several hurtbox colliders, so each HealthComponent is stunned
                // only once.
                HashSet<HealthComponent> stunned = new HashSet<HealthComponent>();
                foreach (Collider c in hits)
                {
                    if (!c) continue;
                    HurtBox hurtBox = c.GetComponent<HurtBox>();
                    HealthComponent hc = hurtBox ? hurtBox.healthComponent : null;
                    if (!hc || !hc.alive || !hc.body || !hc.body.teamComponent) continue;
                    TeamIndex targetTeam = hc.body.teamComponent.teamIndex;
                    // The slammer's own team and Neutral are never stunned.
                    if (targetTeam == teamComponent.teamIndex || targetTeam == TeamIndex.Neutral) continue;
                    if (stunned.Add(hc))
                    {
                        SetStateOnHurt.SetStunOnObject(hc.gameObject, Config.FieldStunDuration.Value);
                    }
                }
                EnforcerAltsPlugin.DebugLog($"Containment slam stunned={stunned.Count} radius={blastRadius:0.0}");
            }
        }

        private static GameObject GetStatePrefab(object statePrefab)
        {
            if (statePrefab == null)
            {
                return null;
            }

            // The gameObject member is read by reflection, property first and then field. This
            // returns null if neither exists or the value isn't a GameObject.
            PropertyInfo gameObjectProperty = statePrefab.GetType().GetProperty("gameObject");
            if (gameObjectProperty != null)
            {
                return gameObjectProperty.GetValue(statePrefab) as GameObject;
            }

            FieldInfo gameObjectField = statePrefab.GetType().GetField("gameObject");
            return gameObjectField != null ? gameObjectField.GetValue(statePrefab) as GameObject : null;
        }

        // One-shot per state instance; both FixedUpdate and OnExit call this, so without the guard a
        // natural exit could spawn in FixedUpdate and then spawn a *second* field in OnExit.
        private void DeployOnceServer()
        {
            if (hasDeployedServer)
            {
                return;
            }

            hasDeployedServer = true;
            ContainmentFieldController.SpawnField(
                footPositionFromAuthority,
                characterBody ? characterBody.gameObject : null,
                teamComponent ? teamComponent.teamIndex : TeamIndex.None,
                Config.FieldRadius.Value,
                Config.FieldExpansionTime.Value,
                Config.FieldDuration.Value);
        }

        public override void OnExit()
        {
            if (isAuthority && characterMotor)
            {
                characterMotor.moveDirection = Vector3.zero;
            }
            // The state can be ended without FixedUpdate reaching its deploy gate (interrupt),
            // so the field is deployed here as a backstop.
            if (!hasDeployedServer && NetworkServer.active)
            {
                DeployOnceServer();
            }
            base.OnExit();
        }
    }
}
