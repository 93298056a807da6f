/*
 * Marks a dungeon room by its position, half width and ceiling height, drawing those bounds as a
 * wire box when selected in the editor.
 */
using UnityEngine;

namespace Veldador.Game
{
    public sealed class DungeonRoomControl : MonoBehaviour
    {
        [Min(2)] public float halfWidth = 4f;
        [Min(4)] public float ceilingHeight = 7f;

        private void OnDrawGizmosSelected()
        {
            Gizmos.color = new Color(1, .75f, .25f);
            Gizmos.DrawWireCube(transform.position + Vector3.up * ceilingHeight * .5f, new Vector3(halfWidth * 2, ceilingHeight, 1));
        }
    }
}
