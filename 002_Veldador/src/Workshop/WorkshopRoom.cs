/*
 * Tracks whether the player stands on the workshop floor by testing the player's position, in
 * roomSpace coordinates, against floorBounds on every LateUpdate. During play the exterior stays
 * shown and the interior hidden; the interior appears only through the edit-time preview.
 */
using Veldador.Game;
using UnityEngine;

namespace Veldador.Workshop
{
    public sealed class WorkshopRoom : MonoBehaviour
    {
        public GameObject exterior, interior;
        public Transform player, roomSpace, entry, outside;
        public Rect floorBounds;
        public bool IsInside { get; private set; }
        /// <summary>
        /// Only local x and z are tested, so height is ignored.
        /// </summary>
        public bool Contains(Vector3 position) { var local = roomSpace.InverseTransformPoint(position); return floorBounds.Contains(new Vector2(local.x, local.z)); }
        void Awake() => ShowCompleteBuilding();
        void LateUpdate()
        {
            using var perfGuard = new GraphicsPathDiagnostics.Scope("LateUpdate/WorkshopRoom");
            // While a player is assigned, this overwrites any value set through SetInside on the
            // next frame.
            if (player != null) IsInside = Contains(player.position);
        }
        public void SetInside(bool inside) { IsInside = inside; ShowCompleteBuilding(); }
        public void ShowCompleteBuilding() { exterior.SetActive(true); interior.SetActive(false); }
        public void PreviewInterior(bool preview)
        {
            // Does nothing in play mode.
            if (Application.isPlaying) return;
            exterior.SetActive(!preview); interior.SetActive(preview);
        }
    }
}
