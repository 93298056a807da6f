/*
 * Turns one edge of an EditableBarrier into the center, yaw-only rotation and size of a box
 * spanning its two points. It returns false when the edge is disabled, points at a missing index,
 * or is too short horizontally.
 */
using System;
using UnityEngine;

namespace Veldador.FullTown
{
    public static class BarrierGeometry
    {
        public static bool Segment(EditableBarrier barrier, EditableBarrier.Edge edge, out Vector3 center, out Quaternion rotation, out Vector3 size)
        {
            center = size = Vector3.zero;
            rotation = Quaternion.identity;
            // The out values are set before this check, so every false return leaves them at zero
            // and identity.
            if (!edge.enabled || edge.a < 0 || edge.b < 0 ||
                edge.a >= barrier.points.Count || edge.b >= barrier.points.Count) return false;

            EditableBarrier.Point a = barrier.points[edge.a], b = barrier.points[edge.b];
            Vector3 flat = b.position - a.position; flat.y = 0f;
            if (flat.sqrMagnitude < 0.0001f) return false;

            // The box spans from the lower base to the higher top, with each point's height
            // floored at 0.1.
            float low = Mathf.Min(a.position.y, b.position.y);
            float high = Mathf.Max(a.position.y + Mathf.Max(0.1f, a.height),
                                   b.position.y + Mathf.Max(0.1f, b.height));
            center = (a.position + b.position) * 0.5f; center.y = (low + high) * 0.5f;
            rotation = Quaternion.LookRotation(flat.normalized, Vector3.up);
            // The length adds one thickness, so the box reaches half a thickness past each point;
            // a 4 m edge with 0.15 thickness gives 4.15 m.
            size = new Vector3(Mathf.Max(0.05f, barrier.thickness), high - low,
                               flat.magnitude + Mathf.Max(0.05f, barrier.thickness));
            return true;
        }
    }
}
