// Stand-in for the engine's physics (UnityEngine.PhysicsModule): sphere and box colliders,
// rigidbodies that move by their velocity (and gravity), raycasts, overlap queries, trigger and
// collision messages. Plain shapes only; no rotation dynamics.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum CollisionDetectionMode { Discrete, Continuous }
    public enum ForceMode { Force, Impulse, VelocityChange }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
    }

    public class Collision
    {
        public Collider collider;
        public Vector3 relativeVelocity;
    }

    public abstract class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        public abstract Bounds bounds { get; }
        public abstract Vector3 ClosestPoint(Vector3 p);
        internal abstract bool Raycast(Ray ray, float maxDistance, out RaycastHit hit);
        internal bool Live => this && enabled && gameObject.activeInHierarchy;
    }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        internal Vector3 WorldCenter => transform.TransformPoint(center);
        internal float WorldRadius
        {
            get { Vector3 s = transform.lossyScale; return radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z))); }
        }
        public override Bounds bounds => new Bounds(WorldCenter, Vector3.one * 2f * WorldRadius);
        public override Vector3 ClosestPoint(Vector3 p)
        {
            Vector3 d = p - WorldCenter;
            return d.magnitude <= WorldRadius ? p : WorldCenter + d.normalized * WorldRadius;
        }
        internal override bool Raycast(Ray ray, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            Vector3 oc = ray.origin - WorldCenter;
            float b = Vector3.Dot(oc, ray.direction), c = oc.sqrMagnitude - WorldRadius * WorldRadius;
            if (c > 0f && b > 0f) return false;
            float disc = b * b - c;
            if (disc < 0f) return false;
            // A ray that starts inside the sphere hits it at distance 0 with the normal facing
            // back along the ray. Unity's raycasts do not detect colliders that contain the ray's
            // origin.
            float t = Mathf.Max(0f, -b - Mathf.Sqrt(disc));
            if (t > maxDistance) return false;
            hit.point = ray.GetPoint(t);
            hit.normal = c <= 0f ? -ray.direction : (hit.point - WorldCenter).normalized;
            hit.distance = t;
            hit.collider = this;
            return true;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
        internal Vector3 WorldCenter => transform.TransformPoint(center);
        internal Vector3 WorldHalf { get { Vector3 s = Vector3.Scale(size * 0.5f, transform.lossyScale); return new Vector3(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z)); } }
        public override Bounds bounds => Physics.ObbBounds(WorldCenter, WorldHalf, transform.rotation);
        public override Vector3 ClosestPoint(Vector3 p) => Physics.ObbClosest(WorldCenter, WorldHalf, transform.rotation, p);
        internal override bool Raycast(Ray ray, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            Quaternion inv = Quaternion.Inverse(transform.rotation);
            Vector3 o = inv * (ray.origin - WorldCenter), d = inv * ray.direction, h = WorldHalf;
            float tMin = 0f, tMax = maxDistance; int axis = -1; float sign = 0f;
            for (int i = 0; i < 3; i++)
            {
                float oi = i == 0 ? o.x : i == 1 ? o.y : o.z, di = i == 0 ? d.x : i == 1 ? d.y : d.z, hi = i == 0 ? h.x : i == 1 ? h.y : h.z;
                if (Mathf.Abs(di) < 1e-8f) { if (oi < -hi || oi > hi) return false; continue; }
                float t1 = (-hi - oi) / di, t2 = (hi - oi) / di;
                float s = -1f;
                if (t1 > t2) { float tmp = t1; t1 = t2; t2 = tmp; s = 1f; }
                if (t1 > tMin) { tMin = t1; axis = i; sign = s; }
                if (t2 < tMax) tMax = t2;
                if (tMin > tMax) return false;
            }
            // Axis stays -1 only when the origin is inside the box, and that case is reported as a
            // hit at distance 0. Unity skips colliders that contain the ray's origin.
            Vector3 localNormal = axis == 0 ? new Vector3(sign, 0, 0) : axis == 1 ? new Vector3(0, sign, 0) : axis == 2 ? new Vector3(0, 0, sign) : -d;
            hit.distance = tMin;
            hit.point = ray.GetPoint(tMin);
            hit.normal = transform.rotation * localNormal;
            hit.collider = this;
            return true;
        }
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity, angularVelocity;
        public bool useGravity = true, isKinematic, freezeRotation;
        public float mass = 1f, drag;
        public CollisionDetectionMode collisionDetectionMode;
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (mode == ForceMode.Impulse) velocity += force / Mathf.Max(0.0001f, mass);
            else if (mode == ForceMode.VelocityChange) velocity += force;
            else velocity += force / Mathf.Max(0.0001f, mass) * Time.fixedDeltaTime;
        }
    }

    public static class Physics
    {
        /// <summary>
        /// Unity's default gravity is (0, -9.81, 0). This stub starts from a stronger fixed value.
        /// </summary>
        public static Vector3 gravity = new Vector3(0f, -30f, 0f);
        private static readonly HashSet<(Collider, Collider)> touching = new HashSet<(Collider, Collider)>();

        private static IEnumerable<Collider> All() => Object.FindObjectsOfType<Collider>().Where(c => c.Live);

        private static bool Accepts(Collider c, int mask, QueryTriggerInteraction q) =>
            c.Live && ((1 << c.gameObject.layer) & mask) != 0 && !(c.isTrigger && q == QueryTriggerInteraction.Ignore);

        public static bool Raycast(Ray ray, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Raycast(ray.origin, ray.direction, out hit, maxDistance, layerMask, q);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            RaycastHit[] hits = RaycastAll(new Ray(origin, direction), maxDistance, layerMask, q);
            hit = hits.Length > 0 ? hits[0] : default;
            return hits.Length > 0;
        }

        /// <summary>Every collider the ray meets, nearest first.</summary>
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance, int layerMask, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var hits = new List<RaycastHit>();
            foreach (Collider c in All())
                if (Accepts(c, layerMask, q) && c.Raycast(ray, maxDistance, out RaycastHit h)) hits.Add(h);
            return hits.OrderBy(h => h.distance).ToArray();
        }

        public static Collider[] OverlapSphere(Vector3 center, float radius, int layerMask, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            All().Where(c => Accepts(c, layerMask, q) && (c.ClosestPoint(center) - center).sqrMagnitude <= radius * radius).ToArray();

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            All().Where(c => Accepts(c, layerMask, q) && BoxTouches(center, halfExtents, orientation, c)).ToArray();

        private static bool BoxTouches(Vector3 center, Vector3 half, Quaternion rot, Collider c)
        {
            if (c is SphereCollider s)
                return (ObbClosest(center, half, rot, s.WorldCenter) - s.WorldCenter).sqrMagnitude <= s.WorldRadius * s.WorldRadius;
            // Box against box is decided by comparing the two axis-aligned bounds, so rotated
            // boxes can count as touching where Unity's exact test would not.
            Bounds a = ObbBounds(center, half, rot), b = c.bounds;
            return a.min.x <= b.max.x && a.max.x >= b.min.x && a.min.y <= b.max.y && a.max.y >= b.min.y && a.min.z <= b.max.z && a.max.z >= b.min.z;
        }

        internal static Vector3 ObbClosest(Vector3 center, Vector3 half, Quaternion rot, Vector3 p)
        {
            Vector3 l = Quaternion.Inverse(rot) * (p - center);
            l = new Vector3(Mathf.Clamp(l.x, -half.x, half.x), Mathf.Clamp(l.y, -half.y, half.y), Mathf.Clamp(l.z, -half.z, half.z));
            return center + rot * l;
        }

        internal static Bounds ObbBounds(Vector3 center, Vector3 half, Quaternion rot)
        {
            Vector3 ext = Vector3.zero;
            foreach (Vector3 axis in new[] { rot * new Vector3(half.x, 0, 0), rot * new Vector3(0, half.y, 0), rot * new Vector3(0, 0, half.z) })
                ext += new Vector3(Mathf.Abs(axis.x), Mathf.Abs(axis.y), Mathf.Abs(axis.z));
            return new Bounds(center, ext * 2f);
        }

        private static bool Overlaps(Collider a, Collider b)
        {
            if (a is SphereCollider sa) return (b.ClosestPoint(sa.WorldCenter) - sa.WorldCenter).sqrMagnitude <= sa.WorldRadius * sa.WorldRadius;
            if (b is SphereCollider) return Overlaps(b, a);
            var ba = (BoxCollider)a;
            return BoxTouches(ba.WorldCenter, ba.WorldHalf, a.transform.rotation, b);
        }

        internal static void ForgetContacts() => touching.Clear();

        /// <summary>One physics step: motion, contacts with the static world, then trigger entries.</summary>
        internal static void Simulate(float dt)
        {
            foreach (Rigidbody rb in Object.FindObjectsOfType<Rigidbody>())
            {
                if (rb.isKinematic) continue;
                if (rb.useGravity) rb.velocity += gravity * dt;
                if (rb.drag > 0f) rb.velocity *= Mathf.Max(0f, 1f - rb.drag * dt);
                rb.transform.position += rb.velocity * dt;
            }

            Collider[] colliders = All().ToArray();
            var now = new HashSet<(Collider, Collider)>();
            for (int i = 0; i < colliders.Length; i++)
            {
                for (int j = i + 1; j < colliders.Length; j++)
                {
                    Collider a = colliders[i], b = colliders[j];
                    if (!a.Live || !b.Live) continue;
                    Rigidbody ra = a.attachedRigidbody, rbb = b.attachedRigidbody;
                    if ((!ra && !rbb) || (ra && ra == rbb)) continue;
                    if (!Overlaps(a, b)) continue;
                    var key = a.GetInstanceID() < b.GetInstanceID() ? (a, b) : (b, a);
                    now.Add(key);
                    // Pairs that stay in contact get no further message, and pairs that separate
                    // get none either. This stub sends only Enter messages, while Unity also sends
                    // Stay and Exit messages.
                    if (touching.Contains(key)) continue;
                    if (a.isTrigger || b.isTrigger)
                    {
                        Tell(a, "OnTriggerEnter", b);
                        Tell(b, "OnTriggerEnter", a);
                    }
                    else
                    {
                        Rigidbody moving = ra && !ra.isKinematic ? ra : rbb;
                        Collider other = moving == ra ? b : a;
                        Collider mine = moving == ra ? a : b;
                        // Only a body that meets a collider without a rigidbody is pushed out. Two
                        // rigidbodies pass through each other here, unlike Unity, which separates
                        // them.
                        if (moving && !other.attachedRigidbody) PushOut(moving, mine, other);
                        // Only the moving side is told of the collision, whereas Unity sends
                        // OnCollisionEnter to both objects.
                        Tell(mine, "OnCollisionEnter", new Collision { collider = other, relativeVelocity = moving ? moving.velocity : Vector3.zero });
                    }
                }
            }
            touching.Clear();
            touching.UnionWith(now);
        }

        private static void PushOut(Rigidbody rb, Collider mine, Collider world)
        {
            Vector3 c = mine.bounds.center, p = world.ClosestPoint(c);
            Vector3 n = c - p;
            if (n.sqrMagnitude < 1e-8f) n = Vector3.up;
            n.Normalize();
            float into = Vector3.Dot(rb.velocity, n);
            if (into < 0f) rb.velocity -= n * into;
            float r = mine is SphereCollider s ? s.WorldRadius : mine.bounds.extents.y;
            rb.transform.position += n * Mathf.Max(0f, r - Vector3.Distance(c, p));
        }

        private static void Tell(Collider self, string message, object argument)
        {
            var targets = new HashSet<GameObject> { self.gameObject };
            Rigidbody rb = self.attachedRigidbody;
            if (rb) targets.Add(rb.gameObject);
            foreach (GameObject go in targets)
                foreach (MonoBehaviour mb in go.GetComponents<MonoBehaviour>())
                {
                    // Disabled behaviours are skipped here, whereas Unity also delivers trigger
                    // and collision messages to disabled MonoBehaviours.
                    if (!mb || !mb.enabled) continue;
                    StandIn.Simulation.EnsureStarted(mb);
                    if (mb) StandIn.Simulation.Send(mb, message, argument);
                }
        }
    }
}
