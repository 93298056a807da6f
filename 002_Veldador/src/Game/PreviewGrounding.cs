#region Using Directives
using System;
using System.Collections;
using System.Linq;

using UnityEngine;
#endregion

namespace Veldador.Game;

/// <summary>
/// Keeps the full-size preview body grounded on the terrain beneath its
/// feet. The correction recurs each frame because other components may
/// move the body again.
/// </summary>
[DefaultExecutionOrder(200)]
internal sealed class PreviewGrounding : MonoBehaviour
{
    /// <summary>
    /// Only terrains under the same root as this body are searched, collected once at start.
    /// </summary>
    private Terrain[] terrain;
    private float soleOffset;
    private bool ready;
    private Renderer[] renderers;
    private Transform[] feet;
    private PreviewContactShadow contact;

    /// <summary>
    /// Creates a named child transform on the parent's layer.
    /// </summary>
    internal static Transform Anchor(Transform parent, string name)
    {
        Transform anchor = new GameObject(name).transform;
        anchor.SetParent(parent, false);
        anchor.gameObject.layer = parent.gameObject.layer;
        return anchor;
    }

    /// <summary>
    /// Measuring is deferred until the end of the second frame, and LateUpdate does nothing until
    /// ready is set.
    /// </summary>
    private IEnumerator Start()
    {
        terrain = transform.root.GetComponentsInChildren<Terrain>();
        // Let the other coroutines started this frame run first, so the
        // body is complete before it is measured.
        yield return null;
        yield return new WaitForEndOfFrame();
        renderers = GetComponentsInChildren<Renderer>();
        // The lowest boot point comes from the "toe" and "foot_end"
        // transforms of whatever is worn.
        feet = GetComponentsInChildren<Transform>().Where(t => t.name.ToLowerInvariant().Contains("toe")
            || t.name.ToLowerInvariant().Contains("foot_end")).ToArray();
        contact = gameObject.AddComponent<PreviewContactShadow>();
        foreach (Renderer renderer in renderers)
        {
            // Every part casts and receives shadows.
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            renderer.receiveShadows = true;
            // A skinned mesh must keep refitting its bounds while off screen.
            if (renderer is SkinnedMeshRenderer skinned) skinned.updateWhenOffscreen = true;
        }

        ready = true;
        Place();
    }

    /// <summary>
    /// The body's lowest point right now: of its boot points when it has
    /// any, otherwise of all of its geometry.
    /// </summary>
    private float LowestPoint()
    {
        // Starts at infinity so that a body with no boot points and no renderers is reported as
        // infinite, which Place treats as nothing to measure.
        float low = float.PositiveInfinity;
        foreach (Transform foot in feet)
        {
            // Each boot point is taken 2.5 cm below its transform to reach the sole.
            low = Mathf.Min(low, foot.position.y - 0.025f);
        }
        if (feet.Length > 0) return low;
        foreach (Renderer renderer in renderers)
        {
            low = Mathf.Min(low, renderer.bounds.min.y);
        }
        return low;
    }

    private void LateUpdate()
    {
        using GraphicsPathDiagnostics.Scope diagnostics = new GraphicsPathDiagnostics.Scope("LateUpdate/PreviewGrounding");
        if (ready) Place();
    }

    private void Place()
    {
        Vector3 root = transform.position;
        // The offset is measured afresh every call, so a pose or outfit change moves the feet and
        // not a stale value.
        soleOffset = LowestPoint() - root.y;
        // Nothing to measure yet.
        if (float.IsInfinity(soleOffset)) return;

        // The first terrain whose horizontal footprint contains the root wins; the body is left
        // where it is when none does.
        foreach (Terrain group in terrain)
        {
            Vector3 at = group.transform.position;
            Vector3 size = group.terrainData.size;
            if (root.x < at.x || root.x > at.x + size.x || root.z < at.z || root.z > at.z + size.z) continue;

            // The sole sits 2 mm above the sampled height. For example, terrain at y 0, height 1.5
            // and a sole 0.1 below the root give a root y of 1.5 + 0.1 + 0.002 = 1.602.
            root.y = at.y + group.SampleHeight(root) - soleOffset + 0.002f;
            transform.position = root;

            Vector3 surface = new Vector3(root.x, at.y + group.SampleHeight(root), root.z);
            // The normal is sampled from coordinates normalised to 0..1 across the terrain.
            Vector3 normal = group.terrainData.GetInterpolatedNormal((root.x - at.x) / size.x, (root.z - at.z) / size.z);
            // A fixed-size contact shadow under the grounded feet.
            contact.Place(surface, normal, name.StartsWith("Keeper") ? 0.65f : 0.40f);
            return;
        }
    }
}
