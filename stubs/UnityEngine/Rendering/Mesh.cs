// Unity stand-in: Mesh with real vertex, index, skinning and blend-shape data, and CombineInstance.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum MeshTopology { Triangles = 0 }

    public struct CombineInstance
    {
        public Mesh mesh { get; set; }
        public Matrix4x4 transform { get; set; }
    }

    public sealed class Mesh : Object
    {
        [Serializable]
        internal sealed class BlendShape
        {
            internal string name;
            internal List<float> weights = new List<float>();
            internal List<Vector3[]> deltas = new List<Vector3[]>();
        }

        // Arrays are copied in and out, as Unity's accessors do; fields are not readonly so Instantiate copies them.
        Vector3[] m_Vertices = new Vector3[0];
        Vector3[] m_Normals = new Vector3[0];
        Vector4[] m_Tangents = new Vector4[0];
        Vector2[] m_UV = new Vector2[0];
        Color[] m_Colors = new Color[0];
        BoneWeight[] m_BoneWeights = new BoneWeight[0];
        Matrix4x4[] m_Bindposes = new Matrix4x4[0];
        List<int[]> m_SubMeshes = new List<int[]> { new int[0] };
        List<BlendShape> m_BlendShapes = new List<BlendShape>();
        Bounds m_Bounds;

        public Mesh() { }

        /// <summary>
        /// Always true here, while in Unity a mesh imported without Read/Write enabled reports
        /// false and its data can't be read from scripts.
        /// </summary>
        public bool isReadable => true;
        /// <summary>
        /// The format is only stored and copied. No vertex count is checked against it, whereas
        /// Unity's 16-bit format can't index a vertex past 65535.
        /// </summary>
        public IndexFormat indexFormat { get; set; }
        public int vertexCount => m_Vertices.Length;
        public Bounds bounds { get => m_Bounds; set => m_Bounds = value; }

        public Vector3[] vertices { get => (Vector3[])m_Vertices.Clone(); set => m_Vertices = Copy(value); }
        public Vector3[] normals { get => (Vector3[])m_Normals.Clone(); set => m_Normals = Copy(value); }
        public Vector4[] tangents { get => (Vector4[])m_Tangents.Clone(); set => m_Tangents = Copy(value); }
        public Vector2[] uv { get => (Vector2[])m_UV.Clone(); set => m_UV = Copy(value); }
        public Color[] colors { get => (Color[])m_Colors.Clone(); set => m_Colors = Copy(value); }
        public BoneWeight[] boneWeights { get => (BoneWeight[])m_BoneWeights.Clone(); set => m_BoneWeights = Copy(value); }
        public Matrix4x4[] bindposes { get => (Matrix4x4[])m_Bindposes.Clone(); set => m_Bindposes = Copy(value); }
        static T[] Copy<T>(T[] source) => source == null ? new T[0] : (T[])source.Clone();

        public void SetVertices(List<Vector3> inVertices) => m_Vertices = inVertices.ToArray();
        public void GetVertices(List<Vector3> vertices) { vertices.Clear(); vertices.AddRange(m_Vertices); }
        public void SetUVs(int channel, List<Vector2> uvs)
        {
            // Unity accepts uv channels 0 to 7. This stub keeps only channel 0 and throws for any
            // other.
            if (channel != 0) throw new NotSupportedException("The stand-in mesh keeps uv channel 0 only.");
            m_UV = uvs.ToArray();
        }
        public void SetColors(List<Color> inColors) => m_Colors = inColors.ToArray();

        // All submeshes' indices in order; setting it makes one submesh and recalculates the bounds.
        public int[] triangles
        {
            get => m_SubMeshes.SelectMany(s => s).ToArray();
            set
            {
                m_SubMeshes = new List<int[]> { CheckIndices(value) };
                RecalculateBounds();
            }
        }

        public int subMeshCount
        {
            get => m_SubMeshes.Count;
            set
            {
                if (value < 0) throw new ArgumentException("subMeshCount can't be negative");
                while (m_SubMeshes.Count > value) m_SubMeshes.RemoveAt(m_SubMeshes.Count - 1);
                while (m_SubMeshes.Count < value) m_SubMeshes.Add(new int[0]);
            }
        }

        public int[] GetTriangles(int submesh)
        {
            if (submesh < 0 || submesh >= m_SubMeshes.Count) throw new IndexOutOfRangeException("Failed getting triangles. Submesh index is out of bounds.");
            return (int[])m_SubMeshes[submesh].Clone();
        }
        public void SetTriangles(int[] triangles, int submesh) => SetIndices(triangles, submesh, true);
        public void SetTriangles(List<int> triangles, int submesh) => SetIndices(triangles?.ToArray(), submesh, true);
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds) => SetIndices(triangles?.ToArray(), submesh, calculateBounds);
        void SetIndices(int[] triangles, int submesh, bool calculateBounds)
        {
            if (submesh < 0) throw new IndexOutOfRangeException("Failed setting triangles. Submesh index is out of bounds.");
            // An index at or past the count grows subMeshCount to fit. Unity instead reports the
            // submesh index as out of bounds and sets nothing.
            if (submesh >= m_SubMeshes.Count) subMeshCount = submesh + 1;
            m_SubMeshes[submesh] = CheckIndices(triangles);
            if (calculateBounds) RecalculateBounds();
        }

        // Every submesh is a triangle list here.
        public MeshTopology GetTopology(int submesh) { GetTriangles(submesh); return MeshTopology.Triangles; }
        public int[] GetIndices(int submesh) => GetTriangles(submesh);
        public uint GetIndexCount(int submesh) => (uint)GetTriangles(submesh).Length;

        int[] CheckIndices(int[] indices)
        {
            indices = Copy(indices);
            if (indices.Length % 3 != 0) throw new ArgumentException("Failed setting triangles. The number of supplied triangle indices must be a multiple of 3.");
            if (indices.Any(i => i < 0 || i >= m_Vertices.Length)) throw new ArgumentException("Failed setting triangles. Some indices are referencing out of bounds vertices.");
            return indices;
        }

        public void Clear()
        {
            m_Vertices = new Vector3[0]; m_Normals = new Vector3[0]; m_Tangents = new Vector4[0]; m_UV = new Vector2[0];
            m_Colors = new Color[0]; m_BoneWeights = new BoneWeight[0];
            m_SubMeshes = new List<int[]> { new int[0] };
            m_BlendShapes.Clear();
            m_Bounds = new Bounds();
        }

        /// <summary>
        /// This body is empty. In Unity the call only hints that the buffers will be updated often,
        /// so no mesh data would differ.
        /// </summary>
        public void MarkDynamic() { }

        /// <summary>
        /// Only Tangent and TexCoord0 are checked. Every other attribute gives false even when the
        /// mesh holds it, Position and Normal included, whereas Unity reports each attribute the
        /// mesh stores.
        /// </summary>
        public bool HasVertexAttribute(VertexAttribute attr)
        {
            switch (attr)
            {
                case VertexAttribute.Tangent: return m_Tangents.Length > 0;
                case VertexAttribute.TexCoord0: return m_UV.Length > 0;
                default: return false;
            }
        }

        // The vertex layout: the arrays this mesh holds, in Unity's attribute order.
        public VertexAttributeDescriptor[] GetVertexAttributes() =>
            new[] { (VertexAttribute.Position, m_Vertices.Length), (VertexAttribute.Normal, m_Normals.Length), (VertexAttribute.Tangent, m_Tangents.Length),
                (VertexAttribute.Color, m_Colors.Length), (VertexAttribute.TexCoord0, m_UV.Length), (VertexAttribute.BlendWeight, m_BoneWeights.Length),
                (VertexAttribute.BlendIndices, m_BoneWeights.Length) }
                .Where(a => a.Item2 > 0).Select(a => new VertexAttributeDescriptor { attribute = a.Item1 }).ToArray();

        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0) { m_Bounds = new Bounds(); return; }
            Vector3 min = m_Vertices[0], max = m_Vertices[0];
            foreach (Vector3 v in m_Vertices) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            m_Bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        // Area-weighted face normals summed at each vertex (shared vertices only, no welding by position).
        public void RecalculateNormals()
        {
            var sums = new Vector3[m_Vertices.Length];
            foreach (int[] indices in m_SubMeshes)
                for (int t = 0; t + 2 < indices.Length; t += 3)
                {
                    int a = indices[t], b = indices[t + 1], c = indices[t + 2];
                    Vector3 face = Vector3.Cross(m_Vertices[b] - m_Vertices[a], m_Vertices[c] - m_Vertices[a]);
                    sums[a] += face; sums[b] += face; sums[c] += face;
                }
            for (int i = 0; i < sums.Length; i++) sums[i] = sums[i].normalized;
            m_Normals = sums;
        }

        // Tangents along the uv's u direction, orthogonal to the normal; w carries the bitangent's handedness.
        public void RecalculateTangents()
        {
            int count = m_Vertices.Length;
            if (m_Normals.Length != count || m_UV.Length != count) { m_Tangents = Enumerable.Repeat(new Vector4(1f, 0f, 0f, 1f), count).ToArray(); return; }
            var tan = new Vector3[count];
            var bitan = new Vector3[count];
            foreach (int[] indices in m_SubMeshes)
                for (int t = 0; t + 2 < indices.Length; t += 3)
                {
                    int a = indices[t], b = indices[t + 1], c = indices[t + 2];
                    Vector3 e1 = m_Vertices[b] - m_Vertices[a], e2 = m_Vertices[c] - m_Vertices[a];
                    Vector2 d1 = m_UV[b] - m_UV[a], d2 = m_UV[c] - m_UV[a];
                    float det = d1.x * d2.y - d2.x * d1.y;
                    if (Math.Abs(det) < 1e-12f) continue;
                    float r = 1f / det;
                    Vector3 s = (e1 * d2.y - e2 * d1.y) * r, u = (e2 * d1.x - e1 * d2.x) * r;
                    tan[a] += s; tan[b] += s; tan[c] += s;
                    bitan[a] += u; bitan[b] += u; bitan[c] += u;
                }
            m_Tangents = new Vector4[count];
            for (int i = 0; i < count; i++)
            {
                Vector3 n = m_Normals[i], t = (tan[i] - n * Vector3.Dot(n, tan[i])).normalized;
                if (t.sqrMagnitude == 0f) t = Vector3.Cross(n, Math.Abs(n.y) < 0.99f ? Vector3.up : Vector3.right).normalized;
                float w = Vector3.Dot(Vector3.Cross(n, t), bitan[i]) < 0f ? -1f : 1f;
                m_Tangents[i] = new Vector4(t.x, t.y, t.z, w);
            }
        }

        // One mesh and one submesh from all the instances, each moved by its matrix.
        public void CombineMeshes(CombineInstance[] combine)
        {
            var vertices = new List<Vector3>(); var normals = new List<Vector3>(); var tangents = new List<Vector4>();
            var uvs = new List<Vector2>(); var colours = new List<Color>(); var indices = new List<int>();
            CombineInstance[] parts = combine.Where(c => c.mesh != null).ToArray();
            bool hasNormals = parts.All(c => c.mesh.m_Normals.Length == c.mesh.vertexCount), hasTangents = parts.All(c => c.mesh.m_Tangents.Length == c.mesh.vertexCount);
            bool hasUV = parts.All(c => c.mesh.m_UV.Length == c.mesh.vertexCount), hasColours = parts.Any(c => c.mesh.m_Colors.Length == c.mesh.vertexCount);
            foreach (CombineInstance part in parts)
            {
                Mesh m = part.mesh;
                Matrix4x4 matrix = part.transform, normalMatrix = matrix.inverse.transpose;
                int offset = vertices.Count;
                vertices.AddRange(m.m_Vertices.Select(v => matrix.MultiplyPoint3x4(v)));
                if (hasNormals) normals.AddRange(m.m_Normals.Select(n => normalMatrix.MultiplyVector(n).normalized));
                if (hasTangents) tangents.AddRange(m.m_Tangents.Select(t => { Vector3 d = matrix.MultiplyVector(new Vector3(t.x, t.y, t.z)).normalized; return new Vector4(d.x, d.y, d.z, t.w); }));
                if (hasUV) uvs.AddRange(m.m_UV);
                if (hasColours) colours.AddRange(m.m_Colors.Length == m.vertexCount ? m.m_Colors : Enumerable.Repeat(Color.white, m.vertexCount));
                indices.AddRange(m.m_SubMeshes.SelectMany(s => s).Select(i => i + offset));
            }
            Clear();
            m_Vertices = vertices.ToArray(); m_Normals = normals.ToArray(); m_Tangents = tangents.ToArray();
            m_UV = uvs.ToArray(); m_Colors = colours.ToArray();
            m_SubMeshes = new List<int[]> { indices.ToArray() };
            RecalculateBounds();
        }

        public int blendShapeCount => m_BlendShapes.Count;
        public void ClearBlendShapes() => m_BlendShapes.Clear();
        public int GetBlendShapeFrameCount(int shapeIndex) => Shape(shapeIndex).weights.Count;
        public float GetBlendShapeFrameWeight(int shapeIndex, int frameIndex) => Shape(shapeIndex).weights[frameIndex];
        BlendShape Shape(int index)
        {
            if (index < 0 || index >= m_BlendShapes.Count) throw new ArgumentOutOfRangeException(nameof(index), "Blend shape index out of range.");
            return m_BlendShapes[index];
        }

        // Normal and tangent deltas are not kept: baking moves positions only.
        public void AddBlendShapeFrame(string shapeName, float frameWeight, Vector3[] deltaVertices, Vector3[] deltaNormals, Vector3[] deltaTangents)
        {
            if (deltaVertices == null || deltaVertices.Length != m_Vertices.Length) throw new ArgumentException("Blend shape frame must have one delta per vertex.");
            BlendShape shape = m_BlendShapes.FirstOrDefault(s => s.name == shapeName);
            if (shape == null) m_BlendShapes.Add(shape = new BlendShape { name = shapeName });
            else if (frameWeight <= shape.weights.Last()) throw new ArgumentException("Blend shape frame weights must increase.");
            shape.weights.Add(frameWeight);
            shape.deltas.Add((Vector3[])deltaVertices.Clone());
        }

        // Positions with the blend shapes applied at the given weights (linear between frames).
        internal Vector3[] Blended(IList<float> shapeWeights)
        {
            Vector3[] result = (Vector3[])m_Vertices.Clone();
            for (int s = 0; s < m_BlendShapes.Count && s < shapeWeights.Count; s++)
            {
                float weight = shapeWeights[s];
                if (weight == 0f) continue;
                BlendShape shape = m_BlendShapes[s];
                int upper = shape.weights.FindIndex(w => w >= weight);
                if (upper < 0) upper = shape.weights.Count - 1;
                float lowerWeight = upper == 0 ? 0f : shape.weights[upper - 1], span = shape.weights[upper] - lowerWeight;
                float t = span == 0f ? 1f : (weight - lowerWeight) / span;
                for (int i = 0; i < result.Length; i++)
                {
                    Vector3 lower = upper == 0 ? Vector3.zero : shape.deltas[upper - 1][i];
                    result[i] += lower + (shape.deltas[upper][i] - lower) * t;
                }
            }
            return result;
        }

        // A copy of this mesh's surface (no skinning or blend-shape data) with new positions and normals.
        internal void CopySurfaceTo(Mesh target, Vector3[] positions, Vector3[] normalsOut)
        {
            target.Clear();
            target.m_Vertices = positions;
            target.m_Normals = normalsOut;
            target.m_Tangents = Copy(m_Tangents);
            target.m_UV = Copy(m_UV);
            target.m_Colors = Copy(m_Colors);
            target.m_SubMeshes = m_SubMeshes.Select(s => (int[])s.Clone()).ToList();
            target.indexFormat = indexFormat;
            target.RecalculateBounds();
        }
        internal Vector3[] RawNormals => m_Normals;
        internal BoneWeight[] RawBoneWeights => m_BoneWeights;
        internal Matrix4x4[] RawBindposes => m_Bindposes;
    }
}
