// Stand-in for the Unity engine's physics: rigidbodies integrated at each fixed step, box-shaped
// collider bounds, raycasts, and OnCollisionEnter on first touch. Not the engine's solver: bodies
// pass through each other, and only the messages and the forces are modelled.
using System;
using System.Collections.Generic;
using System.Linq;
using StandIn;

namespace UnityEngine
{
    public enum ForceMode { Force, Acceleration, Impulse, VelocityChange }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Rigidbody : Component
    {
        public float mass = 1f;
        public float drag;
        public float angularDrag = 0.05f;
        public bool useGravity = true;
        public bool isKinematic;
        public Vector3 velocity;
        public Vector3 angularVelocity;
        private Vector3 dv, force, torque, dw;

        public Vector3 position { get { return transform.position; } set { transform.position = value; } }

        public void AddForce(Vector3 f, ForceMode mode = ForceMode.Force)
        {
            if (mode == ForceMode.Force) force += f / mass;
            else if (mode == ForceMode.Acceleration) force += f;
            else if (mode == ForceMode.Impulse) dv += f / mass;
            else dv += f;
        }
        public void AddTorque(Vector3 t, ForceMode mode = ForceMode.Force)
        {
            // Force and Impulse torque are divided by mass here, unlike Unity, which divides by
            // the body's inertia tensor, so spin rates differ from the engine's for any body whose
            // inertia is not equal to its mass.
            if (mode == ForceMode.Force) torque += t / mass;
            else if (mode == ForceMode.Acceleration) torque += t;
            else if (mode == ForceMode.Impulse) dw += t / mass;
            else dw += t;
        }
        public void AddForceAtPosition(Vector3 f, Vector3 at, ForceMode mode = ForceMode.Force)
        {
            AddForce(f, mode);
            AddTorque(Vector3.Cross(at - transform.position, f), mode);
        }
        /// <summary>
        /// The rotation is set at once here, unlike Unity, which applies MoveRotation during the
        /// next physics step.
        /// </summary>
        public void MoveRotation(Quaternion rot) { transform.rotation = rot; }

        internal void Integrate(float dt)
        {
            if (!isKinematic)
            {
                velocity += force * dt + dv;
                if (useGravity) velocity += Physics.gravity * dt;
                velocity *= 1f / (1f + drag * dt);
                angularVelocity += torque * dt + dw;
                angularVelocity *= 1f / (1f + angularDrag * dt);
                transform.position += velocity * dt;
                if (angularVelocity.sqrMagnitude > 1e-10f)
                    transform.rotation = Quaternion.AngleAxis(angularVelocity.magnitude * dt * Mathf.Rad2Deg, angularVelocity) * transform.rotation;
            }
            dv = force = torque = dw = Vector3.zero;
        }
    }

    public abstract class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody { get { return GetComponentInParent<Rigidbody>(); } }
        internal abstract void LocalBox(out Vector3 center, out Vector3 size);

        /// <summary>World axis-aligned bounds of the collider's box, from its transform.</summary>
        internal void WorldBounds(out Vector3 min, out Vector3 max)
        {
            LocalBox(out var c, out var s);
            min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            max = -min;
            for (int i = 0; i < 8; i++)
            {
                var corner = c + Vector3.Scale(s * 0.5f, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                var w = transform.TransformPoint(corner);
                min = Vector3.Min(min, w);
                max = Vector3.Max(max, w);
            }
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
        internal override void LocalBox(out Vector3 c, out Vector3 s) { c = center; s = size; }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        public float height = 2f;
        /// <summary>0, 1 or 2 for the X, Y or Z axis.</summary>
        public int direction = 1;
        internal override void LocalBox(out Vector3 c, out Vector3 s)
        {
            c = center;
            // The capsule is treated as its bounding box, so its rounded ends count as solid
            // corners, unlike Unity, which collides with the true capsule shape.
            float d = 2f * radius, h = Math.Max(height, d);
            s = direction == 0 ? new Vector3(h, d, d) : direction == 2 ? new Vector3(d, d, h) : new Vector3(d, h, d);
        }
    }

    public struct ContactPoint
    {
        public Vector3 point;
    }

    public class Collision
    {
        public Vector3 relativeVelocity;
        public GameObject gameObject;
        public Rigidbody rigidbody;
        public Collider collider;
        public ContactPoint[] contacts;
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public float distance;
        public Collider collider;
    }

    public static class Physics
    {
        public static Vector3 gravity = new Vector3(0f, -9.81f, 0f);
        private static HashSet<long> touching = new HashSet<long>();

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            hitInfo = new RaycastHit();
            direction = direction.normalized;
            float best = float.MaxValue;
            foreach (var col in Engine.FindAll<Collider>())
            {
                // UseGlobal skips triggers here, unlike Unity, where UseGlobal follows
                // Physics.queriesHitTriggers, which is true by default, so triggers are hit.
                if (!col.enabled || (col.isTrigger && query != QueryTriggerInteraction.Collide)) continue;
                if ((layerMask & (1 << col.gameObject.layer)) == 0) continue;
                // Rays are tested against world axis-aligned bounds, so a rotated box is also hit
                // in the empty space of its bounding box, unlike Unity, which tests the collider's
                // true shape.
                col.WorldBounds(out var min, out var max);
                if (SegmentHitsBox(origin, direction * maxDistance, min, max, out float t) && t > 0f && t * maxDistance < best)
                {
                    best = t * maxDistance;
                    hitInfo = new RaycastHit { point = origin + direction * best, distance = best, collider = col };
                }
            }
            return hitInfo.collider != null;
        }

        /// <summary>Slab test of the segment from p along d (t from 0 to 1); t is the entry point.</summary>
        internal static bool SegmentHitsBox(Vector3 p, Vector3 d, Vector3 min, Vector3 max, out float t)
        {
            float t0 = 0f, t1 = 1f;
            t = 0f;
            for (int axis = 0; axis < 3; axis++)
            {
                float o = axis == 0 ? p.x : axis == 1 ? p.y : p.z;
                float v = axis == 0 ? d.x : axis == 1 ? d.y : d.z;
                float lo = axis == 0 ? min.x : axis == 1 ? min.y : min.z;
                float hi = axis == 0 ? max.x : axis == 1 ? max.y : max.z;
                if (Math.Abs(v) < 1e-9f)
                {
                    if (o < lo || o > hi) return false;
                    continue;
                }
                float a = (lo - o) / v, b = (hi - o) / v;
                if (a > b) { var tmp = a; a = b; b = tmp; }
                t0 = Math.Max(t0, a);
                t1 = Math.Min(t1, b);
                if (t0 > t1) return false;
            }
            t = t0;
            return true;
        }

        /// <summary>One fixed step: integrates the bodies, then reports colliders that first touch.</summary>
        public static void Simulate(float dt)
        {
            var bodies = Engine.FindAll<Rigidbody>();
            var before = bodies.ToDictionary(b => b, b => b.transform.position);
            foreach (var rb in bodies) rb.Integrate(dt);

            var colliders = Engine.FindAll<Collider>().Where(c => c.enabled && !c.isTrigger).ToArray();
            var now = new HashSet<long>();
            var enters = new List<KeyValuePair<Collider, Collider>>();
            foreach (var a in colliders)
            {
                var ra = a.attachedRigidbody;
                if (ra == null || ra.isKinematic || !before.ContainsKey(ra)) continue;
                a.WorldBounds(out var amin, out var amax);
                var move = ra.transform.position - before[ra];
                var half = (amax - amin) * 0.5f;
                var start = (amin + amax) * 0.5f - move;
                foreach (var b in colliders)
                {
                    if (b == a || b.attachedRigidbody == ra) continue;
                    b.WorldBounds(out var bmin, out var bmax);
                    if (!SegmentHitsBox(start, move, bmin - half, bmax + half, out _)) continue;
                    long key = Key(a, b);
                    if (now.Add(key) && !touching.Contains(key)) enters.Add(new KeyValuePair<Collider, Collider>(a, b));
                }
            }
            touching = now;
            foreach (var pair in enters)
            {
                if (pair.Key == null || pair.Value == null) continue;
                Report(pair.Key, pair.Value);
                Report(pair.Value, pair.Key);
            }
        }

        private static long Key(Collider a, Collider b)
        {
            long x = a.GetInstanceID(), y = b.GetInstanceID();
            return x < y ? (x << 32) | y : (y << 32) | x;
        }

        private static void Report(Collider self, Collider other)
        {
            var selfRb = self.attachedRigidbody;
            var otherRb = other.attachedRigidbody;
            self.WorldBounds(out var smin, out var smax);
            other.WorldBounds(out var omin, out var omax);
            var centre = (smin + smax) * 0.5f;
            // Only one contact point is given, the receiver's bounds centre clamped into the other
            // collider's bounds, unlike Unity, which reports the actual contact points.
            var collision = new Collision
            {
                relativeVelocity = (otherRb != null && !otherRb.isKinematic ? otherRb.velocity : Vector3.zero)
                                   - (selfRb != null && !selfRb.isKinematic ? selfRb.velocity : Vector3.zero),
                gameObject = otherRb != null ? otherRb.gameObject : other.gameObject,
                rigidbody = otherRb,
                collider = other,
                contacts = new[] { new ContactPoint { point = Vector3.Max(omin, Vector3.Min(omax, centre)) } }
            };
            var receiver = selfRb != null ? selfRb.gameObject : self.gameObject;
            foreach (var b in receiver.GetComponents<Behaviour>()) Engine.Send(b, "OnCollisionEnter", collision);
        }

        internal static void Reset() { touching = new HashSet<long>(); }
    }
}
