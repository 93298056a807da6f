/*
 * Swaps a character's travel jacket for a vampire coat bound to that character's own skeleton,
 * then sways the coat tails each frame. Attach hides the jacket renderers, instantiates the coat
 * under the body renderer and passes every coat mesh through Fit, which moves vertices and bone
 * indices from the reference keeper skeleton onto the body's bones. Animate rewrites the vertices
 * of the tail meshes recorded during Attach. Clear restores the hidden renderers and disposes
 * every mesh, material and object that Attach created, so each Attach is undone by one Clear.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace Veldador.Game;

// Travel-only vampire coat, reweighted onto the living model skeleton.
public sealed class TravelCloak
{
    /// <summary>
    /// Maps each hidden renderer to its forceRenderingOff value from before Attach, so Clear can
    /// put back exactly what was there.
    /// </summary>
    readonly Dictionary<Renderer, bool> hidden = new();
    readonly List<Mesh> meshes = new();
    readonly List<Material> materials = new();
    /// <summary>
    /// Holds, for each tail mesh, the fitted rest vertices that Animate offsets from, plus a
    /// reusable buffer it writes into each frame.
    /// </summary>
    readonly List<(Mesh, Vector3[], Vector3[])> tails = new();
    GameObject garment;

    /// <summary>
    /// Strips everything up to and including "_walking_" or "_idling_" so bones from differently
    /// named rigs compare equal: "rig_walking_Hips" gives "Hips", and a name with neither marker is
    /// returned whole.
    /// </summary>
    static string BoneName(Transform bone) { var n = bone.name; var idle = n.IndexOf("_walking_"); if (idle >= 0) return n[(idle + 9)..]; idle = n.IndexOf("_idling_"); return idle < 0 ? n : n[(idle + 8)..]; }

    public void Attach(GameObject model, bool female)
    {
        // Models carrying NativeGentleman get no coat, and nothing is hidden or recorded for them.
        if (model.GetComponent<NativeGentleman>()) return;
        // The body is the first skinned renderer whose mesh has over 2000 vertices; First throws
        // if there is none.
        var body = model.GetComponentsInChildren<SkinnedMeshRenderer>().First(r => r.sharedMesh != null && r.sharedMesh.vertexCount > 2000);
        // This reference skeleton is what Fit matches the coat against, and the coat mesh's bone
        // indices are read as indices into this renderer's bones.
        var source = KeeperModels.Load().male.GetComponentsInChildren<SkinnedMeshRenderer>().First(r => r.sharedMesh.vertexCount > 2000);
        var asset = Resources.Load<GameObject>("VampireCoat/male");
        if (!asset) throw new System.InvalidOperationException("Missing vampire travel coat.");
        foreach (var r in model.GetComponentsInChildren<Renderer>(true))
            if (r.name == "victorian-jacket" || r.GetComponentsInParent<Transform>().Any(t => t.name == "wearable-vampire-coat"))
            { hidden[r] = r.forceRenderingOff; r.forceRenderingOff = true; }
        // Parented to the body renderer with its local placement kept, then moved onto the body's
        // layer.
        garment = Object.Instantiate(asset, body.transform, false);
        garment.name = "travel-vampire-cloak";
        foreach (var t in garment.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = body.gameObject.layer;
        foreach (var m in garment.GetComponentsInChildren<SkinnedMeshRenderer>())
        {
            var fitted = Fit(m.sharedMesh, source, body);
            meshes.Add(fitted); m.sharedMesh = fitted; m.bones = body.bones; m.rootBone = body.rootBone; m.updateWhenOffscreen = true;
            // A fixed box one unit up and five units across, together with updateWhenOffscreen,
            // keeps culling from depending on the fitted mesh bounds while Animate moves the
            // tails.
            m.localBounds = new Bounds(Vector3.up, Vector3.one * 5f);
            // Materials are copied rather than shared, so the matte setup only touches this coat,
            // and the copies are kept for Clear.
            m.sharedMaterials = m.sharedMaterials.Select(source => { var material = new Material(source); WorldMattePolicy.Apply(material, false); materials.Add(material); return material; }).ToArray();
            // Tail meshes are recognised by name prefix, and their rest vertices are captured
            // after fitting.
            if (m.name.StartsWith("Vampire coat tail")) tails.Add((fitted, fitted.vertices, new Vector3[fitted.vertexCount]));
        }
    }

    /// <summary>
    /// Re-expresses a coat mesh in the body's bind space. Each weighted influence takes the vertex
    /// into that bone's space with the source bindpose and back out with the inverse body bindpose,
    /// and the weighted results are summed, so the vertex keeps its place relative to the bones it
    /// follows.
    /// </summary>
    static Mesh Fit(Mesh source, SkinnedMeshRenderer original, SkinnedMeshRenderer body)
    {
        // map[i] is the body bone index whose stripped name matches original bone i, or -1 when no
        // body bone matches.
        var map = original.bones.Select(b => System.Array.FindIndex(body.bones, t => BoneName(t) == BoneName(b))).ToArray();
        var weights = source.boneWeights; var points = source.vertices; var binds = body.sharedMesh.bindposes;
        Vector3 T(int index, Vector3 point, float weight)
        {
            // A zero weight returns before the mapping check, so an unmapped bone only throws when
            // it actually influences a vertex.
            if (weight <= 0) return Vector3.zero; if (map[index] < 0) throw new System.InvalidOperationException("Unmapped travel coat bone: " + original.bones[index].name);
            return (binds[map[index]].inverse * source.bindposes[index]).MultiplyPoint3x4(point) * weight;
        }
        for (var i = 0; i < points.Length; i++)
        {
            var source_weight = weights[i]; var point = points[i];
            points[i] = T(source_weight.boneIndex0, point, source_weight.weight0) + T(source_weight.boneIndex1, point, source_weight.weight1)
                      + T(source_weight.boneIndex2, point, source_weight.weight2) + T(source_weight.boneIndex3, point, source_weight.weight3);
            // Bone slots are rewritten to body indices. An unmapped slot can only carry zero
            // weight by this point, and it is clamped to bone 0 so it stays a valid index.
            source_weight.boneIndex0 = Mathf.Max(0, map[source_weight.boneIndex0]); source_weight.boneIndex1 = Mathf.Max(0, map[source_weight.boneIndex1]);
            source_weight.boneIndex2 = Mathf.Max(0, map[source_weight.boneIndex2]); source_weight.boneIndex3 = Mathf.Max(0, map[source_weight.boneIndex3]);
            weights[i] = source_weight;
        }
        // The copy keeps the source's triangles and UVs. Its vertices, weights and bindposes are
        // replaced, and its normals, tangents and bounds are rebuilt from the moved vertices.
        var fitted = Object.Instantiate(source); fitted.vertices = points; fitted.boneWeights = weights; fitted.bindposes = binds;
        fitted.RecalculateNormals(); fitted.RecalculateTangents(); fitted.RecalculateBounds();
        return fitted;
    }

    public void Animate(float time, float speed)
    {
        foreach (var (mesh, source, points) in tails)
        {
            var bounds = mesh.bounds;
            for (var i = 0; i < source.Length; i++)
            {
                // height runs from 0 at the top of the mesh bounds to 1 at the bottom; with a
                // bounds top of 1, a size of 1 and a vertex at y 0.5, it is 0.5.
                var height = Mathf.Clamp01((bounds.max.y - source[i].y) / Mathf.Max(0.01f, bounds.size.y));
                // The whole offset is scaled by height once more, so the tips move most. The
                // vertex at 0.5 is pushed back 0.5 × 0.18 × 0.5 = 0.045 at speed 0, while a tip at
                // speed 8 or more goes back 0.18 + 0.2 = 0.38.
                points[i] = source[i] + new Vector3(Mathf.Sin(time * 5 + source[i].y * 4) * .035f, height * .12f, -height * (.18f + Mathf.Min(speed, 8) * .025f)) * height;
            }
            mesh.vertices = points;
        }
    }

    public void Clear()
    {
        // Renderers destroyed since Attach fail the check and are skipped.
        foreach (var item in hidden) if (item.Key) item.Key.forceRenderingOff = item.Value;
        hidden.Clear();
        // Deactivated before disposal so the coat stops showing at once.
        if (garment) { garment.SetActive(false); HumanTravelVisual.Dispose(garment); }
        foreach (var mesh in meshes) HumanTravelVisual.Dispose(mesh);
        foreach (var material in materials) HumanTravelVisual.Dispose(material);
        meshes.Clear(); materials.Clear(); tails.Clear(); garment = null;
    }
}
