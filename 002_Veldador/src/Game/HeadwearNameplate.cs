/*
 * Keeps a list of a model's hat renderers and lifts a nameplate's screen position to the top of
 * whichever of those hats are visible.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Veldador.Game
{
    /// <summary>Raises a model's nameplate above its visible headwear.</summary>
    public sealed class HeadwearNameplate : MonoBehaviour
    {
        private readonly List<Renderer> hats = new();

        /// <summary>
        /// Adds the component on first use and drops renderers that have been destroyed. It
        /// includes inactive children and skips renderers already listed.
        /// </summary>
        public static void Register(GameObject model, GameObject hat)
        {
            var owner = model.GetComponent<HeadwearNameplate>();
            if (!owner) owner = model.AddComponent<HeadwearNameplate>();
            owner.hats.RemoveAll(renderer => renderer == null);
            foreach (var renderer in hat.GetComponentsInChildren<Renderer>(true))
                if (!owner.hats.Contains(renderer)) owner.hats.Add(renderer);
        }

        /// <summary>
        /// Points behind the near plane, or on models without registered hats, are returned
        /// unchanged. Otherwise screen y rises to the highest projected corner of each visible
        /// hat's bounds, and Unity screen y grows upward.
        /// </summary>
        public static Vector3 ScreenPoint(GameObject model, Camera camera, Vector3 head)
        {
            var point = camera.WorldToScreenPoint(head);
            if (point.z <= camera.nearClipPlane || model == null) return point;
            var owner = model.GetComponent<HeadwearNameplate>();
            if (!owner) return point;
            foreach (var renderer in owner.hats)
            {
                if (renderer == null || !renderer.enabled || renderer.forceRenderingOff
                    || !renderer.gameObject.activeInHierarchy) continue;
                var bounds = renderer.bounds;
                for (var i = 0; i < 8; i++)
                {
                    // Each bit of i picks a sign per axis, so i = 5 gives +x, -y, +z. The eight
                    // values cover all box corners.
                    var corner = bounds.center + Vector3.Scale(bounds.extents, new Vector3((i & 1) == 0 ? -1 : 1,
                        (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    var projected = camera.WorldToScreenPoint(corner);
                    if (projected.z > camera.nearClipPlane) point.y = Mathf.Max(point.y, projected.y);
                }
            }
            return point;
        }
    }
}
