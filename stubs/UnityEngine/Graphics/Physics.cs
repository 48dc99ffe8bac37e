// Stand-in for UnityEngine.Physics, Collider, BoxCollider, SphereCollider, MeshCollider, Rigidbody, RaycastHit,
// and QueryTriggerInteraction: plain scene queries against the colliders of active objects, in world space
// (boxes and spheres exactly; mesh colliders by their triangles for rays, by their mesh bounds otherwise; sphere and
// capsule casts approximate the capsule by spheres); rigid bodies only fall under gravity when Physics.Simulate runs.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public int triangleIndex { get; set; }
        public Collider collider { get; set; }
    }

    public class Collider : Component
    {
        [SerializeField] bool m_enabled = true;
        public bool enabled { get { return m_enabled; } set { m_enabled = value; } }
        public bool isTrigger { get; set; }

        // local-space box used for overlaps and casts
        internal virtual Bounds LocalBox() { return new Bounds(); }

        public Vector3 ClosestPoint(Vector3 position) { return ClosestPointOnBounds(position); }
        /// <summary>
        /// Works on the oriented local box and maps the result back, so a rotated box gives a point
        /// on the box itself. Unity's ClosestPointOnBounds uses the world-aligned bounds instead.
        /// </summary>
        public virtual Vector3 ClosestPointOnBounds(Vector3 position)
        {
            var m = transform.localToWorldMatrix;
            var p = Matrix4x4.Inverse(m).MultiplyPoint3x4(position);
            return m.MultiplyPoint3x4(LocalBox().ClosestPoint(p));
        }
        internal virtual float SphereDistance(Vector3 position) { return Vector3.Distance(position, ClosestPoint(position)); }

        // ray (unit world direction) against the shape grown by `radius`; distance in world units
        internal virtual bool RayHit(Vector3 origin, Vector3 dir, float radius, out float dist, out Vector3 normal, out int triangle)
        {
            triangle = -1;
            var m = transform.localToWorldMatrix;
            var inv = Matrix4x4.Inverse(m);
            var box = LocalBox();
            if (radius > 0f)
            {
                var s = transform.lossyScale;
                // Growing the box by the radius on every axis (divided by scale to stay in local
                // units) gives square edges and corners. A sphere sweep can then report hits near
                // a corner that Unity's exact sweep would miss.
                box.Expand(new Vector3(2f * radius / Math.Max(Math.Abs(s.x), 1e-6f), 2f * radius / Math.Max(Math.Abs(s.y), 1e-6f), 2f * radius / Math.Max(Math.Abs(s.z), 1e-6f)));
            }
            Vector3 o = inv.MultiplyPoint3x4(origin), d = inv.MultiplyVector(dir);
            Vector3 mn = box.min, mx = box.max;
            float t0 = 0f, t1 = float.PositiveInfinity;
            int axis = -1; float sign = 0f;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-12f)
                {
                    if (o[i] < mn[i] || o[i] > mx[i]) { dist = 0; normal = default; return false; }
                    continue;
                }
                float a = (mn[i] - o[i]) / d[i], b = (mx[i] - o[i]) / d[i];
                float sg = -1f;
                if (a > b) { var t = a; a = b; b = t; sg = 1f; }
                if (a > t0) { t0 = a; axis = i; sign = sg; }
                t1 = Math.Min(t1, b);
                if (t0 > t1) { dist = 0; normal = default; return false; }
            }
            // An origin inside the box keeps t0 at 0 and axis at -1, so it reports a hit at
            // distance 0 with normal -dir. Unity's raycasts and sphere casts skip colliders they
            // start inside.
            dist = t0;
            var ln = Vector3.zero;
            if (axis >= 0) ln[axis] = sign;
            normal = axis >= 0 ? inv.transpose.MultiplyVector(ln).normalized : -dir;
            return true;
        }

        internal bool Hits(int layerMask, QueryTriggerInteraction q)
        {
            if (!m_enabled || gameObject == null || !gameObject.activeInHierarchy) return false;
            if ((layerMask & (1 << gameObject.layer)) == 0) return false;
            if (isTrigger && (q == QueryTriggerInteraction.Ignore || (q == QueryTriggerInteraction.UseGlobal && !Physics.queriesHitTriggers))) return false;
            return true;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds LocalBox() { return new Bounds(center, size); }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal override Bounds LocalBox() { return new Bounds(center, Vector3.one * (2f * radius)); }

        Vector3 WorldCenter { get { return transform.TransformPoint(center); } }
        float WorldRadius { get { var s = transform.lossyScale; return radius * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z))); } }

        public override Vector3 ClosestPointOnBounds(Vector3 position)
        {
            Vector3 c = WorldCenter, d = position - c;
            float r = WorldRadius;
            return d.magnitude <= r ? position : c + d.normalized * r;
        }
        internal override bool RayHit(Vector3 origin, Vector3 dir, float radius, out float dist, out Vector3 normal, out int triangle)
        {
            triangle = -1;
            Vector3 c = WorldCenter, oc = origin - c;
            float r = WorldRadius + radius;
            float b = Vector3.Dot(oc, dir), cc = oc.sqrMagnitude - r * r;
            dist = 0f; normal = default;
            // Unity ignores a collider the cast starts inside, but here that case is a hit at
            // distance 0.
            if (cc <= 0f) { normal = -dir; return true; }           // starts inside
            float disc = b * b - cc;
            if (b > 0f || disc < 0f) return false;
            dist = -b - (float)Math.Sqrt(disc);
            normal = (origin + dir * dist - c).normalized;
            return true;
        }
    }

    public class MeshCollider : Collider
    {
        [SerializeField] Mesh m_mesh;
        public Mesh sharedMesh { get { return m_mesh; } set { m_mesh = value; } }
        public bool convex { get; set; }
        internal override Bounds LocalBox() { return m_mesh != null ? m_mesh.bounds : new Bounds(); }

        // rays hit the triangles (both sides); grown shapes use the mesh bounds
        internal override bool RayHit(Vector3 origin, Vector3 dir, float radius, out float dist, out Vector3 normal, out int triangle)
        {
            // A convex mesh is treated as its bounds box, not as its hull the way Unity does.
            if (radius > 0f || convex || m_mesh == null) return base.RayHit(origin, dir, radius, out dist, out normal, out triangle);
            dist = 0f; normal = default; triangle = -1;
            var m = transform.localToWorldMatrix;
            var inv = Matrix4x4.Inverse(m);
            Vector3 o = inv.MultiplyPoint3x4(origin), d = inv.MultiplyVector(dir);
            var v = m_mesh.VerticesRef;
            float best = float.PositiveInfinity;
            int ti = 0;
            for (int s = 0; s < m_mesh.subMeshCount; s++)
            {
                if (m_mesh.GetTopology(s) != MeshTopology.Triangles) continue;
                var ix = m_mesh.GetIndices(s);
                for (int t = 0; t + 2 < ix.Length; t += 3, ti++)
                {
                    if (ix[t] >= v.Length || ix[t + 1] >= v.Length || ix[t + 2] >= v.Length) continue;
                    Vector3 a = v[ix[t]], e1 = v[ix[t + 1]] - a, e2 = v[ix[t + 2]] - a;
                    var p = Vector3.Cross(d, e2);
                    float det = Vector3.Dot(e1, p);
                    if (Math.Abs(det) < 1e-12f) continue;
                    var tv = o - a;
                    float u = Vector3.Dot(tv, p) / det;
                    if (u < 0f || u > 1f) continue;
                    var q = Vector3.Cross(tv, e1);
                    float w = Vector3.Dot(d, q) / det;
                    if (w < 0f || u + w > 1f) continue;
                    float tt = Vector3.Dot(e2, q) / det;
                    if (tt >= 0f && tt < best)
                    {
                        best = tt; triangle = ti;
                        var n = inv.transpose.MultiplyVector(Vector3.Cross(e1, e2)).normalized;
                        // The normal is flipped to face the ray, so back faces count as hits.
                        // Unity skips them unless Physics.queriesHitBackfaces is set.
                        normal = Vector3.Dot(n, dir) > 0f ? -n : n;
                    }
                }
            }
            dist = best;
            return triangle >= 0;
        }
    }

    public class Rigidbody : Component
    {
        bool m_sleeping;
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        public float drag { get; set; }
        public float angularDrag { get; set; } = 0.05f;
        public float sleepThreshold { get; set; } = 0.005f;
        public Vector3 centerOfMass { get; set; }
        public Vector3 worldCenterOfMass { get { return transform.TransformPoint(centerOfMass); } }

        public bool IsSleeping() { return m_sleeping; }
        public void WakeUp() { m_sleeping = false; }
        public Vector3 GetPointVelocity(Vector3 worldPoint) { return velocity + Vector3.Cross(angularVelocity, worldPoint - worldCenterOfMass); }

        internal void Step(float dt)
        {
            if (isKinematic || m_sleeping) return;
            if (useGravity) velocity += Physics.gravity * dt;
            velocity *= Math.Max(0f, 1f - drag * dt);
            angularVelocity *= Math.Max(0f, 1f - angularDrag * dt);
            var tr = transform;
            tr.position += velocity * dt;
            float w = angularVelocity.magnitude;
            if (w > 1e-6f) tr.rotation = Quaternion.AngleAxis(w * dt * Mathf.Rad2Deg, angularVelocity / w) * tr.rotation;
            // A body under gravity never falls asleep here. Unity puts any body to sleep once its
            // mass-normalized kinetic energy stays below sleepThreshold.
            if (!useGravity && 0.5f * (velocity.sqrMagnitude + angularVelocity.sqrMagnitude) < sleepThreshold) m_sleeping = true;
        }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~4, AllLayers = -1;
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        public static bool queriesHitTriggers { get; set; } = true;
        /// <summary>
        /// Nothing in this file reads autoSimulation, while in Unity true makes the engine step
        /// physics every fixed update.
        /// </summary>
        public static bool autoSimulation { get; set; } = true;

        // moves the awake, non-kinematic rigid bodies by one step (gravity and velocity; no collisions)
        public static void Simulate(float step) { foreach (var rb in Object.FindObjectsOfType<Rigidbody>()) rb.Step(step); }

        static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction q)
        {
            return Object.FindObjectsOfType<Collider>().Where(c => c.Hits(layerMask, q));
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Nearest(Cast(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);
        }
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        }

        // ---- swept spheres and capsules ----
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Nearest(Cast(origin, direction, radius, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);
        }
        public static bool CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = new List<RaycastHit>();
            foreach (var p in CapsuleSamples(point1, point2, radius))
                hits.AddRange(Cast(p, direction, radius, maxDistance, layerMask, queryTriggerInteraction));
            return Nearest(hits, out hitInfo);
        }

        // ---- overlaps ----
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Candidates(layerMask, queryTriggerInteraction).Where(c => c.SphereDistance(position) <= radius).ToArray();
        }
        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return OverlapSphere(position, radius, layerMask, queryTriggerInteraction).Length > 0;
        }
        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var samples = CapsuleSamples(point0, point1, radius).ToArray();
            return Candidates(layerMask, queryTriggerInteraction).Where(c => samples.Any(p => c.SphereDistance(p) <= radius)).ToArray();
        }
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return OverlapCapsule(start, end, radius, layerMask, queryTriggerInteraction).Length > 0;
        }

        // spheres along the capsule's segment, spaced by at most its radius
        static IEnumerable<Vector3> CapsuleSamples(Vector3 a, Vector3 b, float radius)
        {
            float len = (b - a).magnitude;
            // The sample count is capped at 64, so long thin capsules leave gaps. For example,
            // length 100 with radius 0.5 wants 200 steps but gets 64, and the spheres sit about
            // 1.56 apart, wider than the radius.
            int n = Math.Max(1, (int)Math.Ceiling(len / Math.Max(radius, 1e-3f)));
            n = Math.Min(n, 64);
            for (int i = 0; i <= n; i++) yield return Vector3.Lerp(a, b, i / (float)n);
        }

        static IEnumerable<RaycastHit> Cast(Vector3 origin, Vector3 direction, float radius, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            float len = direction.magnitude;
            if (len < 1e-12f) yield break;
            var dir = direction / len;
            foreach (var c in Candidates(layerMask, q).ToArray())
                if (c.RayHit(origin, dir, radius, out float d, out Vector3 n, out int tri) && d <= maxDistance)
                    yield return new RaycastHit { point = origin + dir * d - n * radius, normal = n, distance = d, collider = c, triangleIndex = tri };
        }
        static bool Nearest(IEnumerable<RaycastHit> hits, out RaycastHit hit)
        {
            hit = default;
            bool any = false;
            foreach (var h in hits) if (!any || h.distance < hit.distance) { hit = h; any = true; }
            return any;
        }
    }
}
