/*
 * Flies a thrown node in an arc toward a target point and, on the server, turns it into a
 * containment field at the first of four events: a collision, getting near the target, passing 1.2
 * seconds, or slowing almost to a stop. Start gives the Rigidbody a launch velocity under gravity,
 * CreateField drops the chosen point onto the ground, and the created flag keeps a second field
 * from being spawned.
 */
using EnforcerAlts.Core;
using R2API;
using RoR2;
using System;
using UnityEngine;
using UnityEngine.Networking;

namespace EnforcerAlts.States
{
    public class ContainmentNode : MonoBehaviour
    {
        public GameObject owner;
        public TeamIndex ownerTeam;
        public float speed = 35;
        public float radius;
        public float expansionTime;
        public float duration;
        public float weakenDuration;
        public Vector3 target;
        private float age;
        private bool created;
        private Rigidbody body;

        private void Awake()
        {
            body = GetComponent<Rigidbody>();
        }

        private void Start()
        {
            if (body)
            {
                body.useGravity = true;
                var delta = target - transform.position;
                var flat = new Vector3(delta.x, 0, delta.z);
                // Flight time is horizontal distance divided by speed, clamped between 0.3 and 1.2
                // seconds, so 21 units at speed 35 gives 0.6; Max(1, speed) keeps a zero speed
                // from dividing by zero.
                var time = Mathf.Clamp(flat.magnitude / Mathf.Max(1, speed), 0.3f, 1.2f);
                var velocity = flat / time;
                // Solves delta.y = vy*t + 0.5*g*t*t for vy, so the node reaches the target height
                // at time t; with t 0.6, no height change and gravity -9.81, vy is about 2.94.
                velocity.y = (delta.y - 0.5f * Physics.gravity.y * time * time) / time;
                body.velocity = velocity;
            }
            var ghost = LegacyResourcesAPI.Load<GameObject>("RoR2/Base/Engi/EngiGrenadeGhost.prefab");
            if (ghost)
            {
                var mesh = UnityEngine.Object.Instantiate(ghost, transform);
                mesh.transform.localPosition = Vector3.zero;
                mesh.transform.localScale = Vector3.one;
            }
            EnforcerAltsPlugin.DebugLog($"ContainmentNode start: speed={speed} target={target}");
        }

        private void FixedUpdate()
        {
            if (!NetworkServer.active || created)
                return;
            age += Time.fixedDeltaTime;
            var distance = Vector3.Distance(transform.position, target);
            // The 1.2 second cap equals the longest flight time set in Start; the distance test
            // allows one tick of travel plus one unit, and here the field forms at the target
            // itself.
            if (age > 1.2f || distance <= speed * Time.fixedDeltaTime + 1)
            {
                EnforcerAltsPlugin.DebugLog("ContainmentNode reaching target, creating field");
                created = true;
                CreateField(target);
                UnityEngine.Object.Destroy(gameObject);
                return;
            }
            // A squared speed below 4 means under 2 units per second; the field then forms where
            // the node has stopped instead of at the target.
            if (body && body.velocity.sqrMagnitude < 4)
            {
                EnforcerAltsPlugin.DebugLog("ContainmentNode slow, creating field");
                created = true;
                CreateField(transform.position);
                UnityEngine.Object.Destroy(gameObject);
            }
        }

        private void OnCollisionEnter(Collision collision)
        {
            if (created || !NetworkServer.active)
                return;
            created = true;
            CreateField(transform.position);
            UnityEngine.Object.Destroy(gameObject);
        }

        private void CreateField(Vector3 point)
        {
            // Casts down from 5 units above over 20, finding ground up to 15 below; on a miss the
            // point is used as it is.
            if (UnityEngine.Physics.Raycast(point + Vector3.up * 5, Vector3.down, out var hit, 20,
                LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                point = hit.point;
            ContainmentFieldController.SpawnField(point, owner, ownerTeam, radius, expansionTime, duration);
        }
    }
}
