// Stand-in for Unity's physics: box/sphere/capsule(/mesh-as-box) colliders with layers and triggers, raycasts and
// overlap queries against them, a plain Rigidbody integrator (gravity, velocity, stop on hit) and trigger messages.
using System;
using System.Collections.Generic;
using StandIn;

namespace UnityEngine
{
    /// <summary>
    /// Every query and the fixed step scan one shared collider list, and each shape answers a ray
    /// test and a closest-point test; overlaps come from alternating closest points, sphere casts
    /// from stepped sampling, and each step moves bodies and then compares this step's trigger
    /// pairs with the last step's to pick Enter, Stay or Exit.
    /// </summary>
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum ForceMode { Force = 0, Acceleration = 5, Impulse = 1, VelocityChange = 2 }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }
    [Flags] public enum RigidbodyConstraints { None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezePosition = 14, FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64, FreezeRotation = 112, FreezeAll = 126 }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
        public Transform transform => collider ? collider.transform : null;
        public Rigidbody rigidbody => collider ? collider.attachedRigidbody : null;
        /// <summary>
        /// triangleIndex is always -1 and textureCoord always zero in this stub, while Unity fills
        /// both for hits on a MeshCollider.
        /// </summary>
        public int triangleIndex => -1;
        public Vector2 textureCoord => default;
        public Vector3 barycentricCoordinate { get; set; }
    }

    public class PhysicMaterial : Object { public float dynamicFriction, staticFriction, bounciness; }

    public abstract class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        /// <summary>
        /// contactOffset and both material properties are stored but never read here, so nothing
        /// bounces or slides by friction, unlike Unity.
        /// </summary>
        public float contactOffset { get; set; } = 0.01f;
        public PhysicMaterial material { get; set; }
        public PhysicMaterial sharedMaterial { get; set; }
        public Rigidbody attachedRigidbody => gameObject.GetComponentInParent<Rigidbody>(true);
        internal bool Live => enabled && !destroyed && gameObject.activeInHierarchy;
        /// World point of this collider nearest p (p itself when inside).
        public abstract Vector3 ClosestPoint(Vector3 p);
        public abstract Bounds bounds { get; }
        internal abstract bool RayHit(Vector3 o, Vector3 d, out float t, out Vector3 n);
        public bool Raycast(Ray ray, out RaycastHit hit, float maxDistance)
        {
            hit = default;
            if (!RayHit(ray.origin, ray.direction, out var t, out var n) || t > maxDistance) return false;
            hit = new RaycastHit { point = ray.origin + ray.direction * t, normal = n, distance = t, collider = this };
            return true;
        }
        public Vector3 ClosestPointOnBounds(Vector3 p) => bounds.ClosestPoint(p);
        internal bool Inside(Vector3 p) => (ClosestPoint(p) - p).sqrMagnitude < 1e-10f;

        // Ray against a local-space axis-aligned box (slab test); t stays in world units as the map is linear.
        internal bool BoxRay(Vector3 c, Vector3 size, Vector3 o, Vector3 d, out float t, out Vector3 n)
        {
            var tr = transform; t = 0; n = default;
            var lo = tr.InverseTransformPoint(o); var ld = tr.InverseTransformVector(d);
            var mn = c - size * 0.5f; var mx = c + size * 0.5f;
            float t0 = 0, t1 = float.PositiveInfinity; int axis = -1; float sign = 0;
            for (int i = 0; i < 3; i++)
            {
                if (MathF.Abs(ld[i]) < 1e-9f) { if (lo[i] < mn[i] || lo[i] > mx[i]) return false; continue; }
                float a = (mn[i] - lo[i]) / ld[i], b = (mx[i] - lo[i]) / ld[i], s = -1;
                if (a > b) { (a, b) = (b, a); s = 1; }
                if (a > t0) { t0 = a; axis = i; sign = s; }
                if (b < t1) t1 = b;
                if (t0 > t1) return false;
            }
            if (axis < 0) return false; // origin inside: Unity does not report the collider
            var ln = Vector3.zero; ln[axis] = sign;
            var ls = tr.lossyScale;
            n = (tr.rotation * new Vector3(ln.x / NZ(ls.x), ln.y / NZ(ls.y), ln.z / NZ(ls.z))).normalized;
            t = t0; return true;
        }
        static float NZ(float f) => MathF.Abs(f) < 1e-9f ? 1e-9f : f;
        internal static bool SphereRay(Vector3 c, float r, Vector3 o, Vector3 d, out float t, out Vector3 n)
        {
            t = 0; n = default;
            var m = o - c; float b = Vector3.Dot(m, d), cc = m.sqrMagnitude - r * r;
            if (cc <= 0) return false;
            float disc = b * b - cc;
            if (b > 0 || disc < 0) return false;
            t = -b - MathF.Sqrt(disc); n = (o + d * t - c).normalized; return true;
        }
        internal Bounds BoxBounds(Vector3 c, Vector3 size)
        {
            var tr = transform; var b = new Bounds(tr.TransformPoint(c), Vector3.zero);
            for (int i = 0; i < 8; i++)
                b.Encapsulate(tr.TransformPoint(c + Vector3.Scale(size * 0.5f, new Vector3((i & 1) * 2 - 1, (i & 2) - 1, (i & 4) / 2 - 1))));
            return b;
        }
        internal Vector3 BoxClosest(Vector3 c, Vector3 size, Vector3 p)
        {
            var lp = transform.InverseTransformPoint(p);
            var q = Vector3.Min(Vector3.Max(lp, c - size * 0.5f), c + size * 0.5f);
            return q == lp ? p : transform.TransformPoint(q);
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public override Vector3 ClosestPoint(Vector3 p) => BoxClosest(center, size, p);
        public override Bounds bounds => BoxBounds(center, size);
        internal override bool RayHit(Vector3 o, Vector3 d, out float t, out Vector3 n) => BoxRay(center, size, o, d, out t, out n);
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }
        /// <summary>
        /// Queries use the box of the mesh bounds, or a unit box when no mesh is set, whereas Unity
        /// tests the mesh triangles or its convex hull, and a MeshCollider without a mesh hits
        /// nothing there.
        /// </summary>
        Bounds B => sharedMesh ? sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.one);
        public override Vector3 ClosestPoint(Vector3 p) => BoxClosest(B.center, B.size, p);
        public override Bounds bounds => BoxBounds(B.center, B.size);
        internal override bool RayHit(Vector3 o, Vector3 d, out float t, out Vector3 n) => BoxRay(B.center, B.size, o, d, out t, out n);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal Vector3 C => transform.TransformPoint(center);
        internal float R { get { var s = transform.lossyScale; return radius * MathF.Max(MathF.Abs(s.x), MathF.Max(MathF.Abs(s.y), MathF.Abs(s.z))); } }
        public override Vector3 ClosestPoint(Vector3 p) { var c = C; var v = p - c; float r = R; return v.sqrMagnitude <= r * r ? p : c + v.normalized * r; }
        public override Bounds bounds => new(C, Vector3.one * (2 * R));
        internal override bool RayHit(Vector3 o, Vector3 d, out float t, out Vector3 n) => SphereRay(C, R, o, d, out t, out n);
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;
        internal void Segment(out Vector3 a, out Vector3 b, out float r)
        {
            var s = transform.lossyScale; var ax = Vector3.zero; ax[direction] = 1;
            float sa = MathF.Abs(s[direction]), so = 0;
            for (int i = 0; i < 3; i++) if (i != direction) so = MathF.Max(so, MathF.Abs(s[i]));
            r = radius * so;
            float half = MathF.Max(height * sa * 0.5f - r, 0);
            var c = transform.TransformPoint(center); var w = transform.rotation * ax;
            a = c - w * half; b = c + w * half;
        }
        internal static Vector3 OnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            var ab = b - a; float l = ab.sqrMagnitude;
            return l < 1e-12f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / l);
        }
        public override Vector3 ClosestPoint(Vector3 p)
        {
            Segment(out var a, out var b, out var r); var q = OnSegment(a, b, p); var v = p - q;
            return v.sqrMagnitude <= r * r ? p : q + v.normalized * r;
        }
        public override Bounds bounds { get { Segment(out var a, out var b, out var r); var bb = new Bounds(a, Vector3.one * 2 * r); bb.Encapsulate(new Bounds(b, Vector3.one * 2 * r)); return bb; } }
        internal override bool RayHit(Vector3 o, Vector3 d, out float t, out Vector3 n)
        {
            Segment(out var a, out var b, out var r);
            t = float.PositiveInfinity; n = default;
            if (Inside(o)) return false;
            if (SphereRay(a, r, o, d, out var ta, out var na) && ta < t) { t = ta; n = na; }
            if (SphereRay(b, r, o, d, out var tb, out var nb) && tb < t) { t = tb; n = nb; }
            var ab = b - a; float l = ab.magnitude;
            if (l > 1e-6f)
            {   // infinite cylinder around the segment, kept where the hit projects inside it
                var u = ab / l; var m = o - a;
                var dp = d - u * Vector3.Dot(d, u); var mp = m - u * Vector3.Dot(m, u);
                float A = dp.sqrMagnitude, B = Vector3.Dot(mp, dp), C = mp.sqrMagnitude - r * r, disc = B * B - A * C;
                if (A > 1e-12f && disc >= 0)
                {
                    float tc = (-B - MathF.Sqrt(disc)) / A; var hp = o + d * tc; float s = Vector3.Dot(hp - a, u);
                    if (tc >= 0 && s >= 0 && s <= l && tc < t) { t = tc; n = (hp - (a + u * s)).normalized; }
                }
            }
            return !float.IsPositiveInfinity(t);
        }
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public float mass { get; set; } = 1f;
        public float drag { get; set; }
        public float angularDrag { get; set; } = 0.05f;
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        public bool freezeRotation { get; set; }
        public bool detectCollisions { get; set; } = true;
        public float maxAngularVelocity { get; set; } = 7f;
        public Vector3 centerOfMass { get; set; }
        public RigidbodyConstraints constraints { get; set; }
        public RigidbodyInterpolation interpolation { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public Vector3 worldCenterOfMass => transform.TransformPoint(centerOfMass);
        bool sleeping;
        /// <summary>
        /// MovePosition and MoveRotation set the transform at once; in Unity they move the body
        /// during the next physics step.
        /// </summary>
        public void MovePosition(Vector3 p) => transform.position = p;
        public void MoveRotation(Quaternion r) => transform.rotation = r;
        public void AddForce(Vector3 f, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            float dt = Time.fixedDeltaTime;
            // Velocity changes at once here, while Unity collects forces and applies them in the
            // next physics step, so reading velocity right after the call shows no change there.
            velocity += mode switch { ForceMode.Force => f * dt / mass, ForceMode.Acceleration => f * dt, ForceMode.Impulse => f / mass, _ => f };
            sleeping = false;
        }
        public void AddForce(float x, float y, float z, ForceMode mode = ForceMode.Force) => AddForce(new Vector3(x, y, z), mode);
        public void AddRelativeForce(Vector3 f, ForceMode mode = ForceMode.Force) => AddForce(transform.TransformDirection(f), mode);
        /// <summary>
        /// Torque is added to angular velocity with no division by mass or inertia, where Unity
        /// scales Force and Impulse torque by the inertia tensor.
        /// </summary>
        public void AddTorque(Vector3 t, ForceMode mode = ForceMode.Force) { if (!isKinematic) angularVelocity += mode is ForceMode.Impulse or ForceMode.VelocityChange ? t : t * Time.fixedDeltaTime; }
        public void AddExplosionForce(float force, Vector3 pos, float radius, float up = 0, ForceMode mode = ForceMode.Force)
        {
            // The up argument is ignored here; Unity uses it to add an upward lift to the
            // explosion.
            var d = position - pos; float m = d.magnitude;
            if (radius > 0 && m > radius) return;
            AddForce((m > 1e-4f ? d / m : Vector3.up) * force * (radius > 0 ? 1 - m / radius : 1), mode);
        }
        public void Sleep() => sleeping = true;
        public void WakeUp() => sleeping = false;
        public bool IsSleeping() => sleeping;

        internal void Integrate(float dt)
        {
            // Bodies sleep only after Sleep(), while Unity also puts slow bodies to sleep by
            // itself; angularDrag, maxAngularVelocity, the per-axis rotation constraints,
            // interpolation and collisionDetectionMode take no part in this step.
            if (isKinematic || sleeping || !gameObject.activeInHierarchy) return;
            var v = velocity;
            if (useGravity) v += Physics.gravity * dt;
            if (drag > 0) v *= 1f / (1f + drag * dt);
            if ((constraints & RigidbodyConstraints.FreezePositionX) != 0) v.x = 0;
            if ((constraints & RigidbodyConstraints.FreezePositionY) != 0) v.y = 0;
            if ((constraints & RigidbodyConstraints.FreezePositionZ) != 0) v.z = 0;
            var move = v * dt; float dist = move.magnitude;
            if (dist > 1e-7f && detectCollisions)
            {   // sweep the body's centre, pushed out by its own colliders' extent along the motion
                var dir = move / dist; var p = position; float ext = 0;
                foreach (var c in gameObject.GetComponentsInChildren<Collider>())
                    if (c.Live && !c.isTrigger) { var b = c.bounds; var o = b.center - p; ext = MathF.Max(ext, Vector3.Dot(o, dir) + MathF.Abs(dir.x) * b.extents.x + MathF.Abs(dir.y) * b.extents.y + MathF.Abs(dir.z) * b.extents.z); }
                if (Physics.Cast(p, dir, dist + ext, -1, false, this, out var hit))
                {
                    move = dir * MathF.Max(0, hit.distance - ext);
                    float into = Vector3.Dot(v, hit.normal);
                    // A hit only removes the velocity into the surface: the other body is not
                    // pushed and no OnCollision messages are sent, unlike Unity.
                    if (into < 0) v -= hit.normal * into;
                }
            }
            velocity = v;
            transform.position += move;
            if (!freezeRotation && angularVelocity.sqrMagnitude > 1e-10f)
                transform.rotation = Quaternion.AngleAxis(angularVelocity.magnitude * dt * Mathf.Rad2Deg, angularVelocity) * transform.rotation;
        }
    }

    public static class Physics
    {
        internal static readonly List<Collider> colliders = new();
        static HashSet<(Collider, Collider)> touching = new();
        /// <summary>
        /// Unity's default gravity is (0, -9.81, 0).
        /// </summary>
        public static Vector3 gravity { get; set; } = new(0, -30f, 0);
        public static bool queriesHitTriggers { get; set; } = true;
        public static bool autoSyncTransforms { get; set; }
        public const int DefaultRaycastLayers = ~4, AllLayers = -1, IgnoreRaycastLayer = 4;
        /// <summary>
        /// These three do nothing here; in Unity IgnoreCollision and IgnoreLayerCollision stop the
        /// named colliders or layers from colliding, so here such pairs still block bodies and
        /// raise trigger messages.
        /// </summary>
        public static void SyncTransforms() { }
        public static void IgnoreCollision(Collider a, Collider b, bool ignore = true) { }
        public static void IgnoreLayerCollision(int a, int b, bool ignore = true) { }

        static bool Accept(Collider c, int mask, QueryTriggerInteraction q) =>
            c.Live && ((mask >> c.gameObject.layer) & 1) != 0 &&
            (!c.isTrigger || q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers));
        static IEnumerable<Collider> Candidates(int mask, QueryTriggerInteraction q)
        {
            foreach (var c in colliders.ToArray()) if (Accept(c, mask, q)) yield return c;
        }

        internal static bool Cast(Vector3 o, Vector3 d, float max, int mask, bool triggers, Rigidbody skip, out RaycastHit hit)
        {
            hit = default; float best = float.PositiveInfinity;
            foreach (var c in Candidates(mask, triggers ? QueryTriggerInteraction.Collide : QueryTriggerInteraction.Ignore))
                if ((skip == null || c.attachedRigidbody != skip) && c.RayHit(o, d, out var t, out var n) && t <= max && t < best)
                { best = t; hit = new RaycastHit { point = o + d * t, normal = n, distance = t, collider = c }; }
            return hit.collider != null;
        }
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var l = new List<RaycastHit>(); var d = direction.normalized;
            if (d.sqrMagnitude == 0) return l.ToArray();
            foreach (var c in Candidates(layerMask, q))
                if (c.RayHit(origin, d, out var t, out var n) && t <= maxDistance)
                    l.Add(new RaycastHit { point = origin + d * t, normal = n, distance = t, collider = c });
            l.Sort((a, b) => a.distance.CompareTo(b.distance));
            return l.ToArray();
        }
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            RaycastAll(ray.origin, ray.direction, maxDistance, layerMask, q);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var all = RaycastAll(origin, direction, maxDistance, layerMask, q);
            hitInfo = all.Length > 0 ? all[0] : default;
            return all.Length > 0;
        }
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Raycast(origin, direction, out _, maxDistance, layerMask, q);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, q);
        public static bool Raycast(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Raycast(ray.origin, ray.direction, out _, maxDistance, layerMask, q);
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Fill(RaycastAll(origin, direction, maxDistance, layerMask, q), results);
        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            RaycastNonAlloc(ray.origin, ray.direction, results, maxDistance, layerMask, q);
        public static bool Linecast(Vector3 a, Vector3 b, out RaycastHit hit, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Raycast(a, b - a, out hit, (b - a).magnitude, layerMask, q);
        public static bool Linecast(Vector3 a, Vector3 b, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Linecast(a, b, out _, layerMask, q);
        static int Fill<T>(T[] src, T[] dst) { int n = Math.Min(src.Length, dst.Length); Array.Copy(src, dst, n); return n; }

        // Sphere sweep: marches the sphere along the ray; the hit is where it first touches a collider.
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var d = direction.normalized; var l = new List<RaycastHit>();
            // An infinite distance is capped at 1000, and the sweep is sampled in steps, so a
            // hit's distance can overshoot by up to a step. A collider the sphere already overlaps
            // at the origin is reported at distance zero, whereas Unity's SphereCast skips
            // colliders overlapped at the start.
            if (float.IsInfinity(maxDistance)) maxDistance = 1000f;
            float step = MathF.Max(radius * 0.25f, 0.02f);
            foreach (var c in Candidates(layerMask, q))
            {
                if (!Near(c.bounds, origin, origin + d * maxDistance, radius)) continue;
                for (float t = 0; ; t = MathF.Min(t + step, maxDistance))
                {
                    var p = origin + d * t; var cp = c.ClosestPoint(p);
                    if ((cp - p).sqrMagnitude <= radius * radius)
                    {
                        var nrm = (p - cp).sqrMagnitude > 1e-10f ? (p - cp).normalized : -d;
                        l.Add(new RaycastHit { point = cp, normal = nrm, distance = t, collider = c });
                        break;
                    }
                    if (t >= maxDistance) break;
                }
            }
            l.Sort((a, b) => a.distance.CompareTo(b.distance));
            return l.ToArray();
        }
        static bool Near(Bounds b, Vector3 a, Vector3 e, float r) { b.Encapsulate(b.min - Vector3.one * r); b.Encapsulate(b.max + Vector3.one * r); var s = new Bounds(a, Vector3.zero); s.Encapsulate(e); return b.Intersects(s); }
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var all = SphereCastAll(origin, radius, direction, maxDistance, layerMask, q);
            hitInfo = all.Length > 0 ? all[0] : default; return all.Length > 0;
        }
        public static bool SphereCast(Ray ray, float radius, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            SphereCast(ray.origin, radius, ray.direction, out hitInfo, maxDistance, layerMask, q);
        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Fill(SphereCastAll(origin, radius, direction, maxDistance, layerMask, q), results);

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var l = new List<Collider>();
            foreach (var c in Candidates(layerMask, q)) if ((c.ClosestPoint(position) - position).sqrMagnitude <= radius * radius) l.Add(c);
            return l.ToArray();
        }
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Fill(OverlapSphere(position, radius, layerMask, q), results);
        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            OverlapSphere(position, radius, layerMask, q).Length > 0;
        public static Collider[] OverlapCapsule(Vector3 p0, Vector3 p1, float radius, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var l = new List<Collider>();
            foreach (var c in Candidates(layerMask, q))
                if (Touch(p => { var s = CapsuleCollider.OnSegment(p0, p1, p); var v = p - s; return v.sqrMagnitude <= radius * radius ? p : s + v.normalized * radius; }, c)) l.Add(c);
            return l.ToArray();
        }
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation = default, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            if (orientation == default(Quaternion) || Quaternion.Dot(orientation, orientation) < 1e-6f) orientation = Quaternion.identity;
            var inv = Quaternion.Inverse(orientation);
            Vector3 Box(Vector3 p) { var lp = inv * (p - center); return center + orientation * Vector3.Min(Vector3.Max(lp, -halfExtents), halfExtents); }
            var l = new List<Collider>();
            foreach (var c in Candidates(layerMask, q)) if (Touch(Box, c)) l.Add(c);
            return l.ToArray();
        }
        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation = default, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Fill(OverlapBox(center, halfExtents, orientation, layerMask, q), results);
        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation = default, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            OverlapBox(center, halfExtents, orientation, layerMask, q).Length > 0;

        // Two convex shapes touch when alternating projections between them meet (they converge to the gap otherwise).
        internal static bool Touch(Func<Vector3, Vector3> shape, Collider c)
        {
            var p = c.bounds.center;
            for (int i = 0; i < 32; i++)
            {
                var a = shape(p); var b = c.ClosestPoint(a);
                if ((a - b).sqrMagnitude < 1e-8f) return true;
                if ((b - p).sqrMagnitude < 1e-12f) return false;
                p = b;
            }
            return false;
        }
        static bool Touch(Collider a, Collider b) => a.bounds.Intersects(b.bounds) && Touch(a.ClosestPoint, b);

        // Fixed step: integrate rigidbodies, then send OnTriggerEnter/Stay/Exit for trigger overlaps.
        internal static void Step()
        {
            float dt = Time.fixedDeltaTime;
            foreach (var c in colliders.ToArray()) if (c.destroyed) colliders.Remove(c);
            foreach (var rb in UnityEngine.Object.FindObjectsOfType<Rigidbody>()) rb.Integrate(dt);
            var now = new HashSet<(Collider, Collider)>();
            var live = colliders.FindAll(c => c.Live);
            foreach (var t in live)
            {
                // Unity sends trigger messages only when one of the pair has a Rigidbody; this
                // loop pairs each live trigger with every other live collider on another
                // GameObject, with or without one.
                if (!t.isTrigger) continue;
                foreach (var o in live)
                {
                    if (o == t || o.gameObject == t.gameObject || (o.isTrigger && now.Contains((o, t)))) continue;
                    var rb = t.attachedRigidbody;
                    if (rb && rb == o.attachedRigidbody) continue;
                    if (Touch(t, o)) now.Add((t, o));
                }
            }
            foreach (var p in now) { if (!touching.Contains(p)) Send(p, "OnTriggerEnter"); Send(p, "OnTriggerStay"); }
            foreach (var p in touching) if (!now.Contains(p) && p.Item1 && p.Item2) Send(p, "OnTriggerExit");
            touching = now;
        }
        static void Send((Collider t, Collider o) p, string msg)
        {
            Deliver(p.t, p.o, msg); Deliver(p.o, p.t, msg);
        }
        static void Deliver(Collider self, Collider other, string msg)
        {
            if (!self || !other) return;
            var go = self.gameObject; var rb = self.attachedRigidbody;
            foreach (var mb in go.GetComponents<MonoBehaviour>()) if (mb) Engine.CallMessage(mb, msg, other);
            if (rb && rb.gameObject != go) foreach (var mb in rb.gameObject.GetComponents<MonoBehaviour>()) if (mb) Engine.CallMessage(mb, msg, other);
        }
    }
}
