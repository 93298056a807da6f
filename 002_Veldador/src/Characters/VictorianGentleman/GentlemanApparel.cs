/*
 * Fits authored garment meshes onto an existing skinned body by looking up each part's bone names
 * among the body's bones and reusing those transforms. A garment finds its body through Equip, or
 * by searching upward from its parents when enabled, and then moves under that body. A static
 * table holds one Actor per body, which records the garment in each slot. While a Coat or Hands
 * garment is registered, the Actor hides the body and draws a coverage overlay in its place,
 * picked from the controlling garment's layers. When the last garment leaves a body, that body is
 * restored and its table entry is dropped.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Veldador.Characters.VictorianGentleman
{
    // Native Victorian-Gentleman equipment. Parts retain authored bind poses and are skinned to
    // deliberately supplied body bones, so no separate copy of the animation rig is created.
    [DisallowMultipleComponent]
    public sealed class GentlemanApparel : MonoBehaviour
    {
        /// <summary>
        /// Keyed by body renderer. An entry lives while at least one garment is registered on that
        /// body, and Unequip removes it when its last slot empties.
        /// </summary>
        private static readonly Dictionary<SkinnedMeshRenderer, Actor> Actors = new Dictionary<SkinnedMeshRenderer, Actor>();

        public enum Slot { Head, Coat, Hands, Waist, Brooch }

        [Serializable]
        public sealed class Part
        {
            public SkinnedMeshRenderer renderer;
            public string[] bones;
            public string root;
        }

        [Serializable]
        public sealed class Coverage
        {
            public Mesh mesh;
            public string[] bones;
            public string root;
            public Bounds bounds;
        }

        sealed class Actor
        {
            /// <summary>
            /// Equip refuses any renderer with this name, so the overlay created under a body is
            /// never taken as a body itself.
            /// </summary>
            public const string OverlayName = "Gentleman Apparel Coverage";
            public readonly SkinnedMeshRenderer body;
            /// <summary>
            /// Holds one garment per slot, because Equip refuses a garment whose slot on this body
            /// is held by another.
            /// </summary>
            public readonly Dictionary<Slot, GentlemanApparel> slots = new Dictionary<Slot, GentlemanApparel>();
            /// <summary>
            /// Bone lookup built by the Equip call that created this Actor, keyed by Key names and
            /// reused by later garments on the same body.
            /// </summary>
            readonly Dictionary<string, Transform> index;
            readonly MaterialPropertyBlock properties = new MaterialPropertyBlock();
            SkinnedMeshRenderer overlay;
            Coverage current;
            /// <summary>
            /// previousHidden is the body's forceRenderingOff value from before the overlay took
            /// over; hiding tells Clear whether that value still has to be put back.
            /// </summary>
            bool previousHidden, hiding;

            public Actor(SkinnedMeshRenderer original, Dictionary<string, Transform> names) { body = original; index = names; }

            /// <summary>
            /// Recomputes the overlay from the current slots. It runs on every garment's LateUpdate
            /// and after each Equip and Unequip, so coverage follows slot changes within the same
            /// frame.
            /// </summary>
            public void Refresh()
            {
                if (!body) return;
                bool coat = slots.TryGetValue(Slot.Coat, out var torso);
                bool hands = slots.TryGetValue(Slot.Hands, out var arms);

                // Brooch renderers are shown only while a coat is registered on the same body.
                if (slots.TryGetValue(Slot.Brooch, out var catch_))
                    foreach (var part in catch_.parts) part.renderer.enabled = coat;
                if (!coat && !hands) { Clear(); return; }

                // When both are worn, the coat's layers and vertex counts take precedence over the
                // hands garment's.
                var controller = coat ? torso : arms;
                if (!body.sharedMesh || (body.sharedMesh.vertexCount != controller.originalVertexCount && body.sharedMesh.vertexCount != controller.bootsVertexCount))
                {
                    Clear();
                    return;
                }
                // Layer index is 0 for coat only, 1 for hands only and 2 for both, plus 3 when the
                // body mesh has the boots vertex count. For example, a booted body wearing coat
                // and hands uses layers[5].
                int boots = body.sharedMesh.vertexCount == controller.bootsVertexCount ? 3 : 0;
                var next = controller.layers[boots + (coat && hands ? 2 : !coat ? 1 : 0)];
                // Mesh and bones are rebuilt only when the chosen layer changes or the overlay was
                // destroyed; otherwise only the render state below is copied.
                if (current != next || !overlay)
                {
                    // If any layer bone cannot be resolved, the body is restored instead of
                    // drawing a partly bound overlay.
                    if (!Map(index, next.bones, out var bones)) { Clear(); return; }
                    if (!overlay)
                    {
                        var instance = new GameObject(OverlayName);
                        instance.transform.SetParent(body.transform, false);
                        overlay = instance.AddComponent<SkinnedMeshRenderer>();
                        overlay.quality = SkinQuality.Bone4;
                    }
                    overlay.sharedMesh = next.mesh;
                    overlay.bones = bones;
                    overlay.rootBone = index.TryGetValue(Key(next.root), out var root) ? root : body.rootBone;
                    overlay.localBounds = next.bounds;
                    current = next;
                }
                // The body's original hidden state is captured once, before the first forced hide,
                // so later refreshes do not record the forced true as the original.
                if (!hiding) { previousHidden = body.forceRenderingOff; body.forceRenderingOff = true; hiding = true; }
                CopyRenderState(overlay, body);
                // Materials and the property block are mirrored on every refresh, so per-renderer
                // changes made to the body also reach the overlay.
                overlay.sharedMaterials = body.sharedMaterials;
                body.GetPropertyBlock(properties);
                overlay.SetPropertyBlock(properties);
                // If the body was already forced off before the overlay took over, the overlay
                // stays off as well.
                overlay.enabled = body.enabled && !previousHidden;
            }

            public void Clear()
            {
                // Each step is guarded, so calling Clear with nothing hidden and no overlay only
                // resets the fields.
                if (body && hiding) body.forceRenderingOff = previousHidden;
                hiding = false;
                current = null;
                if (!overlay) return;
                var instance = overlay.gameObject;
                overlay.enabled = false;
                overlay = null;
                // Destroy defers removal during play; outside play mode, DestroyImmediate is
                // needed.
                if (Application.isPlaying) Destroy(instance);
                else DestroyImmediate(instance);
            }
        }

        [SerializeField] private Slot slot;
        [SerializeField] private Part[] parts;
        [SerializeField] private Coverage[] layers;
        /// <summary>
        /// Vertex counts of the bare body mesh and of the boots body mesh. Equip and Refresh reject
        /// a body whose mesh has any other count.
        /// </summary>
        [SerializeField] private int originalVertexCount, bootsVertexCount;

        SkinnedMeshRenderer target;
        Actor actor;
        /// <summary>
        /// Set while Equip reparents this object, so the resulting OnTransformParentChanged does
        /// not unequip and re-equip.
        /// </summary>
        bool binding;
        public Slot EquipmentSlot => slot;
        public bool IsEquipped => target;

        private void OnEnable() { AutoEquip(); }
        private void OnDisable() { Unequip(); }
        private void OnDestroy() { Unequip(); }

        private void OnTransformParentChanged()
        {
            if (!binding && isActiveAndEnabled) { Unequip(); AutoEquip(); }
        }

        private void LateUpdate() { RefreshCoverage(); }

        internal void RefreshCoverage() { actor?.Refresh(); }

        /// <summary>
        /// Searches the nearest ancestor's descendants first, then each farther ancestor's, and
        /// equips the first renderer that Equip accepts.
        /// </summary>
        private void AutoEquip()
        {
            if (target || binding) return;
            for (var parent = transform.parent; parent; parent = parent.parent)
                foreach (var body in parent.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                    if (Equip(body)) return;
        }

        /// <summary>
        /// Every check runs before any state changes, so a false return leaves the current
        /// equipment intact.
        /// </summary>
        public bool Equip(SkinnedMeshRenderer body)
        {
            if (target && target == body) return true;
            // Rejects the coverage overlay, renderers inside this garment, and renderers nested
            // under boots or another garment.
            if (!body || !body.sharedMesh || body.name == Actor.OverlayName ||
                body.transform.IsChildOf(transform) || body.GetComponentInParent<GentlemanBoots>() ||
                body.GetComponentInParent<GentlemanApparel>() || parts == null || parts.Length == 0)
                return false;
            var shape = body.sharedMesh.vertexCount;
            if (shape != originalVertexCount && shape != bootsVertexCount) return false;

            var map = new Dictionary<string, Transform>(StringComparer.Ordinal);
            foreach (var bone in body.bones)
                if (!bone || !map.TryAdd(Key(bone.name), bone)) return false;
            if (!map.ContainsKey("mixamorig_Head") || !map.ContainsKey("mixamorig_LeftHand") ||
                !map.ContainsKey("mixamorig_RightFoot")) return false;

            var bones = new Transform[parts.Length][];
            for (var i = 0; i < parts.Length; i++)
            {
                // Each part needs one bone name per bindpose of its mesh, and every name must
                // resolve on the body.
                if (!parts[i].renderer || !parts[i].renderer.sharedMesh || parts[i].bones.Length != parts[i].renderer.sharedMesh.bindposes.Length || !Map(map, parts[i].bones, out bones[i])) return false;
            }
            // A different garment already holding this slot on the same body keeps it, and this
            // one is refused.
            if (Actors.TryGetValue(body, out var candidate) && candidate.slots.TryGetValue(slot, out var existing) && existing != this) return false;

            // Releases any earlier body first, which may clear that body's Actor.
            Unequip();
            if (!Actors.TryGetValue(body, out actor))
                Actors[body] = actor = new Actor(body, map);
            target = body;
            actor.slots[slot] = this;
            binding = true;
            transform.SetParent(body.transform, false);
            transform.SetLocalPositionAndRotation(Vector3.zero, Quaternion.identity);
            transform.localScale = Vector3.one;
            binding = false;
            gameObject.layer = body.gameObject.layer;
            for (var i = 0; i < parts.Length; i++)
            {
                var part = parts[i];
                var renderer = part.renderer;
                renderer.bones = bones[i];
                renderer.rootBone = map.TryGetValue(Key(part.root), out var root) ? root : body.rootBone;
                CopyRenderState(renderer, body);
                renderer.enabled = true;
            }
            actor.Refresh();
            return true;
        }

        public void Unequip()
        {
            if (parts != null) foreach (var part in parts) if (part.renderer) part.renderer.enabled = false;
            var previous = actor;
            actor = null;
            target = null;
            if (previous == null) return;
            if (previous.slots.TryGetValue(slot, out var registered) && ReferenceEquals(registered, this))
                previous.slots.Remove(slot);
            // The last garment to leave restores the body and drops the shared entry; otherwise
            // the remaining garments recompute coverage.
            if (previous.slots.Count == 0) { previous.Clear(); Actors.Remove(previous.body); }
            else previous.Refresh();
        }

        /// <summary>
        /// Null becomes empty. Both 'mixamorig:Head' and 'mixamorig_Head' give 'mixamorig_Head', so
        /// the required-bone checks accept either spelling.
        /// </summary>
        static string Key(string s) => (s ?? "").Replace(':', '_');
        /// <summary>
        /// Resolves names in order and returns false at the first missing one, leaving the later
        /// entries null.
        /// </summary>
        static bool Map(Dictionary<string, Transform> map, string[] names, out Transform[] mapped)
        {
            mapped = new Transform[names.Length];
            for (var i = 0; i < names.Length; i++) if (!map.TryGetValue(Key(names[i]), out mapped[i])) return false;
            return true;
        }
        static void CopyRenderState(SkinnedMeshRenderer to, SkinnedMeshRenderer body)
        {
            to.gameObject.layer = body.gameObject.layer;
            to.shadowCastingMode = body.shadowCastingMode;
            to.receiveShadows = body.receiveShadows;
            to.renderingLayerMask = body.renderingLayerMask;
        }
    }
}
