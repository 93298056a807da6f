/*
 * Gates gem work by Keeper level. A key's required level comes from the highest of its effect's
 * component ranks, or from the key's own rank when the effect has none. That level is compared
 * against a rank derived from the state's xp, and that rank is cached per state object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Veldador.Game;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Veldador.Workshop {
    internal static class GemRankPolicy {
        /// <summary>
        /// Caches the rank once per JObject and lets it go with that object, so later xp changes on
        /// the same object are not seen.
        /// </summary>
        private static readonly ConditionalWeakTable<JObject, Limit> Limits =
            new ConditionalWeakTable<JObject, Limit>();

        internal static int RequiredLevel(MooncraftDescriptions data, string key) {
            JObject ranks = data.Effects[MooncraftCombination.Effect(key)]?["componentRanks"] as JObject;
            int rank = ranks == null ? MooncraftCombination.Rank(key) : ranks.Properties().Max(p => (int)p.Value);
            // Maps rank 1 to level 1, rank 2 to level 16, rank 3 to level 31 and rank 4 to level
            // 46.
            return 1 + 15 * (rank - 1);
        }

        internal static bool Allowed(JObject state, MooncraftDescriptions data, string key) {
            return state != null && RequiredLevel(data, key) <= 1 + 15 * (Limits.GetValue(state, s => new Limit(s)).Rank - 1);
        }

        internal static string Requirement(MooncraftDescriptions data, string key) {
            return "Requires Keeper level " + RequiredLevel(data, key) + ". Gem stays in your bag.";
        }

        private sealed class Limit {
            internal int Rank;
            internal Limit(JObject state) {
                // Missing xp counts as 0. For example, level 16 gives 1 + 15 / 15 = 2, and the
                // rank never goes above 4.
                Rank = Math.Min(4, 1 + (KeeperProgress.Level(((double?)state?["xp"]).GetValueOrDefault(), null) - 1) / 15);
            }
        }
    }
}
