/*
 * Stores a keeper's faction side and per-faction reaction overrides, and round-trips them through
 * a JSON object. Export writes each enum as its lowercase name under "faction" and a nested
 * "factionRelations" object, and Import reads those names back without regard to case.
 */
using Newtonsoft.Json.Linq;
using System;
using UnityEngine;

namespace Veldador.Game {
    /// <summary>Keeper allegiance and explicit antagonist exceptions.</summary>
    [Serializable] public sealed class FactionSettings {
        public enum Side { Automatic, Neutral, Vampire, Lycan }
        public enum Reaction { Default, Friendly, Hostile, Neutral }
        [Tooltip("Automatic uses Vampire/Lycan NPC type or Wolf species. Choose a side for human allies, or Neutral for unaffiliated wildlife.")]
        public Side allegiance;
        [Tooltip("Explicit exception for Keepers who chose vampires.")] public Reaction towardVampires;
        [Tooltip("Explicit exception for Keepers who chose lycans.")] public Reaction towardLycans;

        public void Export(JObject data) {
            data["faction"] = allegiance.ToString().ToLowerInvariant();
            data["factionRelations"] = new JObject {
                ["vampire"] = towardVampires.ToString().ToLowerInvariant(),
                ["lycan"] = towardLycans.ToString().ToLowerInvariant()
            };
        }
        public static FactionSettings Import(JObject data) {
            var settings = new FactionSettings();
            // When the key is missing or holds an unknown name, TryParse fails and leaves the
            // field at the enum's first member, Automatic here.
            Enum.TryParse<Side>((string)data["faction"], true, out settings.allegiance);
            var relations = data["factionRelations"] as JObject;
            // A missing or non-object "factionRelations" makes relations null, so both reactions
            // fall back to Default.
            Enum.TryParse<Reaction>((string)relations?["vampire"], true, out settings.towardVampires);
            Enum.TryParse((string)relations?["lycan"], true, out settings.towardLycans);
            return settings;
        }
    }
}
