/*
 * Builds the list of workshop-repair jobs for one station from a quest snapshot. It keeps a
 * fitting draft for each job across refreshes. Refresh walks the steps of each active chain and
 * keys every job by chain id and step id. It reuses the existing draft while the step's
 * fingerprint is unchanged and drops drafts for steps that leave the snapshot. Selections are
 * remembered per station, and Clear wipes everything when the owner key changes.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Veldador.Workshop
{
    public sealed class WorkshopRepairJobs
    {
        public sealed class Job
        {
            public string Id, Station, Definition;
            public JObject Chain, Step, Activity;
            public readonly WorkshopFitting Fitting = new WorkshopFitting();
            /// <summary>
            /// Falls back to the chain title when the step has none. Refresh sets Step and Chain
            /// before a job is ever listed.
            /// </summary>
            public string Title => (string)Step["title"] ?? (string)Chain["title"];
            public string Blocker => (string)Step["objectiveBlocker"] ?? "";
            /// <summary>
            /// progressRevision is 0 when the chain's progress has no revision.
            /// </summary>
            public JObject Command() => new JObject { ["command"] = "advance", ["chainId"] = Chain["id"],
                ["stepId"] = Step["id"], ["choice"] = "", ["progressRevision"] = Chain["progress"]?["revision"] ?? new JValue(0L) };
        }
        string owner;
        readonly Dictionary<string, Job> drafts = new Dictionary<string, Job>();
        readonly Dictionary<string, string> selections = new Dictionary<string, string>();
        public List<Job> Jobs { get; private set; } = new List<Job>();
        /// <summary>
        /// Returns the remembered job for the station. If none is remembered or that job is no
        /// longer listed, it returns the first job. It returns null only when Jobs is empty.
        /// </summary>
        public Job Selected(string station) => Jobs.FirstOrDefault(j => j.Id == (selections.TryGetValue(station, out var id) ? id : null))
            ?? Jobs.FirstOrDefault();
        /// <summary>
        /// Ignored unless the id belongs to a listed job at that same station.
        /// </summary>
        public void Select(string station, string id) { if (Jobs.Any(j => j.Id == id && j.Station == station)) selections[station] = id; }
        public void Clear() { owner = null; drafts.Clear(); selections.Clear(); Jobs.Clear(); }
        /// <summary>Jobs are owned workshop state: switching tasks never loses an earlier draft in the session.</summary>
        public void Refresh(string keeper, JObject quests, string station, JObject catalog)
        {
            // A different keeper discards all drafts and selections, so fitted parts from one
            // context never appear in another.
            if (owner != keeper) { Clear(); owner = keeper; }
            var live = new HashSet<string>(); var jobs = new List<Job>();
            foreach (var chain in (quests?["chains"] as JArray ?? new JArray()).OfType<JObject>())
            {
                // Chains with no progress object, or marked complete or abandoned, contribute no
                // jobs.
                if (!(chain["progress"] is JObject progress) || (bool?)progress["complete"] == true || (bool?)progress["abandoned"] == true) continue;
                foreach (var step in (chain["steps"] as JArray ?? new JArray()).OfType<JObject>())
                {
                    if ((string)step["type"] != "workshop-repair") continue;
                    string id = chain["id"] + ":" + step["id"]; live.Add(id);
                    var activity = ResolveActivity(step, catalog);
                    // The fingerprint joins run, start time, station and resolved activity. A
                    // restarted run or a changed activity produces a new string, which replaces
                    // the draft and resets its fitting.
                    string fingerprint = new JArray { progress["run"], progress["startedAt"], step["station"], activity }.ToString(Formatting.None);
                    if (!drafts.TryGetValue(id, out var job) || job.Definition != fingerprint)
                    {
                        job = new Job { Id = id, Definition = fingerprint };
                        job.Fitting.Reset(fingerprint); drafts[id] = job;
                    }
                    job.Chain = chain; job.Step = step; job.Activity = activity; job.Station = (string)step["station"];
                    // Drafts for other stations are still kept and updated; only this station's
                    // jobs are listed.
                    if (job.Station == station) jobs.Add(job);
                }
            }
            // Drafts are pruned only for steps missing from the snapshot, so switching stations
            // keeps them.
            foreach (var id in drafts.Keys.Where(id => !live.Contains(id)).ToArray()) drafts.Remove(id);
            Jobs = jobs;
            var selected = Selected(station);
            // Pins the fallback choice so later calls keep returning the same job.
            if (selected != null) selections[station] = selected.Id;
        }
        static JObject ResolveActivity(JObject step, JObject catalog)
        {
            if (step["activity"] is JObject activity) return activity;
            // Straight apostrophes become typographic ones before the title is looked up in
            // legacyTitles.
            string title = ((string)step["title"] ?? "").Replace('\'', '’');
            var name = (string)catalog?["legacyTitles"]?[title];
            // The watering preset switches to the handle variant when the step needs more than
            // zero wood.
            if (name == "watering" && (int?)step["needs"]?["wood"] > 0) name = "watering-handle";
            return name == null ? null : catalog?["presets"]?[name] as JObject;
        }
    }
}
