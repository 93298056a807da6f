/*
 * Lets the player raise Guard from the off-hand gem and draws its action-bar slot. Each request is
 * held in a GuardInputBuffer together with the owner key and gem effect it was made for. Dispatch,
 * run by Activate and again every Update, sends the request once all checks pass and the session
 * is not busy. The pending flag blocks new requests until the server command finishes. Cooldown is
 * measured against a clock extrapolated from the server's combat updatedAt stamp, and Draw uses it
 * for the fill, the countdown and the tooltip.
 */
using System;
using System.Linq;
using Veldador.Prototype;
using Veldador.Workshop;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Veldador.Game
{
    [DefaultExecutionOrder(-50)]
    public sealed class GuardAction : MonoBehaviour
    {
        private GameFlow flow;
        private readonly GuardInputBuffer input = new();
        private bool pending;
        private bool requiresCombat;
        private string identity;
        private double observed;
        private float observedAt;
        private MooncraftDescriptions gems;
        /// <summary>
        /// Account id, selected town and slot joined with colons. A request is dropped, or its
        /// reply ignored, when this key changes between queueing and completion.
        /// </summary>
        private string Owner => (string)flow.session.Account?["id"] + ":" + flow.session.SelectedTownId + ":" + flow.session.SelectedSlot;

        private void Awake() => flow = GetComponent<GameFlow>();

        private JObject Socket =>
            ArmorPresentation.Sockets(ArmorPresentation.Equipped(flow.session.State, "offhand")).FirstOrDefault();
        private JObject Guard => flow.session.State?["unityCombat"]?["guard"] as JObject;
        private string Effect => (string)Socket?["moonshard"];
        /// <summary>
        /// Estimated server time. It keeps the last server updatedAt value and the unscaled time it
        /// was first seen, then adds the time elapsed since. For example, updatedAt 100 first seen
        /// at unscaledTime 50 gives 103 at unscaledTime 53.
        /// </summary>
        private double Now
        {
            get
            {
                var id = (string)flow.session.Account?["id"] + ":" + flow.session.SelectedTownId + ":" + flow.session.SelectedSlot;
                var server = (double?)flow.session.State?["unityCombat"]?["updatedAt"] ?? 0;
                // A new owner or a new server stamp resets the baseline, so elapsed time is only
                // counted since the latest snapshot for this owner.
                if (id != identity || server != observed)
                {
                    identity = id;
                    observed = server;
                    observedAt = Time.unscaledTime;
                }
                return observed + Time.unscaledTime - observedAt;
            }
        }
        /// <summary>
        /// Seconds until readyAt, floored at 0. With readyAt 110 and Now 103 it is 7, and a missing
        /// readyAt gives 0.
        /// </summary>
        internal double Remaining => Math.Max(0, ((double?)Guard?["readyAt"] ?? 0) - Now);
        /// <summary>
        /// Share of the cooldown still left, with duration defaulting to 20 and floored at 0.1 to
        /// avoid dividing by zero. Remaining 7 of 20 gives 0.35.
        /// </summary>
        internal float Fraction => Mathf.Clamp01((float)(Remaining / Math.Max(0.1, (double?)Guard?["duration"] ?? 20)));
        private bool InputAllowed =>
            flow.Entered && !flow.Practice
                && !KeeperTravelForm.CombatReturnRequired && !flow.session.Blocked
                && !WildlifeCombat.KeeperDown && !KeeperHud.ModalOpen && !DesktopSettings.IsOpen
                && !TownChat.Typing && !flow.workshop.IsOpen && !flow.player.InputBlocked && !flow.player.IsSwimming
                && GetComponent<WildlifeLootPreview>()?.IsOpen != true;

        /// <summary>
        /// Null means Guard may be used. Otherwise it returns the message for the first failed
        /// check, tested in this order. The cooldown text rounds up, so 7.2 seconds shows as 8s.
        /// </summary>
        private string UnavailableReason
        {
            get
            {
                if (!flow.session.Ready || (int?)flow.session.Wildlife?["combatVersion"] != 1)
                    return "Guard is waiting for combat data from the server.";
                if (!WeaponPresentation.Allowed(Effect))
                    return "Fit a Warden, Vitality, Fortune or Renew gem in your cane or parasol to use Guard.";
                if ((double?)flow.session.State?["health"]?["current"] <= 0)
                    return "Recover before using Guard.";
                if ((string)flow.session.State?["scene"] != "outside")
                    return "Return to the world before using Guard.";
                return Remaining > 0 ? "Guard recovers in " + Math.Ceiling(Remaining) + "s." : null;
            }
        }

        private void Update()
        {
            Dispatch(Application.isFocused);
        }

        private void Notify(string message)
        {
            flow.workshop.mouse.message = message;
        }

        /// <summary>
        /// Queues a Guard request and tries to send it at once. A combat-only request is refused
        /// unless controller combat is active, and that requirement is remembered so Dispatch drops
        /// the request if combat ends before it is sent.
        /// </summary>
        internal void Activate(bool focused, bool combatOnly = false)
        {
            if (!focused || !InputAllowed || pending || input.Waiting) return;
            if (combatOnly && !WildlifeCombat.ControllerCombatActive) return;
            var unavailable = UnavailableReason;
            if (unavailable != null) { Notify(unavailable); return; }
            requiresCombat = combatOnly;
            input.Request(Owner, Effect);
            Notify("Guard queued.");
            Dispatch(focused);
        }

        /// <summary>
        /// Sends the queued request when the window is focused, input is allowed, no reason blocks
        /// it and the session is not working. If the owner or gem changed, or the request became
        /// ineligible, the buffer cancels it and the player is told why. While the session is busy
        /// the request stays queued and is retried on the next Update.
        /// </summary>
        private void Dispatch(bool focused)
        {
            if (!input.Waiting || pending) return;
            if (requiresCombat && !WildlifeCombat.ControllerCombatActive)
            {
                input.Cancel();
                return;
            }
            var unavailable = UnavailableReason;
            var ready = focused && InputAllowed && unavailable == null;
            if (input.Take(Owner, Effect, ready, flow.session.IsWorking))
            {
                SendGuard();
            }
            else if (!input.Waiting)
            {
                Notify(unavailable ?? "Guard cancelled.");
            }
        }

        private void OnDisable()
        {
            input.Cancel();
        }

        /// <summary>
        /// Captures the owner before awaiting so that a reply arriving after the component is
        /// destroyed, or after the account, town or slot changed, neither plays sound nor posts a
        /// message. The finally block clears pending even if the command throws.
        /// </summary>
        private async void SendGuard()
        {
            var owner = Owner;
            pending = true;
            try
            {
                var ok = await flow.session.WildlifeCommand(new JObject { ["command"] = "guard" });
                if (this == null || owner != Owner) return;
                if (ok && Guard != null) CombatAudio.Play(CombatSoundRules.Guard((string)Guard["effect"]), null);
                Notify(ok && Guard != null ? (string)Guard["name"] + " active" : "Guard failed: " + flow.session.Status);
            }
            finally
            {
                pending = false;
            }
        }

        /// <summary>
        /// Draws action-bar slot 6. The fill colour follows the effect of the server's active
        /// guard, falling back to the equipped gem, and uses gold for effects that are not allowed.
        /// The outline follows the equipped gem only.
        /// </summary>
        public void Draw(float width, float height)
        {
            if (!flow.Entered || flow.Practice) return;
            var rect = ActionBarLayout.Slot(width, height, 6);
            gems ??= new MooncraftDescriptions();
            HudArt.Frame(rect, "action");
            var colorEffect = Effect;
            var displayed = (string)Guard?["effect"] ?? colorEffect;
            ActionCooldownVisual.DrawFill(rect, Fraction, WeaponPresentation.Allowed(displayed)
                ? gems.Color(displayed) : ActionCooldownVisual.Gold);
            var icon = HudArt.Texture("guard");
            if (icon) GUI.DrawTexture(new Rect(rect.x + 5, rect.y + 5, rect.width - 10, rect.height - 10), icon, ScaleMode.ScaleToFit);
            if (WeaponPresentation.Allowed(colorEffect)) MooncraftTheme.Box(new Rect(rect.x + 4, rect.y + 4, 44, 44), Color.clear,
                gems.Color(colorEffect), 7);
            var remaining = Remaining;
            ActionCooldownVisual.DrawCountdown(rect, remaining);
            GUI.Label(new Rect(rect.x + 3, rect.y + 2, 15, 15), ActionPreferences.Label(HudBinding.Guard), HudArt.Label(10, false, true, TextAnchor.MiddleCenter));
            if (ActionBarTooltip.Hovered(rect))
            {
                var rules = GuardPresentation.Rules["effects"]?[colorEffect ?? ""];
                // Gem rank is clamped to 1 to 4 and turned into an array index 0 to 3, so rank 7
                // reads index 3 and a missing rank reads index 0.
                var rank = Mathf.Clamp((int?)Socket?["rank"] ?? 1, 1, 4) - 1;
                var description = "Fit a Guard gem to your off-hand.";
                if (rules != null)
                {
                    var second = rules["seconds"][rank];
                    // Fortune and any other effect fall to the default branch and show the
                    // reduction figures.
                    description = colorEffect switch
                    {
                        "renewal" => string.Format("Restore {0}% health over {1} seconds\nHealing only; no added damage reduction",
                            rules["healing"][rank], second),
                        "warding" => string.Format("Reduce the next hit by {0}%\nLasts {1} seconds", rules["reduction"][rank], second),
                        "vitality" => string.Format("Protection budget: {0}% max health\nLasts {1} seconds", rules["buffer"][rank], second),
                        _ => string.Format("Reduce the next hit by {0}%\nLasts {1} seconds", rules["reduction"][rank], second)
                    };
                }
                if (rules != null && colorEffect != "renewal") description += "\nCombined protection capped at 60%";
                ActionBarTooltip.Draw(rect, width, icon, (string)rules?["name"] ?? "Guard", description,
                    rules == null ? null : colorEffect);
            }
        }
    }

    /// <summary>Holds one queued Guard request until it is sent or dropped.</summary>
    public sealed class GuardInputBuffer
    {
        private string owner;
        private string effect;
        public bool Waiting { get; private set; }

        public bool Request(string currentOwner, string currentEffect)
        {
            if (Waiting) return false;
            owner = currentOwner;
            effect = currentEffect;
            return Waiting = true;
        }

        public bool Take(string currentOwner, string currentEffect, bool eligible, bool busy)
        {
            if (!Waiting) return false;
            if (!eligible || owner != currentOwner || effect != currentEffect)
            {
                Cancel();
                return false;
            }
            if (busy) return false;
            Cancel();
            return true;
        }

        public void Cancel() => Waiting = false;
    }
}
