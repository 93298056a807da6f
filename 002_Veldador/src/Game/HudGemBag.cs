/*
 * Builds HUD inventory entries for moonshards: one raw-count item plus one per positive
 * refined-shard key under state mooncraft.shards. It also returns cached zero-count items for
 * socketed shards. The shared MooncraftDescriptions is created by whichever of Add or Socketed
 * runs first; Stone relies on it already existing.
 */
using System;
using System.Collections.Generic;
using Veldador.Prototype;
using Veldador.Workshop;
using Newtonsoft.Json.Linq;

namespace Veldador.Game
{
    internal static class HudGemBag
    {
        static MooncraftDescriptions descriptions;
        static HudInventory.Item Stone(string effect, int rank, int count)
        {
            // A shard with two ingredients shows their component ranks;
            // otherwise it falls back to the plain rank figure.
            var ranks = descriptions.Effects[effect]?["componentRanks"] as JObject;
            var needed = descriptions.Effects[effect]?["ingredients"] as JArray;
            string gem = rank.ToString();
            // For example, ingredients [a, b] with componentRanks {a: 2, b: 3} give "2/3";
            // otherwise rank 2 shows "2".
            if (ranks != null && needed?.Count == 2)
                gem = $"{ranks[(string)needed[0]]}/{ranks[(string)needed[1]]}";
            return new() { Key = $"shard:{effect}:{rank}", Id = "gem-" + effect, Kind = "Shard",
                Name = MooncraftCombination.Label(descriptions, MooncraftCombination.Key(effect, rank)), Count = count,
                GemRank = gem, Description = descriptions.Description(effect, rank) };
        }
        // One cached item per effect/rank pair for socket lookups.
        static readonly Dictionary<(string, int), HudInventory.Item> socketed = new();

        /// <summary>The inventory item for a socketed shard, for
        /// name/description/icon lookups (not a count of carried shards).</summary>
        internal static HudInventory.Item Socketed(string effect, int rank)
        {
            descriptions ??= new MooncraftDescriptions();
            if (effect == null || descriptions.Effects[effect] == null) return null;
            // Out-of-range ranks share an entry, so 0 and −3 both map to rank 1.
            rank = Math.Clamp(rank, 1, descriptions.MaxRank);
            if (!socketed.TryGetValue((effect, rank), out var item))
                socketed[(effect, rank)] = item = Stone(effect, rank, 0);
            return item;
        }

        internal static void Add(List<HudInventory.Item> items, HudSnapshot model)
        {
            int raw = ((int?)model.State?["moonshards"]).GetValueOrDefault();
            // Zero or missing raw moonshards add no item.
            if (raw > 0) items.Add(new() { Key = "raw-shard", Id = "moonshards", Name = "Raw moonshards", Kind = "Shard", Count = raw });
            if (model.State?["mooncraft"]?["shards"] is not JObject shards) return;
            descriptions ??= new MooncraftDescriptions();
            foreach (var prop in shards.Properties())
            {
                // Keys are "effect" or "effect@rank": "x@3" is rank 3 and "x" is rank 1.
                // Non-integer or non-positive counts, unknown effects, extra '@' parts and ranks
                // outside 1..MaxRank are skipped.
                if (prop.Value.Type != JTokenType.Integer || (int)prop.Value <= 0) continue;
                var parts = prop.Name.Split('@');
                var effect = descriptions.Effects[parts[0]];
                if (effect == null || parts.Length > 2) continue;
                if (!int.TryParse(parts.Length == 2 ? parts[1] : "1", out int rank) ||
                    rank < 1 || rank > descriptions.MaxRank) continue;
                items.Add(Stone(parts[0], rank, (int)prop.Value));
            }
        }
    }
}
