/*
 * Draws the workshop panel for one socket of an armor piece or weapon and turns button presses
 * into commands passed to the caller's callback. Draw shows the item and socket line, then takes
 * one of three paths: an unfitted socket only shows a note, a socket holding a known gem offers
 * remove and upgrade (plus replace on weapons), and an empty socket or replace mode falls through
 * to DrawShards for picking and inserting a gem. The picked effect, rank, replace flag and the
 * socket being shown are fields, so they persist across the repeated IMGUI calls until Reset
 * clears them.
 */
using System;
using System.Linq;
using Veldador.Game;
using Veldador.Prototype;
using Veldador.UI;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Veldador.Workshop
{
    internal sealed class OccultSocketActions
    {
        readonly MooncraftDescriptions data;
        readonly MooncraftInventoryPicker picker = new MooncraftInventoryPicker();
        /// <summary>
        /// Selected gem effect name; together with rank it forms the picker key through
        /// MooncraftCombination.Key.
        /// </summary>
        string chosen;
        /// <summary>
        /// Last initialEffect received by Draw, so a caller-supplied effect is adopted once and
        /// later picks by the user are not overwritten every frame.
        /// </summary>
        string previousEffect;
        int rank = 1;
        GUIStyle actionStyle, primaryStyle;
        /// <summary>
        /// True while an existing weapon gem is being replaced, which sends Draw down the picker
        /// path even though the socket holds a gem.
        /// </summary>
        bool replacing;
        /// <summary>
        /// Item id and socket index of the socket last drawn; a change cancels replace mode.
        /// </summary>
        string selectedSocket;

        internal OccultSocketActions(MooncraftDescriptions definitions)
        {
            data = definitions;
        }
        internal void Reset() { chosen = previousEffect = null; selectedSocket = null; rank = 1; replacing = false; }
        /// <summary>
        /// Built on first use and cached; the object initializer runs only when a new style is
        /// created.
        /// </summary>
        GUIStyle ActionStyle =>
            actionStyle = actionStyle ?? new GUIStyle(MooncraftTheme.Surface(DialogTheme.Raised, DialogTheme.Gold))
            { fontSize = 17, fontStyle = FontStyle.Bold };
        GUIStyle PrimaryStyle =>
            primaryStyle = primaryStyle ?? new GUIStyle(MooncraftTheme.Surface(DialogTheme.Gold, DialogTheme.Gold))
            { fontSize = 17, fontStyle = FontStyle.Bold };
        internal void Draw(Rect rect,
            global::Veldador.Game.ArmorPresentation.Item item, int index, JObject state,
            string initialEffect, Action<string, JObject> command)
        {
            // Only a changed initialEffect resets the selection and rank; passing the same value
            // each frame keeps whatever the user picked.
            if (previousEffect != initialEffect) { previousEffect = initialEffect; chosen = initialEffect; rank = 1; }
            bool weapon = WeaponPresentation.IsWeapon(item.Data);
            // For example item "vest7" at index 1 gives "vest7:1"; moving to index 2 gives a new
            // identity and turns replace mode off.
            string identity = item.Id + ":" + index;
            if (selectedSocket != identity) { selectedSocket = identity; replacing = false; }
            // Falls back to "warding" when nothing is chosen, the name has no entry in Effects, or
            // a weapon does not allow the effect; the null test comes first so Effects is never
            // indexed with null.
            if (chosen == null || data.Effects[chosen] == null || (weapon && !WeaponPresentation.Allowed(chosen))) chosen = "warding";
            using (new GUI.GroupScope(rect))
            {
                float width = rect.width;
                MooncraftTheme.Text(new Rect(0f, 0f, width, 32f), item.Name, 20,
                    ArmorQualityStyle.Text(item.Data), bold: true);
                string[] labels = WorkshopSockets.Labels(item.Slot, state);
                JObject socket = WorkshopSockets.Socket(item.Data, index);
                string filled = (string)socket?["moonshard"];
                // A socket naming an effect missing from Effects counts as empty, so it gets the
                // picker instead of the remove and upgrade buttons.
                bool hasGem = !string.IsNullOrEmpty(filled) && data.Effects[filled] != null;
                MooncraftTheme.Text(new Rect(0f, 38f, width, 40f),
                    labels[index] + " · " + (socket == null ? "Not fitted" : hasGem
                        ? MooncraftCombination.Label(data, MooncraftCombination.Key(filled, (int?)socket["rank"] ?? 1))
                        : "Empty socket"), 16);
                // Unfitted sockets get no actions here and return before any command payload is
                // built.
                if (socket == null)
                {
                    MooncraftTheme.Text(new Rect(0f, 91f, width, 64f),
                        "Visit the Tailoring table to fit this socket. Then return here to insert a gem.", 17);
                    return;
                }
                // Shared base payload for every command from this socket; the upgrade and insert
                // paths add fields to it before sending.
                JObject payload = new JObject { ["armorId"] = item.Id, ["socketIndex"] = index };
                if (hasGem && !replacing)
                {
                    // A missing rank is read as 1 and the result is held within 1..MaxRank.
                    int current = Mathf.Clamp((int?)socket["rank"] ?? 1, 1, data.MaxRank);
                    // For weapons the effect text loses its first line and the remaining lines are
                    // joined with " · ".
                    MooncraftTheme.Text(new Rect(0f, 84f, width, 46f), weapon
                        ? string.Join(" · ", WeaponPresentation.Effect(socket,
                            GuardPresentation.IsOffhand(item.Data)).Split('\n').Skip(1))
                        : data.Description(filled, current), 17, data.Color(filled));
                    // Two equal columns with an 8 px gap, e.g. width 408 gives half 200 and the
                    // right column starts at 208.
                    float half = (width - 8f) / 2f;
                    // If coins are missing the nullable comparison is false, so the remove button
                    // is disabled.
                    if (ActionButton(new Rect(0f, 134f, half, 70f),
                        $"Remove gem\n{data.Catalog["extractCoins"]} coins", (int?)state["coins"] >= (int)data.Catalog["extractCoins"]))
                        command("moon-extract", payload);
                    // Cost is read from combineCosts under "1-" plus the current rank, e.g. rank 2
                    // reads "1-2"; a missing entry costs 0.
                    int cost = (int?)data.Catalog["combineCosts"]?["1-" + current] ?? 0;
                    // An effect with a baseEffect field is a hybrid and cannot be upgraded from
                    // this panel.
                    bool componentHybrid = data.Effects[filled]?["baseEffect"] != null;
                    // Upgrade needs every check: not hybrid, enough coins, below MaxRank, rank
                    // policy allows the next rank, at least one Rank 1 gem of the same effect in
                    // stock, and weapons only for allowed effects.
                    bool reinforced = !componentHybrid && (int?)state["coins"] >= cost && current < data.MaxRank
                        && GemRankPolicy.Allowed(state, data, MooncraftCombination.Key(filled, current + 1))
                        && WorkshopSockets.Stock(state, filled, 1) > 0
                        && (!weapon || WeaponPresentation.Allowed(filled));
                    if (ActionButton(new Rect(half + 8f, 134f, half, 70f),
                        componentHybrid ? "Upgrade in Shardcraft"
                        : current == data.MaxRank ? $"Gem fully upgraded\nRank {data.MaxRank}"
                        : $"Upgrade gem\nRank {current} → {current + 1} · {cost} coins",
                        reinforced, true))
                    {
                        payload["craftVersion"] = 2;
                        command("moon-reinforce", payload);
                    }
                    // WorkshopRequirements.Missing returns an empty string when the requirement is
                    // met, which the Length tests below depend on.
                    string extractMissing = WorkshopRequirements.Missing(state,
                        new JObject { ["coins"] = data.Catalog["extractCoins"] });
                    MooncraftTheme.Text(new Rect(0f, 214f, half, 88f), extractMissing.Length > 0 ? extractMissing
                        : "Returns the gem to your bag. Keeps its current rank.", 15,
                        extractMissing.Length > 0 ? WorkshopRequirements.MissingColor : DialogTheme.Text);
                    string reinforceMissing = WorkshopRequirements.Missing(state,
                        new JObject { ["coins"] = cost });
                    // A rank-policy block replaces the coin message instead of adding to it; a
                    // stock shortage is then appended on a new line.
                    if (!GemRankPolicy.Allowed(state, data, MooncraftCombination.Key(filled, current + 1)))
                        reinforceMissing = GemRankPolicy.Requirement(data, MooncraftCombination.Key(filled, current + 1));
                    if (WorkshopSockets.Stock(state, filled, 1) < 1)
                        reinforceMissing += (reinforceMissing.Length > 0 ? "\n" : "")
                            + "Need 1 more " + data.Name(filled) + " Rank 1 gem";
                    // The red colour applies only when an upgrade is possible in principle and
                    // something is missing; hybrid and max-rank notes stay in normal text.
                    MooncraftTheme.Text(new Rect(half + 8f, 214f, half, 88f), componentHybrid
                        ? "Remove this hybrid, then add a component stone in Shardcraft."
                        : current == data.MaxRank
                        ? "This gem is already at maximum rank."
                        : reinforceMissing.Length > 0 ? reinforceMissing :
                        $"Uses 1 {data.Name(filled)} Rank 1 gem.\nYou own {WorkshopSockets.Stock(state, filled, 1)}.", 15,
                        !componentHybrid && current < data.MaxRank && reinforceMissing.Length > 0
                        ? WorkshopRequirements.MissingColor : DialogTheme.Text);
                    // Replace is only offered on weapons; the && stops the button from being drawn
                    // for armor. Setting replacing makes the next Draw show the picker.
                    if (weapon && ActionButton(new Rect(0f, 316f, width, 48f),
                        "Replace gem · Destroys the old gem", true)) replacing = true;
                    return;
                }
                // Reached for an empty socket or while replacing a gem.
                DrawShards(width, state, payload, command, weapon,
                    GuardPresentation.IsOffhand(item.Data));
            }
        }

        void DrawShards(float width, JObject state, JObject payload, Action<string, JObject> command,
            bool weapon, bool offhand)
        {
            // The picker returns a combined key only when the user picks something, otherwise
            // null, so the current choice stays.
            string picked = picker.Draw(
                new Rect(0f, 82f, width, 202f), state, data,
                MooncraftCombination.Key(chosen, rank), weapon, offhand);
            if (picked != null)
            {
                chosen = MooncraftCombination.Effect(picked);
                rank = MooncraftCombination.Rank(picked);
            }
            bool allowedRank = GemRankPolicy.Allowed(state, data,
                MooncraftCombination.Key(chosen, rank));
            // Available needs both the rank policy and stock of that exact effect and rank.
            bool available = allowedRank && WorkshopSockets.Stock(state, chosen, rank) > 0;
            // Message priority: rank requirement, then missing stock, then the replace warning,
            // then offhand Guard text, then weapon text, then the armor limit note with the gem
            // description.
            string copy = !allowedRank ? GemRankPolicy.Requirement(data,
                MooncraftCombination.Key(chosen, rank))
                : !available ? "Need 1 more " + MooncraftCombination.Label(data,
                    MooncraftCombination.Key(chosen, rank)) + " gem"
                : replacing ? "The old gem will be destroyed. Remove it first to keep it."
                : offhand
                    ? "The four base gems power Guard. Activate it with "
                        + ActionPreferences.Label(HudBinding.Guard) + " during combat."
                    : weapon ? "Only base gems fit weapons. Use the knife ability for its named effect."
                    : "Max 3 of each nature across armor; hybrids count as both. " + data.Description(chosen, rank);
            MooncraftTheme.Text(new Rect(0f, 294f, width, 48f), copy,
                15, available ? DialogTheme.Text : WorkshopRequirements.MissingColor);
            string prefix = replacing ? "Replace with " : "Insert ";
            // Pressing sends moon-set with the chosen effect and rank and leaves replace mode; a
            // disabled button cannot be pressed.
            if (ActionButton(new Rect(0f, 348f, width, 46f),
                prefix + MooncraftCombination.Label(data, MooncraftCombination.Key(chosen, rank)) + (replacing ? "" : " · Free"), available, true))
            { payload["effect"] = chosen; payload["rank"] = rank; command("moon-set", payload); replacing = false; }
        }

        /// <summary>
        /// GUI.enabled is ANDed with allowed for this one button and restored after, so an already
        /// disabled GUI stays disabled; the gold primary style is used only when the button is also
        /// allowed.
        /// </summary>
        bool ActionButton(Rect rect, string text, bool allowed, bool primary = false)
        {
            PrimaryStyle.normal.textColor = DialogTheme.Base;
            bool on = GUI.enabled;
            GUI.enabled &= allowed;
            bool pressed = WorkshopControllerGui.Button(rect, text,
                primary && allowed ? PrimaryStyle : ActionStyle);
            GUI.enabled = on;
            return pressed;
        }
    }
}
