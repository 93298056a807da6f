/*
 * Hides one visual hierarchy at a time by forcing its renderers off, recording each renderer's
 * earlier forceRenderingOff value so Restore can put it back. Calling Apply with a different
 * visual, or with hidden false, first restores whatever the previous call hid. With fixedHierarchy
 * set, repeated calls on the same visual skip the child rescan.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Veldador.Prototype
{
    /// <summary>Hides only battle avatar renderers while a proper FF7-style rig orbits their bones.</summary>
    public sealed class CameraBodyVisibility
    {
        private Transform current;
        private readonly Dictionary<Renderer, bool> previous = new Dictionary<Renderer, bool>();
        private readonly List<Renderer> renderers = new List<Renderer>();

        public void Apply(Transform visual, bool hidden, bool fixedHierarchy = false)
        {
            if (current != visual || !hidden) Restore();
            if (!hidden || !visual) return;
            // Without fixedHierarchy a repeat call rescans children, so renderers added under the
            // visual since the last call are hidden too.
            if (fixedHierarchy && current == visual) return;
            current = visual;
            visual.GetComponentsInChildren(true, renderers);
            foreach (Renderer renderer in renderers)
            {
                // Only the first sighting is recorded; otherwise a rescan would store the
                // already-forced true and Restore could not unhide it.
                if (!previous.ContainsKey(renderer)) previous.Add(renderer, renderer.forceRenderingOff);
                renderer.forceRenderingOff = true;
            }
        }

        public void Restore()
        {
            // Renderers destroyed since they were hidden compare false and are skipped.
            foreach (var pair in previous) if (pair.Key) pair.Key.forceRenderingOff = pair.Value;
            previous.Clear();
            renderers.Clear();
            current = null;
        }
    }
}
