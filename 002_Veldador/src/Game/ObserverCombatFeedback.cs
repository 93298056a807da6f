/*
 * Reports hits on other actors as overhead text. Each LateUpdate it replays shared combat events
 * for wildlife and NPCs through per-key CombatEventCursor instances, which feed
 * CombatMissText.SharedHit. Once per town presence tick it compares each visible keeper's and
 * NPC's health with the value from the previous tick and reports drops through ObservedDamage.
 * Wildlife events are re-read only when the SharedWildlife snapshot object is replaced. Health
 * baselines and cursors are dropped when play ends or the NPC identity changes, so the first
 * comparison after a reset is never made against stale values.
 */
using System;
using System.Collections.Generic;
using JO = Newtonsoft.Json.Linq.JObject;
using JT = Newtonsoft.Json.Linq.JToken;
using UnityEngine;

namespace Veldador.Game
{
    /// <summary>
    /// Makes local swing-miss labels witness remote swings and public damage.
    /// They are foes or their owner's shadows; only overhead text exists.
    /// </summary>
    public sealed class ObserverCombatFeedback : MonoBehaviour
    {
        /// <summary>
        /// Health per sample key from the last processed presence tick; a drop against this value
        /// is what gets shown.
        /// </summary>
        readonly Dictionary<string, double> previous = new Dictionary<string, double>();
        /// <summary>
        /// One cursor per event source key ("wildlife:&lt;id&gt;" or "npc:&lt;id&gt;"), created on
        /// first use and kept across frames.
        /// </summary>
        readonly Dictionary<string, CombatEventCursor> events = new
            Dictionary<string, CombatEventCursor>();
        /// <summary>
        /// Wildlife keys present in the current snapshot, used to prune cursors of animals that are
        /// gone.
        /// </summary>
        readonly HashSet<string> liveEvents = new HashSet<string>();
        /// <summary>
        /// Scratch list so cursors can be removed after, not during, enumeration of the dictionary
        /// keys.
        /// </summary>
        readonly List<string> expiredEvents = new List<string>();
        /// <summary>
        /// NPC combat state cached at the last presence tick, used by Record when no wildlife
        /// record matches.
        /// </summary>
        readonly Dictionary<string, JO> npcRecords = new
            Dictionary<string, JO>();
        /// <summary>
        /// Presence timestamp last processed; reset to default so a new identity gets sampled this
        /// same frame.
        /// </summary>
        DateTime received;
        string identity;
        /// <summary>
        /// Last SharedWildlife object handled, compared by reference rather than by content.
        /// </summary>
        JO wildlifeSnapshot;
        /// <summary>
        /// Returns the shared wildlife record for the id if one exists, otherwise the NPC combat
        /// state cached at the last presence tick, or null when neither has the id.
        /// </summary>
        internal JO Record(string id)
        {
            var current = GameFlow.Current
                ?.session.SharedWildlife?["records"]?[id] as JO;
            return current ?? (npcRecords.TryGetValue(id, out var cached) ?
                cached : null);
        }
        /// <summary>
        /// Adds the component to the current GameFlow object at most once; does nothing when there
        /// is no current flow.
        /// </summary>
        public static void Ensure()
        {
            var flow = GameFlow.Current;
            if (flow != null && flow.GetComponent<ObserverCombatFeedback>() == null)
                flow.gameObject.AddComponent<ObserverCombatFeedback>();
        }

        #region ### 14.1 CombatMissText observes authored shadows
        // LateUpdate runs after animators and actor controllers. A fresh 2 s
        // presence tick repositions the shadows once, so replay belongs here
        // rather than in frame-by-frame Update scheduling.
        void LateUpdate()
        {
            using var diagnostic =
                new GraphicsPathDiagnostics.Scope("LateUpdate/ObserverCombatFeedback");
            var flow = GameFlow.Current;
            // Out of play, baselines, cursors and cached records are dropped so re-entry never
            // reports damage against old health.
            if (flow == null || !flow.Entered)
            {
                previous.Clear();
                events.Clear();
                npcRecords.Clear();
                wildlifeSnapshot = null;
                return;
            }
            var npcs = flow.GetComponent<TownNpcs>();
            if (npcs == null) return;
            // A different NPC identity invalidates every key, and nulling the snapshot forces
            // wildlife events to be re-read below.
            if (identity != npcs.Identity)
            {
                previous.Clear(); events.Clear();
                wildlifeSnapshot = null;
                identity = npcs.Identity;
                received = default;
            }
            var text = flow.GetComponent<CombatMissText>();
            var wildlifeObject = flow.GetComponent<TownWildlife>();
            var snapshotChanged = !ReferenceEquals(
                wildlifeSnapshot, flow.session.SharedWildlife);
            if (snapshotChanged)
            {
                wildlifeSnapshot = flow.session.SharedWildlife;
                liveEvents.Clear();
                if (wildlifeObject != null)
                {
                    // Inactive animals are still added to liveEvents, so their cursors survive
                    // pruning but are not fed until the animal is active again.
                    foreach (var animal in wildlifeObject.Animals)
                    {
                        var key = "wildlife:" + animal.Id;
                        liveEvents.Add(key);
                        // A missing record is passed on as null and ignored by Shared.
                        var record = wildlifeSnapshot?["records"]?[animal.Id]
                            ?["sharedCombat"] as JO;
                        if (!animal.gameObject.activeInHierarchy)
                        {
                            // Inactive pool instances may retain stale cursors
                            // without swallowing the next useful attack.
                            continue;
                        }
                        Shared(key, record, animal.transform, text);
                    }
                }
                // Only wildlife cursors are pruned here; NPC cursors are left untouched.
                expiredEvents.Clear();
                foreach (var key in events.Keys)
                    if (key.StartsWith("wildlife:") &&
                        !liveEvents.Contains(key)) expiredEvents.Add(key);
                foreach (var key in expiredEvents) events.Remove(key);
            }

            // Keepers and NPCs are sampled once per presence tick, not once per frame.
            if (received == flow.session.TownPresenceReceivedAt) return;
            received = flow.session.TownPresenceReceivedAt;
            npcRecords.Clear();
            var current = new Dictionary<string, double>();
            foreach (var keeper in RemoteKeeper.Visible)
            {
                var peer = keeper.PublicPeer; if (peer == null) continue;
                // Peers without a combatHealth object, or whose presence is at least 2000 ms old,
                // are skipped; a missing age compares as false and is kept.
                if (!(peer["combatHealth"] is JO health) ||
                    (float?)peer["presenceAgeMs"] >= 2000f) continue;
                // The resurrection count is part of the key, so after a respawn the new health
                // starts a fresh baseline instead of being compared with the pre-death value.
                Sample("keeper:" + peer["id"] + ":" +
                    peer["combatMotion"]?["resurrections"], (double)health["health"], keeper.transform,
                    true, true, text, current);
            }
            foreach (var npc in npcs.Actors)
            {
                var motion = npc.CombatState; if (motion?["health"] == null) continue;
                npcRecords[npc.Id] = motion;
                // Drops are shown only for NPCs not marked participating; shared-combat NPCs are
                // reported through their events instead.
                var local = !((bool?)motion["participating"] ?? false);
                if (motion["sharedCombat"] is JO shared)
                {
                    Shared("npc:" + npc.Id, shared, npc.transform, text);
                    local = false;
                }
                // The sample is stored even when show is false, so the baseline stays current.
                Sample("npc:" + npc.Id, (double)motion["health"], npc.transform,
                    false, local, text, current);
            }
            // Keys that were not sampled this tick disappear, so a source that reappears later
            // starts without a comparison.
            previous.Clear();
            foreach (var pair in current) previous[pair.Key] = pair.Value;
        }

        /// <summary>
        /// Creates the key's cursor lazily and lets it read the shared block, with TownClock.Now
        /// divided by 1000 as the time; each hit it reports is forwarded to SharedHit at the
        /// target.
        /// </summary>
        void Shared(string key, JO shared, Transform target,
            CombatMissText text)
        {
            if (shared == null) return;
            if (!events.TryGetValue(key, out var cursor))
                events[key] = cursor = new CombatEventCursor();
            cursor.Read(shared, TownClock.Now / 1000.0, hit =>
                text?.SharedHit(hit, target));
        }

        /// <summary>
        /// Records the new health and reports only decreases against a known baseline: before 80
        /// and now 65 reports 15, while a rise or a first sighting is only stored.
        /// </summary>
        void Sample(string key, double health, Transform target,
            bool keeper, bool show, CombatMissText text,
            Dictionary<string, double> current)
        {
            if (show && previous.TryGetValue(key, out var before) &&
                health < before)
                text?.ObservedDamage(target, before - health, keeper);
            current[key] = health;
        }
        #endregion
    }
}
