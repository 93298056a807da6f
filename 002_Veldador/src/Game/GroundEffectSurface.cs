using UnityEngine;

namespace Veldador.Game
{
    /// <summary>Lays combat ring and label vertices on the ground under them.</summary>
    public static class GroundEffectSurface
    {
        /// <summary>
        /// Finds the walkable ground under a point, from 2 m above it to 3 m below, skipping
        /// characters and wildlife, as CombatZoneGround does. Without ground the point comes back
        /// unchanged and false is returned. CombatZoneGround lifts its point 0.035 m; that is taken
        /// off again here, since each caller adds its own lift.
        /// </summary>
        public static bool Project(Vector3 requested, out Vector3 ground)
        {
            bool found = CombatZoneGround.TryPoint(new Vector2(-requested.x, requested.z), requested.y, 0f, out ground);
            if (found) ground.y -= 0.035f;
            return found;
        }

        /// <summary>
        /// Colours the vertices white with an alpha that fades the mesh out where the ground ends:
        /// 0 for a vertex without ground, and for one with ground the smallest share of grounded
        /// corners among its triangles, so 1 inside and 1/3 or 2/3 on the edge. coverage is
        /// scratch space of one entry per vertex.
        /// </summary>
        public static void FadeEdges(Vector3[] vertices, int[] triangles, bool[] supported, Color[] colors, float[] coverage)
        {
            for (int i = 0; i < vertices.Length; i++) coverage[i] = supported[i] ? 1f : 0f;
            for (int t = 0; t + 2 < triangles.Length; t += 3)
            {
                int grounded = (supported[triangles[t]] ? 1 : 0) + (supported[triangles[t + 1]] ? 1 : 0) + (supported[triangles[t + 2]] ? 1 : 0);
                for (int corner = t; corner < t + 3; corner++)
                    coverage[triangles[corner]] = Mathf.Min(coverage[triangles[corner]], grounded / 3f);
            }
            for (int i = 0; i < vertices.Length; i++) colors[i] = new Color(1f, 1f, 1f, coverage[i]);
        }
    }
}
