/*
 * Builds the Sockets tab's seven cards from JSON game state. Equipped walks Slots in order,
 * preferring an owned worn item, then a default from ArmorPresentation, and leaves null where
 * neither exists. Outfit separately makes a read-only costume entry for a slot, but only when no
 * real armor is equipped there. Card puts indexes 0 to 4 in the top row and 5 to 6 below, so the
 * order of Slots decides where each card sits.
 */
using Newtonsoft.Json.Linq;
using UnityEngine;
using System;
using System.Linq;

namespace Veldador.Game {
 // The geometry and meaning of the independent inventory's Sockets tab.
 public static class SocketLoadout {
  public static readonly string[] Slots = { "arms", "harness", "gloves", "belt", "boots", "offhand", "weapon" };

  // Synthetic read-only metadata lets a Keeper-tagged costume read as a real
  // socketed garment without adding storage or changing authoritative data.
  public static JObject Outfit(JObject state, string slot) {
   // Any of these returns null: no state, a character other than male or female, public
   // inspection, an unknown slot, or a non-empty equippedArmor entry for the slot.
   if (state == null || state?["character"]?.ToString() is not "male" and not "female"
    || (bool?)state["publicInspection"] == true || Array.IndexOf(Slots, slot) < 0
    || !string.IsNullOrEmpty((string)(state["equippedArmor"] as JObject)?[slot])) return null;
   var colors = state["outfitColors"] as JObject;
   if ((bool?)((state["mooncraft"] as JObject)?["storedStarter"] as JObject)?[slot] == true) return null;
   var hat = (string)state["characterHat"] ?? "none";
   var equipment = state["equipment"] as JObject;
   // Because && binds tighter than ||, arms is skipped either when a leatherVest is worn (arms,
   // else chest) and one is held in inventory, or when there is no hat and no hat color.
   if (slot == "arms" && ((equipment?["arms"] ?? equipment?["chest"])?.ToString() == "leatherVest" && (int?)(state["inventory"] as JObject)?["leatherVest"] > 0 || hat == "none" && colors?["hat"] == null)) return null;
   if (slot == "gloves" && colors?["gloves"] == null) return null;
   var id = "outfit:" + slot + (slot == "weapon" ? ":knife" : "");
   // A stored hatOutfitId wins; otherwise the hat style is appended, so a hat cap gives
   // outfit:arms:cap and no hat keeps outfit:arms.
   if (slot == "arms") id = (string)state["hatOutfitId"] ?? (hat == "none" ? id : id + ":" + hat);
   var mooncraft = state["mooncraft"] as JObject;
   var @base = ((mooncraft?["outfitArmor"] as JObject)?[id] as JObject);
   var name = slot == "weapon" ? "Knife"
    : slot == "boots" && colors?["boots"] == null ? "Shoes"
    : EquipmentLabels.Slot(slot, EquipmentLabels.Female(state));
   // With no outfitArmor entry for the id, armor is 0 and level 1; sockets come from
   // outfitSockets, then visibleSockets, then an empty array, and are deep-cloned so edits to the
   // result leave state untouched.
   return new JObject {
    ["id"] = id, ["slot"] = slot, ["name"] = name,
    ["armor"] = (int?)@base?["armor"] ?? 0, ["level"] = (int?)@base?["level"] ?? 1,
    ["headwearStyle"] = slot == "arms" ? hat : null,
    ["fittingCredits"] = (int?)(mooncraft?["fittingCredits"] as JObject)?[id] ?? 0,
    ["guardRating"] = slot == "offhand" ? (int?)@base?["guardRating"] ?? 0 : 0,
    ["sockets"] = (mooncraft?["outfitSockets"] as JObject)?[id]?.DeepClone()
     ?? ((JToken)((state["visibleSockets"] as JObject)?[slot] as JArray))?.DeepClone() ?? new JArray()
   };
  }

  // Worn ownership remains authoritative, then catalog-default Sockets fill
  // empty categories as read-only presentation metadata.
  public static ArmorPresentation.Item[] Equipped(JObject state) {
   var owned = ArmorPresentation.Items(state, true);
   return Slots.Select(slot => {
    // When no owned worn item matches, the default keeps the equippedArmor id, else the data's own
    // id.
    var item = owned.FirstOrDefault(entry => entry.Equipped && entry.Slot == slot);
    if (item != null) return item;
    var data = ArmorPresentation.Equipped(state, slot);
    return data == null ? null : new ArmorPresentation.Item {
     Id = (string)(state?["equippedArmor"] as JObject)?[slot] ?? (string)data["id"], Slot = slot,
     Name = EquipmentLabels.Name(data, EquipmentLabels.Female(state)), Data = data, Equipped = true
    };
   }).ToArray();
  }

  // Equal 5/2 cards; exactly seven occupy two rows.
  public static Rect Card(float width, float top, float height, int index) { var cardWidth = (width - 32f) / 5f; return index < 5 ? new(index * (cardWidth + 8), top, cardWidth, height) : new((index - 5) * (cardWidth + 8), top + height + 52, cardWidth, height); }
  /// <summary>
  /// Card starts row two at top + height + 52, so cards 100 high need 252.
  /// </summary>
  public static float Height(float cardHeight) => cardHeight * 2 + 52;
 }
}
