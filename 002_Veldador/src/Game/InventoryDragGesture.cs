using System.Collections.Generic;
using UnityEngine;

namespace Veldador.Game
{
    /// <summary>Owns one direct pointer gesture across retained inventory tiles.</summary>
    public sealed class InventoryDragGesture
    {
        readonly Dictionary<string, Rect> tiles = new Dictionary<string, Rect>();
        string pressed;
        Vector2 origin;

        /// <summary>True after a valid tile has been moved far enough to drag.</summary>
        public bool Dragging { get; private set; }

        /// <summary>Returns the pressed tile while its drag is active.</summary>
        public string Key { get { return pressed; } }

        /// <summary>Clears retained tiles before a new layout pass records current geometry.</summary>
        public void BeginLayout() { tiles.Clear(); }

        /// <summary>Records one retained screen-space target.</summary>
        public void Tile(string key, Rect screenRect) { tiles[key] = screenRect; }

        /// <summary>Clears transient state leaving retained geometry untouched.</summary>
        public void Reset() { pressed = null; Dragging = false; }

        /// <summary>Advances the gesture and returns a key only while released outside the bag.</summary>
        public string Poll(Vector2 point, bool down, bool held, bool up, bool allowed, bool outsideBag, bool overWorld)
        {
            // A disallowed frame cancels any press or drag in progress, so a gesture never resumes
            // after input is blocked.
            if (!allowed) { Reset(); return null; }
            if (down)
            {
                // Each new press starts a fresh gesture; if it lands on no recorded tile, pressed
                // stays null and the rest is skipped.
                Reset();
                foreach (KeyValuePair<string, Rect> item in tiles)
                    if (item.Value.Contains(point)) { pressed = item.Key; origin = point; break; }
            }
            if (pressed == null) return null;
            // A drag starts only after 8 screen units of travel, so a plain click on a tile never
            // drops it.
            if ((held || up) && Vector2.Distance(point, origin) >= 8f) Dragging = true;
            if (up)
            {
                // The key is returned only for a real drag released outside the bag and over the
                // world; every other release drops nothing.
                string dropped = Dragging && outsideBag && overWorld ? pressed : null;
                Reset(); return dropped;
            }
            // If the button is neither held nor released, the press was lost, so the gesture is
            // cleared.
            if (!held) Reset();
            return null;
        }
    }
}
