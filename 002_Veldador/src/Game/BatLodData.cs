/*
 * Asset holding an array of mesh names beside an array of meshes.
 */
using UnityEngine;

namespace Veldador.Game
{
    public sealed class BatLodData : ScriptableObject
    {
        public string[] meshNames;
        public Mesh[] meshes;
    }
}
