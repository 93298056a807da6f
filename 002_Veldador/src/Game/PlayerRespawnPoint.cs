using UnityEngine;

namespace Veldador.Game
{
    // Marks a place where the player may respawn, for the given level range.
    [DisallowMultipleComponent, AddComponentMenu("Veldador/Player Respawn Point")]
    public sealed class PlayerRespawnPoint : MonoBehaviour
    {
        /// <summary>
        /// Nothing here keeps minLevel at or below maxLevel.
        /// </summary>
        [Range(1, 60)] public int minLevel = 1;
        [Range(1, 60)] public int maxLevel = 8;
    }
}
