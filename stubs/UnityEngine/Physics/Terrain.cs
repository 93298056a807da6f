// Unity stand-in: terrains, their data (heightmap, holes, layers, trees) and the terrain collider against the heightmap.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum TerrainLayerSmoothnessSource { Constant, DiffuseAlphaChannel }

    public sealed class TerrainLayer : Object
    {
        public Texture2D diffuseTexture { get; set; }
        public Vector4 maskMapRemapMin { get; set; } = Vector4.zero;
        public Vector4 maskMapRemapMax { get; set; } = new Vector4(1f, 1f, 1f, 1f);
        public TerrainLayerSmoothnessSource smoothnessSource { get; set; }
        public float smoothness { get; set; }
        public float metallic { get; set; }
    }

    public sealed class TreePrototype
    {
        public GameObject prefab { get; set; }
    }

    /// <summary>
    /// Unlike Unity's TreeInstance, which also carries height scale, rotation and colours, this
    /// stub keeps only position, width scale and prototype index.
    /// </summary>
    public struct TreeInstance
    {
        // Position normalised to 0..1 across the terrain.
        public Vector3 position;
        public float widthScale;
        public int prototypeIndex;
    }

    public static class TerrainCallbacks
    {
        public delegate void HeightmapChangedCallback(Terrain terrain, RectInt heightRegion, bool synched);
        public delegate void TextureChangedCallback(Terrain terrain, string textureName, RectInt texelRegion, bool synched);
        public static event HeightmapChangedCallback heightmapChanged;
        /// <summary>
        /// This event is never raised in this stub, because nothing inside the class invokes it. In
        /// Unity it fires when a terrain texture, such as the holes texture, changes.
        /// </summary>
        public static event TextureChangedCallback textureChanged;

        /// <summary>
        /// Unity reports the heightmap region that changed. Here the region is always default (an
        /// empty RectInt) and synched is always true, whatever part of the heightmap changed.
        /// </summary>
        internal static void HeightmapChanged(Terrain terrain) => heightmapChanged?.Invoke(terrain, default, true);
    }

    public sealed class TerrainData : Object
    {
        public const string HolesTextureName = "holes";

        int resolution = 33;
        // Heights 0..1 of size.y, row by row along z; holes per cell, true where there is a hole.
        float[] heights = new float[33 * 33];
        bool[] holes = new bool[32 * 32];
        float lowest, highest;

        public Vector3 size { get; set; } = new Vector3(1000f, 600f, 1000f);

        // Unity keeps the resolution at 2^n + 1 between 33 and 4097; a new resolution starts a flat heightmap.
        public int heightmapResolution
        {
            get => resolution;
            set
            {
                int r = 33;
                while (r < 4097 && r < value) r = (r - 1) * 2 + 1;
                if (r == resolution) return;
                resolution = r;
                heights = new float[r * r];
                holes = new bool[(r - 1) * (r - 1)];
                lowest = highest = 0f;
            }
        }
        public int holesResolution => resolution - 1;
        public bool IsHole(int x, int y) => holes[y * (resolution - 1) + x];

        public float[,] GetHeights(int xBase, int yBase, int width, int height)
        {
            if (xBase < 0 || yBase < 0 || width < 0 || height < 0 || xBase + width > resolution || yBase + height > resolution)
                throw new ArgumentException("Trying to access out-of-bounds terrain height information.");
            var result = new float[height, width];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++) result[y, x] = heights[(yBase + y) * resolution + xBase + x];
            return result;
        }

        // For the host and tests; the game only reads heights.
        internal void SetHeights(int xBase, int yBase, float[,] heights)
        {
            int height = heights.GetLength(0), width = heights.GetLength(1);
            if (xBase < 0 || yBase < 0 || xBase + width > resolution || yBase + height > resolution)
                throw new ArgumentException("X or Y base out of bounds. Setting up to " + (xBase + width) + "x" + (yBase + height) + " while map size is " + resolution + "x" + resolution);
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++) this.heights[(yBase + y) * resolution + xBase + x] = Mathf.Clamp01(heights[y, x]);
            lowest = float.PositiveInfinity; highest = float.NegativeInfinity;
            foreach (float h in this.heights) { lowest = Math.Min(lowest, h); highest = Math.Max(highest, h); }
            foreach (Terrain terrain in Terrain.activeTerrains)
                if (terrain.terrainData == this) TerrainCallbacks.HeightmapChanged(terrain);
        }

        // Normal and steepness from the slope of the interpolated heightmap at normalised coordinates.
        public Vector3 GetInterpolatedNormal(float x, float y)
        {
            float du = 1f / (resolution - 1), dv = du;
            float dx = (Height(x + du, y) - Height(x - du, y)) / (2f * du * Math.Max(size.x, 1e-6f));
            float dz = (Height(x, y + dv) - Height(x, y - dv)) / (2f * dv * Math.Max(size.z, 1e-6f));
            return new Vector3(-dx, 1f, -dz).normalized;
        }
        public float GetSteepness(float x, float y) => Vector3.Angle(GetInterpolatedNormal(x, y), Vector3.up);

        public TerrainLayer[] terrainLayers { get; set; } = new TerrainLayer[0];
        /// <summary>
        /// The alphamap size is fixed at 512 by 512 here. In Unity it follows
        /// TerrainData.alphamapResolution, which can be set.
        /// </summary>
        public int alphamapWidth => AlphamapResolution;
        public int alphamapHeight => AlphamapResolution;
        // One splat texture per four layers, each channel a layer's weight; the first layer starts painted everywhere.
        public Texture2D[] alphamapTextures
        {
            get
            {
                int count = (terrainLayers.Length + 3) / 4;
                if (splats.Length == count) return (Texture2D[])splats.Clone();
                var made = new Texture2D[count];
                for (int i = 0; i < count; i++)
                {
                    made[i] = i < splats.Length ? splats[i] : new Texture2D(AlphamapResolution, AlphamapResolution, TextureFormat.RGBA32, false, true) { name = "SplatAlpha " + i };
                    if (i == 0 && splats.Length == 0) made[i].SetPixels(Enumerable.Repeat(new Color(1f, 0f, 0f, 0f), AlphamapResolution * AlphamapResolution).ToArray());
                }
                splats = made;
                return (Texture2D[])splats.Clone();
            }
        }
        const int AlphamapResolution = 512;
        Texture2D[] splats = new Texture2D[0];

        public TreePrototype[] treePrototypes { get; set; } = new TreePrototype[0];
        public TreeInstance[] treeInstances { get; set; } = new TreeInstance[0];

        // Bilinear height in world units above the terrain's origin at normalised coordinates, clamped to the edges.
        internal float Height(float u, float v)
        {
            float fx = Mathf.Clamp01(u) * (resolution - 1), fz = Mathf.Clamp01(v) * (resolution - 1);
            int x = Math.Min((int)fx, resolution - 2), z = Math.Min((int)fz, resolution - 2);
            float tx = fx - x, tz = fz - z;
            int i = z * resolution + x, j = i + resolution;
            float a = heights[i] + (heights[i + 1] - heights[i]) * tx;
            float b = heights[j] + (heights[j + 1] - heights[j]) * tx;
            return (a + (b - a) * tz) * size.y;
        }
        internal bool HoleAt(float u, float v)
        {
            int cells = resolution - 1;
            return holes[Math.Min((int)(Mathf.Clamp01(v) * cells), cells - 1) * cells + Math.Min((int)(Mathf.Clamp01(u) * cells), cells - 1)];
        }
        internal float Lowest => lowest * size.y;
        internal float Highest => highest * size.y;
        internal float Cell => Math.Max(1e-3f, Math.Min(size.x, size.z) / (resolution - 1));
    }

    public sealed class Terrain : Behaviour
    {
        static readonly List<Terrain> all = new List<Terrain>();

        public Terrain() { all.Add(this); }

        public static Terrain[] activeTerrains
        {
            get
            {
                all.RemoveAll(t => !Alive(t));
                return all.FindAll(t => t.isActiveAndEnabled).ToArray();
            }
        }

        public TerrainData terrainData { get; set; }
        public float treeDistance { get; set; } = 5000f;
        public float treeBillboardDistance { get; set; } = 50f;
        public float heightmapPixelError { get; set; } = 5f;
        public float detailObjectDistance { get; set; } = 80f;
        public float detailObjectDensity { get; set; } = 1f;

        // Height of the terrain above its own origin at a world position, clamped to the terrain's edges.
        public float SampleHeight(Vector3 worldPosition)
        {
            if (terrainData == null) return 0f;
            Vector3 local = worldPosition - transform.position, size = terrainData.size;
            return terrainData.Height(size.x > 0f ? local.x / size.x : 0f, size.z > 0f ? local.z / size.z : 0f);
        }

        /// <summary>
        /// Unity's Flush pushes pending terrain changes so they take effect. Here the body is empty
        /// and the call does nothing.
        /// </summary>
        public void Flush() { }
    }

    // The heightmap as a solid ground: rays and sweeps meet its surface from above, and everything below it is inside.
    public class TerrainCollider : Collider
    {
        public TerrainData terrainData { get; set; }

        internal override bool GroundOnly => true;
        internal override Object Heightmap => terrainData;

        internal override Bounds WorldBounds()
        {
            TerrainData d = terrainData;
            if (d == null) return new Bounds(transform.position, Vector3.zero);
            var bounds = new Bounds();
            Vector3 origin = transform.position;
            bounds.SetMinMax(origin + new Vector3(0f, d.Lowest, 0f), origin + new Vector3(d.size.x, d.Highest, d.size.z));
            return bounds;
        }

        // Height above the world origin at (x, z), or NaN off the terrain and over holes.
        float Surface(TerrainData d, Vector3 origin, float x, float z)
        {
            float u = (x - origin.x) / d.size.x, v = (z - origin.z) / d.size.z;
            if (!(u >= 0f && u <= 1f && v >= 0f && v <= 1f) || d.HoleAt(u, v)) return float.NaN;
            return origin.y + d.Height(u, v);
        }

        internal override Vector3 Closest(Vector3 point)
        {
            TerrainData d = terrainData;
            if (d == null) return transform.position;
            Vector3 origin = transform.position;
            var p = new Vector3(Mathf.Clamp(point.x, origin.x, origin.x + d.size.x), point.y, Mathf.Clamp(point.z, origin.z, origin.z + d.size.z));
            float h = Surface(d, origin, p.x, p.z);
            if (float.IsNaN(h)) h = origin.y + d.Height((p.x - origin.x) / d.size.x, (p.z - origin.z) / d.size.z);
            if (p.y > h) p.y = h;
            return p;
        }

        internal override float Distance(Vector3 a, Vector3 b)
        {
            TerrainData d = terrainData;
            if (d == null) return float.PositiveInfinity;
            int samples = Mathf.Clamp(Mathf.CeilToInt((b - a).magnitude / (d.Cell * 0.5f)), 1, 64);
            float best = float.PositiveInfinity;
            for (int i = 0; i <= samples; i++)
            {
                Vector3 p = Vector3.Lerp(a, b, (float)i / samples);
                best = Math.Min(best, (p - Closest(p)).magnitude);
            }
            return best;
        }

        const float Touch = 1e-3f;

        // Marches along the ray in half-cell steps until the sphere's bottom passes below the surface, then bisects.
        internal override bool Cast(Vector3 origin, Vector3 direction, float radius, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            TerrainData d = terrainData;
            if (d == null || d.size.x <= 0f || d.size.z <= 0f) return false;
            Vector3 corner = transform.position;
            Bounds box = WorldBounds();
            box.Expand(2f * radius + 0.02f);
            if (!Span(box, origin, direction, out float from, out float to)) return false;
            from = Math.Max(from, 0f);
            to = Math.Min(to, maxDistance);
            if (from > to) return false;
            float Gap(float t)
            {
                Vector3 p = origin + direction * t;
                float h = Surface(d, corner, p.x, p.z);
                return float.IsNaN(h) ? float.PositiveInfinity : p.y - radius - h;
            }
            // A start under the surface is inside the ground; one touching it (as a controller with no step height stands) hits at once.
            if (Gap(0f) < -Touch || Gap(from) < -Touch) return false;
            float horizontal = new Vector2(direction.x, direction.z).magnitude;
            float step = Math.Max(d.Cell * 0.5f, Math.Min(to - from, d.Cell * 0.5f / Math.Max(horizontal, 1e-3f)));
            float previous = from;
            for (float t = from; ; t = Math.Min(t + step, to))
            {
                if (Gap(t) <= 0f)
                {
                    float lo = previous, hi = t;
                    for (int i = 0; i < 24; i++)
                    {
                        float mid = (lo + hi) * 0.5f;
                        if (Gap(mid) <= 0f) hi = mid; else lo = mid;
                    }
                    Vector3 center = origin + direction * hi;
                    float u = (center.x - corner.x) / d.size.x, v = (center.z - corner.z) / d.size.z;
                    hit = Hit(new Vector3(center.x, corner.y + d.Height(u, v), center.z), d.GetInterpolatedNormal(u, v), hi);
                    return true;
                }
                previous = t;
                if (t >= to) return false;
            }
        }

        // Where a ray is inside an axis-aligned box.
        static bool Span(Bounds box, Vector3 origin, Vector3 direction, out float from, out float to)
        {
            from = float.NegativeInfinity; to = float.PositiveInfinity;
            Vector3 lo = box.min, hi = box.max;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(direction[i]) < 1e-12f)
                {
                    if (origin[i] < lo[i] || origin[i] > hi[i]) return false;
                    continue;
                }
                float t1 = (lo[i] - origin[i]) / direction[i], t2 = (hi[i] - origin[i]) / direction[i];
                from = Math.Max(from, Math.Min(t1, t2));
                to = Math.Min(to, Math.Max(t1, t2));
            }
            return from <= to;
        }
    }
}
