// Unity stand-in: colliders (box, sphere, capsule) with their world shapes, and raycast hits.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        internal Vector3 m_Point, m_Normal;
        internal float m_Distance;
        internal Collider m_Collider;

        public Vector3 point => m_Point;
        public Vector3 normal => m_Normal;
        public float distance => m_Distance;
        public Collider collider => m_Collider;
        public Transform transform => m_Collider == null ? null : m_Collider.transform;
    }

    public class Collider : Component
    {
        // Every collider made; queries skip the destroyed, disabled and inactive ones.
        static readonly List<Collider> all = new List<Collider>();

        public Collider() { all.Add(this); }

        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        // Empty while the collider is disabled or its object inactive, as in Unity.
        public Bounds bounds => Active ? WorldBounds() : new Bounds();

        public Vector3 ClosestPoint(Vector3 position) => Closest(position);

        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            return Active && Cast(ray.origin, ray.direction, 0f, maxDistance, out hitInfo);
        }

        internal bool Active => Alive(this) && enabled && gameObject != null && gameObject.activeInHierarchy;

        internal static List<Collider> ActiveColliders()
        {
            all.RemoveAll(c => !Alive(c));
            return all.FindAll(c => c.Active);
        }

        // Terrain: ground for character controllers, never a wall to slide along.
        internal virtual bool GroundOnly => false;
        // The heightmap a terrain collider stands on, for navigation sources.
        internal virtual Object Heightmap => null;
        internal virtual Bounds WorldBounds() => new Bounds(transform.position, Vector3.zero);
        // The closest point of the shape; a point inside is its own closest point.
        internal virtual Vector3 Closest(Vector3 point) => point;
        // A ray (radius 0) or a swept sphere against the shape; a start that already touches the shape does not count.
        internal virtual bool Cast(Vector3 origin, Vector3 direction, float radius, float maxDistance, out RaycastHit hit) { hit = default; return false; }
        // Distance from a segment (a point when a == b) to the shape; 0 when they touch.
        internal virtual float Distance(Vector3 a, Vector3 b) => Shapes.SegmentToConvex(a, b, Closest);

        internal RaycastHit Hit(Vector3 point, Vector3 normal, float distance) =>
            new RaycastHit { m_Point = point, m_Normal = normal, m_Distance = distance, m_Collider = this };

        // A swept sphere's hit on a convex shape: where the sweep stops, the shape's closest point to the sphere's centre and the normal between them.
        internal bool SweepHit(Vector3 origin, Vector3 direction, float t, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            if (t > maxDistance) return false;
            Vector3 center = origin + direction * t, point = Closest(center), normal = (center - point).normalized;
            if (normal.sqrMagnitude < 0.5f) normal = -direction;
            hit = Hit(point, normal, t);
            return true;
        }

        // A hit on a rounded shape (a sphere, or a capsule around its segment): the normal points from the core to where the ray or sweep stops.
        internal bool RoundHit(Vector3 origin, Vector3 direction, float t, float maxDistance, Vector3 a, Vector3 b, float r, out RaycastHit hit)
        {
            hit = default;
            if (t > maxDistance) return false;
            Vector3 center = origin + direction * t, core = Shapes.ClosestOnSegment(center, a, b), normal = (center - core).normalized;
            if (normal.sqrMagnitude < 0.5f) normal = -direction;
            hit = Hit(core + normal * r, normal, t);
            return true;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        internal OrientedBox Box => OrientedBox.From(transform.localToWorldMatrix, center, size);
        internal override Bounds WorldBounds() => Box.WorldBounds();
        internal override Vector3 Closest(Vector3 point) => Box.Closest(point);
        internal override bool Cast(Vector3 origin, Vector3 direction, float radius, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            OrientedBox box = Box;
            if (radius <= 0f)
            {
                if (!box.Ray(origin, direction, out float t, out Vector3 normal) || t > maxDistance) return false;
                hit = Hit(origin + direction * t, normal, t);
                return true;
            }
            return box.Sweep(origin, direction, radius, out float ts) && SweepHit(origin, direction, ts, maxDistance, out hit);
        }
    }

    public class SphereCollider : Collider
    {
        internal Vector3 center;
        internal float radius = 0.5f;

        internal Vector3 WorldCenter => transform.TransformPoint(center);
        internal float WorldRadius
        {
            get
            {
                Vector3 s = transform.lossyScale;
                return Math.Abs(radius) * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z)));
            }
        }
        internal override Bounds WorldBounds() => new Bounds(WorldCenter, Vector3.one * (2f * WorldRadius));
        internal override Vector3 Closest(Vector3 point)
        {
            Vector3 c = WorldCenter, d = point - c;
            float r = WorldRadius;
            return d.sqrMagnitude <= r * r ? point : c + d.normalized * r;
        }
        internal override bool Cast(Vector3 origin, Vector3 direction, float radius, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            Vector3 c = WorldCenter;
            float r = WorldRadius;
            return Shapes.RaySphere(origin, direction, c, r + radius, out float t) && RoundHit(origin, direction, t, maxDistance, c, c, r, out hit);
        }
        internal override float Distance(Vector3 a, Vector3 b)
        {
            Vector3 c = WorldCenter;
            return Math.Max(0f, (c - Shapes.ClosestOnSegment(c, a, b)).magnitude - WorldRadius);
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        // 0, 1, 2: the capsule along the local X, Y or Z axis.
        internal int direction = 1;

        internal void Segment(out Vector3 a, out Vector3 b, out float r)
        {
            Matrix4x4 m = transform.localToWorldMatrix;
            int along = Mathf.Clamp(direction, 0, 2);
            Vector3 axis = Vector3.zero;
            axis[along] = 1f;
            Vector3 worldAxis = m.MultiplyVector(axis);
            float scaleAcross = 0f;
            for (int i = 0; i < 3; i++)
            {
                if (i == along) continue;
                Vector3 other = Vector3.zero;
                other[i] = 1f;
                scaleAcross = Math.Max(scaleAcross, m.MultiplyVector(other).magnitude);
            }
            Capsule(m.MultiplyPoint3x4(center), worldAxis.normalized, Math.Abs(height) * worldAxis.magnitude, Math.Abs(radius) * scaleAcross, out a, out b, out r);
        }

        // The two sphere centres of a capsule; the height includes the caps.
        internal static void Capsule(Vector3 center, Vector3 axis, float height, float radius, out Vector3 a, out Vector3 b, out float r)
        {
            r = radius;
            float half = Math.Max(0f, height * 0.5f - radius);
            a = center - axis * half;
            b = center + axis * half;
        }

        internal static Vector3 Closest(Vector3 point, Vector3 a, Vector3 b, float r)
        {
            Vector3 c = Shapes.ClosestOnSegment(point, a, b), d = point - c;
            return d.sqrMagnitude <= r * r ? point : c + d.normalized * r;
        }

        internal static bool Cast(Collider owner, Vector3 a, Vector3 b, float r, Vector3 origin, Vector3 direction, float radius, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            return Shapes.RayCapsule(origin, direction, a, b, r + radius, out float t)
                && owner.RoundHit(origin, direction, t, maxDistance, a, b, r, out hit);
        }

        internal override Bounds WorldBounds() { Segment(out Vector3 a, out Vector3 b, out float r); return Shapes.SegmentBounds(a, b, r); }
        internal override Vector3 Closest(Vector3 point) { Segment(out Vector3 a, out Vector3 b, out float r); return Closest(point, a, b, r); }
        internal override bool Cast(Vector3 origin, Vector3 direction, float radius, float maxDistance, out RaycastHit hit)
        {
            Segment(out Vector3 a, out Vector3 b, out float r);
            return Cast(this, a, b, r, origin, direction, radius, maxDistance, out hit);
        }
        internal override float Distance(Vector3 p, Vector3 q)
        {
            Segment(out Vector3 a, out Vector3 b, out float r);
            return Math.Max(0f, Shapes.SegmentDistance(p, q, a, b) - r);
        }
    }
}
