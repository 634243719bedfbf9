/*
 * Server-side projectile that carries a containment field to a target point. Start gives its
 * rigidbody a ballistic velocity and attaches an Engi grenade ghost as a visual child. FixedUpdate
 * and OnCollisionEnter then race to spawn the field, and the created flag lets only the first
 * trigger through before the object destroys itself.
 */
using EntityStates.Engi;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace EnforcerAlts.States
{
    // Engi grenade ghost launched in an arc toward a target point.
    // On landing, contact or timeout it creates the containment field.
    public class ContainmentNode : MonoBehaviour
    {
        public GameObject owner;
        public TeamIndex ownerTeam;
        public float radius;
        public float expansionTime;
        public float duration;
        public float weakenDuration;
        public float speed = 35f;
        public Vector3 target;
        private float age;
        /// <summary>
        /// Guards against spawning twice when a collision and a FixedUpdate trigger land in the
        /// same step.
        /// </summary>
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
                Vector3 delta = target - transform.position;
                Vector3 horizontal = new Vector3(delta.x, 0f, delta.z);
                // Flight time is horizontal distance over speed, clamped to 0.3–1.2s; the vertical
                // component then solves dy = vy·t + ½g·t². Example: 35 units flat at speed 35 with
                // gravity -30 gives t = 1 and vy = 15.
                float estimatedTime = Mathf.Clamp(horizontal.magnitude / Mathf.Max(1f, speed), 0.3f, 1.2f);
                Vector3 velocity = horizontal / estimatedTime;
                velocity.y = (delta.y - 0.5f * Physics.gravity.y * estimatedTime * estimatedTime) / estimatedTime;
                body.velocity = velocity;
            }

            GameObject ghostPrefab = LegacyResourcesAPI.Load<GameObject>("RoR2/Base/Engi/EngiGrenadeGhost.prefab");
            if (ghostPrefab)
            {
                GameObject ghost = UnityEngine.Object.Instantiate(ghostPrefab, transform);
                ghost.transform.localPosition = Vector3.zero;
                ghost.transform.localScale = Vector3.one;
            }
            EnforcerAltsPlugin.DebugLog($"ContainmentNode start: speed={speed} target={target}");
        }

        private void FixedUpdate()
        {
            if (!NetworkServer.active || created)
            {
                return;
            }

            age += Time.fixedDeltaTime;
            float distance = Vector3.Distance(transform.position, target);
            // Times out at 1.2s, the longest planned flight, or fires within one step of travel
            // plus one unit of the target; at speed 35 and a 0.02s step that is 1.7 units, and the
            // field then goes at the target rather than the current position.
            if (age > 1.2f || distance <= speed * Time.fixedDeltaTime + 1f)
            {
                EnforcerAltsPlugin.DebugLog("ContainmentNode reaching target, creating field");
                created = true;
                CreateField(target);
                Destroy(gameObject);
                return;
            }

            // Below 2 units per second the node is treated as stopped and the field is placed
            // where it rests.
            if (body && body.velocity.sqrMagnitude < 4f)
            {
                EnforcerAltsPlugin.DebugLog("ContainmentNode slow, creating field");
                created = true;
                CreateField(transform.position);
                Destroy(gameObject);
            }
        }

        private void OnCollisionEnter(Collision collision)
        {
            if (created || !NetworkServer.active)
            {
                return;
            }

            created = true;
            CreateField(transform.position);
            Destroy(gameObject);
        }

        private void CreateField(Vector3 point)
        {
            // Snaps to ground found between 5 units above and 15 below the point; SpawnField then
            // snaps again with its own longer cast.
            if (Physics.Raycast(point + Vector3.up * 5f, Vector3.down, out RaycastHit hit, 20f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            {
                point = hit.point;
            }

            ContainmentFieldController.SpawnField(point, owner, ownerTeam, radius, expansionTime, duration);
        }
    }
}
