/*
 * Fires one Breacher slug per state entry on the authority. The shot aims from the muzzle toward
 * whatever the camera ray hits, so it converges on the crosshair. The projectile is launched with
 * the static firing flag raised, which lets the plugin's init hook turn it into a piercing slug.
 * Without a prefab it falls back to a piercing hitscan bullet. Both paths share a forced-crit rule
 * kept on a BreacherSlugTracker component on the body. The state returns to main after a delay
 * scaled by attack speed.
 */
using System.Linq;
using BepInEx.Logging;
using EntityStates;
using EntityStates.Enforcer;
using R2API;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace EnforcerAlts.States
{
    public class BreacherSlug : BaseSkillState
    {
        /// <summary>
        /// Config interval divided by attack speed; for example, 0.5 s at 2× attack speed gives
        /// 0.25 s.
        /// </summary>
        float interval;
        /// <summary>
        /// Keeps Fire to one shot per state instance.
        /// </summary>
        bool fired;
        /// <summary>
        /// Static and shared by every instance; true only for the span around FireProjectile in
        /// Fire.
        /// </summary>
        public static bool firing = false;
        public static GameObject projectilePrefab;

        public override void OnEnter()
        {
            base.OnEnter();
            interval = Core.Config.SlugInterval.Value / attackSpeedStat;
            // Only the authority fires; other copies of the state only wait out the interval.
            if (base.isAuthority)
            {
                Fire();
            }
        }

        void Fire()
        {
            if (fired) return;
            fired = true;
            Util.PlaySound("Play_Char_Enforcer_ClusterGrenade_Fire", base.gameObject);

            // Determine hit point via ray cast (shotgun-style aim origin)
            Ray aim = base.GetAimRay();
            Transform muzzle = base.FindModelChild("MuzzleGun");
            Vector3 origin = muzzle ? muzzle.position : aim.origin;
            // Defaults to a point 1000 m along the aim ray. A world or precise-hurtbox hit
            // replaces it, and the direction is then taken from the muzzle to that point.
            Vector3 target = aim.origin + aim.direction * 1000f;
            if (Util.CharacterRaycast(base.gameObject, aim, out var hit, 1000f, LayerIndex.world.mask | LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Ignore))
            {
                target = hit.point;
            }

            Vector3 direction = (target - origin).normalized;

            // Reassigned on every shot; the load fallback runs only when EnforcerAssets has no
            // slug prefab.
            projectilePrefab = Core.EnforcerAssets.SlugProjectilePrefab;
            if (!projectilePrefab)
            {
                projectilePrefab = Core.EnforcerAssets.TryLoad("RoR2/DLC4/Enforcer/EnforcerGrenadeArcProjectile.prefab");
            }
            EnforcerAltsPlugin.DebugLog("Slug prefab: " + (projectilePrefab ? projectilePrefab.name : "null"));
            if (!projectilePrefab)
            {
                EnforcerAltsPlugin.DebugLogWarning("BreacherSlug: projectile prefab null, falling back to hitscan");
                Hitscan(aim, direction);
                return;
            }
            var primary = base.characterBody && base.characterBody.skillLocator ? base.characterBody.skillLocator.primary : null;
            var tracker = base.characterBody ? base.characterBody.GetComponent<BreacherSlugTracker>() : null;
            if (!tracker && base.characterBody)
            {
                tracker = base.characterBody.gameObject.AddComponent<BreacherSlugTracker>();
            }
            // Stock is read as it stands here. For example, with 4 max stock, a shot that sees 4
            // sets the flag. A later shot that sees 1 or less while the flag is set is a
            // guaranteed crit and clears the flag.
            if (primary && tracker && primary.stock >= primary.maxStock)
            {
                tracker.fullyCharged = true;
            }
            bool firstShotCrit = tracker && tracker.fullyCharged && primary && primary.stock <= 1;
            if (firstShotCrit)
            {
                tracker.fullyCharged = false;
            }

            // Flag so the spawned projectile is configured as a piercing slug
            firing = true;
            ProjectileManager.instance.FireProjectile(new FireProjectileInfo
            {
                projectilePrefab = projectilePrefab,
                position = origin,
                rotation = Quaternion.LookRotation(direction),
                owner = base.gameObject,
                damage = this.damageStat * Core.Config.SlugDamage.Value,
                force = Core.Config.SlugForce.Value,
                crit = base.RollCrit() || firstShotCrit,
                damageTypeOverride = new DamageTypeCombo(DamageType.Generic, (DamageTypeExtended)0, DamageSource.Primary)
            });

            // Fire a tracer visual from the muzzle along the shot direction
            var tracer = Core.EnforcerAssets.TryLoad("RoR2/DLC4/Enforcer/EnforcerRiotShotgunTracerSlug.prefab");
            if (tracer)
            {
                 // Visual only: the tracer always runs 100 m from the muzzle along the shot
                 // direction, whatever the hit distance.
                 EffectData effect = new EffectData
                {
                    origin = origin + direction * 100f,
                    start = origin,
                    scale = 1.0f
                };
                EffectManager.SpawnEffect(tracer, effect, true);
            }
            firing = false;
        }

        /// <summary>
        /// Repeats the tracker and crit rule from Fire, then fires one 200 m, 0.55 m-radius bullet
        /// with no spread and no falloff. Only the world mask stops the bullet.
        /// </summary>
        void Hitscan(Ray aim, Vector3 dir)
        {
            // Hitscan fallback: pierces enemies, stops at terrain
            Transform muzzle = base.FindModelChild("MuzzleGun");
            Vector3 originFallback = muzzle ? muzzle.position : aim.origin;
            var primary = base.characterBody && base.characterBody.skillLocator ? base.characterBody.skillLocator.primary : null;
            var tracker = base.characterBody ? base.characterBody.GetComponent<BreacherSlugTracker>() : null;
            if (!tracker && base.characterBody)
            {
                tracker = base.characterBody.gameObject.AddComponent<BreacherSlugTracker>();
            }
            if (primary && tracker && primary.stock >= primary.maxStock)
            {
                tracker.fullyCharged = true;
            }
            bool firstShotCrit = tracker && tracker.fullyCharged && primary && primary.stock <= 1;
            if (firstShotCrit)
            {
                tracker.fullyCharged = false;
            }
            var bullet = new BulletAttack {
                owner = base.gameObject,
                weapon = null,
                aimVector = dir,
                origin = originFallback,
                damage = this.damageStat * Core.Config.SlugDamage.Value,
                bulletCount = 1,
                maxDistance = 200f,
                radius = 0.55f,
                procCoefficient = 1f,
                falloffModel = BulletAttack.FalloffModel.None,
                stopperMask = LayerIndex.world.mask,
                minSpread = 0f,
                maxSpread = 0f,
                force = Core.Config.SlugForce.Value,
                isCrit = base.RollCrit() || firstShotCrit,
                hitCallback = PierceHit
            };
            bullet.damageType.damageSource = DamageSource.Primary;
            bullet.Fire();
        }

        /// <summary>
        /// Each entity along the ray gets the default hit handling at full, undiminished damage.
        /// </summary>
        bool PierceHit(BulletAttack attack, ref BulletAttack.BulletHit hit)
        {
            EnforcerAltsPlugin.DebugLog("BreacherSlug hit: " + hit.entityObject?.name);
            BulletAttack.defaultHitCallback(attack, ref hit);
            return true; // pierce; terrain stops the bullet via the stopper mask
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Only the authority advances the state machine, once the attack-speed-scaled interval
            // has passed.
            if (base.fixedAge >= interval && base.isAuthority)
            {
                outer.SetNextStateToMain();
            }
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.PrioritySkill;
        }
    }

    /// <summary>
    /// Kept on the body rather than in the state, because each BreacherSlug entry starts with fresh
    /// fields; it is added on first use by either fire path.
    /// </summary>
    public class BreacherSlugTracker : MonoBehaviour
    {
        /// <summary>
        /// Set when a shot sees full primary stock and cleared when that charge yields its forced
        /// crit.
        /// </summary>
        public bool fullyCharged = false;
    }
}
