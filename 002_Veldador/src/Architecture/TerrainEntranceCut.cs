/*
 * Holds the serialized settings of a room-shaped terrain cut: an optional terrain, a local
 * clearance box with edge padding, and a hidden list of per-terrain patch records.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Veldador.Architecture
{
    [DisallowMultipleComponent]
    [AddComponentMenu("Veldador/World Building/Buildings/Terrain Entrance Cut")]
    public sealed class TerrainEntranceCut : MonoBehaviour
    {
        [System.Serializable]
        public sealed class Patch
        {
            public TerrainData data;
            public int resolution;
            public List<int> footprint = new List<int>();
            public List<int> changed = new List<int>();
        }

        [Tooltip("Optional. Empty uses the active terrains crossed by the room.")]
        public Terrain terrain;
        [Tooltip("Room clearance box in this object's local coordinates.")]
        public Vector3 center = new Vector3(0f, 1.825f, 1f);
        public Vector3 size = new Vector3(7.6f, 3.75f, 12f);
        [Min(0f)] public float edgePadding = 0.1f;
        [HideInInspector] public List<Patch> applied = new List<Patch>();
    }
}
