/*
 * Swaps a body renderer's mesh for an authored equipped body and binds two boot renderers to that
 * body's existing bone transforms. Equip checks that every bone of the equipped mesh exists on the
 * body by name with a matching bind pose. If the bone order differs, Equip builds a remapped mesh
 * copy that this component owns. Unequip puts the saved mesh back, disables the boots and destroys
 * any owned copy.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Veldador.Characters.VictorianGentleman
{
    // Native boot equipment. Each boot part is skinned to the bones of the already-complete
    // humanoid body, and the body mesh is swapped for the matching equipped body.
    [DisallowMultipleComponent]
    public sealed class GentlemanBoots : MonoBehaviour
    {
        [Serializable]
        public sealed class Boot
        {
            public SkinnedMeshRenderer renderer;
            public string[] bones;
            public string root;
        }

        [SerializeField] private Boot[] boots;
        [SerializeField] private Mesh equippedBody;
        [SerializeField] private string[] equippedBodyBones;

        SkinnedMeshRenderer target;
        Mesh savedBody, appliedBody, ownedMesh;

        private void OnEnable()
        {
            for (var parent = transform.parent; parent; parent = parent.parent)
                foreach (var body in parent.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                    if (Equip(body)) return;
        }

        private void OnDisable() { Unequip(); }
        private void OnDestroy() { Unequip(); }

        static string Key(string s) => (s ?? string.Empty).Replace(':', '_');

        /// <summary>
        /// Uses a relative tolerance per matrix element. For example, 10 and 10.015 differ by
        /// 0.015, which is under 0.002 × 10 = 0.02, so they match; near zero the tolerance floors
        /// at 0.002.
        /// </summary>
        static bool SameRest(Matrix4x4 a, Matrix4x4 b)
        {
            for (var i = 0; i < 16; i++)
                if (Mathf.Abs(a[i] - b[i]) > 0.002f * Mathf.Max(1f, Mathf.Abs(a[i]), Mathf.Abs(b[i]))) return false;
            return true;
        }

        public bool Equip(SkinnedMeshRenderer body)
        {
            // Already equipped on this body with the swapped mesh still assigned, so there is
            // nothing to do.
            if (target == body && target && body.sharedMesh == appliedBody) return true;
            // Exactly two boot parts are required. A body already showing the equipped mesh is
            // refused so that mesh is never saved as the original.
            if (!body || !body.sharedMesh || !equippedBody || boots == null || boots.Length != 2 ||
                body.transform.IsChildOf(transform) || body.sharedMesh == equippedBody)
                return false;

            var bones = body.bones;
            var liveBindposes = body.sharedMesh.bindposes;
            var assetBindposes = equippedBody.bindposes;
            // All four arrays must have one length so bones pair one to one.
            if (bones.Length != liveBindposes.Length ||
                assetBindposes.Length != equippedBodyBones.Length ||
                bones.Length != assetBindposes.Length)
                return false;
            var liveIndex = new Dictionary<string, int>(bones.Length, StringComparer.Ordinal);
            for (var i = 0; i < bones.Length; i++)
                if (bones[i] == null || !liveIndex.TryAdd(Key(bones[i].name), i)) return false;

            var assetToLive = new int[assetBindposes.Length];
            var reorder = false;
            // assetToLive[i] is the live index of the asset's i-th bone. A missing bone, or a rest
            // pose outside tolerance, rejects the body.
            for (var i = 0; i < assetBindposes.Length; i++)
            {
                if (!liveIndex.TryGetValue(Key(equippedBodyBones[i]), out assetToLive[i]) ||
                    !SameRest(assetBindposes[i], liveBindposes[assetToLive[i]])) return false;
                reorder |= assetToLive[i] != i;
            }
            var partBones = new Transform[boots.Length][];
            var partRoots = new Transform[boots.Length];
            for (var p = 0; p < boots.Length; p++)
            {
                var part = boots[p];
                if (!part.renderer || !part.renderer.sharedMesh || part.bones.Length != part.renderer.sharedMesh.bindposes.Length)
                    return false;
                partBones[p] = new Transform[part.bones.Length];
                for (var i = 0; i < part.bones.Length; i++)
                {
                    if (!liveIndex.TryGetValue(Key(part.bones[i]), out var liveIndexForPartBone)) return false;
                    partBones[p][i] = bones[liveIndexForPartBone];
                }
                // A root name that does not resolve falls back to the body's root bone.
                partRoots[p] = liveIndex.TryGetValue(Key(part.root), out var rootIndex) ? bones[rootIndex] : body.rootBone;
            }

            // Only after every check passes is earlier equipment released and state changed.
            Unequip();
            target = body;
            savedBody = body.sharedMesh;
            appliedBody = equippedBody;

            // If an editor assignment is not already in stored body order, create only a
            // mesh-data instance. Never mutate the shared body asset.
            if (reorder)
            {
                ownedMesh = Instantiate(equippedBody);
                ownedMesh.name = "Victorian Gentleman body - equipped instance";
                var weights = ownedMesh.boneWeights;
                for (var i = 0; i < weights.Length; i++)
                {
                    // Weights index bones in asset order; remapping makes them index body.bones.
                    // For example, if asset bone 2 is live bone 5, a boneIndex0 of 2 becomes 5.
                    weights[i].boneIndex0 = assetToLive[weights[i].boneIndex0];
                    weights[i].boneIndex1 = assetToLive[weights[i].boneIndex1];
                    weights[i].boneIndex2 = assetToLive[weights[i].boneIndex2];
                    weights[i].boneIndex3 = assetToLive[weights[i].boneIndex3];
                }
                // Bindposes switch to live order so they line up with the remapped indices.
                ownedMesh.bindposes = liveBindposes;
                ownedMesh.boneWeights = weights;
                appliedBody = ownedMesh;
            }

            body.sharedMesh = appliedBody;
            transform.SetParent(body.transform, false);
            transform.SetLocalPositionAndRotation(Vector3.zero, Quaternion.identity);
            transform.localScale = Vector3.one;
            gameObject.layer = body.gameObject.layer;
            for (var p = 0; p < boots.Length; p++)
            {
                var renderer = boots[p].renderer;
                renderer.bones = partBones[p];
                renderer.rootBone = partRoots[p];
                renderer.gameObject.layer = body.gameObject.layer;
                renderer.shadowCastingMode = body.shadowCastingMode;
                renderer.receiveShadows = body.receiveShadows;
                renderer.enabled = true;
            }
            return true;
        }

        public void Unequip()
        {
            // The saved mesh is restored only if the equipped mesh is still assigned, so a mesh
            // set by something else is kept.
            if (target && target.sharedMesh == appliedBody) target.sharedMesh = savedBody;
            if (boots != null) foreach (var part in boots) if (part.renderer) part.renderer.enabled = false;
            if (ownedMesh)
            {
                if (Application.isPlaying) Destroy(ownedMesh);
                else DestroyImmediate(ownedMesh);
            }
            target = null;
            savedBody = appliedBody = ownedMesh = null;
        }
    }
}
