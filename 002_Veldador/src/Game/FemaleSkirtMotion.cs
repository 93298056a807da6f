/*
 * Animates the dress skirt. Initialize adds 128 control transforms under the hip bone (8 rings of
 * 16 segments), appends them to the renderer's bones and loads three LOD meshes whose bindposes
 * must cover that longer bone list. Each LateUpdate picks a LOD from camera distance, with the Low
 * preset never going below level 1, and moves the controls to DressBonePose offsets. SetCut swaps
 * the three meshes for another cut. Hand fitting runs only for the bustle cut.
 */
using System;
using UnityEngine;

namespace Veldador.Game {
    /// <summary>Full skirt keeps every motion bone. Three adaptive LODs preserve high-low edge integrity.</summary>
    [DefaultExecutionOrder(300), ExecuteAlways] public sealed class FemaleSkirtMotion : MonoBehaviour {
        SkinnedMeshRenderer cloth;
        DressBonePose pose;
        Transform[] controls;
        Matrix4x4 toHip;
        bool low;
        readonly Mesh[] levels = new Mesh[3];
        int detail = -1;
        internal float LanternClearance { get; private set; } = SkirtShape.LanternClearance(SkirtCut.HighLow);
        SkirtCut cut;
        BustleHandFit leftHand, rightHand;
        float nextDetailCheck;
        public void Initialize(SkinnedMeshRenderer renderer, Mesh full) {
            cloth = renderer;
            var bones = cloth.bones;
            // The hip is found by its "_hip" name suffix, and its bindpose comes from the full
            // dress mesh.
            int hip = Array.FindIndex(bones, b => b.name.EndsWith("_hip"));
            if (hip < 0) throw new InvalidOperationException("Missing dress hip");
            toHip = full.bindposes[hip];
            leftHand = new BustleHandFit(bones, hip, toHip, "l");
            rightHand = new BustleHandFit(bones, hip, toHip, "r");
            pose = new DressBonePose(bones, hip, toHip.inverse);
            // Control index is (ring-1)*16+seg, which UpdatePose relies on.
            controls = new Transform[8 * 16];
            var all = new Transform[bones.Length + controls.Length];
            Array.Copy(bones, all, bones.Length);
            for (int i = 0; i < controls.Length; i++) {
                var child = new GameObject("Dress fold " + i); child.transform.SetParent(bones[hip], false);
                controls[i] = child.transform; all[bones.Length + i] = child.transform;
            }
            for (int i = 0; i < levels.Length; i++) {
                levels[i] = Resources.Load<Mesh>(SkirtShape.Resource(SkirtCut.HighLow, i));
                // Each LOD must have one bindpose for every original bone plus all 128 controls,
                // or it throws.
                if (levels[i] == null || levels[i].bindposes.Length != all.Length)
                    throw new InvalidOperationException($"Missing or incompatible dress LOD {i}");
            }
            cloth.bones = all;
            // Quality must be read before the first LOD is chosen, and the pose is applied last.
            ReadQuality(); SetDetail(low ? 1 : 0); UpdatePose();
        }

        /// <summary>Replaces only the three display meshes while preserving the bone rig.</summary>
        public void SetCut(SkirtCut value) {
            // Does nothing for the current cut or before Initialize.
            if (value == cut || cloth == null) return;
            // All three meshes are loaded into a temporary array first, so a missing LOD throws
            // before levels changes.
            var next = new Mesh[levels.Length];
            for (int i = 0; i < next.Length; i++) {
                next[i] = Resources.Load<Mesh>(SkirtShape.Resource(value, i));
                if (!next[i]) throw new InvalidOperationException($"Missing {value} skirt LOD {i}");
            }
            Array.Copy(next, levels, levels.Length);
            // Leaving the bustle cut restores both hands before the cut changes.
            if (cut == SkirtCut.Bustle) { leftHand.Restore(); rightHand.Restore(); }
            cut = value; LanternClearance = SkirtShape.LanternClearance(value);
            pose.SetCut(value);
            // Detail is -1 until SetDetail has run, so the clamp falls back to LOD 0.
            cloth.sharedMesh = levels[Mathf.Max(0, detail)];
            UpdatePose();
        }
        void OnEnable() { GraphicsPreferences.Changed += ReadQuality; ReadQuality(); }
        void OnDisable() { GraphicsPreferences.Changed -= ReadQuality; leftHand?.Restore(); rightHand?.Restore(); }
        /// <summary>
        /// Resetting nextDetailCheck forces a distance check on the next frame.
        /// </summary>
        void ReadQuality() { low = GraphicsPreferences.Current.preset == "Low"; nextDetailCheck = 0; if (cloth != null) SetDetail(low ? 1 : 0); }
        void LateUpdate() {
            using (var path = new GraphicsPathDiagnostics.Scope("LateUpdate/FemaleSkirtMotion")) {
                // In play mode invisible skirts are skipped. In edit mode, through ExecuteAlways,
                // the update still runs.
                if (cloth == null || !cloth.enabled || (Application.isPlaying && !cloth.isVisible)) return;
                var camera = Camera.main;
                // With no main camera, or a camera that does not render this layer, only the
                // quality floor is applied.
                if (camera == null || (camera.cullingMask & (1 << cloth.gameObject.layer)) == 0) {
                    SetDetail(low ? 1 : 0); UpdatePose(); return;
                }
                if (Time.unscaledTime >= nextDetailCheck) {
                    // The distance is checked at most every 0.25 seconds of unscaled time.
                    nextDetailCheck = Time.unscaledTime + .25f;
                    float distance = Vector3.Distance(camera.transform.position, cloth.bounds.center);
                    // The bands overlap. From LOD 0 the skirt switches out past 11, and from LOD 1
                    // it returns only at 9 or less, so at distance 10 it stays at whichever LOD it
                    // already has. LOD 2 starts past 27 and holds until 23.
                    int wanted = distance > (detail == 2 ? 23 : 27) ? 2
                        : distance > (detail >= 1 ? 9 : 11) ? 1 : 0;
                    SetDetail(Mathf.Max(low ? 1 : 0, wanted));
                }
                UpdatePose();
            }
        }
        void SetDetail(int value) {
            // A null level is skipped, so the current mesh stays.
            if (detail == value || levels[value] == null) return;
            detail = value; cloth.sharedMesh = levels[value];
        }
        public void UpdatePose() {
            if (cut == SkirtCut.Bustle) { leftHand.Pose(); rightHand.Pose(); }
            // When DressBonePose reports false, the controls keep their last positions.
            if (pose == null || !pose.UpdatePose()) return;
            for (int ring = 1; ring <= 8; ring++)
                for (int seg = 0; seg < 16; seg++)
                    controls[(ring - 1) * 16 + seg].localPosition = toHip.MultiplyVector(pose.Offset(seg, ring));
        }
        void OnDestroy() {
            if (controls == null) return;
            // Edit mode needs DestroyImmediate because Destroy is for play mode only.
            foreach (var control in controls) if (control != null) { if (Application.isPlaying) Destroy(control.gameObject); else DestroyImmediate(control.gameObject); }
        }
    }
}
