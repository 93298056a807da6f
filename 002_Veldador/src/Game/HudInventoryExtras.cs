/*
 * Builds inventory rows from what a snapshot's state already holds, and turns item keys into icon
 * textures. Add appends to a list the caller owns: a coin row first, then one row for each
 * unequipped armour, apparel, weapon or moonshard item. IconId maps an item key, or the armour
 * data, to an icon id. Icon resolves that id to a texture through a chain of resource lookups and
 * caches the result per id.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Veldador.Game
{
    // Inventory rows and icons derived from what a served snapshot already contains.
    public static class HudInventoryExtras
    {
        public static void Add(List<HudInventory.Item> items, HudSnapshot model)
        {
            // A missing or null coin value counts as 0, and only a positive total adds the
            // currency row.
            var coins = model.State?["coins"]?.Value<int?>() ?? 0;
            if (coins > 0)
                items.Add(new HudInventory.Item { Key = "coins", Id = "coin", Name = "Coins", Kind = "Currency", Count = coins });
            foreach (var armor in ArmorPresentation.Items(model.State, true))
            {
                // Legacy items are stacked, so the row shows the quantity minus the equipped one
                // (3 held with one equipped gives 2). Other items are single, so the row shows 1
                // when unequipped and 0 when equipped. A count of 0 or less skips the item, which
                // leaves equipped gear out of the list.
                var count = armor.Legacy ? armor.Quantity - (armor.Equipped == true ? 1 : 0) : armor.Equipped ? 0 : 1;
                if (count <= 0) continue;
                if (armor.Slot == "wardrobe")
                {
                    // A missing opacity counts as 0 and reads "Plain fabric". Any other value
                    // reads as "Baroque" plus the percentage, for example 40 gives "Baroque 40%".
                    var opacity = armor.Data["shopFabricOpacity"]?.Value<int?>() ?? 0;
                    items.Add(new HudInventory.Item { Key = "armor:" + armor.Id, Id = "wardrobe", Name = armor.Name, Kind = "Apparel", Count = 1, Data = armor.Data, Equipment = armor, Description = (opacity == 0 ? "Plain fabric" : "Baroque " + opacity + "%") + " · Right-click to equip" });
                    continue;
                }
                // Counts only the sockets whose moonshard entry is a non-null string.
                var sockets = ArmorPresentation.Sockets(armor.Data).Count(s => (string)s?["moonshard"] != null);
                // Every legacy item shares the single key "material:leatherVest", which IconId
                // maps back to the arms icon. Shards, weapons and other armour each get their own
                // id, kind and description. The armour value is formatted to at most one decimal,
                // so 12.0 shows as "12" and 7.5 as "7.5".
                items.Add(new HudInventory.Item
                {
                    Key = armor.Legacy ? "material:leatherVest" : "armor:" + armor.Id, Id = armor.Data["armorShard"]?.Value<bool?>() == true ? "moonshards" : "armor-" + armor.Slot, Name = armor.Name, Kind = armor.Data["armorShard"]?.Value<bool?>() == true ? "Moonshard" : armor.Slot == "weapon" ? "Weapon" : "Armor",
                    Count = count, Data = armor.Data, Equipment = armor, Description = armor.Data["armorShard"]?.Value<bool?>() == true ? "Equip to apply to your " + EquipmentLabels.Slot(armor.Slot, EquipmentLabels.Female(model.State)) + "." : armor.Slot == "weapon" ? WeaponPresentation.Summary(armor.Data) : string.Format("{0:0.#} armor · {1} socketed shards", ArmorPresentation.Armor(armor, model.Catalog), sockets)
                });
            }
        }
        public static string IconId(string key, JObject armor = null)
        {
            // The shard check comes first, so armour data marked as a shard overrides whatever the
            // key says.
            if (armor?["armorShard"]?.Value<bool?>() == true) return UpgradeIconId(armor);
            if (key == "coins") return "coin";
            if (key == "raw-shard") return "moonshards";
            // A key such as "shard:x" becomes "gem-x", taking the text after the first colon.
            if (key.StartsWith("shard:")) return "gem-" + key.Split(':')[1];
            if (key == "material:leatherVest") return "armor-arms";
            // With no armour data, or no slot, the icon falls back to the arms slot.
            if (key.StartsWith("armor:")) return "armor-" + (((string)armor?["slot"]) ?? "arms");
            // The fallback drops everything up to the first colon, so "material:wood" gives
            // "wood". A key with no colon gives IndexOf of -1, so the whole key is kept.
            return key.Substring(key.IndexOf(':') + 1);
        }
        /// <summary>
        /// Any quality other than fine or exquisite, including a missing one, uses the sturdy icon.
        /// </summary>
        internal static string UpgradeIconId(JObject armor) => ((string)armor?["quality"]) switch
        {
            "fine" => "moonshard-fine",
            "exquisite" => "moonshard-exquisite",
            _ => "moonshard-sturdy"
        };
        /// <summary>
        /// A static cache shared by every caller. It also stores the final fallback texture, so an
        /// id that fails the earlier lookups is not searched again.
        /// </summary>
        static readonly Dictionary<string, Texture2D> icons = new();
        public static Texture2D Icon(string id)
        {
            // The lowest tier is drawn as loose pearls, not as another coin-like shard.
            if (id == "moonshards") id = "moonshard-pearl";
            if (id.StartsWith("gem-"))
            {
                // Gem icons come from MoonshardVisuals and are not cached here. When that call
                // returns null, the lookup continues down the normal path.
                var moonshard = Veldador.Workshop.MoonshardVisuals.Icon(id.Substring(4));
                if (moonshard != null) return moonshard;
            }
            if (icons.TryGetValue(id, out var cached)) return cached;
            // Current gear has no source HUD icon.
            if (id.StartsWith("armor-"))
            {
                var slot = id.Substring(6);
                // The suffix after "armor-" is the slot. A null result here falls through to the
                // general lookups below.
                cached = Resources.Load<Texture2D>("CompanionCoats/" + KeeperEquipmentPage.Icon(slot, false));
            }
            // Lookup order is gardening icons, inventory icons, HUD art, then the generic "item"
            // texture. Whatever this chain returns is cached under the id.
            return icons[id] = cached ?? Resources.Load<Texture2D>("Gardening/Icons/" + id)
                ?? Resources.Load<Texture2D>("Hud/Inventory/" + id)
                ?? HudArt.Texture(id == "vegetables" ? "roasted-vegetables" : id)
                ?? Resources.Load<Texture2D>("Hud/Inventory/item");
        }
    }
}
