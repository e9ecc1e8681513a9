// Stand-in for the engine (UnityEngine): colliders and their world bounds, rigid bodies that
// integrate forces, torques, gravity and drag each fixed step (no collisions), spring joints,
// ray casts against enabled colliders' world bounds (spheres as spheres), layers.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum ForceMode { Force = 0, Acceleration = 5, Impulse = 1, VelocityChange = 2 }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }

    [Flags]
    public enum RigidbodyConstraints
    {
        None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezePosition = 14,
        FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64, FreezeRotation = 112, FreezeAll = 126
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        /// <summary>Local box of the collider, before the transform.</summary>
        internal virtual Bounds LocalBounds => new Bounds(Vector3.zero, Vector3.zero);

        /// <summary>World-space axis-aligned box around the collider's local box.</summary>
        public Bounds bounds
        {
            // The box is computed even when the collider is disabled or its object is inactive;
            // Unity returns an empty box then.
            get
            {
                Bounds local = LocalBounds;
                var b = new Bounds(transform.TransformPoint(local.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                {
                    var corner = new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1);
                    b.Encapsulate(transform.TransformPoint(local.center + Vector3.Scale(local.extents, corner)));
                }
                return b;
            }
        }

        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance) => Physics.Hit(this, ray.origin, ray.direction, maxDistance, out hitInfo);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds LocalBounds => new Bounds(center, size);
    }

    public class SphereCollider : Collider
    {
        public float radius { get; set; } = 0.5f;
        internal override Bounds LocalBounds => new Bounds(Vector3.zero, Vector3.one * (2f * radius));
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        /// <summary>Upright: the capsule runs along the local Y axis.</summary>
        internal override Bounds LocalBounds => new Bounds(center, new Vector3(2f * radius, Math.Max(height, 2f * radius), 2f * radius));
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }
        internal override Bounds LocalBounds => sharedMesh != null ? sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; internal set; }
        public Transform transform => collider != null ? collider.transform : null;
    }

    public static class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        public const int AllLayers = ~0;

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        internal static bool queriesHitTriggers = true;

        private static readonly HashSet<(Collider, Collider)> _ignored = new HashSet<(Collider, Collider)>();

        /// <summary>Held for the pair; this stand-in has no collisions to skip.</summary>
        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (ignore) { _ignored.Add((collider1, collider2)); _ignored.Add((collider2, collider1)); }
            else { _ignored.Remove((collider1, collider2)); _ignored.Remove((collider2, collider1)); }
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default(RaycastHit);
            bool any = false;
            foreach (RaycastHit h in Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction))
                if (!any || h.distance < hitInfo.distance) { hitInfo = h; any = true; }
            return any;
        }

        /// <summary>Every collider on the ray, in no set order.</summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            int n = 0;
            foreach (RaycastHit h in Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction))
            {
                if (n >= results.Length) break;
                results[n++] = h;
            }
            return n;
        }

        private static IEnumerable<RaycastHit> Cast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            bool triggers = q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            foreach (Collider c in EngineLoop.Find(typeof(Collider), false).Cast<Collider>().ToList())
            {
                if (!c.enabled || (c.isTrigger && !triggers) || (layerMask & (1 << c.gameObject.layer)) == 0) continue;
                if (Hit(c, origin, direction, maxDistance, out RaycastHit h)) yield return h;
            }
        }

        /// <summary>The ray against the collider's world bounds; a ray that starts inside them does not hit.</summary>
        internal static bool Hit(Collider c, Vector3 origin, Vector3 direction, float maxDistance, out RaycastHit hit)
        {
            hit = default(RaycastHit);
            Vector3 dir = direction.normalized;
            if (dir == Vector3.zero) return false;
            if (c is SphereCollider s) return HitSphere(s, origin, dir, maxDistance, out hit);
            // A rotated box, a capsule and a mesh are all tested as their world-axis-aligned
            // bounds. A diagonal ray can therefore hit a corner region that Unity's exact shapes
            // would miss.
            Bounds b = c.bounds;
            if (b.Contains(origin) || !b.IntersectRay(new Ray(origin, dir), out float d) || d > maxDistance) return false;
            Vector3 p = origin + dir * d;
            // The normal is that of the face the point lies on.
            Vector3 n = Vector3.zero, rel = p - b.center;
            float best = float.MaxValue;
            for (int i = 0; i < 3; i++)
            {
                float gap = Math.Abs(b.extents[i] - Math.Abs(rel[i]));
                if (gap < best) { best = gap; n = Vector3.zero; n[i] = rel[i] >= 0f ? 1f : -1f; }
            }
            hit = new RaycastHit { point = p, normal = n, distance = d, collider = c };
            return true;
        }

        /// <summary>The ray against the sphere, its radius scaled by the largest axis; from inside, no hit.</summary>
        private static bool HitSphere(SphereCollider c, Vector3 origin, Vector3 dir, float maxDistance, out RaycastHit hit)
        {
            hit = default(RaycastHit);
            Vector3 centre = c.transform.position, s = c.transform.lossyScale, o = origin - centre;
            float r = c.radius * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z)));
            float b = Vector3.Dot(o, dir), q = o.sqrMagnitude - r * r;
            if (q <= 0f || b > 0f || b * b < q) return false;
            float d = -b - (float)Math.Sqrt(b * b - q);
            if (d > maxDistance) return false;
            Vector3 p = origin + dir * d;
            hit = new RaycastHit { point = p, normal = (p - centre).normalized, distance = d, collider = c };
            return true;
        }
    }

    public static class LayerMask
    {
        private static readonly string[] _names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI" };
        /// <summary>
        /// Only the six built-in layers have names here, so layers 6 and up give an empty string.
        /// Unity returns the names set in the project's layer settings.
        /// </summary>
        public static string LayerToName(int layer) => layer >= 0 && layer < _names.Length ? _names[layer] : "";
    }

    public class Rigidbody : Component
    {
        private static readonly List<Rigidbody> _bodies = new List<Rigidbody>();
        static Rigidbody() { EngineLoop.PhysicsStep += StepAll; }

        private Vector3 _force, _torque, _dv, _dw;
        private Vector3? _centerOfMass, _inertiaTensor;

        internal override void Attach(GameObject go)
        {
            base.Attach(go);
            _bodies.Add(this);
        }

        public float mass { get; set; } = 1f;
        public float drag { get; set; }
        public float angularDrag { get; set; } = 0.05f;
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        public RigidbodyConstraints constraints { get; set; }
        /// <summary>
        /// Stored only: the transform jumps straight to each stepped pose. With Interpolate or
        /// Extrapolate, Unity smooths the drawn transform between steps.
        /// </summary>
        public RigidbodyInterpolation interpolation { get; set; }

        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public Vector3 position { get => transform.position; set => transform.position = value; }

        /// <summary>Local centre of mass: as set, or the centre of the body's colliders.</summary>
        public Vector3 centerOfMass
        {
            get => _centerOfMass ?? (ColliderBox(out Bounds b) ? b.center : Vector3.zero);
            set => _centerOfMass = value;
        }
        public Vector3 worldCenterOfMass => transform.TransformPoint(centerOfMass);

        /// <summary>Diagonal inertia: as set, or that of a solid box the size of the body's colliders.</summary>
        public Vector3 inertiaTensor
        {
            get
            {
                if (_inertiaTensor.HasValue) return _inertiaTensor.Value;
                // Every collider shape is treated as a solid box, and Unity computes inertia from
                // the real shapes. For a lone unit SphereCollider (radius 0.5), s is (1,1,1) and
                // each axis gets mass/12·2 = mass/6. Unity gives a sphere 2/5·mass·0.25 = mass/10.
                Vector3 s = ColliderBox(out Bounds b) ? Vector3.Scale(b.size, transform.lossyScale) : Vector3.one;
                float k = mass / 12f;
                return new Vector3(k * (s.y * s.y + s.z * s.z), k * (s.x * s.x + s.z * s.z), k * (s.x * s.x + s.y * s.y));
            }
            set => _inertiaTensor = value;
        }

        /// <summary>The box, in the body's own frame, around its solid colliders.</summary>
        private bool ColliderBox(out Bounds box)
        {
            box = default(Bounds);
            bool any = false;
            foreach (Collider c in GetComponentsInChildren<Collider>())
            {
                if (!c.enabled || c.isTrigger || c.attachedRigidbody != this) continue;
                Bounds local = c.LocalBounds;
                for (int i = 0; i < 8; i++)
                {
                    var corner = new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1);
                    Vector3 p = transform.InverseTransformPoint(c.transform.TransformPoint(local.center + Vector3.Scale(local.extents, corner)));
                    if (!any) { box = new Bounds(p, Vector3.zero); any = true; } else box.Encapsulate(p);
                }
            }
            return any;
        }

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            switch (mode)
            {
                case ForceMode.Force: _force += force; break;
                case ForceMode.Acceleration: _force += force * mass; break;
                case ForceMode.Impulse: _dv += force / mass; break;
                case ForceMode.VelocityChange: _dv += force; break;
            }
        }
        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force)
        {
            switch (mode)
            {
                case ForceMode.Force: _torque += torque; break;
                case ForceMode.Acceleration: _dw += torque * Time.fixedDeltaTime; break;
                case ForceMode.Impulse: _dw += InverseInertia(torque); break;
                case ForceMode.VelocityChange: _dw += torque; break;
            }
        }
        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode = ForceMode.Force)
        {
            AddForce(force, mode);
            AddTorque(Vector3.Cross(position - worldCenterOfMass, force), mode);
        }

        internal Vector3 GetPointVelocity(Vector3 worldPoint) => velocity + Vector3.Cross(angularVelocity, worldPoint - worldCenterOfMass);

        /// <summary>World angular acceleration from a world torque, through the diagonal inertia in the body's frame.</summary>
        private Vector3 InverseInertia(Vector3 torque)
        {
            Quaternion frame = transform.rotation;
            Vector3 local = Quaternion.Inverse(frame) * torque, i = inertiaTensor;
            local = new Vector3(i.x > 0f ? local.x / i.x : 0f, i.y > 0f ? local.y / i.y : 0f, i.z > 0f ? local.z / i.z : 0f);
            return frame * local;
        }

        private static void StepAll()
        {
            _bodies.RemoveAll(b => b.destroyed);
            foreach (Rigidbody b in _bodies.ToList())
                if (b.gameObject.activeInHierarchy) b.Step(Time.fixedDeltaTime);
        }

        private void Step(float dt)
        {
            if (isKinematic) { _force = _torque = _dv = _dw = Vector3.zero; return; }
            Vector3 v = velocity + _dv + (mass > 0f ? _force / mass : Vector3.zero) * dt;
            if (useGravity) v += Physics.gravity * dt;
            Vector3 w = angularVelocity + _dw + InverseInertia(_torque) * dt;
            _force = _torque = _dv = _dw = Vector3.zero;
            v *= Mathf.Clamp01(1f - drag * dt);
            w *= Mathf.Clamp01(1f - angularDrag * dt);
            RigidbodyConstraints k = constraints;
            if ((k & RigidbodyConstraints.FreezePositionX) != 0) v.x = 0f;
            if ((k & RigidbodyConstraints.FreezePositionY) != 0) v.y = 0f;
            if ((k & RigidbodyConstraints.FreezePositionZ) != 0) v.z = 0f;
            if ((k & RigidbodyConstraints.FreezeRotationX) != 0) w.x = 0f;
            if ((k & RigidbodyConstraints.FreezeRotationY) != 0) w.y = 0f;
            if ((k & RigidbodyConstraints.FreezeRotationZ) != 0) w.z = 0f;
            velocity = v;
            angularVelocity = w;

            // Turn about the centre of mass and carry it along with the velocity.
            Vector3 com = worldCenterOfMass, offset = transform.position - com;
            Quaternion turn = Quaternion.AngleAxis(w.magnitude * dt * Mathf.Rad2Deg, w);
            transform.rotation = (turn * transform.rotation).normalized;
            transform.position = com + v * dt + turn * offset;
        }
    }

    public class Collision
    {
        public Collider collider { get; internal set; }
        public Vector3 impulse { get; internal set; }
    }

    public class Joint : Component
    {
        public Rigidbody connectedBody { get; set; }
    }

    /// <summary>Pulls its body and the connected body together, with damping, when they are farther apart than maxDistance.</summary>
    public class SpringJoint : Joint
    {
        private static readonly List<SpringJoint> _joints = new List<SpringJoint>();
        static SpringJoint() { EngineLoop.PhysicsStep += StepAll; }

        public float spring { get; set; } = 10f;
        public float damper { get; set; } = 0.2f;
        public float maxDistance { get; set; }

        internal override void Attach(GameObject go)
        {
            base.Attach(go);
            _joints.Add(this);
        }

        private static void StepAll()
        {
            _joints.RemoveAll(j => j.destroyed);
            foreach (SpringJoint j in _joints.ToList()) if (j.gameObject.activeInHierarchy) j.Pull();
        }

        private void Pull()
        {
            Rigidbody self = GetComponent<Rigidbody>(), other = connectedBody;
            // Unlike Unity, this stub needs no Rigidbody on the joint's own object; Unity's joints
            // require one.
            if (self == null && other == null) return;
            // With no connected body, the far end is the joint's own position, so the length is
            // zero and the joint never pulls. Unity instead ties that end to a fixed world point.
            Vector3 a = transform.position, b = other != null ? other.position : a;
            Vector3 d = b - a;
            float len = d.magnitude;
            float stretch = len > maxDistance ? len - maxDistance : 0f;
            if (stretch == 0f || len < 1e-6f) return;
            Vector3 n = d / len;
            Vector3 rel = (other != null ? other.GetPointVelocity(b) : Vector3.zero) - (self != null ? self.GetPointVelocity(a) : Vector3.zero);
            Vector3 f = n * (spring * stretch + damper * Vector3.Dot(rel, n));
            if (self != null) self.AddForceAtPosition(f, a);
            if (other != null) other.AddForceAtPosition(-f, b);
        }
    }
}
