// Unity stand-in: the player host's side of input (InputHost): it sets device state, rolls the per-frame flags and feeds IMGUI events.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;

namespace UnityEngine.InputSystem
{
    internal static class InputHost
    {
        // Control changes since the last frame began, in order; actions hear of them at the next BeginFrame.
        static readonly List<(InputControl control, bool pressed)> changes = new List<(InputControl, bool)>();
        static Vector2 lastPosition, pendingScroll;

        static Keyboard Keys => Keyboard.current;
        static Mouse Pointer => Mouse.current;

        // The pointer in IMGUI screen space: pixels from the top left.
        internal static Vector2 GuiPointer
        {
            get { var p = Pointer.position.value; return new Vector2(p.x, Screen.height - p.y); }
        }

        internal static EventModifiers Modifiers =>
            (Keys[Key.LeftShift].isPressed || Keys[Key.RightShift].isPressed ? EventModifiers.Shift : EventModifiers.None)
            | (Keys[Key.LeftCtrl].isPressed || Keys[Key.RightCtrl].isPressed ? EventModifiers.Control : EventModifiers.None);

        internal static void BeginFrame()
        {
            var devices = new List<InputDevice> { Keys, Pointer };
            if (Gamepad.current != null) devices.Add(Gamepad.current);
            foreach (var device in devices)
            {
                device.wasUpdatedThisFrame = changes.Any(c => c.control.device == device);
                foreach (var control in device.allControls) if (control is ButtonControl button) button.Roll();
            }
            Pointer.delta.value = Pointer.position.value - lastPosition;
            lastPosition = Pointer.position.value;
            Pointer.scroll.value = pendingScroll;
            pendingScroll = Vector2.zero;
            var happened = changes.ToList();
            changes.Clear();
            foreach (var (control, pressed) in happened)
                foreach (var action in InputAction.Enabled.ToList()) action.Notify(control, pressed);
        }

        internal static void SetKey(Key key, bool down)
        {
            var control = Keys[key];
            if (!control.Set(down)) return;
            changes.Add((control, down));
            if (Keys.anyKey.Set(Keys.allKeys.Any(k => k.isPressed))) changes.Add((Keys.anyKey, Keys.anyKey.isPressed));
            GuiHost.Enqueue(new Event(down ? EventType.KeyDown : EventType.KeyUp, GuiPointer, Modifiers)
            {
                keyCode = ToKeyCode(key),
                character = down ? ToCharacter(key) : '\0'
            });
        }

        /// <summary>
        /// Only these seven keys get a KeyCode here; every other key, letters and Space included,
        /// gives KeyCode.None in its IMGUI event, whereas Unity fills in the key's own code.
        /// </summary>
        static KeyCode ToKeyCode(Key key)
        {
            switch (key)
            {
                case Key.Enter: return KeyCode.Return;
                case Key.NumpadEnter: return KeyCode.KeypadEnter;
                case Key.Escape: return KeyCode.Escape;
                case Key.LeftArrow: return KeyCode.LeftArrow;
                case Key.RightArrow: return KeyCode.RightArrow;
                case Key.LeftCtrl: return KeyCode.LeftControl;
                case Key.RightCtrl: return KeyCode.RightControl;
                default: return KeyCode.None;
            }
        }

        /// <summary>
        /// Shift changes only letters here, so Shift with a digit still types the digit; in Unity
        /// the typed character follows the keyboard layout, giving a symbol there instead.
        /// </summary>
        static char ToCharacter(Key key)
        {
            if (key >= Key.A && key <= Key.Z)
            {
                char c = (char)('a' + (key - Key.A));
                return (Modifiers & EventModifiers.Shift) != 0 ? char.ToUpperInvariant(c) : c;
            }
            if (key >= Key.Digit1 && key <= Key.Digit9) return (char)('1' + (key - Key.Digit1));
            if (key == Key.Digit0) return '0';
            return key == Key.Space ? ' ' : '\0';
        }

        internal static void SetButton(GamepadButton button, bool down)
        {
            if (Gamepad.current == null) Gamepad.current = new Gamepad();
            var control = Gamepad.current[button];
            if (control.Set(down)) changes.Add((control, down));
        }

        internal static void SetStick(bool right, Vector2 value)
        {
            if (Gamepad.current == null) Gamepad.current = new Gamepad();
            var stick = right ? Gamepad.current.rightStick : Gamepad.current.leftStick;
            if (stick.value == value) return;
            stick.value = value;
            changes.Add((stick, true));
        }

        // position is in Input System space: pixels from the bottom left.
        internal static void SetMouse(Vector2 position, bool left, bool right)
        {
            var mouse = Pointer;
            Vector2 before = GuiPointer;
            bool held = mouse.leftButton.isPressed || mouse.rightButton.isPressed;
            if (mouse.position.value != position)
            {
                mouse.position.value = position;
                changes.Add((mouse.position, true));
                if (held)
                    GuiHost.Enqueue(new Event(EventType.MouseDrag, GuiPointer, Modifiers)
                    {
                        button = mouse.leftButton.isPressed ? 0 : 1,
                        delta = GuiPointer - before
                    });
            }
            Press(mouse.leftButton, left, 0);
            Press(mouse.rightButton, right, 1);
        }

        static void Press(ButtonControl control, bool down, int button)
        {
            if (!control.Set(down)) return;
            changes.Add((control, down));
            GuiHost.Enqueue(new Event(down ? EventType.MouseDown : EventType.MouseUp, GuiPointer, Modifiers) { button = button });
        }

        // y is in notches, as the Input System reports them by default (1 a notch, positive away from the user); IMGUI gets 3 lines a notch, positive towards the user.
        internal static void SetScroll(float y)
        {
            pendingScroll += new Vector2(0f, y);
            changes.Add((Pointer.scroll, true));
            GuiHost.Enqueue(new Event(EventType.ScrollWheel, GuiPointer, Modifiers) { delta = new Vector2(0f, -y * 3f) });
        }

        // A left click at a point in IMGUI screen space, for GuiHost.Click and GuiHost.Type.
        internal static void ClickAt(Vector2 guiPoint)
        {
            var position = new Vector2(guiPoint.x, Screen.height - guiPoint.y);
            bool right = Pointer.rightButton.isPressed;
            SetMouse(position, true, right);
            SetMouse(position, false, right);
        }
    }
}
