using System;
using UnityEngine;
namespace Veldador.Game
{
    internal sealed class BustleHandFit
    {
        private readonly Transform hip, elbow, finger;
        private readonly Matrix4x4 bind, rest;
        private Quaternion before, after;
        private bool adjusted;

        public BustleHandFit(Transform[] bones, int hipIndex, Matrix4x4 bind, string side)
        {
            // Caches the inverse of bind as the rest matrix so it is not recomputed.
            hip = bones[hipIndex]; this.bind = bind; rest = bind.inverse;
            // Bone names are matched by ordinal suffix with the side; if nothing matches, Find
            // returns null.
            elbow = Array.Find(bones, b =>
                b.name.EndsWith("_lowerarm_" + side, StringComparison.Ordinal));
            finger = Array.Find(bones, b =>
                b.name.EndsWith("_index_end_" + side, StringComparison.Ordinal));
        }

        /// <summary>
        /// Keeps the index fingertip out of the bustle. In hip rest space, the skirt's own frame,
        /// the tip is compared with the bustle profile at its height and angle around the skirt
        /// axis; a tip inside it, with a 2 cm margin, is moved out by turning the elbow towards the
        /// point straight out on the surface. The last pose is undone first, so the turn never
        /// builds up over frames when nothing else poses the elbow.
        /// </summary>
        public void Pose()
        {
            Restore();
            if (!elbow || !finger) return;
            Vector3 tip = (rest * hip.worldToLocalMatrix).MultiplyPoint3x4(finger.position);
            // The bustle hangs from the waist to a hem 0.085 above the ground.
            if (tip.y >= SkirtShape.Waist || tip.y <= 0.085f) return;
            float x = tip.x - SkirtShape.CenterX, z = tip.z - SkirtShape.CenterZ;
            float angle = Mathf.Atan2(x, z);
            // Profile moves each height of the original cut down to the bustle's hem, so the tip's
            // height is mapped back to the original height first.
            float drop = (SkirtShape.Waist - tip.y) / (SkirtShape.Waist - 0.085f);
            float original = SkirtShape.Waist - drop * (SkirtShape.Waist - SkirtShape.OriginalHem(angle));
            float surface = SkirtShape.Profile(SkirtCut.Bustle, angle, SkirtShape.RestRadius(angle, original), original).x + 0.02f;
            if (x * x + z * z >= surface * surface) return;
            Vector3 outside = new Vector3(SkirtShape.CenterX + Mathf.Sin(angle) * surface, tip.y,
                SkirtShape.CenterZ + Mathf.Cos(angle) * surface);
            Vector3 target = hip.localToWorldMatrix.MultiplyPoint3x4(bind.MultiplyPoint3x4(outside));
            before = elbow.localRotation;
            elbow.rotation = Quaternion.FromToRotation(finger.position - elbow.position,
                target - elbow.position) * elbow.rotation;
            after = elbow.localRotation;
            adjusted = true;
        }

        public void Restore()
        {
            // Reverts only when the elbow still holds the rotation applied here; a near-1 dot
            // means nothing else has rotated it since.
            if (adjusted && elbow && Quaternion.Dot(elbow.localRotation, after) > 0.9999999f)
                elbow.localRotation = before;
            adjusted = false;
        }
    }
}
