/*
 * Server-side skill state that throws a containment node toward a ground point. OnEnter picks a
 * target from the aim ray, clamps it to 35 m horizontally and snaps it to the ground. On first use
 * it builds a network-registered node prefab. It then spawns a node at the body with the owner,
 * team, config field values, target and a speed of 40. The state itself ends after 0.6 s on the
 * authority.
 */
using BepInEx.Logging;
using EntityStates;
using EntityStates.Enforcer;
using R2API;
using RoR2;
using RoR2.Networking;
using UnityEngine;
using UnityEngine.Networking;

namespace EnforcerAlts.States
{
    public class ContainmentDeploy : BaseSkillState
    {
        private static GameObject nodePrefab;

        public override void OnEnter()
        {
            base.OnEnter();
            // Non-server copies return here but still run FixedUpdate, so their state timing
            // matches the server's.
            if (!NetworkServer.active || !base.characterBody) return; // server authoritative
            EnforcerAltsPlugin.DebugLog("ContainmentDeploy used");

            // Decide target point: prioritize cursor hit; fallback to aim direction up to 35m
            Ray aimRay = base.GetAimRay();
            Vector3 target;
            // A world hit within 60 m is used as is. On a miss, the point 35 m along the aim is
            // dropped from 30 m above onto ground up to 60 m down, or kept in mid-air if nothing
            // is found.
            if (Physics.Raycast(aimRay, out var hit, 60f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            {
                target = hit.point;
            }
            else
            {
                Vector3 fallback = aimRay.GetPoint(35f);
                if (Physics.Raycast(fallback + Vector3.up * 30f, Vector3.down, out var ground, 60f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                {
                    target = ground.point;
                }
                else
                {
                    target = fallback;
                }
            }
            // Only horizontal distance is clamped and height is kept; for example, a target 50 m
            // east and 10 m up becomes 35 m east and 10 m up.
            Vector3 dist = target - characterBody.corePosition;
            Vector3 horizDist = new Vector3(dist.x, 0f, dist.z);
            if (horizDist.magnitude > 35f)
            {
                Vector3 clamped = horizDist.normalized * 35f;
                target = new Vector3(characterBody.corePosition.x + clamped.x, target.y, characterBody.corePosition.z + clamped.z);
            }
            // Snap down to ground to avoid ceiling/air targets
            if (Physics.Raycast(target + Vector3.up * 20f, Vector3.down, out var snap, 40f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            {
                target = snap.point;
            }

            if (!nodePrefab)
            {
                // Built once, inactive, and registered as a network prefab, so that clients can
                // create the node the server spawns.
                var template = new GameObject("ContainmentNode");
                template.SetActive(false);
                template.layer = LayerIndex.projectile.intVal;
                template.AddComponent<NetworkIdentity>();
                template.AddComponent<NetworkTransform>();
                var rb = template.AddComponent<Rigidbody>();
                rb.isKinematic = false;
                rb.useGravity = true;
                rb.drag = 0f;
                rb.collisionDetectionMode = CollisionDetectionMode.Continuous;
                var col = template.AddComponent<SphereCollider>();
                col.radius = 0.5f;
                template.AddComponent<ContainmentNode>();
                // The clone is registered for networking; the inactive template is destroyed once
                // it has been copied.
                nodePrefab = PrefabAPI.InstantiateClone(template, "ContainmentNode", true);
                nodePrefab.SetActive(true);
                UnityEngine.Object.Destroy(template);
            }
            // Every field below is set before NetworkServer.Spawn, so the node is configured when
            // it is spawned.
            var go = UnityEngine.Object.Instantiate(nodePrefab, base.characterBody.corePosition, Quaternion.identity);
            var node = go.GetComponent<ContainmentNode>();
            node.owner = base.characterBody.gameObject;
            node.ownerTeam = base.characterBody.teamComponent.teamIndex;
            node.radius = Core.Config.FieldRadius.Value;
            node.expansionTime = Core.Config.FieldExpansionTime.Value;
            node.duration = Core.Config.FieldDuration.Value;
            node.weakenDuration = Core.Config.FieldWeakenDuration.Value;
            node.target = target;
            node.speed = 40f;

            NetworkServer.Spawn(go);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Short carrier time, then hand off
            if (base.fixedAge >= 0.6f && base.isAuthority)
            {
                outer.SetNextStateToMain();
            }
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.Skill;
        }
    }
}
