// Unity stand-in: renderers and MeshFilter. They keep their materials and settings; bounds and skinned-mesh baking are real.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum SkinQuality { Auto = 0, Bone1 = 1, Bone2 = 2, Bone4 = 4 }
    public enum LineAlignment { View = 0, TransformZ = 1 }
    public enum LineTextureMode { Stretch = 0 }
    public enum ParticleSystemRenderMode { Billboard = 0, VerticalBillboard = 2 }

    public sealed class MeshFilter : Component
    {
        internal MeshFilter() { }
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        Material[] m_Materials = new Material[0];
        List<PropertySheet> blocks = new List<PropertySheet>();
        Bounds? localBoundsOverride;

        internal Renderer() { }

        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public bool receiveShadows { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public uint renderingLayerMask { get; set; } = 1;
        public bool allowOcclusionWhenDynamic { get; set; } = true;

        // Nothing culls, so a renderer is seen whenever it would be drawn.
        public bool isVisible => enabled && !forceRenderingOff && gameObject != null && gameObject.activeInHierarchy;
        public Matrix4x4 localToWorldMatrix => transform.localToWorldMatrix;

        public Material[] sharedMaterials
        {
            get => (Material[])m_Materials.Clone();
            set => m_Materials = value == null ? new Material[0] : (Material[])value.Clone();
        }
        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set
            {
                if (m_Materials.Length == 0) m_Materials = new Material[1];
                m_Materials[0] = value;
            }
        }

        // The first access makes this renderer's own copy of its shared material, as Unity does (a clone of
        // the object makes its own copy again).
        public Material material
        {
            get
            {
                Material shared = sharedMaterial;
                if (shared == null || shared.instancedBy == this) return shared;
                return m_Materials[0] = new Material(shared) { name = shared.name + " (Instance)", instancedBy = this };
            }
        }

        // Index -1 is the block for the whole renderer; others are per material slot.
        PropertySheet Block(int index)
        {
            while (blocks.Count <= index + 1) blocks.Add(new PropertySheet());
            return blocks[index + 1];
        }
        public void GetPropertyBlock(MaterialPropertyBlock properties) => properties.properties.CopyFrom(Block(-1));
        public void GetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) => properties.properties.CopyFrom(Block(materialIndex));
        public void SetPropertyBlock(MaterialPropertyBlock properties) => Block(-1).CopyFrom(properties?.properties ?? new PropertySheet());
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) => Block(materialIndex).CopyFrom(properties?.properties ?? new PropertySheet());

        // Bounds in the renderer's own space, and the space's matrix to world.
        internal virtual Bounds MeshBounds => new Bounds();
        internal virtual Matrix4x4 BoundsToWorld => transform.localToWorldMatrix;

        public Bounds localBounds
        {
            get => localBoundsOverride ?? MeshBounds;
            set => localBoundsOverride = value;
        }

        // The world-space box around the local bounds' eight corners.
        public Bounds bounds
        {
            get
            {
                Bounds local = localBounds;
                Matrix4x4 m = BoundsToWorld;
                Vector3 c = local.center, e = local.extents;
                Vector3 first = m.MultiplyPoint3x4(c - e);
                var world = new Bounds(first, Vector3.zero);
                for (int i = 1; i < 8; i++)
                    world.Encapsulate(m.MultiplyPoint3x4(c + new Vector3((i & 1) != 0 ? e.x : -e.x, (i & 2) != 0 ? e.y : -e.y, (i & 4) != 0 ? e.z : -e.z)));
                return world;
            }
        }
    }

    public class MeshRenderer : Renderer
    {
        internal MeshRenderer() { }
        /// <summary>
        /// Always 0 in this stub; Unity's value changes when static batching has combined this
        /// renderer's submeshes into a shared mesh.
        /// </summary>
        public int subMeshStartIndex => 0;
        // A TextMesh's renderer is as big as its text.
        internal override Bounds MeshBounds => GetComponent<TextMesh>()?.LocalBounds ?? GetComponent<MeshFilter>()?.sharedMesh?.bounds ?? new Bounds();
    }

    public class SkinnedMeshRenderer : Renderer
    {
        Transform[] m_Bones = new Transform[0];
        List<float> blendWeights = new List<float>();

        internal SkinnedMeshRenderer() { }

        public Mesh sharedMesh { get; set; }
        public Transform rootBone { get; set; }
        public Transform[] bones { get => (Transform[])m_Bones.Clone(); set => m_Bones = value == null ? new Transform[0] : (Transform[])value.Clone(); }
        public SkinQuality quality { get; set; }
        public bool updateWhenOffscreen { get; set; }

        // Local bounds are relative to the root bone, as in Unity.
        internal override Bounds MeshBounds => sharedMesh != null ? sharedMesh.bounds : new Bounds();
        internal override Matrix4x4 BoundsToWorld => rootBone != null ? rootBone.localToWorldMatrix : transform.localToWorldMatrix;

        public float GetBlendShapeWeight(int index) => index >= 0 && index < blendWeights.Count ? blendWeights[index] : 0f;
        public void SetBlendShapeWeight(int index, float value)
        {
            if (index < 0) return;
            while (blendWeights.Count <= index) blendWeights.Add(0f);
            blendWeights[index] = value;
        }

        public void BakeMesh(Mesh mesh) => BakeMesh(mesh, false);

        // The current pose (blend shapes, then bones) in the renderer's space; without useScale the
        // renderer's own scale stays in the result.
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            if (mesh == null) throw new ArgumentNullException(nameof(mesh));
            Mesh source = sharedMesh;
            if (source == null) { mesh.Clear(); return; }
            Vector3[] positions = source.Blended(blendWeights);
            Vector3[] normals = (Vector3[])source.RawNormals.Clone();
            BoneWeight[] weights = source.RawBoneWeights;
            Matrix4x4[] bind = source.RawBindposes;
            Matrix4x4 toRenderer = useScale ? transform.worldToLocalMatrix : Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;
            bool skinned = weights.Length == positions.Length && positions.Length > 0 && m_Bones.Length > 0 && bind.Length > 0;
            Matrix4x4[] boneMatrices = skinned
                ? m_Bones.Select((b, i) => b != null && i < bind.Length ? toRenderer * b.localToWorldMatrix * bind[i] : toRenderer * transform.localToWorldMatrix).ToArray()
                : null;
            Matrix4x4 rigid = toRenderer * transform.localToWorldMatrix;
            for (int v = 0; v < positions.Length; v++)
            {
                Matrix4x4 m = skinned ? Blend(boneMatrices, weights[v]) : rigid;
                positions[v] = m.MultiplyPoint3x4(positions[v]);
                if (v < normals.Length) normals[v] = m.MultiplyVector(normals[v]).normalized;
            }
            source.CopySurfaceTo(mesh, positions, normals);
        }

        static Matrix4x4 Blend(Matrix4x4[] bones, BoneWeight w)
        {
            var m = new Matrix4x4();
            Add(ref m, bones, w.boneIndex0, w.weight0);
            Add(ref m, bones, w.boneIndex1, w.weight1);
            Add(ref m, bones, w.boneIndex2, w.weight2);
            Add(ref m, bones, w.boneIndex3, w.weight3);
            return m;
        }
        static void Add(ref Matrix4x4 sum, Matrix4x4[] bones, int index, float weight)
        {
            if (weight == 0f || index < 0 || index >= bones.Length) return;
            for (int i = 0; i < 16; i++) sum[i] += bones[index][i] * weight;
        }
    }

    public class LineRenderer : Renderer
    {
        Vector3[] m_Positions = new Vector3[2] { Vector3.zero, new Vector3(0f, 0f, 1f) };

        internal LineRenderer() { }

        public bool loop { get; set; }
        public bool useWorldSpace { get; set; } = true;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public int numCornerVertices { get; set; }
        public bool generateLightingData { get; set; }
        public LineAlignment alignment { get; set; }

        // Growing keeps the existing points and adds zeros, as in Unity.
        public int positionCount
        {
            get => m_Positions.Length;
            set { if (value < 0) value = 0; Array.Resize(ref m_Positions, value); }
        }
        public void SetPosition(int index, Vector3 position)
        {
            if (index < 0 || index >= m_Positions.Length) throw new ArgumentOutOfRangeException(nameof(index), "Index out of bounds.");
            m_Positions[index] = position;
        }
        public void SetPositions(Vector3[] positions)
        {
            for (int i = 0; i < positions.Length && i < m_Positions.Length; i++) m_Positions[i] = positions[i];
        }

        /// <summary>
        /// Only the points themselves are boxed, so widths add nothing, while Unity's line bounds
        /// also take in the line's width. A line from (0,0,0) to (0,0,1) gives a box of zero width
        /// in x and y.
        /// </summary>
        internal override Bounds MeshBounds
        {
            get
            {
                if (m_Positions.Length == 0) return new Bounds();
                var b = new Bounds(m_Positions[0], Vector3.zero);
                foreach (Vector3 p in m_Positions) b.Encapsulate(p);
                return b;
            }
        }
        internal override Matrix4x4 BoundsToWorld => useWorldSpace ? Matrix4x4.identity : transform.localToWorldMatrix;
    }

    // Emits no trail points: nothing moves along a rendered path here.
    public class TrailRenderer : Renderer
    {
        internal TrailRenderer() { }

        public float time { get; set; } = 5f;
        public float minVertexDistance { get; set; } = 0.1f;
        public float widthMultiplier { get; set; } = 1f;
        public AnimationCurve widthCurve { get; set; } = AnimationCurve.Linear(0f, 1f, 1f, 1f);
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public bool emitting { get; set; } = true;
        public int numCornerVertices { get; set; }
        public int numCapVertices { get; set; }
        public LineAlignment alignment { get; set; }
        public LineTextureMode textureMode { get; set; }
        public int positionCount => 0;
        public void Clear() { }
    }

    /// <summary>
    /// Particle renderers keep the base empty local bounds, so bounds is a zero-size box at the
    /// object's position, whereas Unity's covers the live particles.
    /// </summary>
    public class ParticleSystemRenderer : Renderer
    {
        internal ParticleSystemRenderer() { }
        public ParticleSystemRenderMode renderMode { get; set; }
        public float maxParticleSize { get; set; } = 0.5f;
    }
}
