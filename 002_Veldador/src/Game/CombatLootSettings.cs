/*
 * Holds the loot rules an encounter can carry and turns them into JSON after checking each field.
 * Settings hold a mode, up to 24 Entry rows and an elite flag. Export exports every row and fails
 * as a whole if any row is invalid. Entry.Export checks kind, eligibility and chance plus the
 * fields its kind uses, and writes only those fields. Read rebuilds settings from a JSON object or
 * returns defaults for anything else.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Text;
using UnityEngine;

namespace Veldador.Game {
    /// <summary>Replaceable public loot definition for any keeper encounter.</summary>
    [Serializable]
    public sealed class CombatLootSettings {
        public enum Mode { existing, custom, none }
        public enum Kind { material, armor, weapon, namedArmor, namedWeapon }
        public enum Eligibility { all, normal, elite }
        /// <summary>
        /// Values 5 and 6 have no name, so an entry holding either number fails Enum.IsDefined in
        /// Export.
        /// </summary>
        public enum Material { pelt, deerHide, meat, bones, leather, moonshards = 7, fiber, scrap, wood }
        public enum Quality { automatic, sturdy, fine, exquisite }
        public enum Model { knife, tactical }
        public enum Slot { arms, harness, belt, gloves, boots }
        public enum Effect { none, warding, vitality, fortune, renewal }
        public enum ApparelStyle { standard, vampireCoat, corsetBrooch }
        [Serializable] public sealed class Entry {
            public Kind kind;
            [Range(0,100)] public float chance = 100f;
            public Eligibility eligibility = Eligibility.all;
            public Material material = Material.pelt;
            public int minAmount = 1, maxAmount = 3;
            public Quality quality = Quality.automatic;
            public int minLevel = 1, maxLevel = 1;
            /// <summary>
            /// model is never read by Export; named weapons always export as knife.
            /// </summary>
            [HideInInspector] public Model model = Model.knife;
            public string name = "Named item";
            public Slot slot = Slot.boots;
            public int armor = 1;
            public ApparelStyle apparelStyle = ApparelStyle.standard;
            public Effect effect = Effect.none;
            [Range(1,3)] public int rank = 1;
            public string headwearStyle = "standard";
            /// <summary>
            /// Throws InvalidOperationException at the first invalid field; otherwise returns only
            /// the fields this kind uses.
            /// </summary>
            public JObject Export() {
                if (!Enum.IsDefined(typeof(Kind), kind) || !Enum.IsDefined(typeof(Eligibility), eligibility) || !float.IsFinite(chance) || chance < 0 || chance > 100) throw new InvalidOperationException("Choose a valid loot type, eligibility and chance (0–100%).");
                var value = new JObject { ["kind"] = kind.ToString(), ["eligibility"] = eligibility.ToString(), ["chance"] = chance };
                // Material entries carry only a material and an amount range, and return before
                // any level or quality check.
                if (kind == Kind.material) {
                    if (!Enum.IsDefined(typeof(Material), material)) throw new InvalidOperationException("Choose a supported loot material; leather vest and belt buckle have been retired.");
                    if (minAmount < 1 || maxAmount > 99 || minAmount > maxAmount) throw new InvalidOperationException("Loot quantities must be 1–99, minimum no greater than maximum.");
                    value["material"] = material.ToString(); value["minAmount"] = minAmount; value["maxAmount"] = maxAmount;
                    return value;
                }
                if (minLevel < 1 || maxLevel > 60 || minLevel > maxLevel) throw new InvalidOperationException("Equipment levels must be 1–60, minimum no greater than maximum.");
                if (kind == Kind.weapon && quality == Quality.exquisite) throw new InvalidOperationException("Weapons use automatic, sturdy or fine quality.");
                // Random armor may be fine or exquisite only when the lowest level is 9 or more;
                // for example, levels 8–12 with fine quality throw.
                if (kind == Kind.armor && minLevel < 9 && (quality == Quality.fine || quality == Quality.exquisite)) throw new InvalidOperationException("Random fine or exquisite armor requires level 9 or above.");
                value["minLevel"] = minLevel; value["maxLevel"] = maxLevel; value["quality"] = quality.ToString();
                if (kind == Kind.namedArmor || kind == Kind.namedWeapon) {
                    // Named items need a single level. The trimmed name may use at most 80 UTF-8
                    // bytes, so multibyte names fit fewer characters. Control characters or angle
                    // brackets anywhere in the untrimmed name are refused.
                    if (minLevel != maxLevel || string.IsNullOrWhiteSpace(name) || Encoding.UTF8.GetByteCount(name.Trim()) > 80 || name.Any(c => char.IsControl(c) || c == '<' || c == '>')) throw new InvalidOperationException("Named loot needs one required level and a plain name of 1–80 characters.");
                    value["name"] = name.Trim();
                    if (kind == Kind.namedArmor) {
                        if (armor < 1 || armor > 1000) throw new InvalidOperationException("Armor value must be 1–1000.");
                        value["slot"] = slot.ToString(); value["armor"] = armor;
                        // A gem effect overwrites the quality written above with exquisite.
                        if (effect != Effect.none) { if (!Enum.IsDefined(typeof(Effect), effect) || rank < 1 || rank > 3) throw new InvalidOperationException("Choose a supported gem and rank 1–3."); value["quality"] = Quality.exquisite.ToString(); value["effect"] = effect.ToString(); value["rank"] = rank; }
                        // Any style other than standard requires the harness slot.
                        if (!Enum.IsDefined(typeof(ApparelStyle), apparelStyle) || (apparelStyle != ApparelStyle.standard && slot != Slot.harness)) throw new InvalidOperationException("Special apparel styles use the jacket / corset slot.");
                        if (apparelStyle != ApparelStyle.standard) value["apparelStyle"] = apparelStyle.ToString();
                        string style = string.IsNullOrEmpty(headwearStyle) ? "standard" : headwearStyle;
                        // A custom headwear style must already be in the form
                        // HeadwearVariants.Normalize returns, and needs the boots slot.
                        if (style != "standard" && (HeadwearVariants.Normalize(style) != style || slot != Slot.boots)) throw new InvalidOperationException("Choose a supported headwear style for the hat slot.");
                        if (style != "standard") value["headwearStyle"] = style;
                    } else {
                        // Named weapons always export effect and rank, even when effect is none.
                        if (rank < 1 || rank > 3) throw new InvalidOperationException("Weapon effect rank must be 1–3.");
                        value["model"] = "knife"; value["effect"] = effect.ToString(); value["rank"] = rank;
                    }
                }
                return value;
            }
        }
        public Mode mode = Mode.existing;
        public Entry[] entries = Array.Empty<Entry>();
        public bool npcElite;
        public JObject Export() {
            // Every entry is exported while the array is built, so the first invalid entry throws
            // and no partial object is returned.
            if (!Enum.IsDefined(typeof(Mode), mode) || entries == null || entries.Length > 24 || entries.Any(e => e == null)) throw new InvalidOperationException("Choose a loot mode and up to 24 drop entries.");
            return new JObject { ["mode"] = mode.ToString(), ["npcElite"] = npcElite, ["entries"] = new JArray(entries.Select(e => e.Export())) };
        }
        /// <summary>
        /// Anything that isn't a JSON object, including null, yields defaults: mode existing with
        /// no entries.
        /// </summary>
        public static CombatLootSettings Read(JToken value) => value is JObject payload ? payload.ToObject<CombatLootSettings>() : new CombatLootSettings();
    }
}
