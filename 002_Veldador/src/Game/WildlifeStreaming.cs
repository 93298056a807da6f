/*
 * Keeps bookkeeping for streaming wildlife in and out around the player. A region tracker answers
 * whether a habitat's region is active and the player is within the habitat buffer. Distance
 * checks use the two-dimensional browser form of each position. ShouldUnload adds a delay before
 * unloading: a creature must stay outside retention for UnloadDelay seconds, and the timer
 * restarts whenever it is retained again. Remember and TryRemembered cache the last position of
 * each creature together with a life signature, so a respawned or changed creature does not reuse
 * an old position.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Veldador.Game {
    /// <summary>Small hysteresis pump for keeping a large world prepared.</summary>
    public sealed class WildlifeStreaming {
        /// <summary>
        /// Records, per id, the time a creature was first reported as not retained.
        /// </summary>
        readonly Dictionary<string,float> distantSince=new Dictionary<string,float>();
        readonly Dictionary<string,(Vector3 point,string life)> positions=new Dictionary<string,(Vector3 point,string life)>();
        readonly PlayerRegionStreaming regions=new PlayerRegionStreaming();
        public void SetRegions(UnityWildlifeRegion[] value)=>regions.SetRegions(value);
        public bool UpdateRegion(Vector3 player)=>regions.Update(player);
        public string RegionLabel=>regions.Current!=null?regions.Current.Label:"Unassigned";
        public bool Near(Vector3 player,Vector3 point,float distance=85f) {
            using var _=new GraphicsPathDiagnostics.Scope("Distance/Wildlife range arithmetic");
            return Vector2.Distance(WildlifeHabitat.Browser(player),WildlifeHabitat.Browser(point))<=distance;
        }
        // An active region is still not enough: a large edge habitat can keep
        // creatures within generic streaming range even after the player is far
        // from the region's own territory.
        public bool RegionNearby(Vector3 player,WildlifeHabitat habitat) {
            using var _=new GraphicsPathDiagnostics.Scope("Distance/Wildlife region and habitat checks");
            // The habitat centre is turned into the point passed to regions.Allows by negating x
            // and placing y in z.
            var browser=new Vector3(-habitat.Center.x,0,habitat.Center.y);
            return regions.Allows(browser)&&habitat.Distance(WildlifeHabitat.Browser(player))<=HabitatBuffer;
        }
        public bool ShouldUnload(string id,bool retained,bool protectedNow,float now) {
            if(retained) { distantSince.Remove(id); return false; }
            // The first call outside retention only starts the timer. For example, if it starts at
            // 100, the creature can unload at 110 or later, and a protected creature is kept until
            // then without resetting the timer.
            if(!distantSince.TryGetValue(id,out float since)) { distantSince[id]=now; return false; }
            return !protectedNow && now-since>=UnloadDelay;
        }
        // Dead creatures serialize under corpse; living creatures use pose.
        public static bool TryRecordPosition(JObject record,out Vector2 point) {
            // The corpse is used only when health is present and at most zero. Otherwise, or when
            // corpse is missing, pose is read.
            var area=(int?)record?["health"]<=0?record?["corpse"] as JObject:null;
            area??=record?["pose"] as JObject;
            point=default;
            if(area?["x"]==null||area["z"]==null) return false;
            point=new Vector2((float)area["x"],(float)area["z"]);
            // Coordinates that are NaN or infinite are rejected, even though the point has already
            // been written.
            return float.IsFinite(point.x)&&float.IsFinite(point.y);
        }
        /// <summary>
        /// Any change in generation, kills, respawnAt, level or maxHealth changes the signature.
        /// Missing fields appear as empty text.
        /// </summary>
        static string Life(JObject record)=>$"{record?["generation"]}:{record?["kills"]}:{record?["respawnAt"]}:{record?["level"]}:{record?["maxHealth"]}";
        public void Remember(string id,Vector3 point,JObject record) {
            positions[id]=(point,Life(record));
            // A creature that has just been remembered also restarts its unload delay.
            distantSince.Remove(id);
        }
        public bool TryRemembered(string id,JObject record,out Vector3 point) {
            point=default;
            if(!positions.TryGetValue(id,out var old)||old.life!=Life(record)) return false;
            point=old.point;
            return true;
        }
        public void Clear() { distantSince.Clear(); positions.Clear(); regions.SetRegions(null); }
        public const float HabitatBuffer=100f;
        public const float LoadDistance=85f;
        public const float RetainDistance=100f;
        public const float UnloadDelay=10f;
        public const int SpawnBudget=2;
    }
}
