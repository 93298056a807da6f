using UnityEngine;

namespace Veldador.Game
{
    /// <summary>
    /// One corner of the glove mesh while it is cut from the hand. along is the distance from the
    /// wrist towards the fingertips in hand lengths (negative up the arm), and thumb is the
    /// corner's total skin weight on thumb bones; the cuts are made on these two.
    /// </summary>
    public struct GloveVertex
    {
        public Vector3 position, normal;
        public Vector2 uv;
        public BoneWeight weight;
        public float along, thumb;
    }
}
