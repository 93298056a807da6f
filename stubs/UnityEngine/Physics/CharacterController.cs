// Unity stand-in: the character controller, an upright capsule moved by Move with sliding, stepping and grounding.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    [Flags] public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4 }

    public class CharacterController : Collider
    {
        const float Skin = 0.01f;

        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public float slopeLimit { get; set; } = 45f;
        public float stepOffset { get; set; } = 0.3f;
        public bool isGrounded { get; private set; }

        // The capsule in world space: offset of its centre from the transform, radius and full height.
        void Dimensions(out Vector3 offset, out float r, out float h)
        {
            Transform t = transform;
            Vector3 s = t.lossyScale;
            offset = t.TransformPoint(center) - t.position;
            r = Math.Abs(radius) * Math.Max(Math.Abs(s.x), Math.Abs(s.z));
            h = Math.Max(Math.Abs(height * s.y), 2f * r);
        }

        internal void Segment(out Vector3 a, out Vector3 b, out float r)
        {
            Dimensions(out Vector3 offset, out r, out float h);
            CapsuleCollider.Capsule(transform.position + offset, Vector3.up, h, r, out a, out b, out r);
        }

        internal override Bounds WorldBounds()
        {
            Dimensions(out Vector3 offset, out float r, out float h);
            return new Bounds(transform.position + offset, new Vector3(2f * r, h, 2f * r));
        }
        internal override Vector3 Closest(Vector3 point) { Segment(out Vector3 a, out Vector3 b, out float r); return CapsuleCollider.Closest(point, a, b, r); }
        internal override bool Cast(Vector3 origin, Vector3 direction, float radius, float maxDistance, out RaycastHit hit)
        {
            Segment(out Vector3 a, out Vector3 b, out float r);
            return CapsuleCollider.Cast(this, a, b, r, origin, direction, radius, maxDistance, out hit);
        }
        internal override float Distance(Vector3 p, Vector3 q)
        {
            Segment(out Vector3 a, out Vector3 b, out float r);
            return Math.Max(0f, Shapes.SegmentDistance(p, q, a, b) - r);
        }

        // Moves by motion: sideways first, in short steps that push the capsule out of the colliders it meets and slide it
        // along them; then up or down, stopping under ceilings and standing on the highest ground within the step height.
        public CollisionFlags Move(Vector3 motion)
        {
            if (!Active) return CollisionFlags.None;
            Transform t = transform;
            Vector3 start = t.position;
            Dimensions(out Vector3 offset, out float r, out float h);
            float step = Mathf.Clamp(stepOffset, 0f, h);
            var flags = CollisionFlags.None;

            Bounds area = WorldBounds();
            Bounds moved = area;
            moved.center += motion;
            area.Encapsulate(moved);
            area.Expand(2f * (step + r + 0.1f));
            var obstacles = new List<Collider>();
            foreach (Collider c in ActiveColliders())
                if (c != this && !c.isTrigger && !c.transform.IsChildOf(t) && !Physics.Ignored(this, c) && Shapes.Overlap(c.WorldBounds(), area))
                    obstacles.Add(c);

            Vector3 position = start, flat = new Vector3(motion.x, 0f, motion.z);
            int steps = Mathf.Clamp(Mathf.CeilToInt(flat.magnitude / Math.Max(0.05f, r * 0.5f)), 1, 64);
            for (int i = 0; i < steps; i++)
            {
                position += flat / steps;
                if (PushOut(ref position, flat, offset, r, h, step, obstacles)) flags |= CollisionFlags.Sides;
            }

            float feetBefore = start.y + offset.y - h * 0.5f;
            if (motion.y > 0f)
            {
                // The top sphere swept upwards finds the ceiling.
                Vector3 top = position + offset + Vector3.up * (h * 0.5f - r);
                float room = motion.y;
                foreach (Collider c in obstacles)
                    if (!c.GroundOnly && c.Cast(top, Vector3.up, r * 0.9f, room + Skin, out RaycastHit hit) && hit.distance - Skin < room)
                    {
                        room = Math.Max(0f, hit.distance - Skin);
                        flags |= CollisionFlags.Above;
                    }
                position.y += room;
            }
            else position.y += motion.y;

            float feet = position.y + offset.y - h * 0.5f;
            float highest = Math.Max(feetBefore, feet) + step;
            // Walking down steps and slopes keeps a grounded controller on the ground.
            float lowest = feet - Skin - (isGrounded && motion.y <= 0f ? step : 0f);
            bool found = Ground(position + offset, r, highest, lowest, obstacles, out float ground);
            // Ground steeper than the slope limit right under the capsule is not climbed: the sideways move is taken back.
            if (found && ground > feetBefore + Skin && (flat.x != 0f || flat.z != 0f) && Surface(position + offset, highest, lowest, obstacles, out Vector3 normal)
                && normal.y < Mathf.Cos(slopeLimit * Mathf.Deg2Rad))
            {
                position.x = start.x;
                position.z = start.z;
                flags |= CollisionFlags.Sides;
                found = Ground(position + offset, r, highest, lowest, obstacles, out ground);
            }
            if (found && (motion.y <= 0f || ground >= feet))
            {
                position.y += ground - feet;
                flags |= CollisionFlags.Below;
            }

            t.position = position;
            isGrounded = (flags & CollisionFlags.Below) != 0;
            return flags;
        }

        // The capsule above the step height, as an upright cylinder, pushed sideways out of each obstacle it overlaps.
        static bool PushOut(ref Vector3 position, Vector3 flat, Vector3 offset, float r, float h, float step, List<Collider> obstacles)
        {
            bool pushed = false;
            for (int pass = 0; pass < 4; pass++)
            {
                bool any = false;
                foreach (Collider c in obstacles)
                {
                    if (c.GroundOnly) continue;
                    float feet = position.y + offset.y - h * 0.5f, head = feet + h;
                    float low = Math.Min(feet + Math.Max(step, Skin), head), high = head;
                    Vector3 p = new Vector3(position.x + offset.x, Mathf.Clamp(c.WorldBounds().center.y, low, high), position.z + offset.z);
                    Vector3 q = c.Closest(p);
                    for (int k = 0; k < 3; k++)
                    {
                        p.y = Mathf.Clamp(q.y, low, high);
                        q = c.Closest(p);
                    }
                    if (q.y < low - 1e-3f || q.y > high + 1e-3f) continue;
                    Vector3 away = p - q;
                    away.y = 0f;
                    float distance = away.magnitude;
                    if (distance >= r - 1e-4f) continue;
                    Vector3 direction;
                    if (distance > 1e-4f) direction = away / distance;
                    else
                    {
                        // Inside the obstacle: back out the way the capsule came, or away from the obstacle's centre.
                        Vector3 back = flat.sqrMagnitude > 1e-8f ? -flat : p - c.WorldBounds().center;
                        back.y = 0f;
                        direction = back.sqrMagnitude > 1e-8f ? back.normalized : Vector3.forward;
                    }
                    position += direction * (r - distance);
                    pushed = any = true;
                }
                if (!any) break;
            }
            return pushed;
        }

        // Where the capsule's bottom would rest: a sphere a little narrower than the capsule swept down from the step
        // height to the lowest allowed feet height; the highest contact is the ground.
        static bool Ground(Vector3 center, float r, float highest, float lowest, List<Collider> obstacles, out float ground)
        {
            ground = float.NegativeInfinity;
            float probe = r * 0.95f;
            var origin = new Vector3(center.x, highest + probe, center.z);
            foreach (Collider c in obstacles)
                if (c.Cast(origin, Vector3.down, probe, highest - lowest, out RaycastHit hit))
                    ground = Math.Max(ground, origin.y - hit.distance - probe);
            return !float.IsNegativeInfinity(ground);
        }

        // The normal of the highest surface straight under the capsule's centre.
        static bool Surface(Vector3 center, float highest, float lowest, List<Collider> obstacles, out Vector3 normal)
        {
            normal = Vector3.up;
            float best = float.NegativeInfinity;
            var origin = new Vector3(center.x, highest, center.z);
            foreach (Collider c in obstacles)
                if (c.Cast(origin, Vector3.down, 0f, highest - lowest, out RaycastHit hit) && hit.point.y > best)
                {
                    best = hit.point.y;
                    normal = hit.normal;
                }
            return !float.IsNegativeInfinity(best);
        }
    }
}
