// Unity stand-in: the geometry behind physics queries (rays, sphere sweeps and closest points for spheres, capsules, oriented boxes and triangles).
using System;

namespace UnityEngine
{
    // An oriented box in world space: centre, unit axes and half extents along them.
    internal struct OrientedBox
    {
        internal Vector3 center, axisX, axisY, axisZ, half;

        internal static OrientedBox From(Matrix4x4 localToWorld, Vector3 localCenter, Vector3 localSize)
        {
            Vector3 x = localToWorld.MultiplyVector(Vector3.right), y = localToWorld.MultiplyVector(Vector3.up), z = localToWorld.MultiplyVector(Vector3.forward);
            return new OrientedBox
            {
                center = localToWorld.MultiplyPoint3x4(localCenter),
                axisX = x.normalized, axisY = y.normalized, axisZ = z.normalized,
                half = new Vector3(Math.Abs(localSize.x) * x.magnitude, Math.Abs(localSize.y) * y.magnitude, Math.Abs(localSize.z) * z.magnitude) * 0.5f,
            };
        }

        internal Vector3 Axis(int i) => i == 0 ? axisX : i == 1 ? axisY : axisZ;
        internal Vector3 ToLocal(Vector3 p) { Vector3 d = p - center; return new Vector3(Vector3.Dot(d, axisX), Vector3.Dot(d, axisY), Vector3.Dot(d, axisZ)); }
        internal Vector3 ToWorld(Vector3 l) => center + axisX * l.x + axisY * l.y + axisZ * l.z;
        internal Vector3 Closest(Vector3 p)
        {
            Vector3 l = ToLocal(p);
            return ToWorld(new Vector3(Mathf.Clamp(l.x, -half.x, half.x), Mathf.Clamp(l.y, -half.y, half.y), Mathf.Clamp(l.z, -half.z, half.z)));
        }
        internal OrientedBox Grown(Vector3 amount) { OrientedBox b = this; b.half += amount; return b; }

        internal Bounds WorldBounds()
        {
            Vector3 e = new Vector3(
                Math.Abs(axisX.x) * half.x + Math.Abs(axisY.x) * half.y + Math.Abs(axisZ.x) * half.z,
                Math.Abs(axisX.y) * half.x + Math.Abs(axisY.y) * half.y + Math.Abs(axisZ.y) * half.z,
                Math.Abs(axisX.z) * half.x + Math.Abs(axisY.z) * half.y + Math.Abs(axisZ.z) * half.z);
            return new Bounds(center, e * 2f);
        }

        // Slab test in the box frame; no hit when the ray starts inside.
        internal bool Ray(Vector3 origin, Vector3 direction, out float t, out Vector3 normal)
        {
            Vector3 o = ToLocal(origin);
            Vector3 d = new Vector3(Vector3.Dot(direction, axisX), Vector3.Dot(direction, axisY), Vector3.Dot(direction, axisZ));
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            int nearAxis = -1; float nearSign = 0f;
            t = 0f; normal = Vector3.zero;
            for (int i = 0; i < 3; i++)
            {
                float oi = o[i], di = d[i], h = half[i];
                if (Math.Abs(di) < 1e-12f)
                {
                    if (oi < -h || oi > h) return false;
                    continue;
                }
                float t1 = (-h - oi) / di, t2 = (h - oi) / di, sign = -1f;
                if (t1 > t2) { float s = t1; t1 = t2; t2 = s; sign = 1f; }
                if (t1 > near) { near = t1; nearAxis = i; nearSign = sign; }
                far = Math.Min(far, t2);
                if (near > far) return false;
            }
            if (nearAxis < 0 || near < 0f) return false;
            t = near;
            normal = Axis(nearAxis) * nearSign;
            return true;
        }

        // The box grown by a sphere: three boxes grown along one axis each, and the twelve edges as capsules.
        internal bool Sweep(Vector3 origin, Vector3 direction, float radius, out float t)
        {
            t = float.PositiveInfinity;
            for (int i = 0; i < 3; i++)
            {
                Vector3 grow = Vector3.zero;
                grow[i] = radius;
                if (Grown(grow).Ray(origin, direction, out float ti, out _) && ti < t) t = ti;
            }
            for (int i = 0; i < 3; i++)
            {
                int j = (i + 1) % 3, k = (i + 2) % 3;
                for (int sj = -1; sj <= 1; sj += 2)
                    for (int sk = -1; sk <= 1; sk += 2)
                    {
                        Vector3 a = Vector3.zero;
                        a[j] = sj * half[j]; a[k] = sk * half[k];
                        Vector3 b = a;
                        a[i] = -half[i]; b[i] = half[i];
                        if (Shapes.RayCapsule(origin, direction, ToWorld(a), ToWorld(b), radius, out float ti) && ti < t) t = ti;
                    }
            }
            return !float.IsPositiveInfinity(t);
        }
    }

    internal static class Shapes
    {
        internal static Vector3 ClosestOnSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a;
            float len2 = Vector3.Dot(ab, ab);
            if (len2 < 1e-12f) return a;
            return a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / len2);
        }

        // Closest points between two segments (Ericson, Real-Time Collision Detection 5.1.9).
        internal static float SegmentDistance(Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2)
        {
            Vector3 d1 = q1 - p1, d2 = q2 - p2, r = p1 - p2;
            float a = Vector3.Dot(d1, d1), e = Vector3.Dot(d2, d2), f = Vector3.Dot(d2, r), s, t;
            if (a < 1e-12f && e < 1e-12f) return r.magnitude;
            if (a < 1e-12f) { s = 0f; t = Mathf.Clamp01(f / e); }
            else
            {
                float c = Vector3.Dot(d1, r);
                if (e < 1e-12f) { t = 0f; s = Mathf.Clamp01(-c / a); }
                else
                {
                    float b = Vector3.Dot(d1, d2), denom = a * e - b * b;
                    s = denom > 1e-12f ? Mathf.Clamp01((b * f - c * e) / denom) : 0f;
                    t = (b * s + f) / e;
                    if (t < 0f) { t = 0f; s = Mathf.Clamp01(-c / a); }
                    else if (t > 1f) { t = 1f; s = Mathf.Clamp01((b - c) / a); }
                }
            }
            return ((p1 + d1 * s) - (p2 + d2 * t)).magnitude;
        }

        // Smallest t >= 0 where the ray enters the sphere; no hit when it starts inside.
        internal static bool RaySphere(Vector3 origin, Vector3 direction, Vector3 center, float radius, out float t)
        {
            t = 0f;
            Vector3 m = origin - center;
            float b = Vector3.Dot(m, direction), c = Vector3.Dot(m, m) - radius * radius;
            if (c <= 0f || b > 0f) return false;
            float disc = b * b - c;
            if (disc < 0f) return false;
            t = -b - (float)Math.Sqrt(disc);
            return true;
        }

        internal static bool RayCapsule(Vector3 origin, Vector3 direction, Vector3 a, Vector3 b, float radius, out float t)
        {
            t = float.PositiveInfinity;
            if ((origin - ClosestOnSegment(origin, a, b)).sqrMagnitude <= radius * radius) return false;
            Vector3 ab = b - a;
            float length = ab.magnitude;
            if (length > 1e-6f)
            {
                Vector3 axis = ab / length, ao = origin - a;
                Vector3 dp = direction - axis * Vector3.Dot(direction, axis), op = ao - axis * Vector3.Dot(ao, axis);
                float qa = Vector3.Dot(dp, dp), qb = 2f * Vector3.Dot(dp, op), qc = Vector3.Dot(op, op) - radius * radius;
                if (qa > 1e-12f)
                {
                    float disc = qb * qb - 4f * qa * qc;
                    if (disc >= 0f)
                    {
                        float t0 = (-qb - (float)Math.Sqrt(disc)) / (2f * qa);
                        float s = Vector3.Dot(ao + direction * t0, axis);
                        if (t0 >= 0f && s >= 0f && s <= length) t = t0;
                    }
                }
            }
            if (RaySphere(origin, direction, a, radius, out float ta) && ta < t) t = ta;
            if (RaySphere(origin, direction, b, radius, out float tb) && tb < t) t = tb;
            return !float.IsPositiveInfinity(t);
        }

        // Moller-Trumbore. Front faces are wound clockwise seen from the front, as in Unity.
        internal static bool RayTriangle(Vector3 origin, Vector3 direction, Vector3 a, Vector3 b, Vector3 c, bool backfaces, out float t)
        {
            t = 0f;
            Vector3 e1 = b - a, e2 = c - a, p = Vector3.Cross(direction, e2);
            float det = Vector3.Dot(e1, p);
            // det > 0 means the ray meets the front face.
            if (det < 1e-12f && (!backfaces || det > -1e-12f)) return false;
            float inv = 1f / det;
            Vector3 s = origin - a;
            float u = Vector3.Dot(s, p) * inv;
            if (u < 0f || u > 1f) return false;
            Vector3 q = Vector3.Cross(s, e1);
            float v = Vector3.Dot(direction, q) * inv;
            if (v < 0f || u + v > 1f) return false;
            t = Vector3.Dot(e2, q) * inv;
            return t >= 0f;
        }

        // A sphere swept against a triangle: the face moved out by the radius, and the edges as capsules.
        internal static bool SweepTriangle(Vector3 origin, Vector3 direction, float radius, Vector3 a, Vector3 b, Vector3 c, bool backfaces, out float t)
        {
            t = float.PositiveInfinity;
            Vector3 n = Vector3.Cross(b - a, c - a).normalized;
            if (n.sqrMagnitude < 0.5f) return false;
            float facing = Vector3.Dot(direction, n);
            Vector3 offset = n * radius;
            if (facing < 0f && RayTriangle(origin, direction, a + offset, b + offset, c + offset, false, out float tf)) t = tf;
            if (backfaces && facing > 0f && RayTriangle(origin, direction, a - offset, c - offset, b - offset, false, out float tb) && tb < t) t = tb;
            if (RayCapsule(origin, direction, a, b, radius, out float t1) && t1 < t) t = t1;
            if (RayCapsule(origin, direction, b, c, radius, out float t2) && t2 < t) t = t2;
            if (RayCapsule(origin, direction, c, a, radius, out float t3) && t3 < t) t = t3;
            return !float.IsPositiveInfinity(t);
        }

        // Closest point on a triangle (Ericson 5.1.5).
        internal static Vector3 ClosestOnTriangle(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
        {
            Vector3 ab = b - a, ac = c - a, ap = p - a;
            float d1 = Vector3.Dot(ab, ap), d2 = Vector3.Dot(ac, ap);
            if (d1 <= 0f && d2 <= 0f) return a;
            Vector3 bp = p - b;
            float d3 = Vector3.Dot(ab, bp), d4 = Vector3.Dot(ac, bp);
            if (d3 >= 0f && d4 <= d3) return b;
            float vc = d1 * d4 - d3 * d2;
            if (vc <= 0f && d1 >= 0f && d3 <= 0f) return a + ab * (d1 / (d1 - d3));
            Vector3 cp = p - c;
            float d5 = Vector3.Dot(ab, cp), d6 = Vector3.Dot(ac, cp);
            if (d6 >= 0f && d5 <= d6) return c;
            float vb = d5 * d2 - d1 * d6;
            if (vb <= 0f && d2 >= 0f && d6 <= 0f) return a + ac * (d2 / (d2 - d6));
            float va = d3 * d6 - d5 * d4;
            if (va <= 0f && d4 - d3 >= 0f && d5 - d6 >= 0f) return b + (c - b) * ((d4 - d3) / ((d4 - d3) + (d5 - d6)));
            float denom = 1f / (va + vb + vc);
            return a + ab * (vb * denom) + ac * (vc * denom);
        }

        // Distance between a segment and a convex shape given by its closest-point function, by alternating projections.
        internal static float SegmentToConvex(Vector3 a, Vector3 b, Func<Vector3, Vector3> closest)
        {
            Vector3 p = (a + b) * 0.5f, q = closest(p);
            for (int i = 0; i < 8; i++)
            {
                Vector3 next = ClosestOnSegment(q, a, b);
                Vector3 nq = closest(next);
                bool settled = (next - p).sqrMagnitude < 1e-10f;
                p = next; q = nq;
                if (settled) break;
            }
            return (p - q).magnitude;
        }

        internal static Bounds SegmentBounds(Vector3 a, Vector3 b, float radius)
        {
            var bounds = new Bounds(a, Vector3.zero);
            bounds.Encapsulate(b);
            bounds.Expand(radius * 2f);
            return bounds;
        }

        internal static bool Overlap(Bounds a, Bounds b)
        {
            Vector3 amin = a.min, amax = a.max, bmin = b.min, bmax = b.max;
            return amin.x <= bmax.x && amax.x >= bmin.x && amin.y <= bmax.y && amax.y >= bmin.y && amin.z <= bmax.z && amax.z >= bmin.z;
        }
    }
}
