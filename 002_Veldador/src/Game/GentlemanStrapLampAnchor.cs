/*
 * Finds one triangle on submesh 1 of the carried backpack mesh that lies just in front of and
 * below the left shoulder, then places a prop on that triangle as the character moves. The
 * constructor skins every vertex with the bind matrices from TryBind and ranks the candidate
 * triangles. It keeps the three winning vertices as Vertex objects. Apply re-skins those vertices
 * against the live bones each time it is called and orients the prop along the face normal.
 * Construction throws if a bind pose or a fitting triangle cannot be found.
 */
using UnityEngine;

namespace Veldador.Game {
    internal sealed class GentlemanStrapLampAnchor {
        private readonly Transform root;
        private readonly Vertex[] triangle;
        internal readonly int[] Indices;
        /// <summary>
        /// Distance in world units that the prop is pushed off the triangle surface along its
        /// normal, so it sits just above the strap.
        /// </summary>
        private const float Clearance = 0.002f;

        internal GentlemanStrapLampAnchor(NativeGentleman keeper) {
            root = keeper.transform;
            SkinnedMeshRenderer backpack = GentlemanCarryAttachments.Ensure(keeper,
                keeper.gameObject.layer,
                keeper.Skin.shadowCastingMode != UnityEngine.Rendering.ShadowCastingMode.Off).Backpack;
            Mesh mesh = backpack.sharedMesh;
            Vector3[] vertices = mesh.vertices;
            BoneWeight[] weights = mesh.boneWeights;
            Matrix4x4[] restBinds = mesh.bindposes;
            Transform[] sourceBones = backpack.bones;
            Matrix4x4[] source = new Matrix4x4[sourceBones.Length];
            for (int i = 0; i < sourceBones.Length; i++) {
                // Each backpack bone needs a matrix from TryBind, or the posed positions below
                // cannot be computed.
                if (!GentlemanGearBridge.TryBind(keeper, sourceBones[i], out source[i])) throw new System.InvalidOperationException("Missing male strap bind pose: " + sourceBones[i].name);
            }
            Vector3[] posed = new Vector3[vertices.Length];
            for (int i = 0; i < posed.Length; i++) {
                BoneWeight w = weights[i];
                Vector3 v = vertices[i];
                // Standard four-weight linear blend skinning: each weighted bone maps the vertex
                // through its bind pose and then through the matrix from TryBind.
                posed[i] = source[w.boneIndex0].MultiplyPoint3x4(restBinds[w.boneIndex0].MultiplyPoint3x4(v)) * w.weight0
                         + source[w.boneIndex1].MultiplyPoint3x4(restBinds[w.boneIndex1].MultiplyPoint3x4(v)) * w.weight1
                         + source[w.boneIndex2].MultiplyPoint3x4(restBinds[w.boneIndex2].MultiplyPoint3x4(v)) * w.weight2
                         + source[w.boneIndex3].MultiplyPoint3x4(restBinds[w.boneIndex3].MultiplyPoint3x4(v)) * w.weight3;
            }
            if (!GentlemanGearBridge.TryBind(keeper, keeper.Bone("LeftShoulder"), out Matrix4x4 shoulder)) throw new System.InvalidOperationException("Missing male shoulder bind pose.");
            Vector3 origin = shoulder.GetColumn(3);
            // Picks the side of the shoulder; Mathf.Sign returns 1 for zero, so a shoulder at x 0
            // counts as positive.
            float left = Mathf.Sign(origin.x);
            Vector3 target = new Vector3(left * 0.135f, origin.y - 0.09f, 0.17f);
            int[] tri = mesh.GetTriangles(1);
            float distance = float.PositiveInfinity;
            int best = -1;
            for (int t = 0; t < tri.Length; t += 3) {
                Vector3 a = posed[tri[t]], b = posed[tri[t + 1]], c = posed[tri[t + 2]];
                Vector3 centre = (a + b + c) / 3f;
                // Skips triangles closer than 0.04 to the midline or on the other side, behind z
                // 0.035, below y 1.1, more than 0.02 above the shoulder, or with near-zero area.
                if (centre.x * left < 0.04f || centre.z < 0.035f || centre.y < 1.1f || centre.y > origin.y + 0.02f || Vector3.Cross(b - a, c - a).sqrMagnitude < 1e-12f) continue;
                Vector3 d = centre - target;
                // Weighted squared distance that favours height, then sideways fit; e.g. d =
                // (0.01, 0.02, 0.03) gives 0.0002 + 0.0012 + 0.0009 = 0.0023.
                float rank = d.x * d.x * 2f + d.y * d.y * 3f + d.z * d.z;
                if (rank < distance) { distance = rank; best = t; }
            }
            if (best < 0) throw new System.InvalidOperationException("No front-left backpack strap surface for the male lamp.");
            Indices = new [] { tri[best], tri[best + 1], tri[best + 2] };
            triangle = new Vertex[3];
            for (int i = 0; i < 3; i++) triangle[i] = new Vertex(sourceBones, vertices[Indices[i]], weights[Indices[i]], restBinds);
        }

        internal void Apply(Transform prop) {
            Vector3 a = triangle[0].Sample(), b = triangle[1].Sample(), c = triangle[2].Sample();
            Vector3 normal = Vector3.Cross(b - a, c - a).normalized;
            // Flips the normal to face the character's forward direction, so the result does not
            // depend on triangle winding.
            if (Vector3.Dot(normal, root.forward) < 0f) normal = -normal;
            Vector3 up = Vector3.ProjectOnPlane(root.up, normal).normalized;
            // LookRotation points the prop's forward axis along the normal, with its up as close
            // to the character's up as the surface plane allows.
            prop.SetPositionAndRotation((a + b + c) / 3f + normal * Clearance, Quaternion.LookRotation(normal, up));
        }

        /// <summary>
        /// Holds one vertex's bone transforms and bind-space points, so its world position can be
        /// rebuilt from the current bones.
        /// </summary>
        private sealed class Vertex {
            private readonly float[] weights;
            private readonly Transform[] bones = new Transform[4];
            private readonly Vector3[] points = new Vector3[4];
            internal Vertex(Transform[] rig, Vector3 position, BoneWeight weight, Matrix4x4[] bind) {
                int[] indices = { weight.boneIndex0, weight.boneIndex1, weight.boneIndex2, weight.boneIndex3 };
                weights = new [] { weight.weight0, weight.weight1, weight.weight2, weight.weight3 };
                for (int i = 0; i < 4; i++) {
                    bones[i] = rig[indices[i]];
                    points[i] = bind[indices[i]].MultiplyPoint3x4(position);
                }
            }
            internal Vector3 Sample() {
                Vector3 p = Vector3.zero;
                // Blends each bone's world transform of the bind-space point by its weight; bones
                // with zero weight are skipped.
                for (int i = 0; i < 4; i++) if (weights[i] > 0f) p += bones[i].TransformPoint(points[i]) * weights[i];
                return p;
            }
        }
    }
}
