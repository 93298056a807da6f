/*
 * Answers whether a point stands on an authored building floor. The catalog is read once from a
 * Resources JSON asset, and each patch is filed under every 16-unit grid cell its x/z bounds
 * overlap, so Contains only tests the patches in the point's cell. A point counts when it lies
 * over one triangle in x/z and between below and above that triangle's surface height.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Veldador.Game;

// Building-floor volumes loaded from an authored catalog and bucketed into 16-unit cells.
public static class TravelInteriors
{
    /// <summary>
    /// b is min x, min z, max x and max z; t holds nine floats per triangle, the x, y and z of each
    /// corner.
    /// </summary>
    [System.Serializable] public sealed class Patch { public float[] b, t; }
    [System.Serializable] public sealed class Catalog { public Patch[] patches; public float below = .35f, above = 2.25f; }
    static Dictionary<Vector2Int, List<Patch>> cells;
    static Catalog catalog;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void Reset() { cells = null; catalog = null; }
    /// <summary>
    /// Flooring keeps negative values in the right cell: -0.5 is cell -1, and 17 is cell 1.
    /// </summary>
    static int Cell(float v) => Mathf.FloorToInt(v / 16);
    static void Load()
    {
        var text = Resources.Load<TextAsset>("TravelInteriors");
        if (!text) throw new System.InvalidOperationException("Missing authored building travel boundaries.");
        catalog = JsonUtility.FromJson<Catalog>(text.text); cells = new();
        foreach (var result in catalog.patches)
            for (int x = Cell(result.b[0]); x <= Cell(result.b[2]); x++)
                for (int z = Cell(result.b[1]); z <= Cell(result.b[3]); z++)
                {
                    var key = new Vector2Int(x, z);
                    if (!cells.TryGetValue(key, out var list)) cells[key] = list = new();
                    list.Add(result);
                }
    }
    public static bool Contains(Vector3 point)
    {
        if (cells == null) Load();
        if (!cells.TryGetValue(new Vector2Int(Cell(point.x), Cell(point.z)), out var parcels)) return false;
        foreach (var parcel in parcels)
        {
            var points = parcel.t; var bounds = parcel.b;
            if (point.x < bounds[0] || point.z < bounds[1] || point.x > bounds[2] || point.z > bounds[3]) continue;
            for (int i = 0; i < points.Length; i += 9)
            {
                float ax = points[i + 3] - points[i], ay = points[i + 5] - points[i + 2];
                float bx = points[i + 6] - points[i], by = points[i + 8] - points[i + 2];
                float px = point.x - points[i], pz = point.z - points[i + 2];
                float det = ax * by - ay * bx;
                if (Mathf.Abs(det) < 0.000001f) continue;
                // Solves p = u·a + v·b in x/z by Cramer's rule. The point is accepted when u, v
                // and 1-u-v are all non-negative within a 1e-5 margin, and triangles that are flat
                // in x/z (near-zero det) are skipped.
                float u = (px * by - pz * bx) / det, v = (ax * pz - ay * px) / det;
                if (u < -0.00001f || v < -0.00001f || u + v > 1.00001f) continue;
                // y is the height above the interpolated floor; with the defaults, a point from
                // 0.35 below to 2.25 above counts as inside.
                float y = point.y - (points[i + 1] + u * (points[i + 4] - points[i + 1]) + v * (points[i + 7] - points[i + 1]));
                if (y >= -catalog.below && y <= catalog.above) return true;
            }
        }
        return false;
    }
}
