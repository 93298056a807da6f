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
