/*
 * Tick is polled with the current workshop session and collects cooked portions one at a time.
 * Each portion's release time is its share of the job's span from start to ready, and a
 * food-finish command is sent when that time is reached. State is keyed to the account, town and
 * slot and to the job id, and any change resets progress. The Pending flag keeps only one request
 * in flight, and `Message` reports the result or the failure status.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Veldador.Workshop;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Veldador.Game
{
    // Asks the server to release cooked portions one at a time as each
    // portion's share of the cooking time elapses.
    public sealed class CookingAutoCollect
    {
        /// <summary>
        /// `owner` is the account:town:slot key; `batch` is the id of the cooking job being
        /// collected.
        /// </summary>
        string owner, batch;
        float retryAt;
        public bool Pending { get; private set; }
        public string Message { get; private set; }

        static string Owner(WorkshopSession session) =>
            (string)session.Account?["id"] + ":" + session.SelectedTownId + ":" +
            session.SelectedSlot;

        public async Task Tick(WorkshopSession session, bool active)
        {
            string current = active ? Owner(session) : null;
            // Switching account, town or slot, or going inactive, drops any retry delay and
            // message from the previous owner.
            if (owner != current) { owner = current; batch = null; retryAt = 0f; Message = null; }
            if (!active || !session.Ready || session.Provisioning == null) return;
            JObject job = ProvisioningState.CookingJob(session.State);
            if (job == null) return;
            string id = (string)job["id"];
            if (batch != id) { batch = id; retryAt = 0f; Message = null; }
            int total = (int)job["portions"];
            int collected = (int?)job["collected"] ?? 0;
            double started = (double)job["startedAt"];
            // With a start of 100, a ready time of 160 and 3 portions, the next release falls at
            // 120 when none are collected, 140 after one and 160 after two.
            double readyAt = started + ((double)job["readyAt"] - started) *
                (collected + 1) / total;
            // Pending blocks overlapping calls while a command awaits, and retryAt spaces out
            // retries after a failure.
            if (Pending || session.Busy || session.IsWorking || session.Blocked ||
                Time.unscaledTime < retryAt || session.ProvisionNow < readyAt)
                return;
            Pending = true;
            try
            {
                var response = await session.Command(new JObject {
                    ["command"] = "food-finish", ["jobId"] = id, ["perPortion"] = true
                }, "workshop-command");
                // If the owner or job changed while awaiting, the response belongs to stale state
                // and is ignored.
                if (owner != current || Owner(session) != current || batch != id) return;
                // A null response means failure: retry in 5 seconds and show the session status.
                retryAt = response == null ? Time.unscaledTime + 5f : 0f;
                if (response == null) { Message = session.Status; return; }
                var recipe = (session.Provisioning?["food"]?["recipes"] as JArray)
                    ?.FirstOrDefault(r => (string)r["id"] == (string)job["recipe"]);
                string name = recipe == null ? "Prepared food" :
                    FoodPresentation.Name(recipe);
                JObject latest = ProvisioningState.CookingJob(session.State);
                // If the job no longer exists after collection, every portion is treated as
                // collected.
                int done = latest == null ? total : (int?)latest["collected"] ?? 0;
                Message = $"{done} of {total} {name} added to your bag.";
            }
            finally { Pending = false; }
        }
    }
}
