/*
 * Holds references tying a cave mesh to its layout and rooms.
 */
using UnityEngine;

namespace Veldador.Game
{
    public sealed class DungeonShape : MonoBehaviour
    {
        public MeshFilter caveMesh;
        public TestDungeonLayout layout;
        public DungeonRoomControl[] rooms;
    }
}
