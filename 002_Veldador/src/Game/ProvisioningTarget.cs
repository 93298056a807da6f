/*
 * A clickable provisioning object. CaptureGeometry records the local-space box around all child
 * renderers. Click asks World to open this target, and InRange tests the player's reach against
 * that box; the dialog calls InRange every frame to decide whether to close.
 */
#region Using Directives
using System.Linq;
using System.Net.Http;

using Veldador.Prototype;
using Veldador.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using UnityEngine;
#endregion

namespace Veldador.Game;

public sealed class ProvisioningTarget : MonoBehaviour
{
    internal JObject Data;
    internal TownProvisioning World;
    internal Bounds Bounds;
    private Bounds localBounds;

    /// <summary>
    /// Must run before InRange. Until then localBounds is a zero box at the local origin.
    /// </summary>
    internal void CaptureGeometry()
    {
        bool first = true;
        // The reach volume comes from the rendered geometry, in this
        // object's local space, rather than from the transform root.
        foreach (Renderer renderer in GetComponentsInChildren<Renderer>())
        {
            Bounds corners = renderer.localBounds;
            // The three low bits of i choose the sign on x, y and z, which gives all eight
            // corners. Each corner passes through the renderer's transform into world space and
            // back into this object's space, so rotated or scaled children are boxed correctly.
            for (int i = 0; i < 8; i++)
            {
                Vector3 corner = corners.center + Vector3.Scale(corners.extents,
                    new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f));
                Vector3 local = transform.InverseTransformPoint(renderer.transform.TransformPoint(corner));
                if (first) { localBounds = new Bounds(local, Vector3.zero); first = false; }
                else localBounds.Encapsulate(local);
            }
        }
    }

    public void Click()
    {
        if (World != null && Data != null) World.Open(this);
    }

    internal bool InRange(Vector3 player)
    {
        Vector3 local = transform.InverseTransformPoint(player);
        local.y = localBounds.center.y;
        // For an object whose "garden" is false, reach is measured from the box centre. Otherwise,
        // including when "garden" is missing (null), it is measured from the box point nearest the
        // player at centre height.
        Vector3 nearest = transform.TransformPoint((bool?)Data?["garden"] == false
            ? localBounds.center : localBounds.ClosestPoint(local));
        Vector3 offset = player - nearest;

        // Reach is measured horizontally from the rendered geometry, with a
        // height limit above or below its base.
        float platformY = transform.TransformPoint(new Vector3(localBounds.center.x, localBounds.min.y, localBounds.center.z)).y;
        float height = Mathf.Abs(player.y - platformY);
        // Compares squared horizontal distance only; the vertical limit is measured from the box's
        // base.
        return offset.x * offset.x + offset.z * offset.z <= 4.3964615f
            && height < 3f;
    }
}
