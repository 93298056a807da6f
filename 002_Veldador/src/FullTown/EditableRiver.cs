/*
 * Holds a river's local-space control points and dimensions. Sample turns them into a world-space
 * polyline flattened to waterHeight, using a Catmull-Rom spline through consecutive points.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Veldador.FullTown
{
    [DisallowMultipleComponent]
    public sealed class EditableRiver : MonoBehaviour
    {
        public Terrain terrain;
        public Material waterMaterial;
        public float waterHeight;
        [Min(1f)] public float width = 8f;
        [Min(0.1f)] public float depth = 2f;
        [Min(0.5f)] public float bankWidth = 4f;
        [Tooltip("Local-space control points. Use the Scene handles or Shift-click Terrain to add points.")]
        public List<Vector3> points = new List<Vector3>();
        [HideInInspector] public Mesh waterMesh;

        public List<Vector3> Sample()
        {
            var result = new List<Vector3>();
            // Each segment from points[index] to points[index+1] takes its neighbours as tangent
            // points, and at either end the missing neighbour is clamped to the end point itself.
            for (int index = 0; index < points.Count - 1; index++)
            {
                Vector3 p0 = transform.TransformPoint(points[Mathf.Max(0, index - 1)]);
                Vector3 p1 = transform.TransformPoint(points[index]);
                Vector3 p2 = transform.TransformPoint(points[index + 1]);
                Vector3 p3 = transform.TransformPoint(points[Mathf.Min(points.Count - 1, index + 2)]);
                // This gives about one sample per metre of segment, kept between 4 and 2048; a
                // 10.3 m segment gives 11 samples.
                int steps = Mathf.Clamp(Mathf.CeilToInt(Vector3.Distance(p1, p2)), 4, 2048);

                // t runs from 0 up to but not including 1, so the next segment's first sample
                // supplies the shared point once.
                for (int step = 0; step < steps; step++)
                {
                    float t = step / (float)steps;
                    Vector3 point = 0.5f * (
                        2f * p1 + (-p0 + p2) * t +
                        (2f * p0 - 5f * p1 + 4f * p2 - p3) * t * t +
                        (-p0 + 3f * p1 - 3f * p2 + p3) * t * t * t);
                    point.y = waterHeight;
                    result.Add(point);
                }
            }

            // No segment reaches t = 1, so the last control point is appended here; with fewer
            // than two points the list stays empty.
            if (points.Count > 1)
            {
                Vector3 finalPoint = transform.TransformPoint(points[points.Count - 1]);
                finalPoint.y = waterHeight;
                result.Add(finalPoint);
            }
            return result;
        }
    }
}
