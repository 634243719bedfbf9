/*
 * The authority picks the landing point and sends it over the network in the state's serialized
 * data, so the server's blast lands where the authority touched down. Each tick the authority
 * holds the character still. On the server, two once-only flags run the blast pass first and the
 * knockback log later. The blast pass records each pushed body's starting position so the log can
 * report how far it moved.
 */
using EnforcerAlts.Core;
using EntityStates;
using RoR2;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace EnforcerAlts.States
{
    /// <summary>
    /// Landing of the leap: keeps the character still, fires one blast at 0.1 s, logs knockback at
    /// 0.45 s and returns to main at 0.8 s. The authority moves the character and ends the state;
    /// the blast, slow and knockback run on the server, at the landing point the authority sent.
    /// </summary>
    public class FocusLaserSmashSlam : BaseCharacterMain
    {
        private const float Duration = 0.80f;
        private const float ShockwaveDelay = 0.10f;
        private static GameObject shockwavePrefab;
        /// <summary>
        /// OnSerialize writes this field and OnDeserialize reads it, each after the base data, so
        /// the two must stay in the same order.
        /// </summary>
        private Vector3 footPositionFromAuthority;
        private bool shockwaveSpawned;
        private bool knockbackChecked;
        /// <summary>
        /// Maps each pushed body to its core position at the moment of the push. SpawnShockwave
        /// fills it and LogKnockbackResults empties it.
        /// </summary>
        private readonly Dictionary<CharacterBody, Vector3> knockbackStartPositions = new Dictionary<CharacterBody, Vector3>();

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

        public override void OnEnter()
        {
            base.OnEnter();
            if (isAuthority)
            {
                footPositionFromAuthority = characterBody.footPosition;
            }

            // If the field is still zero here, no usable position came from the authority, so the
            // local foot position is used instead.
            if (footPositionFromAuthority == Vector3.zero)
            {
                footPositionFromAuthority = characterBody.footPosition;
            }

            // Playback time shrinks with attack speed: at 2.0 the 0.8 s clip plays over 0.4 s. The
            // 0.01 floor avoids dividing by zero.
            PlayAnimation("FullBody, Override", "KineticCharge_Jump_land", "CrowdControlGroundEnd.playbackRate",
                Duration / Mathf.Max(0.01f, attackSpeedStat), 0f);
            Util.PlaySound("Play_Char_Enforcer_SpecialA_Rally_Leap_Land", gameObject);
            characterBody.SetAimTimer(1f);

            if (isAuthority && characterMotor)
            {
                characterMotor.moveDirection = Vector3.zero;
                characterMotor.velocity = Vector3.zero;
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();

            // This is repeated every tick so the character stays put for the whole state, not just
            // on entry.
            if (isAuthority && characterMotor)
            {
                characterMotor.moveDirection = Vector3.zero;
                characterMotor.velocity = Vector3.zero;
            }

            if (NetworkServer.active && !shockwaveSpawned && fixedAge >= ShockwaveDelay)
            {
                shockwaveSpawned = true;
                SpawnShockwave();
            }

            // This waits on shockwaveSpawned, so positions are read only after the push, about
            // 0.35 s of travel later.
            if (NetworkServer.active && shockwaveSpawned && !knockbackChecked && fixedAge >= 0.45f)
            {
                knockbackChecked = true;
                LogKnockbackResults();
            }

            // Only the authority ends the state, at 0.8 s regardless of attack speed.
            if (isAuthority && fixedAge >= Duration)
            {
                outer.SetNextStateToMain();
            }
        }

        private void SpawnShockwave()
        {
            // The radius has a 0.5 m floor. With FalloffModel.None, every target inside it takes
            // the full damageStat × SmashDamage, and a negative SmashDamage gives zero damage.
            float radius = Mathf.Max(0.5f, Config.SmashRadius.Value);
            new BlastAttack
            {
                attacker = gameObject,
                inflictor = gameObject,
                teamIndex = teamComponent.teamIndex,
                position = footPositionFromAuthority,
                radius = radius,
                baseDamage = damageStat * Mathf.Max(0f, Config.SmashDamage.Value),
                procCoefficient = 1f,
                falloffModel = BlastAttack.FalloffModel.None,
                attackerFiltering = AttackerFiltering.NeverHitSelf,
                crit = RollCrit(),
                damageType = DamageTypeCombo.GenericPrimary
            }.Fire();

            // The prefab is loaded once and kept in a static field shared by all instances. If
            // loading fails, the effect is skipped and the load is retried on the next landing.
            if (!shockwavePrefab)
            {
                shockwavePrefab = EnforcerAssets.TryLoad("RoR2/DLC4/Enforcer/EnforcerLeapImpact.prefab");
            }
            if (shockwavePrefab)
            {
                // Effect scale is radius over 15, so a 7.5 m blast shows at half size.
                EffectManager.SpawnEffect(shockwavePrefab, new EffectData
                {
                    origin = footPositionFromAuthority,
                    scale = radius / 15f
                }, true);
            }

            // This second query, separate from the BlastAttack, applies the slow and knockback.
            // The set makes a body with several colliders count once.
            HashSet<HealthComponent> hit = new HashSet<HealthComponent>();
            Collider[] colliders = Physics.OverlapSphere(footPositionFromAuthority, radius, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide);
            for (int i = 0; i < colliders.Length; i++)
            {
                Collider collider = colliders[i];
                if (!collider)
                {
                    continue;
                }

                HurtBox hurtBox = collider.GetComponent<HurtBox>();
                if (!hurtBox)
                {
                    hurtBox = collider.GetComponentInParent<HurtBox>();
                }
                HealthComponent healthComponent = hurtBox ? hurtBox.healthComponent : null;
                // hit.Add runs before the team check, so allies and neutral bodies in range are
                // still counted in the affected total of the final log.
                if (!healthComponent || !healthComponent.alive || !healthComponent.body || !healthComponent.body.teamComponent || !hit.Add(healthComponent))
                {
                    continue;
                }

                TeamIndex targetTeam = healthComponent.body.teamComponent.teamIndex;
                if (targetTeam == teamComponent.teamIndex || targetTeam == TeamIndex.Neutral)
                {
                    continue;
                }

                healthComponent.body.AddTimedBuff(RoR2Content.Buffs.Slow80, 3f);

                // The push is horizontal, from the landing point toward the target. A target
                // almost straight above the point gets the character's facing instead, which
                // avoids normalizing a zero vector. With SmashForce 3000 and a target due east,
                // knockback is (3000, 5, 0).
                Vector3 force = healthComponent.body.corePosition - footPositionFromAuthority;
                force.y = 0f;
                if (force.sqrMagnitude < 0.001f)
                {
                    force = transform.forward;
                }
                force.Normalize();

                Vector3 knockback = force * Mathf.Max(0f, Config.SmashForce.Value) + Vector3.up * 5f;
                Vector3 startPosition = healthComponent.body.corePosition;
                knockbackStartPositions[healthComponent.body] = startPosition;
                healthComponent.TakeDamageForce(knockback, true, true);
                CharacterMotor motor = healthComponent.body.characterMotor;
                Rigidbody body = healthComponent.body.rigidbody;
                float speed = motor ? motor.velocity.magnitude : body ? body.velocity.magnitude : 0f;
                EnforcerAltsPlugin.DebugLog($"Smash knockback applied: enemy={healthComponent.body.name} force={knockback.magnitude:0.0} "
                    + $"speedAfterForce={speed:0.00} motor={motor != null} rigidbody={body != null} start={startPosition:0.00}");
            }

            EnforcerAltsPlugin.DebugLog($"Focus laser rally smash: damage={Config.SmashDamage.Value * 100f:0}% "
                + $"radius={radius:0.0}m affected={hit.Count} slow=80% force={Config.SmashForce.Value:0}");
        }

        /// <summary>
        /// Logs the distance between each stored start and the body's current core position,
        /// skipping bodies destroyed since the push. Clearing afterwards keeps a later call from
        /// logging the same bodies twice.
        /// </summary>
        private void LogKnockbackResults()
        {
            foreach (KeyValuePair<CharacterBody, Vector3> item in knockbackStartPositions)
            {
                CharacterBody body = item.Key;
                if (!body)
                {
                    continue;
                }

                Vector3 end = body.corePosition;
                float moved = Vector3.Distance(item.Value, end);
                EnforcerAltsPlugin.DebugLog($"Smash knockback result: enemy={body.name} moved={moved:0.00}m "
                    + $"start={item.Value:0.00} end={end:0.00}");
            }

            knockbackStartPositions.Clear();
        }

        /// <summary>
        /// Only interrupts of PrioritySkill or higher can cut the landing short.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.PrioritySkill;
        }
    }
}
