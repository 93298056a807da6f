/*
 * Captures and caches small render-texture stills of what an actor wears in each equipment slot.
 * Bind keys each slot by the state JSON and drops a still whose key changes; Get returns the
 * cached still or queues the slot during a repaint. CaptureNext handles one queued slot per call,
 * rendering temporary posed copies of its renderers through Capture, which borrows the shared
 * camera and light and restores them afterwards.
 */
using System;
using System.Collections.Generic;
using Veldador.Characters.VictorianGentleman;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Veldador.Game
{
    /// Still images of one dressed body, one worn garment driving each wardrobe row.
    /// Lazily filled: the camera renders a row only once it is repainted, and the
    /// stills are recaptured as soon as the bound state changes.
    internal sealed class WornApparelPortraits
    {
        /// <summary>
        /// Private capture layer; the camera culls to it alone, so only the chosen renderers appear
        /// in a still.
        /// </summary>
        const int PortraitLayer = 29;

        UnityEngine.GameObject model;
        NativeGentleman gentleman;
        Renderer[] renderers;
        Camera camera;
        Light light;
        KeeperParasol parasol;
        bool openCanopy;
        /// <summary>
        /// A slot may map to a null still, meaning its capture matched nothing; Get then returns
        /// null without requeueing it.
        /// </summary>
        readonly Dictionary<string, RenderTexture> stills = new Dictionary<string, RenderTexture>();
        readonly Dictionary<string, string> keys = new Dictionary<string, string>();
        readonly Queue<string> pending = new Queue<string>();

        internal void Bind(GameObject actor, JObject state, Camera view, Light lamp)
        {
            model = actor;
            gentleman = actor.GetComponent<NativeGentleman>();
            camera = view;
            light = lamp;
            parasol = actor.GetComponent<KeeperParasol>();
            // Cleared so CaptureNext recollects renderers from the new actor.
            renderers = null;
            foreach (var slot in KeeperEquipmentPage.Slots)
            {
                if (slot == "weapon") continue;
                var item = ArmorPresentation.Equipped(state, slot);
                // With a NativeGentleman, a slot is dropped (still released, key removed) when
                // nothing is equipped there or when the state's equippedArmor object names
                // something for it.
                if (gentleman && (item == null || !string.IsNullOrEmpty((string)(state?["equippedArmor"] as JObject)?[slot])))
                {
                    if (stills.TryGetValue(slot, out var obsolete)) Release(obsolete);
                    stills.Remove(slot);
                    keys.Remove(slot);
                    continue;
                }
                // The trim colours travel with the key too — retrimming a coat has to
                // recapture its portrait, not wait for a reopen.
                string key = state?["character"] + "|" + state?["characterLook"] + "|" + state?["characterHat"]
                             + "|" + state?["outfitColors"]?.ToString(Newtonsoft.Json.Formatting.None)
                             + "|" + state?["keeperVampire"]
                             + "|" + state?["skirtStyle"]
                             + "|" + item?["id"] + "|" + item?["quality"] + "|" + item?["headwearStyle"] + "|" + item?["apparelStyle"] + "|" + item?["sockets"];
                // Keeps a gentleman's keys distinct from another actor's with identical state.
                if (gentleman) key += "|gentleman";
                // An unchanged key keeps the cached texture across repeated Bind calls.
                if (!keys.TryGetValue(slot, out string previous) || previous != key)
                {
                    if (stills.TryGetValue(slot, out var old)) Release(old);
                    stills.Remove(slot);
                    keys[slot] = key;
                }
            }
        }

        /// Painted next frame when the row is on screen; null while pending.
        internal Texture Get(string slot)
        {
            if (!keys.ContainsKey(slot)) return null;
            // When the parasol's open state differs from the one last seen, the offhand still is
            // discarded for recapture.
            if (slot == "offhand" && parasol && openCanopy != parasol.IsOpen)
            {
                openCanopy = parasol.IsOpen;
                if (stills.TryGetValue(slot, out var obsolete)) Release(obsolete);
                stills.Remove(slot);
            }
            if (stills.TryGetValue(slot, out var image)) return image;
            // Queues only on repaint events while the actor exists; the Contains check keeps a
            // slot queued once.
            if (model && Event.current?.type == EventType.Repaint && !pending.Contains(slot)) pending.Enqueue(slot);
            return null;
        }

        internal void CaptureNext()
        {
            if (pending.Count == 0 || !model) return;
            string slot = pending.Dequeue();
            // Skips a slot whose key a later Bind removed.
            if (!keys.ContainsKey(slot)) return;
            renderers ??= model.GetComponentsInChildren<Renderer>(true);
            var chosen = new List<Renderer>();
            // Renderers must be enabled, active and belong to the slot, by gentleman rules or by
            // ancestor names.
            foreach (var r in renderers)
                if (r && r.enabled && r.gameObject.activeInHierarchy && (gentleman ? MatchesGentleman(r, slot) : Matches(r.transform, slot)))
                    chosen.Add(r);
            // Temporary objects for this capture, destroyed in finally even if Capture throws.
            var adopted = new List<(Mesh pose, GameObject body)>();
            try
            {
            // Walks backwards so RemoveAt(i) only shifts entries already visited.
            for (int i = chosen.Count - 1; i >= 0; i--)
            {
                if (slot == "offhand" && chosen[i] is MeshRenderer rigid && rigid.TryGetComponent(out MeshFilter filter) && filter.sharedMesh)
                {
                    chosen[i] = PortraitFootwear.Copy(rigid, filter.sharedMesh, out var propHolder);
                    adopted.Add((null, propHolder));
                    continue;
                }
                if (chosen[i] is SkinnedMeshRenderer skinned)
                {
                    // Skinned renderers are swapped for the clone Pose returns, or left out when
                    // it returns none; its pose and object are destroyed either way.
                    var clone = PortraitFootwear.Pose(skinned, out var pose, out var bodyGarment);
                    adopted.Add((pose, bodyGarment));
                    if (clone) chosen[i] = clone;
                    else chosen.RemoveAt(i);
                }
            }
            // With no matching boots, PortraitFootwear.Create builds them from the gentleman's
            // skin or from every cached renderer.
            if (slot == "boots" && chosen.Count == 0)
            {
                var soleSources = gentleman ? new Renderer[] { gentleman.Skin } : renderers;
                var proper = PortraitFootwear.Create(model, soleSources, out var pose, out var bodyGarment);
                adopted.Add((pose, bodyGarment));
                if (proper) chosen.Add(proper);
            }
            stills[slot] = chosen.Count == 0 ? null : Capture(chosen, slot);
            }
            finally
            {
                foreach (var (pose, body) in adopted)
                {
                    // Object.Destroy takes effect later in the frame, so deactivating first hides
                    // the temporary object at once.
                    if (body) { body.SetActive(false); UnityEngine.Object.Destroy(body); }
                    if (pose) UnityEngine.Object.Destroy(pose);
                }
            }
        }

        /// <summary>
        /// Gentleman slot test: offhand uses the name walk, forceRenderingOff renderers are
        /// excluded, boots match anything under GentlemanBoots, and other slots need an equipped
        /// GentlemanApparel mapping to them, e.g. Coat or Brooch to "harness"; "Gentleman Glove R"
        /// never counts.
        /// </summary>
        static bool MatchesGentleman(Renderer renderer, string slot)
        {
            if (slot == "offhand") return Matches(renderer.transform, slot);
            if (renderer.forceRenderingOff) return false;
            if (slot == "boots") return renderer.GetComponentInParent<GentlemanBoots>() != null;
            var garment = renderer.GetComponentInParent<GentlemanApparel>();
            if (!garment || !garment.IsEquipped) return false;
            return garment.EquipmentSlot switch
            {
                GentlemanApparel.Slot.Head => slot == "arms",
                GentlemanApparel.Slot.Coat or GentlemanApparel.Slot.Brooch => slot == "harness",
                GentlemanApparel.Slot.Hands => slot == "gloves" && renderer.name != "Gentleman Glove R",
                GentlemanApparel.Slot.Waist => slot == "belt",
                _ => false,
            };
        }

        /// <summary>
        /// Matches if the transform or any ancestor has one of the slot's names, so a mesh nested
        /// under "victorian-jacket" counts for "harness".
        /// </summary>
        static bool Matches(Transform t, string slot)
        {
            for (; t; t = t.parent)
            {
                string name = t.name;
                if (slot == "offhand" && (name == "Keeper parasol" || name == "Walking cane")) return true;
                if (slot == "arms" && name == "armor-top-hat") return true;
                if (slot == "harness" && (name == "victorian-jacket" || name == "fitted-corset" || name == "wearable-vampire-coat" || name.StartsWith("corset-brooch-") || name.StartsWith("socket-harness-"))) return true;
                if (slot == "gloves" && (name == "fitted-glove-l" || name == "glove-lining-l")) return true;
                if (slot == "belt" && name.StartsWith("armor-belt-")) return true;
                if (slot == "boots" && name == "fitted-buckled-boots") return true;
            }
            return false;
        }

        /// <summary>
        /// Saves each camera, light and target setting it changes, frames the renderers' combined
        /// bounds in a square orthographic view, and restores the settings in finally.
        /// </summary>
        RenderTexture Capture(List<Renderer> chosen, string slot)
        {
            var saved = new Dictionary<GameObject, int>();
            Vector3 position = camera.transform.position;
            Quaternion rotation = camera.transform.rotation;
            RenderTexture target = camera.targetTexture, active = RenderTexture.active;
            float size = camera.orthographicSize, aspect = camera.aspect, far = camera.farClipPlane;
            int cull = camera.cullingMask, lit = light.cullingMask;
            Color backdrop = camera.backgroundColor;
            // A 24-bit depth buffer keeps overlapping garment parts in order.
            var still = new RenderTexture(128, 128, 24, RenderTextureFormat.ARGB32) { name = "Worn " + slot, hideFlags = HideFlags.DontSave };
            try
            {
                var bounds = default(Bounds);
                // A default Bounds sits at the origin, so the first renderer seeds the box;
                // encapsulating into the default would stretch it there.
                bool any = true;
                foreach (var r in chosen)
                {
                    // Keeps the first layer seen per object, so a repeat cannot save the portrait
                    // layer as the original.
                    if (!saved.ContainsKey(r.gameObject)) saved.Add(r.gameObject, r.gameObject.layer);
                    r.gameObject.layer = PortraitLayer;
                    var b = r.bounds;
                    if (any) { bounds = b; any = false; } else bounds.Encapsulate(b);
                }
                camera.targetTexture = still;
                camera.cullingMask = 1 << PortraitLayer;
                light.cullingMask |= 1 << PortraitLayer;
                camera.backgroundColor = Color.clear;
                camera.aspect = 1f;
                // (0.22, 0.1, 1) normalises to about (0.21, 0.10, 0.97), slightly right of and
                // above the front; the arms slot looks down more with 0.32.
                Vector3 direction = model.transform.TransformDirection(new Vector3(0.22f, slot == "arms" ? 0.32f : 0.1f, 1f).normalized);
                float radius = bounds.extents.magnitude;
                // Radius + 1 keeps the camera outside the bounding sphere: radius 0.5 puts it 1.5
                // away, the box's back near 2, and the far plane at 3 or more.
                camera.transform.position = bounds.center + direction * (radius + 1f);
                // The box is deep along the view, so the far plane has to reach past its back.
                camera.farClipPlane = Mathf.Max(far, radius * 2f + 2f);
                camera.transform.LookAt(bounds.center);
                Vector3 extents = bounds.extents;
                // Projected half-width of the box: extents (1, 0.5, 0.2) give 0.5 along up (0, 1,
                // 0).
                float Span(Vector3 normal) => Mathf.Abs(normal.x) * extents.x + Mathf.Abs(normal.y) * extents.y + Mathf.Abs(normal.z) * extents.z;
                // Height AND width: the tilted box can be wider than it is tall.
                camera.orthographicSize = Mathf.Max(0.01f, Span(camera.transform.up), Span(camera.transform.right)) * 1.1f;
                RenderPipeline.SubmitRenderRequest(camera, new UniversalRenderPipeline.SingleCameraRequest { destination = still });
                return still;
            }
            catch
            {
                // A failed capture frees its texture; finally still restores the camera.
                Release(still);
                throw;
            }
            finally
            {
                foreach (var pair in saved) pair.Key.layer = pair.Value;
                light.cullingMask = lit;
                camera.targetTexture = target;
                camera.cullingMask = cull;
                camera.backgroundColor = backdrop;
                camera.aspect = aspect;
                camera.orthographicSize = size;
                camera.farClipPlane = far;
                camera.transform.SetPositionAndRotation(position, rotation);
                RenderTexture.active = active;
            }
        }

        static void Release(RenderTexture image) { if (image) { image.Release(); UnityEngine.Object.Destroy(image); } }

        /// <summary>
        /// Camera, light and parasol references are kept until the next Bind replaces them;
        /// everything else is cleared.
        /// </summary>
        internal void Dispose()
        {
            foreach (var image in stills.Values) Release(image);
            stills.Clear();
            keys.Clear();
            pending.Clear();
            renderers = null;
            model = null;
            gentleman = null;
        }
    }
}
