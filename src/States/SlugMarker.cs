/*
 * Drives a slug projectile after it spawns: it scales the object and its ghost, adds extra gravity
 * each physics tick, and on the server damages enemies it overlaps. Both the per-tick overlap
 * query and trigger events go through TryHitEnemy. TryHitEnemy keeps a per-target cooldown, spares
 * the owner's team and compounds damage after every hit. Trigger contacts that are not entities,
 * projectiles or trigger zones spawn an impact effect and reflect the slug off the surface.
 */
using EnforcerAlts.Core;
using RoR2;
using RoR2.Projectile;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace EnforcerAlts.States
{
    public class SlugMarker : MonoBehaviour
    {
        /// <summary>
        /// Holds the earliest Time.time at which each target may be damaged again.
        /// </summary>
        private readonly Dictionary<HealthComponent, float> nextHitTimes = new Dictionary<HealthComponent, float>();
        private int hitCount;
        private int instanceId;
        private float baseDamage;
        private float currentDamage;
        private ProjectileDamage projectileDamage;
        private ProjectileController controller;
        private Rigidbody rigidbody;
        private Transform ghostTransform;
        private Collider hitCollider;
        private float nextBounceTime;
        private Vector3 previousPosition;
        private static GameObject impactEffectPrefab;
        /// <summary>
        /// This is public so a spawner can set it before Start reads it; the final size is scale ×
        /// SlugSizeMultiplier.
        /// </summary>
        public float scale = 1f;
        private float currentSize = 1f;
        /// <summary>
        /// Taken from the ghost prefab so the ghost is sized from its original scale instead of
        /// compounding on its current one.
        /// </summary>
        private Vector3 ghostBaseScale = Vector3.one;

        private void Start()
        {
            instanceId = GetInstanceID();
            previousPosition = transform.position;
            controller = GetComponent<ProjectileController>();
            rigidbody = GetComponent<Rigidbody>();
            projectileDamage = GetComponent<ProjectileDamage>();
            hitCollider = GetComponent<Collider>();
            if (projectileDamage)
            {
                baseDamage = projectileDamage.damage;
                currentDamage = baseDamage;
            }
            CacheGhost();
            // The size multiplier has a 0.01 floor. Scale 1 with a multiplier of 1.5 gives a size
            // of 1.5 on both the slug and its ghost.
            currentSize = scale * Mathf.Max(0.01f, Config.SlugSizeMultiplier.Value);
            transform.localScale = Vector3.one * currentSize;
            if (ghostTransform)
            {
                ghostTransform.localScale = ghostBaseScale * currentSize;
            }
            EnforcerAltsPlugin.DebugLog($"Slug #{instanceId} spawn size={currentSize:0.00} ghost={(ghostTransform ? ghostTransform.name : "null")} "
                + $"ghostScale={(ghostTransform ? ghostTransform.localScale.x : 0f):0.00} damage={baseDamage:0.0} hitbox={DescribeHitbox()}");
        }

        private void CacheGhost()
        {
            // Does nothing if a ghost is already cached or the controller has none; in that case
            // the ghost keeps its own scale.
            if (ghostTransform || !controller || !controller.ghost)
            {
                return;
            }

            ghostTransform = controller.ghost.transform;
            GameObject ghostPrefab = EnforcerAssets.GetGhostPrefab(controller);
            ghostBaseScale = ghostPrefab ? ghostPrefab.transform.localScale : Vector3.one;
        }

        private void FixedUpdate()
        {
            if (rigidbody)
            {
                // The gravity scale is clamped to 0–1 and the result is added to velocity each
                // tick, so 0.5 adds half of Physics.gravity per second.
                rigidbody.velocity += Physics.gravity * Mathf.Clamp01(Config.SlugGravityScale.Value) * Time.fixedDeltaTime;
            }

            if (NetworkServer.active)
            {
                CheckEnemyHits();
            }

            // This is recorded before Unity's physics step moves the body, so trigger callbacks in
            // that step see the position from before the move. BounceOffSurface casts from it.
            previousPosition = transform.position;
        }

        private string DescribeHitbox()
        {
            if (hitCollider is BoxCollider box)
            {
                return $"box {box.size.x * currentSize:0.00}x{box.size.y * currentSize:0.00}x{box.size.z * currentSize:0.00}";
            }
            if (hitCollider is SphereCollider sphere)
            {
                return $"sphere r={sphere.radius * currentSize:0.00}";
            }
            return "none";
        }

        private void CheckEnemyHits()
        {
            Collider[] colliders;
            // The overlap uses the slug's own collider shape. Box half extents and the sphere
            // radius scale with the slug's size, and TransformPoint places the centre in world
            // space. Any other collider type skips the query.
            if (hitCollider is BoxCollider box)
            {
                Vector3 center = transform.TransformPoint(box.center);
                Vector3 halfExtents = Vector3.Scale(box.size * 0.5f, transform.localScale);
                colliders = Physics.OverlapBox(center, halfExtents, transform.rotation, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide);
            }
            else if (hitCollider is SphereCollider sphere)
            {
                Vector3 center = transform.TransformPoint(sphere.center);
                colliders = Physics.OverlapSphere(center, sphere.radius * currentSize, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide);
            }
            else
            {
                return;
            }

            for (int i = 0; i < colliders.Length; i++)
            {
                TryHitEnemy(colliders[i]);
            }
        }

        private void OnTriggerEnter(Collider collider)
        {
            if (!NetworkServer.active || !collider)
            {
                return;
            }

            // A true result means the collider belonged to a live entity that was hit, is on
            // cooldown or is friendly, so no bounce happens.
            if (TryHitEnemy(collider))
            {
                return;
            }

            // Hurtboxes whose entity is dead or has no health component return false from
            // TryHitEnemy; this check keeps them from bouncing the slug.
            if (collider.GetComponentInParent<HurtBox>())
            {
                return;
            }

            int layerIndex = collider.gameObject.layer;
            // Colliders on the entity, projectile and trigger-zone layers are ignored; anything
            // else counts as a surface.
            if (layerIndex == LayerIndex.entityPrecise.intVal || layerIndex == LayerIndex.projectile.intVal || layerIndex == LayerIndex.triggerZone.intVal)
            {
                return;
            }

            if (!impactEffectPrefab)
            {
                impactEffectPrefab = EnforcerAssets.ShotgunHitEffectPrefab;
            }
            if (impactEffectPrefab)
            {
                EffectManager.SimpleImpactEffect(impactEffectPrefab, collider.bounds.ClosestPoint(transform.position), -transform.forward, true);
            }
            EnforcerAltsPlugin.DebugLog($"Slug #{instanceId} surface impact");
            BounceOffSurface(collider);
        }

        private void BounceOffSurface(Collider collider)
        {
            if (!rigidbody || Time.time < nextBounceTime)
            {
                return;
            }

            // Further bounce calls are ignored for 0.1 s, so surface triggers in quick succession
            // reflect the slug only once.
            nextBounceTime = Time.time + 0.10f;
            Vector3 velocity = rigidbody.velocity;
            Vector3 direction = velocity.sqrMagnitude > 0.01f ? velocity.normalized : transform.forward;
            // The ray starts at last tick's position and reaches the distance moved plus 1, to
            // find the world surface crossed this tick and its normal.
            float travel = Vector3.Distance(previousPosition, transform.position) + 1f;

            Vector3 normal;
            Vector3 point;
            if (Physics.Raycast(previousPosition, direction, out RaycastHit hit, travel,
                LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            {
                normal = hit.normal;
                point = hit.point;
            }
            else
            {
                // The fallback normal points from the closest point on the collider's bounds to
                // the slug, or straight up if the slug sits at that point.
                point = collider.bounds.ClosestPoint(transform.position);
                normal = transform.position - point;
                if (normal.sqrMagnitude < 0.001f)
                {
                    normal = Vector3.up;
                }
                normal.Normalize();
            }

            // The reflection keeps 75% of the speed: velocity (0, -20, 10) off a floor with an
            // upward normal becomes (0, 15, 7.5). Surfaces facing mostly upward force at least 8
            // units of upward speed.
            Vector3 reflected = Vector3.Reflect(velocity, normal) * 0.75f;
            if (normal.y > 0.5f)
            {
                reflected.y = Mathf.Max(reflected.y, 8f);
            }

            rigidbody.velocity = reflected;
            if (reflected.sqrMagnitude > 0.01f)
            {
                transform.rotation = Quaternion.LookRotation(reflected.normalized, Vector3.up);
            }

            // Moves the slug off the surface by 0.1 plus the sphere radius, or plus a quarter of
            // the box diagonal, both scaled, so the next tick does not start inside it.
            float offset = 0.1f;
            if (hitCollider is SphereCollider sphere)
            {
                offset += sphere.radius * currentSize;
            }
            else if (hitCollider is BoxCollider box)
            {
                offset += box.size.magnitude * currentSize * 0.25f;
            }
            transform.position = point + normal * offset;

            EnforcerAltsPlugin.DebugLog($"Slug #{instanceId} bounced normal={normal:0.00} speed={reflected.magnitude:0.0}");
        }

        private bool TryHitEnemy(Collider collider)
        {
            HurtBox hurtBox = collider.GetComponent<HurtBox>();
            // A collider with no hurtbox on it or its parents, or a dead target, returns false, so
            // OnTriggerEnter can treat it as a surface.
            if (!hurtBox && collider)
            {
                hurtBox = collider.GetComponentInParent<HurtBox>();
            }
            HealthComponent healthComponent = hurtBox ? hurtBox.healthComponent : null;
            if (!healthComponent || !healthComponent.alive)
            {
                return false;
            }

            float nextAllowedHit;
            if (nextHitTimes.TryGetValue(healthComponent, out nextAllowedHit) && Time.time < nextAllowedHit)
            {
                return true;
            }

            CharacterBody ownerBody = controller && controller.owner ? controller.owner.GetComponent<CharacterBody>() : null;
            TeamComponent targetTeam = healthComponent.body ? healthComponent.body.teamComponent : null;
            if (ownerBody && (ownerBody.gameObject == healthComponent.gameObject
                || ownerBody.teamComponent && targetTeam && targetTeam.teamIndex == ownerBody.teamComponent.teamIndex))
            {
                // The owner and its allies are neither damaged nor bounced off.
                return true;
            }

            // The per-target cooldown has a 0.05 s floor. With an interval of 0.25 s, the same
            // enemy takes damage at most four times per second.
            nextHitTimes[healthComponent] = Time.time + Mathf.Max(0.05f, Config.SlugHitInterval.Value);
            hitCount++;

            DamageInfo damageInfo = new DamageInfo
            {
                attacker = controller && controller.owner ? controller.owner : null,
                inflictor = gameObject,
                position = collider.bounds.ClosestPoint(transform.position),
                damage = currentDamage,
                crit = projectileDamage && projectileDamage.crit,
                procChainMask = controller ? controller.procChainMask : default,
                procCoefficient = controller ? controller.procCoefficient : 1f,
                force = (projectileDamage ? projectileDamage.force : 0f) * transform.forward,
                damageType = projectileDamage ? projectileDamage.damageType : DamageTypeCombo.Generic
            };
            healthComponent.TakeDamage(damageInfo);
            // Reporting the hit to GlobalEventManager lets on-hit and hit-all effects run as they
            // would for a standard hit.
            GlobalEventManager.instance.OnHitEnemy(damageInfo, healthComponent.gameObject);
            GlobalEventManager.instance.OnHitAll(damageInfo, healthComponent.gameObject);
            if (!impactEffectPrefab)
            {
                impactEffectPrefab = EnforcerAssets.ShotgunHitEffectPrefab;
            }
            if (impactEffectPrefab)
            {
                EffectManager.SimpleImpactEffect(impactEffectPrefab, damageInfo.position, -transform.forward, true);
            }
            // Damage compounds after each hit, whichever the target: growth 0.2 turns 10 into 12,
            // then 14.4. Writing it back keeps ProjectileDamage in step for anything else that
            // reads it.
            currentDamage *= 1f + Mathf.Max(0f, Config.SlugDamageGrowthPerHit.Value);
            if (projectileDamage)
            {
                projectileDamage.damage = currentDamage;
            }
            EnforcerAltsPlugin.DebugLog($"Slug #{instanceId} enemy hit: {healthComponent.name} damage={damageInfo.damage:0.0} nextDamage={currentDamage:0.0} size={currentSize:0.00}");
            return true;
        }

        private void OnDestroy()
        {
            // hitCount counts only damaging hits, not cooldown or friendly contacts.
            EnforcerAltsPlugin.DebugLog($"Slug #{instanceId} destroyed size={currentSize:0.00} damageHits={hitCount}");
        }
    }
}
