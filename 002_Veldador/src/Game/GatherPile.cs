/*
 * A gathering pile in the world. It holds the server item JSON, builds its visual from a Resources
 * prefab (or a ground-drop visual for player drops), and sizes a trigger box used for cursor
 * picking. It turns itself on and off according to availability time and pending collection, and
 * draws a small screen icon in OnGUI. Initialize must run first, because owner is used by the
 * icon, picking and Collect.
 */
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace Veldador.Game
{
    public sealed class GatherPile : MonoBehaviour
    {
        TownGathering owner;
        public JObject Item { get; private set; }
        public double AvailableAt { get; set; }
        public long Harvest { get; set; }
        public bool CollectionPending { get; set; }
        public Bounds ClickBounds => hitbox != null ? hitbox.bounds : new Bounds(transform.position, Vector3.one);
        BoxCollider hitbox;

        public void Initialize(TownGathering world, JObject data, Vector3 position)
        {
            owner = world;
            Item = data;
            transform.position = position;
            string type = (string)data["type"];
            var prefab = Resources.Load<GameObject>("Gathering/" + type);
            bool dropped = (bool?)data["playerDrop"] == true;
            // Player drops don't need a prefab; any other missing model deactivates the pile.
            if (!dropped && prefab == null) { Debug.LogError("Missing gathering model: " + type); gameObject.SetActive(false); return; }
            var visual = dropped ? GroundDropVisual.Create(transform, (string)data["itemKey"], data["armor"] as JObject) : Instantiate(prefab, transform, false);
            if (visual == null) { gameObject.SetActive(false); return; }
            var renderers = visual.GetComponentsInChildren<Renderer>();
            var bounds = renderers[0].bounds;
            foreach (var renderer in renderers) bounds.Encapsulate(renderer.bounds);
            // Lifts the visual so its lowest renderer point sits at position.y; if the bounds
            // bottom is 0.3 below, everything moves up 0.3.
            var bottomOffset = position.y - bounds.min.y;
            visual.transform.position += Vector3.up * bottomOffset;
            bounds.center += Vector3.up * bottomOffset;
            hitbox = gameObject.AddComponent<BoxCollider>();
            hitbox.isTrigger = true;
            hitbox.center = bounds.center - position;
            // A minimum size of 1.5 × 0.75 × 1.4 keeps small items clickable.
            hitbox.size = Vector3.Max(bounds.size, new Vector3(1.5f, .75f, 1.4f));
            var player = owner.Flow.player.GetComponent<CharacterController>();
            if (player != null) Physics.IgnoreCollision(hitbox, player);
        }
        public void Adopt(JObject data, Vector3 position)
        {
            // The item and position are replaced only when they differ.
            if (!Newtonsoft.Json.Linq.JToken.DeepEquals(Item, data)) Item = data;
            if (transform.position != position) transform.position = position;
        }

        internal const float IconVisibilityDistance = 11f;
        internal const float IconSize = 26f;

        internal void UpdateAvailability(double now)
        {
            // The pile stays hidden while a collect request is pending or before AvailableAt; now
            // must use the same time units as AvailableAt.
            bool active = !CollectionPending && now >= AvailableAt;
            if (gameObject.activeSelf != active) gameObject.SetActive(active);
        }

        public void Collect() => owner.RequestCollect(this);

        public bool TryIconRect(Camera camera, out Rect rect)
        {
            rect = default;
            // The icon needs the owner visible and must be within 11 units of the player rather
            // than the camera; it also needs to be in front of the camera and not blocked.
            if (owner == null || !owner.Visible || camera == null || CollectionPending ||
                !gameObject.activeInHierarchy ||
                Vector3.Distance(owner.Flow.player.transform.position, transform.position) > IconVisibilityDistance)
                return false;
            var anchor = transform.position + Vector3.up * .9f;
            var sample = camera.WorldToScreenPoint(anchor);
            if (sample.z <= camera.nearClipPlane || !GatherPicking.Visible(camera, anchor, this)) return false;
            // A 26-pixel square centred 0.9 units above the pile, with y flipped to GUI
            // coordinates.
            rect = new Rect(sample.x - IconSize / 2, Screen.height - sample.y - IconSize / 2, IconSize, IconSize);
            return true;
        }

        void OnGUI()
        {
            using var diagnostic = GraphicsPathDiagnostics.Gui("GatherPile", Event.current);
            // Drawing only happens on Repaint, so icons are drawn once per frame.
            if (Event.current.type != EventType.Repaint) return;
            if (!TryIconRect(Camera.main, out var rect)) return;
            bool quest = (bool?)Item["questPickup"] == true;
            // A gold border marks quest pickups and a slate border marks other piles; the dark
            // square inside is inset by 1 pixel.
            GUI.DrawTexture(rect, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0f,
                quest ? new Color32(214, 183, 119, 255) : new Color32(64, 81, 88, 255), 0f, 6f);
            GUI.DrawTexture(new Rect(rect.x + 1, rect.y + 1, IconSize - 2, IconSize - 2), Texture2D.whiteTexture,
                ScaleMode.StretchToFill, true, 0f, new Color32(16, 25, 30, 240), 0f, 5f);
            bool item = (bool?)Item["playerDrop"] == true;
            var spriteItem = (string)Item["itemKey"] ?? "";
            var iconKey = item ? HudInventoryExtras.IconId(spriteItem, Item["armor"] as JObject) : (string)Item["type"];
            var armor = Item["armor"] as JObject;
            bool female = EquipmentLabels.Female(owner.Flow.session.State);
            // Armor drops use a portrait icon and other player drops use their inventory icon; for
            // anything else the icon is null and HudArt draws by type.
            var icon = item && armor != null ? EquipmentPortraitIcons.Get(armor,
                    (string)armor["slot"], female) :
                item ? HudInventoryExtras.Icon(iconKey) : null;
            var iconRect = new Rect(rect.x + 3, rect.y + 3, IconSize - 6, IconSize - 6);
            if (icon != null) GUI.DrawTexture(iconRect, icon, ScaleMode.ScaleToFit);
            else HudArt.Icon(iconRect, iconKey);
            // Hovering over a player drop shows its name and quantity above the icon.
            if (item && rect.Contains(Event.current.mousePosition))
                GUI.Label(new Rect(rect.x - 70, rect.y - 26, 220, 24),
                    EquipmentLabels.RowName(Item, EquipmentLabels.Female(owner.Flow.session.State)) + " × " +
                    ((int)Item["quantity"]), HudArt.Label(13, false, true, TextAnchor.MiddleCenter));
        }
    }
}
