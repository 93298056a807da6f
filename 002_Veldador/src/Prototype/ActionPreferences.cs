/*
 * Stores the key bound to each HUD action in PlayerPrefs under the prefix plus the action's enum
 * name, and falls back to a defaults table indexed by the action's integer value. Every read first
 * runs a one-time migration of the two food bindings. Rebind refuses keys that ControlPreferences
 * disallows or that any movement binding or either control preset already uses. It then gives the
 * action's old key to whichever other action held the new key, so bindings swap instead of being
 * shared.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace Veldador.Prototype
{
    public static class ActionPreferences
    {
        private const string Prefix = "Veldador.Actions.v1.";
        private const string FoodOrder = "Veldador.Actions.foodOrder.v2";
        /// <summary>
        /// Indexed by (int)HudBinding, so the order of entries must match the enum's values; Uses
        /// also treats its length as the number of actions.
        /// </summary>
        private static readonly Key[] Defaults =
        {
            Key.M, Key.B, Key.Digit2, Key.Digit1, Key.Digit3,
            Key.C, Key.J, Key.Digit5, Key.Digit4, Key.G, Key.Digit7, Key.Digit6, Key.Digit8
        };

        /// <summary>
        /// Runs once per install, guarded by the FoodOrder flag. If Filet and StirFry still read
        /// Digit1 and Digit2, stored or unset, they are swapped to Digit2 and Digit1. Any other
        /// pair is written back unchanged, and the flag is set.
        /// </summary>
        private static void MigrateFoodOrder()
        {
            if (PlayerPrefs.HasKey(FoodOrder)) return;
            Key filet = (Key)PlayerPrefs.GetInt(Prefix + HudBinding.Filet, (int)Key.Digit1);
            Key stir = (Key)PlayerPrefs.GetInt(Prefix + HudBinding.StirFry, (int)Key.Digit2);
            if (filet == Key.Digit1 && stir == Key.Digit2) { filet = Key.Digit2; stir = Key.Digit1; }
            PlayerPrefs.SetInt(Prefix + HudBinding.Filet, (int)filet);
            PlayerPrefs.SetInt(Prefix + HudBinding.StirFry, (int)stir);
            PlayerPrefs.SetInt(FoodOrder, 1);
            PlayerPrefs.Save();
        }

        public static Key Get(HudBinding action)
        {
            MigrateFoodOrder();
            // Enum concatenation yields the action name, so keys read like the prefix followed by
            // the action name; unset keys fall back to the default.
            Key key = (Key)PlayerPrefs.GetInt(Prefix + action, (int)Defaults[(int)action]);
            // A stored key that is no longer allowed reports the default but is not rewritten in
            // PlayerPrefs.
            return ControlPreferences.Allowed(key) ? key : Defaults[(int)action];
        }

        /// <summary>
        /// Strips the Digit prefix for display, so Key.Digit3 shows as "3" while Key.M stays "M".
        /// </summary>
        public static string Label(HudBinding action) => Get(action).ToString().Replace("Digit", "");

        public static bool Uses(Key key)
        {
            for (int i = 0; i < Defaults.Length; i++) if (Get((HudBinding)i) == key) return true;
            return false;
        }

        public static bool Rebind(HudBinding action, Key key)
        {
            if (!ControlPreferences.Allowed(key)) return false;
            foreach (MoveBinding moveAction in System.Enum.GetValues(typeof(MoveBinding)))
                if (ControlPreferences.Get(moveAction) == key) return false;
            if (System.Array.IndexOf(ControlPreferences.Preset(false), key) >= 0 ||
                System.Array.IndexOf(ControlPreferences.Preset(true), key) >= 0) return false;
            // Captured before the swap loop, because that loop writes this old key onto the action
            // that held the new key.
            Key previous = Get(action);
            // Swap so no action becomes unbound or shares a key implicitly.
            for (int i = 0; i < Defaults.Length; i++)
                if (i != (int)action && Get((HudBinding)i) == key)
                    PlayerPrefs.SetInt(Prefix + (HudBinding)i, (int)previous);
            PlayerPrefs.SetInt(Prefix + action, (int)key);
            PlayerPrefs.Save();
            return true;
        }
    }
}
