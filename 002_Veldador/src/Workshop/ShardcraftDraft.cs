/*
 * Holds the state of combining two loose stones into a third: a bag snapshot, the two chosen
 * stones, the quoted result and coin cost, and a resonance value that must be aligned before
 * collecting. Read rebuilds the stone list and every ownable, quotable pair from a game-state
 * JObject. Select and SelectPair change the choice, and each change re-quotes through
 * MooncraftCombination.Quote. Begin starts attuning only when CanAfford holds, and selection stays
 * frozen until Cancel or Reset. Collection yields a request body only while attuning, aligned and
 * still affordable, and Shortage words why CanAfford fails.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Veldador.Workshop
{
    internal sealed class ShardcraftDraft
    {
        private readonly MooncraftDescriptions data;
        /// <summary>
        /// Last state given to Read; Count and CanAfford read shard counts and coins from it, so
        /// they see the bag as of that call.
        /// </summary>
        private JObject source;
        internal string First, Second, Result;
        internal int Coins;
        internal bool Attuning { get; private set; }
        internal readonly List<string> Stones = new List<string>();
        internal readonly List<Pair> Pairs = new List<Pair>();
        /// <summary>
        /// Aligned compares this with the catalog target; Reset, Begin and Cancel all put it back
        /// to 22.
        /// </summary>
        internal int Resonance = 22;

        internal ShardcraftDraft(MooncraftDescriptions definitions)
        {
            data = definitions;
        }

        internal void Reset()
        {
            First = Second = Result = null;
            Coins = 0;
            Resonance = 22;
            Attuning = false;
        }

        internal void Read(JObject state)
        {
            // The same instance is skipped, so a changed state must arrive as a new JObject for
            // Stones and Pairs to rebuild.
            if (ReferenceEquals(source, state)) return;
            source = state;
            Stones.Clear();
            Pairs.Clear();
            // A missing state, mooncraft section or shards object yields an empty bag instead of
            // an exception.
            JObject shards = state?["mooncraft"]?["shards"] as JObject ?? new JObject();
            foreach (JProperty p in shards.Properties())
                if (p.Value.Type == JTokenType.Integer && (int)p.Value > 0 && data.Effects[MooncraftCombination.Effect(p.Name)] != null)
                    Stones.Add(p.Name);
            // Ordinal sorting fixes the order, and starting r at l lists each unordered pair once,
            // including a stone with itself; stones A and B give (A,A), (A,B) and (B,B).
            Stones.Sort(StringComparer.Ordinal);
            for (int l = 0; l < Stones.Count; l++)
                for (int r = l; r < Stones.Count; r++)
                    if (Owned(Stones[l], Stones[r]) && MooncraftCombination.Quote(data, Stones[l], Stones[r],
                        out string result, out int cost))
                        Pairs.Add(new Pair { First = Stones[l], Second = Stones[r], Result = result, Coins = cost });
            // If a chosen stone has left the bag, the whole draft is cleared, including resonance
            // and attuning.
            if ((First != null && !Stones.Contains(First)) || (Second != null && !Stones.Contains(Second)))
                Reset();
            Refresh();
        }

        internal int Count(string key)
        {
            // A null key, or a missing or null entry, counts as 0.
            return key == null ? 0 : (int?)source?["mooncraft"]?["shards"]?[key] ?? 0;
        }

        internal bool Owned(string first, string second)
        {
            // Both slots on one stone need two copies; one X makes (X,X) unowned, while one X and
            // one Y make (X,Y) owned.
            return Count(first) >= (first == second ? 2 : 1) && Count(second) > 0;
        }

        internal int FamilyCount(string effect)
        {
            // Each stone counts toward its base effect when one is defined, else toward its own
            // effect, so loose ranks of one family are summed.
            return Stones.Where(key =>
                ((string)data.Effects[MooncraftCombination.Effect(key)]?["baseEffect"] ?? MooncraftCombination.Effect(key)) == effect)
                .Sum(Count);
        }

        internal bool CanAfford
        {
            get
            {
                return Result != null && GemRankPolicy.Allowed(source, data, Result) && Owned(First, Second)
                    && Count(Result) < 9999 && (int?)source?["coins"] >= Coins;
            }
        }

        internal string Shortage
        {
            get
            {
                List<string> actions = new List<string>();
                if (Result != null && !GemRankPolicy.Allowed(source, data, Result))
                    actions.Add(GemRankPolicy.Requirement(data, Result));
                string gate = WorkshopRequirements.Missing(source, new JObject { ["coins"] = Coins });
                if (gate.Length > 0) actions.Add(gate);
                foreach (string key in new[] { First, Second }.Where(k => k != null).Distinct())
                {
                    // Distinct reports a stone in both slots once, needing 2; owning 1 of it gives
                    // "Need 1 more".
                    int needed = (First == Second ? 2 : 1) - Count(key);
                    if (needed > 0) actions.Add("Need " + needed + " more " + MooncraftCombination.Label(data, key));
                }
                if (Result != null && Count(Result) >= 9999)
                    actions.Add("Stone storage full. Make room before collecting.");
                return string.Join("; ", actions);
            }
        }

        internal bool Aligned
        {
            // With target 50 and tolerance 3, resonance 47 through 53 is aligned.
            get { return Math.Abs(Resonance - (int)data.Catalog["resonance"]["target"]) <= (int)data.Catalog["resonance"]["tolerance"]; }
        }

        internal void Select(bool left, string key)
        {
            // A null key is allowed and clears that slot.
            if (Attuning || (key != null && !Stones.Contains(key))) return;
            if (left) First = key;
            else Second = key;
            Refresh();
        }

        internal void SelectPair(Pair pair)
        {
            if (Attuning) return;
            First = pair.First;
            Second = pair.Second;
            Refresh();
        }

        private void Refresh()
        {
            // Quote writes Result and Coins directly; its success flag is not used here.
            MooncraftCombination.Quote(data, First, Second, out Result, out Coins);
        }

        internal void Begin()
        {
            if (CanAfford)
            {
                Attuning = true;
                Resonance = 22;
            }
        }

        internal void Cancel()
        {
            Attuning = false;
            Resonance = 22;
        }

        internal JObject Collection()
        {
            // CanAfford is checked again, since coins or counts may have changed since Begin.
            return Attuning && Aligned && CanAfford
                ? new JObject { ["first"] = First, ["second"] = Second,
                    ["resonance"] = Resonance, ["quotedCoins"] = Coins,
                    ["craftVersion"] = 3 }
                : null;
        }

        internal sealed class Pair { internal string First, Second, Result; internal int Coins; }
    }
}
