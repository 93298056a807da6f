// Unity stand-in: mesh colliders, against their mesh's triangles (or its bounds when the mesh has no triangles).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class MeshCollider : Collider
    {
        Mesh mesh;
        bool assigned;

        // Until one is set, the collider takes the mesh of the object's mesh filter, as when Unity adds a mesh collider.
        public Mesh sharedMesh
        {
            // Unity copies the mesh filter's mesh once, when the collider is added. This getter
            // takes it at the first read instead, so a filter added, or given a mesh, after the
            // collider but before any read is still picked up.
            get
            {
                if (!assigned && gameObject != null && gameObject.GetComponent<MeshFilter>() is MeshFilter filter && filter.sharedMesh != null)
                {
                    mesh = filter.sharedMesh;
                    assigned = true;
                }
                return mesh;
            }
            set { mesh = value; assigned = true; }
        }
        /// <summary>
        /// Unity's convex is a public property that scripts can set. Here it is an internal field,
        /// so only code in this assembly can make a mesh collider solid.
        /// </summary>
        internal bool convex;

        // World-space triangles, rebuilt when the mesh, its data or the transform changes. Read-only so Instantiate leaves it to the copy's own.
        readonly Cache cache = new Cache();
        Vector3[] world => cache.world;
        int[] triangles => cache.triangles;

        sealed class Cache
        {
            internal Mesh mesh;
            internal Vector3[] vertices = new Vector3[0], world = new Vector3[0];
            internal int[] indices = new int[0], triangles = new int[0];
            internal Bounds meshBounds, worldBounds;
            internal Matrix4x4 matrix;
            internal OrientedBox box;
            internal bool boxOnly;
            internal int checkedFrame = -1;
        }

        bool Shape()
        {
            Mesh mesh = sharedMesh;
            if (mesh == null) return false;
            Cache c = cache;
            Matrix4x4 m = transform.localToWorldMatrix;
            bool known = ReferenceEquals(mesh, c.mesh) && m == c.matrix && mesh.vertexCount == c.vertices.Length && mesh.bounds.Equals(c.meshBounds);
            // The mesh's arrays are compared once a frame; in between, its vertex count and bounds stand for them.
            if (known && c.checkedFrame == Time.frameCount) return true;
            Vector3[] vertices = mesh.vertices;
            int[] indices = mesh.triangles;
            c.checkedFrame = Time.frameCount;
            if (known && Same(vertices, c.vertices) && Same(indices, c.indices)) return true;
            c.mesh = mesh; c.matrix = m; c.vertices = vertices; c.indices = indices; c.meshBounds = mesh.bounds;
            c.boxOnly = indices.Length < 3 || vertices.Length == 0;
            if (c.boxOnly)
            {
                c.box = OrientedBox.From(m, c.meshBounds.center, c.meshBounds.size);
                c.worldBounds = c.box.WorldBounds();
                return true;
            }
            c.world = new Vector3[vertices.Length];
            for (int i = 0; i < vertices.Length; i++) c.world[i] = m.MultiplyPoint3x4(vertices[i]);
            c.triangles = indices;
            c.worldBounds = new Bounds(c.world[0], Vector3.zero);
            foreach (Vector3 v in c.world) c.worldBounds.Encapsulate(v);
            return true;
        }

        static bool Same<T>(T[] a, T[] b)
        {
            if (a.Length != b.Length) return false;
            EqualityComparer<T> equal = EqualityComparer<T>.Default;
            for (int i = 0; i < a.Length; i++) if (!equal.Equals(a[i], b[i])) return false;
            return true;
        }

        bool Triangle(int index, out Vector3 a, out Vector3 b, out Vector3 c)
        {
            int i0 = triangles[index], i1 = triangles[index + 1], i2 = triangles[index + 2];
            bool valid = i0 >= 0 && i1 >= 0 && i2 >= 0 && i0 < world.Length && i1 < world.Length && i2 < world.Length;
            a = valid ? world[i0] : default; b = valid ? world[i1] : default; c = valid ? world[i2] : default;
            return valid;
        }

        internal override Bounds WorldBounds() => Shape() ? cache.worldBounds : new Bounds(transform.position, Vector3.zero);

        // A convex mesh is solid: a point behind every face is inside.
        bool Inside(Vector3 p)
        {
            if (!convex) return false;
            for (int i = 0; i + 2 < triangles.Length; i += 3)
                if (Triangle(i, out Vector3 a, out Vector3 b, out Vector3 c) && Vector3.Dot(Vector3.Cross(b - a, c - a), p - a) > 0f) return false;
            return true;
        }

        internal override Vector3 Closest(Vector3 point)
        {
            if (!Shape()) return point;
            if (cache.boxOnly) return cache.box.Closest(point);
            if (Inside(point)) return point;
            Vector3 best = point;
            float bestDistance = float.PositiveInfinity;
            for (int i = 0; i + 2 < triangles.Length; i += 3)
            {
                if (!Triangle(i, out Vector3 a, out Vector3 b, out Vector3 c)) continue;
                Vector3 q = Shapes.ClosestOnTriangle(point, a, b, c);
                float d = (q - point).sqrMagnitude;
                if (d < bestDistance) { bestDistance = d; best = q; }
            }
            return best;
        }

        internal override float Distance(Vector3 p, Vector3 q)
        {
            if (!Shape()) return float.PositiveInfinity;
            if (cache.boxOnly) return Shapes.SegmentToConvex(p, q, cache.box.Closest);
            if (Inside(p) || Inside(q)) return 0f;
            Bounds segment = Shapes.SegmentBounds(p, q, 0f);
            float best = float.PositiveInfinity;
            for (int i = 0; i + 2 < triangles.Length; i += 3)
            {
                if (!Triangle(i, out Vector3 a, out Vector3 b, out Vector3 c)) continue;
                var around = new Bounds(a, Vector3.zero);
                around.Encapsulate(b); around.Encapsulate(c);
                // Far triangles cannot beat the best distance so far.
                if (!float.IsPositiveInfinity(best)) { around.Expand(2f * best); if (!Shapes.Overlap(around, segment)) continue; }
                best = Math.Min(best, Shapes.SegmentToConvex(p, q, x => Shapes.ClosestOnTriangle(x, a, b, c)));
                if (best <= 0f) break;
            }
            return best;
        }

        // Back faces count only with Physics.queriesHitBackfaces.
        internal override bool Cast(Vector3 origin, Vector3 direction, float radius, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            if (!Shape()) return false;
            if (cache.boxOnly)
            {
                OrientedBox box = cache.box;
                if (radius <= 0f)
                {
                    if (!box.Ray(origin, direction, out float tb, out Vector3 nb) || tb > maxDistance) return false;
                    hit = Hit(origin + direction * tb, nb, tb);
                    return true;
                }
                return box.Sweep(origin, direction, radius, out float ts) && SweepHit(origin, direction, ts, maxDistance, out hit);
            }
            bool backfaces = Physics.queriesHitBackfaces;
            float best = float.PositiveInfinity;
            int bestTriangle = -1;
            Bounds reach = new Bounds(origin, Vector3.zero);
            if (!float.IsInfinity(maxDistance)) { reach.Encapsulate(origin + direction * maxDistance); reach.Expand(2f * radius + 1e-3f); }
            for (int i = 0; i + 2 < triangles.Length; i += 3)
            {
                if (!Triangle(i, out Vector3 a, out Vector3 b, out Vector3 c)) continue;
                if (!float.IsInfinity(maxDistance))
                {
                    var around = new Bounds(a, Vector3.zero);
                    around.Encapsulate(b); around.Encapsulate(c);
                    if (!Shapes.Overlap(around, reach)) continue;
                }
                bool met = radius <= 0f
                    ? Shapes.RayTriangle(origin, direction, a, b, c, backfaces, out float t)
                    : Shapes.SweepTriangle(origin, direction, radius, a, b, c, backfaces, out t);
                if (met && t <= maxDistance && t < best) { best = t; bestTriangle = i; }
            }
            if (bestTriangle < 0) return false;
            Triangle(bestTriangle, out Vector3 ta, out Vector3 tb2, out Vector3 tc);
            Vector3 face = Vector3.Cross(tb2 - ta, tc - ta).normalized;
            Vector3 center = origin + direction * best;
            if (radius <= 0f) { hit = Hit(center, face, best); return true; }
            Vector3 point = Shapes.ClosestOnTriangle(center, ta, tb2, tc), normal = (center - point).normalized;
            hit = Hit(point, normal.sqrMagnitude > 0.5f ? normal : face, best);
            return true;
        }
    }
}
