/*
 * Turns controller and keyboard input into panel actions while the player is in town and Settings
 * is closed. Controller quest handling has first claim and ends the frame when it acts. A
 * controller cancel then closes every open window together. Otherwise at most one keyboard binding
 * toggles a HUD panel per frame, and never while chat typing, the workshop or a loot preview is
 * open.
 */
using Veldador.Prototype;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Veldador.Game
{
    /// <summary>Keyboard and controller shortcuts for the gameplay panels.</summary>
    [DefaultExecutionOrder(-300)]
    public sealed class GameplayHotkeys : MonoBehaviour
    {
        /// <summary>
        /// Frame on which controller input last closed windows; -1 until that first happens.
        /// </summary>
        public static int WindowEscapeFrame { get; private set; } = -1;
        GameFlow flow;
        KeeperHud hud;

        void Awake()
        {
            flow = GetComponent<GameFlow>();
            hud = GetComponent<KeeperHud>();
        }

        void Update()
        {
            // Read before the focus check; a missing keyboard stops only the keyboard shortcuts,
            // not the controller handling above them.
            var keyboard = Keyboard.current;
            if (!Application.isFocused || !flow.Entered)
                return;
            // A controller could otherwise close and move behind Settings.
            if (DesktopSettings.IsOpen) return;
            if (hud.PollControllerQuests()) { WindowEscapeFrame = Time.frameCount; return; }
            var preview = flow.GetComponent<WildlifeLootPreview>();
            // Cancel closes every open window at once.
            if (ControllerInput.CancelPressed)
            {
                if (KeeperHud.ModalOpen || flow.workshop.IsOpen || TownChat.Visible
                    || (preview != null && preview.IsOpen))
                { WindowEscapeFrame = Time.frameCount; hud.ClosePanels();
                  flow.workshop.Close();
                  flow.GetComponent<TownChat>()?.Close();
                  preview?.Close(); }
                return;
            }

            if (keyboard == null)
                return;
            if (TownChat.Typing || flow.workshop.IsOpen
                || (preview != null && preview.IsOpen)) return;
            // With a modal open, shortcuts still work only on a shortcut panel and when no IMGUI
            // control holds keyboard focus.
            if (KeeperHud.ModalOpen
                && (!hud.ShortcutPanel
                    || GUIUtility.keyboardControl != 0)) return;
            if (Pressed(keyboard, HudBinding.Map)) hud.TogglePanel("Town map");
            else if (Pressed(keyboard, HudBinding.Inventory))
                hud.TogglePanel("Inventory");
            else if (Pressed(keyboard, HudBinding.GemBag))
                hud.TogglePanel("Gems");
            else if (Pressed(keyboard, HudBinding.Character))
                hud.TogglePanel("Your Keeper");
            else if (Pressed(keyboard, HudBinding.Journal))
                hud.TogglePanel("Story journal");
        }

        /// <summary>
        /// Looks up the key the player bound to the action and checks for a press on this frame.
        /// </summary>
        static bool Pressed(Keyboard keyboard, HudBinding action) =>
            keyboard[ActionPreferences.Get(action)].wasPressedThisFrame;
    }
}
