using UnityEngine;

namespace Veldador.Game {
// Gold is the neutral default; each known effect supplies its own hue.
internal static class CombatEffectPalette {
    internal static Color Color(string effect) {
        switch (effect) {
            // "vitality" and "crit" share one red; any unknown or null effect gets gold.
            case "renewal": return new Color32(205, 110, 255, 255);
            case "vitality": case "crit": return new Color32(255, 80, 100, 255);
            case "fortune": return new Color32(235, 193, 89, 255);
            case "warding": return new Color32(130, 205, 255, 255);
            default: return ActionCooldownVisual.Gold;
        }
    }
}
}
