/*
 * Stores a water area's 2D outline, a baked mesh and a meshOwner string, all hidden from the
 * Inspector; it requires a MeshFilter and MeshRenderer.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Veldador.FullTown
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(MeshFilter), typeof(MeshRenderer))]
    [AddComponentMenu("Veldador/Water Area")]
    public sealed class WaterArea : MonoBehaviour
    {
        [HideInInspector] public List<Vector2> outline = new List<Vector2>();
        [HideInInspector] public Mesh bakedMesh;
        [HideInInspector] public string meshOwner;
    }
}
