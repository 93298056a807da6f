/*
 * Turns encounter loot records, which are JSON objects with quest, material, moonshard and
 * equipment sections, into rows for the loot card. Has and HasNpc tell whether a record still has
 * anything to show. NpcPacket picks the part of an NPC loot object that holds the drops, and Rows
 * yields one row per item in a fixed section order.
 */
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace Veldador.Game {
    /// <summary>Reads encounter loot records into loot card rows.</summary>
    internal static class CombatLootView {
        internal static bool Has(JToken record) {
            if (record is not JObject value) return false;
            // An armorLoot object counts even when empty, while the other sections need at least
            // one entry or a positive moonshard count.
            return value["loot"] is JObject loot && loot.Count > 0 ||
                   value["equipmentLoot"] is JArray gear && gear.Count > 0 ||
                   value["armorLoot"] is JObject ||
                   (int?)value["moonshardLoot"] > 0 ||
                   value["questLoot"] is JArray quest && quest.Count > 0;
        }
        /// <summary>
        /// A drops object is used as is; otherwise an item object is copied into a new packet as
        /// armorLoot, leaving the source untouched; with neither, the packet is empty.
        /// </summary>
        internal static JObject NpcPacket(JObject loot) => loot?["drops"] is JObject packet ? packet : loot?["item"] is JObject legacy ? new JObject { ["armorLoot"] = legacy.DeepClone() } : new JObject();
        internal static bool HasNpc(JObject loot) => (bool?)loot?["collected"] != true && Has(NpcPacket(loot));
        /// <summary>Loot card rows for quest items, materials, moonshards and equipment in a record.</summary>
        internal static IEnumerable<WildlifeLootCard.Row> Rows(JObject record, bool female) {
            if (record?["questLoot"] is JArray quests) foreach (JToken quest in quests) yield return new (quest["name"] + " × " + quest["quantity"] + "\nQuest item", QuestItemArtwork.ResourcePath((string)quest["name"]),null,null,false,(int?)quest["quantity"]??1,true);
            // Zero or negative counts are skipped; the icon path maps moonshards to
            // moonshard-pearl and coins to coin, and any other key names its own icon.
            if (record?["loot"] is JObject items) foreach (JProperty item in items.Properties()) if ((int?)item.Value > 0) yield return new (MaterialName(item.Name) + " × " + item.Value, "Hud/Inventory/" + (item.Name == "moonshards" ? "moonshard-pearl" : item.Name == "coins" ? "coin" : item.Name), null, null, false, (int)item.Value, false);
            if ((int?)record?["moonshardLoot"] > 0) yield return new ("Raw moonshard × " + record["moonshardLoot"], "Hud/Inventory/moonshard-pearl", null, null, false, (int)record["moonshardLoot"], false);
            if (record?["armorLoot"] is JObject armor) yield return Equipment(armor, female);
            if (record?["equipmentLoot"] is JArray gear) foreach (JToken token in gear) if (token is JObject item) yield return Equipment(item, female);
        }
        private static WildlifeLootCard.Row Equipment(JObject item, bool female) {
            string slot = (string)item["slot"] ?? "arms";
            // The stat line depends on slot: base damage for weapons, Guard rating for offhand
            // items and armor for anything else, with a missing slot read as arms.
            string value = slot == "weapon" ? WeaponPresentation.BaseDamage(item) + " base damage" : (slot == "offhand" ? (item["guardRating"]?.ToString() ?? null) + " Guard" : (item["armor"]?.ToString() ?? null) + " armor");
            string detail = value + " · Requires level " + ArmorPresentation.RequiredLevel(item);
            return new (EquipmentLabels.Name(item, female) + "\n" + detail, "CompanionCoats/" + KeeperEquipmentPage.Icon(slot, female), EquipmentPortraitIcons.Get(item, slot, female), item, female, 1, false);
        }
        /// <summary>
        /// Unlisted keys, such as moonshards or coins, are shown as the raw key.
        /// </summary>
        private static string MaterialName(string key)=>key switch{"deerHide"=>"Deer hide","pelt"=>"Pelt","meat"=>"Meat","bones"=>"Bones","leatherVest"=>"Leather vest","beltBuckle"=>"Belt buckle","leather"=>"Leather","fiber"=>"Fiber","scrap"=>"Scrap","wood"=>"Wood",_=>key};
    }
}
