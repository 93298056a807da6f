using Newtonsoft.Json.Linq;
using UnityEngine;
using Veldador.UI;
using Veldador.Workshop;

namespace Veldador.Game
{
    /// <summary>
    /// Dots for the other Keepers in town, from the session's presence peers, on the minimap and
    /// the town map. The town map also names the hovered Keeper and the place they stand in.
    /// </summary>
    public sealed class HudPlayerMarkers
    {
        string hoveredName;
        Vector3 hoveredPosition;
        Rect hoveredDot;

        public void Draw(Rect map, Camera camera, WorkshopSession session, bool rectangular, float diameter,
            GatherMarkerRegionFilter regions)
        {
            // Drawing and the hover test happen only on Repaint, as for the quest markers.
            if (Event.current.type != EventType.Repaint) return;
            hoveredName = null;
            if (session == null) return;
            // The same peers TownKeepers shows: online, another account, and in the Keeper's own
            // scene.
            string own = (string)session.Account?["id"], scene = session.InDungeon ? "cinder-hollows" : "outside";
            foreach (JObject peer in session.TownPeers)
            {
                if ((string)peer["id"] == own || ((bool?)peer["online"]) != true || (string)peer["scene"] != scene) continue;
                if (!RemoteKeeperPosition.TryDecode(peer, out Vector3 position)) continue;
                if (regions != null && !regions.IncludesQuest(position)) continue;
                Vector3 viewport = camera.WorldToViewportPoint(position);
                Vector2 at;
                if (rectangular)
                {
                    if (!TownMapViewport.TryPoint(map, viewport, diameter / 2f, out at)) continue;
                }
                else
                {
                    // On the round map a Keeper past the rim is left out rather than pinned to it.
                    at = map.center + Vector2.Scale(HudGatherMarkers.Project(viewport, out bool distant), map.size);
                    if (distant) continue;
                }
                var dot = new Rect(at - Vector2.one * (diameter / 2f), Vector2.one * diameter);
                GUI.DrawTexture(dot, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0, DialogTheme.Text, 0, diameter / 2f);
                GUI.DrawTexture(dot, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0, DialogTheme.Base, 1, diameter / 2f);
                // Small dots are hovered within 7 units of their centre.
                float reach = Mathf.Max(diameter / 2f, 7f);
                if (Vector2.Distance(Event.current.mousePosition, at) <= reach)
                {
                    // Whitespace-only names fall back to the account name, as on the nameplate.
                    hoveredName = (string)peer["characterName"];
                    if (string.IsNullOrWhiteSpace(hoveredName)) hoveredName = (string)peer["username"] ?? "Keeper";
                    hoveredPosition = position;
                    hoveredDot = dot;
                }
            }
        }

        /// <summary>Labels the Keeper hovered in the last Draw with their name and place.</summary>
        public void DrawHoveredKeeper(Rect area, LocationMap locations)
        {
            if (hoveredName == null || Event.current.type != EventType.Repaint) return;
            string text = hoveredName + " · " + locations.Resolve(hoveredPosition, Time.unscaledTime);
            var style = HudArt.Label(12);
            float width = Mathf.Min(area.width, style.CalcSize(new GUIContent(text)).x + 16f);
            // Like a bell pin's label: above the dot, or below it near the map's top edge.
            var label = new Rect(Mathf.Clamp(hoveredDot.center.x - width / 2f, area.x, Mathf.Max(area.x, area.xMax - width)),
                hoveredDot.y > area.y + 30f ? hoveredDot.y - 24f : hoveredDot.yMax + 2f, width, 22f);
            GUI.DrawTexture(label, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0, DialogTheme.Base, 0, 3f);
            GUI.Label(label, text, style);
        }
    }
}
