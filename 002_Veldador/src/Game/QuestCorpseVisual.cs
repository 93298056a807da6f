/*
 * Builds a frozen, render-only copy of an NPC appearance, posed at the end of its death clip.
 * Create parses the appearance JSON, builds the model through CombatZoneNpcModel.Create and poses
 * it on its final frame. Bake then turns each visible renderer into a plain MeshRenderer under a
 * new object, using owned mesh and material copies, and destroys the generated model. The fields
 * own the baked object, meshes and material copies until Dispose destroys them. Failures are
 * logged, not thrown. Dispose also cleans up after a failed Create, and a second call does
 * nothing.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Veldador.Game
{
    /// <summary>
    /// A baked read-only copy of a published NPC appearance. The copy borrows the clip but owns no
    /// Animator, IK, movement, combat, audio or interaction behaviour. The generated source model is
    /// destroyed immediately after the mesh is baked.
    /// </summary>
    internal sealed class QuestCorpseVisual : System.IDisposable
    {
        /// <summary>
        /// Every mesh that Bake creates, baked from a skin or instantiated from a filter, so that
        /// Dispose can destroy it. None of them are shared assets.
        /// </summary>
        private readonly List<Mesh> meshes = new List<Mesh>();
        /// <summary>
        /// Maps each source material to its single copy, so renderers that share a material also
        /// share the copy. The values are owned here.
        /// </summary>
        private readonly Dictionary<Material, Material> materials = new Dictionary<Material, Material>();
        /// <summary>
        /// Holds the generated model during Create and the baked replacement once Bake succeeds.
        /// </summary>
        private GameObject body;

        internal void Create(Transform parent, string appearance)
        {
            try
            {
                body = CombatZoneNpcModel.Create(parent, JObject.Parse(appearance), out AnimationClip[] clips,
                    out bool lady);
                body.name = "Frozen quest corpse preview";
                // The clip at index 4 is taken as the death clip. A missing entry or a shorter
                // array both end in the catch below.
                AnimationClip death = clips[4];
                if (!death) throw new System.InvalidOperationException("This appearance has no death animation.");
                // Sample the final frame through the model's own controller when it has one; otherwise
                // sample the clip directly.
                if (body.TryGetComponent(out NativeGentleman male)) male.SampleTravel("Death", death.length);
                else if (body.TryGetComponent(out NativeLady female))
                    female.SampleTravel("Death", death.length);
                else death.SampleAnimation(body, Mathf.Max(0f, death.length - .001f));
                // Must run after posing, because baking snapshots the current pose. On success it
                // swaps body to the baked object.
                Bake(parent);
                // Keeps the preview hierarchy out of saved scenes and builds.
                foreach (Transform t in body.GetComponentsInChildren<Transform>(true))
                    t.gameObject.hideFlags = HideFlags.DontSaveInEditor | HideFlags.DontSaveInBuild;
            }
            catch (System.Exception exception)
            {
                // Destroys any meshes or material copies made before the failure. The error is
                // logged against parent and swallowed, so no corpse is shown.
                Dispose();
                Debug.LogError("Unable to prepare quest corpse: " + exception.Message, parent);
            }
        }

        private void Bake(Transform parent)
        {
            // Kept so that the finally block destroys the generated model whether baking succeeds
            // or fails.
            GameObject source = body;
            GameObject baked = new GameObject("Frozen quest corpse preview");
            // With worldPositionStays false the baked root sits at identity under parent, so
            // vertices expressed in parent space land correctly.
            baked.transform.SetParent(parent, false);
            try
            {
                foreach (Renderer renderer in source.GetComponentsInChildren<Renderer>())
                {
                    // Disabled or force-hidden parts are skipped so they don't appear in the copy.
                    if (!renderer.enabled || renderer.forceRenderingOff) continue;
                    Mesh mesh = null;
                    // BakeMesh snapshots the sampled pose into a new mesh. Plain meshes are
                    // instantiated so that editing vertices never alters the shared asset.
                    if (renderer is SkinnedMeshRenderer skinned) { mesh = new Mesh(); skinned.BakeMesh(mesh); }
                    else if (renderer.TryGetComponent(out MeshFilter filter) && filter.sharedMesh)
                        mesh = Object.Instantiate(filter.sharedMesh);
                    if (!mesh) continue;
                    meshes.Add(mesh);
                    // Carries points from the renderer's local space into parent's local space,
                    // folding in every transform between them.
                    Matrix4x4 toCorpse = parent.worldToLocalMatrix * renderer.transform.localToWorldMatrix;
                    // Normals use the inverse transpose so they stay perpendicular under
                    // non-uniform scale. Tangents use the plain matrix and keep w, their
                    // handedness sign.
                    Matrix4x4 normalMatrix = toCorpse.inverse.transpose;
                    var vertices = mesh.vertices; var normals = mesh.normals; var tangents = mesh.tangents;
                    for (int i = 0; i < vertices.Length; i++) vertices[i] = toCorpse.MultiplyPoint3x4(vertices[i]);
                    for (int i = 0; i < normals.Length; i++) normals[i] = normalMatrix.MultiplyVector(normals[i]).normalized;
                    for (int i = 0; i < tangents.Length; i++)
                    {
                        Vector3 direction = toCorpse.MultiplyVector(
                            (Vector3)tangents[i]).normalized;
                        tangents[i] = new Vector4(direction.x, direction.y, direction.z, tangents[i].w);
                    }
                    // Edited arrays only take effect once they are assigned back. Bounds are
                    // recomputed for the moved vertices.
                    mesh.vertices = vertices; mesh.normals = normals; mesh.tangents = tangents; mesh.RecalculateBounds();
                    GameObject child = new GameObject(renderer.name); child.transform.SetParent(baked.transform, false);
                    child.AddComponent<MeshFilter>().sharedMesh = mesh;
                    MeshRenderer baked_renderer = child.AddComponent<MeshRenderer>();
                    // Only the shadow settings carry over from the source renderer.
                    baked_renderer.shadowCastingMode = renderer.shadowCastingMode;
                    baked_renderer.receiveShadows = renderer.receiveShadows;
                    Material[] shared = renderer.sharedMaterials;
                    for (int i = 0; i < shared.Length; i++)
                        if (shared[i])
                        {
                            // The first sighting of a source material creates its copy, and later
                            // renderers reuse it. Null slots stay null.
                            if (!materials.TryGetValue(shared[i], out Material copy))
                                materials.Add(shared[i], copy = new Material(shared[i]));
                            shared[i] = copy;
                        }
                    baked_renderer.sharedMaterials = shared;
                }
                // Reached only if every renderer succeeded. On failure body still refers to the
                // source.
                body = baked;
            }
            catch
            {
                // Removes the half-built copy before rethrowing to Create. Meshes already listed
                // are left for Dispose.
                Destroy(baked);
                throw;
            }
            finally
            {
                // Hidden first, since Destroy in play mode only takes effect at the end of the
                // frame.
                source.SetActive(false);
                Destroy(source);
            }
        }

        private static void Destroy(Object value)
        {
            // Object.Destroy is only allowed while playing, so edit-mode previews need
            // DestroyImmediate.
            if (Application.isPlaying) Object.Destroy(value); else Object.DestroyImmediate(value);
        }

        public void Dispose()
        {
            if (body)
            {
                // Deactivates before destroying, in the same order as in Bake.
                body.SetActive(false);
                Destroy(body);
            }
            foreach (Mesh mesh in meshes) if (mesh) Destroy(mesh);
            foreach (Material material in materials.Values) if (material) Destroy(material);
            // Clearing the collections and nulling body makes a repeated Dispose a no-op.
            meshes.Clear(); materials.Clear();
            body = null;
        }
    }
}
