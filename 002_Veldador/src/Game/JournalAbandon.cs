/*
 * Runs the inline quest-abandon flow in the journal. Draw shows an abandon control, swaps it for a
 * confirm or cancel choice, and on confirmation starts Submit, which sends an abandon command to
 * the server. State is kept for the selected quest only, and drawing a different quest resets it.
 * viewVersion lets a late server response tell whether its view has since been reset. The
 * submitting flag disables the controls and shows a progress line until the command finishes.
 */
using System;
using Veldador.Workshop;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Veldador.Game
{
    /// <summary>Owns inline abandonment between quest selection and server command.</summary>
    sealed class JournalAbandon
    {
        string selected; bool confirming, submitting; string status = ""; int viewVersion;
        internal bool Confirming { get { return confirming; } }
        internal bool CancelConfirmation() {
            if (!confirming) return false;
            confirming = false; return true;
        }
        /// <summary>Clears confirmation and status when the selected quest changes.</summary>
        public void Reset()
        {
            selected = null;
            status = "";
            confirming = false;
            ++viewVersion;
        }
        /// <summary>True while the quest is neither complete nor abandoned.</summary>
        internal static bool CanAbandon(JObject chain) { var p=chain["progress"] as JObject; return p!=null && (bool?)p["complete"]!=true && (bool?)p["abandoned"]!=true; }
        /// <summary>Draws the abandon control, its confirmation and status.</summary>
        public void Draw(JObject chain, GameFlow flow, HudSnapshot model)
        {
            string id = JournalEntries.Key(chain);
            if (selected != id) { Reset(); selected = id; }
            if (flow.Practice || !CanAbandon(chain)) return;

            QuestPanelStyle.Divider();
            // Controls are disabled while a submission is in flight or the session is busy or
            // blocked. The previous GUI.enabled is restored afterwards.
            bool enabled=GUI.enabled; GUI.enabled &= !submitting && !flow.session.IsWorking && !flow.session.Blocked;
            if (!confirming)
            { if (QuestTrackingControls.Journal(chain, model)) confirming=true; }
            else {
                // A result of 1 cancels the prompt and 2 confirms it; any other value keeps the
                // prompt open.
                int choice = QuestJournalFooter.Confirmation();
                if (choice == 1) confirming = false;
                // Submit is started without being awaited; the submitting flag keeps the controls
                // locked until it completes.
                if (choice == 2) Submit(chain, flow, model);
            }
            GUI.enabled = enabled;
            if (submitting) GUILayout.Label("Abandoning quest…", Veldador.UI.DialogTheme.Small);
            else if (!string.IsNullOrEmpty(status)) GUILayout.Label(status, Veldador.UI.DialogTheme.Small);
            else if (flow.session.Blocked) GUILayout.Label(flow.session.Status, Veldador.UI.DialogTheme.Small);
        }
        /// <summary>Sends abandon and refreshes a server-confirmed response.</summary>
        async System.Threading.Tasks.Task Submit(JObject chain, GameFlow flow, HudSnapshot model)
        {
            var session = flow.session;
            if (submitting || session.IsWorking || session.Blocked || !CanAbandon(chain)) return;
            submitting=true; status = "";
            string slot=session.SelectedSlot, town=session.SelectedTownId;
            JObject account=session.Account; int version=viewVersion;
            try
            {
                // progressRevision falls back to 0 when the chain carries none.
                var response=await session.Command(new JObject { ["command"]="abandon",
                    ["chainId"]=chain["id"], ["progressRevision"]=(int?)chain["progress"]?["revision"]??0 }, "quest-command");
                // If the account, slot or town changed during the wait, the response is dropped
                // without touching the model or the status.
                if (session.Account!=account || session.SelectedSlot!=slot || session.SelectedTownId!=town) return;
                if (response != null) {
                    model.UntrackQuest(JournalEntries.Key(chain));
                    model.Refresh(session);
                }
                // Status is written only if no Reset has happened since the command was sent, so a
                // response never lands on another quest's view.
                if (version==viewVersion)
                {
                    status = response != null ? "Quest abandoned." : session.Status; confirming=false;
                }
            }
            finally { submitting=false; }
        }
    }
}
