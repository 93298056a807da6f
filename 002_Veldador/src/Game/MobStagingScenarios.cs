/*
 * Exercises wildlife presentation code without a network session. Rules checks stage thresholds
 * and hysteresis, the awareness radius, interest selection budgets and unload timing against JSON
 * fixtures, while Models builds one disabled actor per species and drives it through far, combat,
 * medium and near presentation. Private fields and the private ApplyPresentation method are
 * reached by reflection so actors can be wired to fixtures directly. Each failed expectation
 * throws InvalidOperationException from Check, so the first failure ends the run.
 */
using System; using System.Collections.Generic; using System.Linq; using System.Reflection;
using Veldador.Prototype; using Newtonsoft.Json.Linq; using UnityEngine;

namespace Veldador.Game
{
    /// <summary>Behavior-only mob presentation checks plus executable visible-LOD checks.</summary>
    public static class MobStagingScenarios
    {
        /// <summary>
        /// Private instance members, used both for field injection and for finding
        /// ApplyPresentation.
        /// </summary>
        const BindingFlags Fields = BindingFlags.Instance | BindingFlags.NonPublic;
        public static void Check(bool value, string reason) { if (!value) throw new InvalidOperationException(reason); }
        /// <summary>
        /// The name must match the declared field exactly, including an auto-property's backing
        /// field name as used for Combat in Models.
        /// </summary>
        static void Field(object target, string name, object value) => target.GetType().GetField(name, Fields).SetValue(target, value);
        public static void Rules()
        {
            UnposedRecords();
            // The pairs below pin the bands by the first argument: from Far, 80 stays Far, 65
            // enters Medium and 35 enters Near, while 69 keeps Medium and 39 keeps Near, so
            // leaving a stage needs a larger value than entering it.
            Check(WildlifePresentationPolicy.Choose(80, WildlifePresentationPolicy.Stage.Far, false) == WildlifePresentationPolicy.Stage.Far, "Far tier missing");
            Check(WildlifePresentationPolicy.Choose(65, WildlifePresentationPolicy.Stage.Far, false) == WildlifePresentationPolicy.Stage.Medium, "Medium entry missing");
            Check(WildlifePresentationPolicy.Choose(69, WildlifePresentationPolicy.Stage.Medium, false) == WildlifePresentationPolicy.Stage.Medium, "Medium hysteresis missing");
            Check(WildlifePresentationPolicy.Choose(35, WildlifePresentationPolicy.Stage.Far, false) == WildlifePresentationPolicy.Stage.Near, "Near entry missing");
            Check(WildlifePresentationPolicy.Choose(39, WildlifePresentationPolicy.Stage.Near, false) == WildlifePresentationPolicy.Stage.Near, "Near hysteresis missing");
            // With the engaged flag set, even 120 must give Near.
            Check(WildlifePresentationPolicy.Choose(120, WildlifePresentationPolicy.Stage.Far, true) == WildlifePresentationPolicy.Stage.Near, "Engaged combat downgraded");
            // Radius(60, 1) must stay below 35, the Near entry used above.
            Check(WildlifeAwareness.Radius(60, 1) < 35, "Wake occurs after aggro");
            var owned = new JObject();
            // Fixture: 50 wolf records at the habitat center, 75 units from the viewer at the
            // origin, owned by a different keeper, with only stage-49 in a windup.
            var habitat = new WildlifeHabitat(new JObject { ["id"] = "stage", ["x"] = -75, ["z"] = 0, ["roamRadius"] = 3, ["radius"] = 2, ["count"] = 50,
                ["species"] = "wolf", ["enabled"] = true, ["activeDay"] = true, ["activeNight"] = true });
            for (int i = 0; i < 50; i++) owned["stage-" + i] = new JObject { ["health"] = 50, ["maxHealth"] = 50, ["level"] = 20, ["owner"] = "other-keeper",
                ["pose"] = new JObject { ["x"] = -75, ["z"] = 0, ["mode"] = "idle" } };
            owned["stage-49"]["pose"]["mode"] = "windup";
            // Snapshot used to prove Build only reads the records.
            string unowned = owned.ToString();
            var interest = new WildlifeInterest(); var streaming = new WildlifeStreaming(); var existing = new Dictionary<string, WildlifeActor>();
            interest.Build(new[] { habitat }, owned, Vector3.zero, existing, streaming, true);
            Check(interest.Contains("stage-49"), "Spectated fight lost to population budget");
            // Exactly 32 of the 50 are selected, and the windup record must be among them even
            // though it comes last.
            Check(interest.Entries.Count() == 32, "Distant population budget failed");
            Check(owned.ToString() == unowned, "Interest altered ownership or combat records");
            // Moving every record to x = -86 with no existing actors must select none.
            foreach (JToken value in owned.Properties().Select(p => p.Value)) value["pose"]["x"] = -86;
            interest.Build(new[] { habitat }, owned, Vector3.zero, existing, streaming, true);
            Check(!interest.Entries.Any(), "New actors spawned beyond fog range");
            // By the fourth argument: not unloaded at 0, kept at 20 when the third flag is set,
            // unloaded at 21 with it clear.
            Check(!streaming.ShouldUnload("stable", false, false, 0) && !streaming.ShouldUnload("stable", false, true, 20) && streaming.ShouldUnload("stable", false, false, 21), "Unload grace/combat protection failed");
        }
        static void UnposedRecords()
        {
            // SharedCombat must be false for a null record, an empty one, a null pose and an empty
            // pose, and true when the pose has inCombat true or a windup mode.
            Check(!WildlifePresentationPolicy.SharedCombat(null), "Missing record treated as combat");
            foreach (string json in new[] { "{}", "{\"pose\":null}", "{\"pose\":{}}" })
                Check(!WildlifePresentationPolicy.SharedCombat(JObject.Parse(json)), "Unposed record treated as combat");
            Check(WildlifePresentationPolicy.SharedCombat(JObject.Parse("{\"pose\":{\"inCombat\":true}}")), "Shared combat flag was lost");
            Check(WildlifePresentationPolicy.SharedCombat(JObject.Parse("{\"pose\":{\"mode\":\"windup\"}}")), "Shared combat action was lost");
            // For each species, five records with a null pose must all be selected around the
            // viewer and left unchanged as JSON text.
            foreach (string species in new[] { "deer", "wolf", "bat", "npc" })
            {
                var habitat = new WildlifeHabitat(new JObject { ["id"] = "unposed", ["species"] = species, ["x"] = 0, ["z"] = 0,
                    ["radius"] = 2, ["roamRadius"] = 5, ["count"] = 5, ["enabled"] = true, ["activeDay"] = true, ["activeNight"] = true });
                var records = new JObject();
                for (int i = 0; i < 5; i++) records["unposed-" + i] = JObject.Parse("{\"health\":100,\"maxHealth\":100,\"level\":6,\"generation\":2,\"epoch\":1,\"owner\":\"keeper\",\"pose\":null}");
                string original = records.ToString();
                var interest = new WildlifeInterest();
                interest.Build(new[] { habitat }, records, Vector3.zero, new Dictionary<string, WildlifeActor>(), new WildlifeStreaming(), true);
                Check(interest.Entries.Count() == 5, "Unposed population unavailable: " + species);
                Check(records.ToString() == original, "Selection mutated unposed server records");
            }
        }
        /// <summary>
        /// capture is optional; without it Models only checks and reports.
        /// </summary>
        public static string Models(Action<string, WildlifeMotion> capture = null)
        {
            var report = new List<string>();
            // The owner starts inactive, so components added to it do not run Awake or OnEnable;
            // flow and the Combat property are set by reflection instead.
            var owner = new GameObject("Offline owner fixture"); owner.SetActive(false);
            var flow = owner.AddComponent<GameFlow>(); flow.player = owner.AddComponent<DesktopPlayer>();
            var town = owner.AddComponent<TownWildlife>(); var fight = owner.AddComponent<WildlifeCombat>();
            Field(town, "flow", flow); Field(town, "<Combat>k__BackingField", fight);
            try
            {
                foreach (string species in new[] { "wolf", "bat", "deer", "npc" })
                {
                    // The actor is disabled so Unity does not update it; the test drives it
                    // through Initialize, Animate and ApplyPresentation.
                    var go = new GameObject("Offline " + species); var actor = go.AddComponent<WildlifeActor>(); actor.enabled = false;
                    // Health 80 of 100 is checked at the end to show transitions keep state.
                    var record = new JObject { ["health"] = 80, ["maxHealth"] = 100, ["level"] = 20, ["owner"] = "other-keeper", ["generation"] = 3, ["epoch"] = 7,
                        ["pose"] = new JObject { ["mode"] = "idle" } };
                    Field(actor, "record", record);
                    var habitat = new WildlifeHabitat(new JObject { ["id"] = "fixture", ["species"] = species, ["x"] = -80, ["z"] = 0, ["roamRadius"] = 4,
                        ["radius"] = 2, ["npcTemplate"] = new JObject { ["character"] = "roman-vampire", ["startingForm"] = "human" } });
                    try
                    {
                        // The owner is at the origin here, so this is the distant starting case: 3
                        // animation inputs and no collider or AshfangEscape yet.
                        actor.Initialize(town, habitat, 0, new Vector3(80, 0, 0));
                        var motion = actor.GetComponent<WildlifeMotion>(); var rig = motion.Visual; var fightInstance = actor.Fight;
                        var apply = typeof(WildlifeActor).GetMethod("ApplyPresentation", Fields);
                        string before = record.ToString();
                        Check(motion.AnimationInputs == 3, species + ": distant rig created full animation graph");
                        Check(actor.GetComponent<Collider>() == null && actor.GetComponent<AshfangEscape>() == null, species + ": nearby components eagerly created");
                        motion.ConfigurePresentation(true, .2f);
                        int before60 = motion.AnimationEvaluations;
                        // 60 steps of 1/60 s make one second; with a 0.2 s interval that gives 5
                        // evaluations, with 6 allowed for rounding.
                        for (int i = 0; i < 60; i++) motion.Animate(1f / 60, true, false, .8f, "walk");
                        int stageEvaluations = motion.AnimationEvaluations - before60;
                        Check(stageEvaluations >= 5 && stageEvaluations <= 6, species + ": far animation not throttled: " + stageEvaluations);
                        capture?.Invoke(species + "-far", motion);
                        // A shared combat pose at distance must keep the Far stage but grow the
                        // graph to at least 6 inputs and switch to 20 evaluations per second.
                        record["pose"]["inCombat"] = true; record["pose"]["mode"] = "windup";
                        apply.Invoke(actor, null);
                        Check(actor.PresentationStage == WildlifePresentationPolicy.Stage.Far && motion.AnimationInputs >= 6 && motion.AnimationInterval == 1f / 20, species + ": distant shared fight was left in idle tier");
                        record["pose"] = new JObject { ["mode"] = "idle" };
                        // town lives on owner, so this moves the owner; the finally block returns
                        // it to the origin before the next species.
                        town.transform.position = new Vector3(30, 0, 0);
                        apply.Invoke(actor, null);
                        Check(actor.PresentationStage == WildlifePresentationPolicy.Stage.Medium && motion.AnimationInputs >= 6, species + ": approaching graph not prepared");
                        record["pose"]["inCombat"] = true; record["pose"]["mode"] = "windup";
                        apply.Invoke(actor, null);
                        Check(motion.AnimationInterval == 1f / 20, species + ": observed combat not responsive");
                        int before20 = motion.AnimationEvaluations;
                        // One second at a 1/20 s interval gives 20 evaluations, with 21 allowed.
                        for (int i = 0; i < 60; i++) motion.Animate(1f / 60, false, false, 0, "windup");
                        int fightEvaluations = motion.AnimationEvaluations - before20;
                        Check(fightEvaluations >= 20 && fightEvaluations <= 21, species + ": observed fight cadence failed");
                        capture?.Invoke(species + "-combat", motion);
                        // Resetting the pose to the same idle object as the fixture makes the
                        // final record text match the earlier snapshot.
                        record["pose"] = new JObject { ["mode"] = "idle" };
                        // Closer still, the near stage must enable the collider and use interval
                        // 0, so every Animate call evaluates (60 of 60).
                        town.transform.position = new Vector3(50, 0, 0);
                        apply.Invoke(actor, null);
                        Check(actor.GetComponent<Collider>().enabled && motion.AnimationInterval == 0, species + ": nearby interaction not enabled");
                        int beforeNear = motion.AnimationEvaluations;
                        for (int i = 0; i < 60; i++) motion.Animate(1f / 60, true, false, .8f, "walk");
                        Check(motion.AnimationEvaluations - beforeNear == 60, species + ": near animation throttled");
                        town.transform.position = Vector3.zero;
                        apply.Invoke(actor, null);
                        Check(!actor.GetComponent<Collider>().enabled, species + ": distant interaction remained enabled");
                        // The rig, fight instance, health and record must all survive the stage
                        // changes untouched.
                        Check(ReferenceEquals(motion.Visual, rig) && ReferenceEquals(actor.Fight, fightInstance) && actor.Health == 80 && record.ToString() == before,
                            species + ": transition rebuilt actor or changed saved state");
                        // Each submesh's index count divided by three, summed across all skinned
                        // renderers of the rig.
                        long triangles = rig.GetComponentsInChildren<SkinnedMeshRenderer>()
                            .Sum(r => Enumerable.Range(0, r.sharedMesh.subMeshCount).Sum(i => (long)r.sharedMesh.GetIndexCount(i) / 3));
                        report.Add($"{species}: stages, graph promotion, 5/20/full-rate animation, same rig/state; triangles={triangles}");
                    }
                    finally { go.SetActive(false); UnityEngine.Object.DestroyImmediate(go); owner.transform.position = Vector3.zero; }
                }
            }
            finally { UnityEngine.Object.DestroyImmediate(owner); }
            // One report line per species, joined with newlines.
            return string.Join("\n", report);
        }
    }
}
