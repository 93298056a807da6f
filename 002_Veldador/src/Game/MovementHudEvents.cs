using Veldador.Prototype;
using System;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Veldador.Game
{
/// <summary>Detects HUD movement input without mutating the global Input System's bounded event buffer.</summary>
internal static class MovementHudEvents
{
    internal static bool Skip(Event input, bool interactiveUi)
    {
        // Returning true means the event is held back from the HUD; interactive UI gets every
        // event.
        if (interactiveUi || input == null) return false;
        if (input.type == EventType.Layout) return true;
        if ((input.type != EventType.KeyDown && input.type != EventType.KeyUp) || input.alt || input.command) return false;
        // IMGUI may deliver a control character separately from the key code; never forward that character into Menu.
        if (input.keyCode == KeyCode.None && input.character != '\0' && !input.control) return true;
        Key key;
        if (input.keyCode == KeyCode.LeftControl) key = Key.LeftCtrl;
        else if (input.keyCode == KeyCode.RightControl) key = Key.RightCtrl;
        else if (!Enum.TryParse(input.keyCode.ToString(), true, out key)) return false;
        // Control combined with any other key is a shortcut rather than movement.
        if (input.control && key != Key.LeftCtrl && key != Key.RightCtrl) return false;
        // Bindings 0 through 8 are checked, so a new MoveBinding value past 8 would not be
        // filtered.
        for (int binding = 0; binding <= 8; binding++) if (ControlPreferences.Get((MoveBinding)binding) == key) return true;
        return false;
    }
}
}
