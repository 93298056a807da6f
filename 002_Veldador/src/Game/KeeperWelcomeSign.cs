/*
 * Rewrites arrival-scenery road signs reading "WELCOME BACK" to greet the selected Keeper by name,
 * and restores their text when no name applies. Bind restores the previous backdrop's signs before
 * scanning a new one. SetName refreshes the signs only when the name actually changes.
 */
using Veldador.FullTown;
using UnityEngine;

namespace Veldador.Game
{
    /// <summary>Account-scoped personalization for modular arrival scenery.</summary>
    public sealed class KeeperWelcomeSign
    {
        /// <summary>
        /// Each entry keeps the sign's original text so it can be restored.
        /// </summary>
        readonly System.Collections.Generic.List<(EditableRoadSign sign, string baseText)> targets
            = new System.Collections.Generic.List<(EditableRoadSign sign, string baseText)>();
        string keeperName;

        public void Bind(GameObject backdrop)
        {
            // Puts back the original text on the old backdrop before forgetting it.
            foreach ((EditableRoadSign sign, string baseText) in targets) { Apply(sign, baseText); }
            targets.Clear();
            if (backdrop == null) { return; }
            foreach (EditableRoadSign sign in backdrop.GetComponentsInChildren<EditableRoadSign>(true))
            {
                // Matching trims and ignores case, so " welcome back " qualifies; the untrimmed
                // original is the text saved.
                if (string.Equals(sign.signText?.Trim(), "WELCOME BACK", System.StringComparison.OrdinalIgnoreCase))
                { targets.Add((sign, sign.signText)); }
            }
            Refresh();
        }

        public void ShowSelection(Workshop.WorkshopSession session, bool choosingKeeper)
        {
            // A name shows only while choosing a Keeper on a ready, idle, unblocked session that
            // is not choosing a town.
            bool welcome = choosingKeeper && session != null && session.Account != null
                && session.Ready && !session.IsWorking && !session.Blocked && !session.ChoosingTown;
            SetName(welcome ? (string)session.State?["characterName"] : null);
        }
        public void Clear() { SetName(null); }
        void SetName(string name)
        {
            // Blank or whitespace names count as no name; others are trimmed before comparison.
            name = string.IsNullOrWhiteSpace(name) ? null : name.Trim();
            if (keeperName == name) { return; }
            keeperName = name;
            Refresh();
        }
        void Refresh()
        {
            foreach ((EditableRoadSign sign, string baseText) in targets)
            {
                Apply(sign, keeperName == null ? baseText : "Welcome Back " + keeperName);
            }
        }
        static void Apply(EditableRoadSign sign, string text)
        {
            // Unchanged text skips the sign's Refresh.
            if (sign == null || sign.signText == text) { return; }
            sign.signText = text;
            sign.Refresh();
        }
    }
}
