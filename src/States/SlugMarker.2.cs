/*
 * A trigger on a projectile that damages each living body at most once, skipping the owner and its
 * allies, with values taken from the projectile's ProjectileDamage and ProjectileController. It
 * destroys the projectile on touching any other collider outside the entity, projectile and
 * trigger-zone layers. Start applies the scale field to the object.
 */
using RoR2;
using RoR2.Projectile;
using System.Collections.Generic;
using UnityEngine;

namespace EnforcerAlts.States
{
    public class SlugMarker : MonoBehaviour
    {
        /// <summary>
        /// Health components already seen; because it is a set, each body is handled once for the
        /// projectile's whole life, even when it has several hurtboxes.
        /// </summary>
        public readonly HashSet<HealthComponent> hitBodies = new();
        /// <summary>
        /// Applied uniformly in Start, so it has to be set before Start runs.
        /// </summary>
        public float scale = 1f;

        private void Start()
        {
            transform.localScale = Vector3.one * scale;
        }

        private void OnTriggerEnter(Collider collider)
        {
            // Damage and destruction happen only on the server.
            if (!UnityEngine.Networking.NetworkServer.active || !collider)
                return;
            var hurtBox = collider.GetComponent<HurtBox>();
            var controller = GetComponent<ProjectileController>();
            var dmg = GetComponent<ProjectileDamage>();
            if (hurtBox && hurtBox.healthComponent && hurtBox.healthComponent.alive)
            {
                // Add fails on a repeat, so several hurtboxes of one body deal damage only once.
                // The owner and its allies are recorded here too, and then skipped.
                if (!hitBodies.Add(hurtBox.healthComponent))
                    return;
                var owner = controller && controller.owner ? controller.owner.GetComponent<CharacterBody>() : null;
                if (owner && owner.gameObject == hurtBox.healthComponent.gameObject)
                    return;
                // Allies of the owner are skipped too.
                var victimTeam = hurtBox.healthComponent.body ? hurtBox.healthComponent.body.teamComponent : null;
                if (owner && owner.teamComponent && victimTeam && victimTeam.teamIndex == owner.teamComponent.teamIndex)
                    return;
                // Damage, crit and damage type come from ProjectileDamage, with zero damage
                // without it. Force pushes along the projectile's forward direction, and the proc
                // coefficient falls back to 1 without a controller.
                var info = new DamageInfo
                {
                    attacker = controller && controller.owner ? controller.owner : null,
                    inflictor = gameObject,
                    position = collider.ClosestPoint(transform.position),
                    damage = dmg ? dmg.damage : 0,
                    crit = dmg && dmg.crit,
                    force = (dmg ? dmg.force : 0) * transform.forward,
                    procChainMask = controller ? controller.procChainMask : default,
                    procCoefficient = controller ? controller.procCoefficient : 1,
                    damageType = dmg ? dmg.damageType : default
                };
                hurtBox.healthComponent.TakeDamage(info);
                // After TakeDamage, the global on-hit handlers run with the same DamageInfo and
                // the victim's object.
                GlobalEventManager.instance.OnHitEnemy(info, hurtBox.healthComponent.gameObject);
                GlobalEventManager.instance.OnHitAll(info, hurtBox.healthComponent.gameObject);
                return;
            }
            // A collider under a hurtbox that failed the checks above, such as a dead body's, does
            // not stop the projectile.
            if (collider.GetComponentInParent<HurtBox>())
                return;
            var layer = collider.gameObject.layer;
            // Other projectiles, trigger zones and precise entity colliders pass through, so only
            // the remaining colliders, such as world geometry, destroy the projectile.
            if (layer == LayerIndex.entityPrecise.intVal || layer == LayerIndex.projectile.intVal ||
                layer == LayerIndex.triggerZone.intVal)
                return;
            UnityEngine.Object.Destroy(gameObject);
        }
    }
}
