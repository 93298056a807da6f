// Unity stand-in: the Input System package (devices, keys, actions). Devices hold the state that the player's input script sets.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None = 0, Space = 1, Enter = 2,
        A = 15, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1 = 41, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift = 51, RightShift = 52, LeftCtrl = 55, RightCtrl = 56, Escape = 60,
        LeftArrow = 61, RightArrow = 62, UpArrow = 63, DownArrow = 64, NumpadEnter = 77
    }

    public abstract class InputControl
    {
        internal InputControl(string name, InputDevice device, string path)
        {
            this.name = name;
            this.device = device ?? (InputDevice)this;
            Path = path;
        }

        public string name { get; }
        public InputDevice device { get; }
        // The binding path that selects this control, such as "<Keyboard>/a".
        internal string Path { get; }
    }

    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        internal InputControl(string name, InputDevice device, string path) : base(name, device, path) { }
        public abstract TValue ReadValue();
        public TValue ReadUnprocessedValue() => ReadValue();
    }

    public abstract class InputDevice : InputControl
    {
        internal readonly List<InputControl> controls = new List<InputControl>();
        internal InputDevice(string layout) : base(layout, null, "<" + layout + ">") { }
        /// <summary>
        /// added and enabled are fixed at true here; in Unity they turn false for a device that has
        /// been removed from the system or disabled.
        /// </summary>
        public bool added => true;
        public bool enabled => true;
        public bool wasUpdatedThisFrame { get; internal set; }
        public IReadOnlyList<InputControl> allControls => controls;

        internal T Add<T>(T control) where T : InputControl { controls.Add(control); return control; }
        internal ButtonControl Button(string name) => Add(new ButtonControl(name, this, Path + "/" + name));
        internal StickControl Stick(string name) => Add(new StickControl(name, this, Path + "/" + name));
    }

    public sealed class Keyboard : InputDevice
    {
        readonly Dictionary<Key, KeyControl> keys = new Dictionary<Key, KeyControl>();
        readonly List<KeyControl> all = new List<KeyControl>();

        Keyboard() : base("Keyboard")
        {
            anyKey = Button("anyKey");
            foreach (Key key in Enum.GetValues(typeof(Key)))
            {
                if (key == Key.None) continue;
                string text = key.ToString();
                string name = text.StartsWith("Digit") ? text.Substring(5) : char.ToLowerInvariant(text[0]) + text.Substring(1);
                var control = Add(new KeyControl(name, this, Path + "/" + name, key));
                keys[key] = control;
                all.Add(control);
            }
        }

        /// <summary>
        /// A keyboard always exists here; Unity's Keyboard.current stays null until a keyboard
        /// device has been added.
        /// </summary>
        public static Keyboard current { get; } = new Keyboard();

        public KeyControl this[Key key] => keys.TryGetValue(key, out var control) ? control : throw new ArgumentOutOfRangeException(nameof(key));
        public IReadOnlyList<KeyControl> allKeys => all;
        public ButtonControl anyKey { get; }
        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl enterKey => this[Key.Enter];
        public KeyControl numpadEnterKey => this[Key.NumpadEnter];
    }

    public sealed class Mouse : InputDevice
    {
        Mouse() : base("Mouse")
        {
            position = Add(new Vector2Control("position", this, Path + "/position"));
            delta = Add(new Vector2Control("delta", this, Path + "/delta"));
            scroll = Add(new Vector2Control("scroll", this, Path + "/scroll"));
            leftButton = Button("leftButton");
            rightButton = Button("rightButton");
            middleButton = Button("middleButton");
        }

        /// <summary>
        /// A mouse always exists here; Unity's Mouse.current stays null until a mouse device has
        /// been added.
        /// </summary>
        public static Mouse current { get; } = new Mouse();

        public Vector2Control position { get; }
        public Vector2Control delta { get; }
        public Vector2Control scroll { get; }
        public ButtonControl leftButton { get; }
        public ButtonControl rightButton { get; }
        public ButtonControl middleButton { get; }
    }

    public sealed class Gamepad : InputDevice
    {
        readonly Dictionary<GamepadButton, ButtonControl> buttons = new Dictionary<GamepadButton, ButtonControl>();

        internal Gamepad() : base("Gamepad")
        {
            dpad = Add(new DpadControl(this, Path + "/dpad"));
            controls.AddRange(new InputControl[] { dpad.up, dpad.down, dpad.left, dpad.right });
            leftStick = Stick("leftStick");
            rightStick = Stick("rightStick");
            buttons[GamepadButton.DpadUp] = dpad.up;
            buttons[GamepadButton.DpadDown] = dpad.down;
            buttons[GamepadButton.DpadLeft] = dpad.left;
            buttons[GamepadButton.DpadRight] = dpad.right;
            buttons[GamepadButton.North] = buttonNorth = Button("buttonNorth");
            buttons[GamepadButton.East] = buttonEast = Button("buttonEast");
            buttons[GamepadButton.South] = buttonSouth = Button("buttonSouth");
            buttons[GamepadButton.West] = buttonWest = Button("buttonWest");
            buttons[GamepadButton.LeftStick] = leftStickButton = Button("leftStickPress");
            buttons[GamepadButton.RightStick] = rightStickButton = Button("rightStickPress");
            buttons[GamepadButton.LeftShoulder] = leftShoulder = Button("leftShoulder");
            buttons[GamepadButton.RightShoulder] = rightShoulder = Button("rightShoulder");
            buttons[GamepadButton.Start] = startButton = Button("start");
            buttons[GamepadButton.Select] = selectButton = Button("select");
            buttons[GamepadButton.LeftTrigger] = leftTrigger = Button("leftTrigger");
            buttons[GamepadButton.RightTrigger] = rightTrigger = Button("rightTrigger");
        }

        // Null until the input script first uses a gamepad button.
        public static Gamepad current { get; internal set; }

        public ButtonControl this[GamepadButton button] => buttons.TryGetValue(button, out var control) ? control : throw new ArgumentOutOfRangeException(nameof(button));
        public DpadControl dpad { get; }
        public StickControl leftStick { get; }
        public StickControl rightStick { get; }
        public ButtonControl buttonNorth { get; }
        public ButtonControl buttonEast { get; }
        public ButtonControl buttonSouth { get; }
        public ButtonControl buttonWest { get; }
        public ButtonControl leftStickButton { get; }
        public ButtonControl rightStickButton { get; }
        public ButtonControl leftShoulder { get; }
        public ButtonControl rightShoulder { get; }
        public ButtonControl startButton { get; }
        public ButtonControl selectButton { get; }
        public ButtonControl leftTrigger { get; }
        public ButtonControl rightTrigger { get; }
    }

    public enum InputActionType { Value, Button }

    // An action bound to one control path; its callbacks run at the start of the frame in which the control changed.
    public sealed class InputAction : IDisposable
    {
        internal static readonly List<InputAction> Enabled = new List<InputAction>();
        readonly InputActionType type;
        readonly string binding;

        /// <summary>
        /// name and interactions are ignored here, whereas Unity's action keeps its name and
        /// applies the listed interactions.
        /// </summary>
        public InputAction(string name, InputActionType type, string binding, string interactions = null)
        {
            this.type = type;
            this.binding = binding ?? "";
        }

        public event Action<CallbackContext> performed;
        public event Action<CallbackContext> canceled;

        public void Enable() { if (!Enabled.Contains(this)) Enabled.Add(this); }
        public void Dispose() => Enabled.Remove(this);

        internal void Notify(InputControl control, bool pressed)
        {
            // Only a control whose path equals the binding text, ignoring case, matches here;
            // Unity also resolves wildcards and usages in binding paths.
            if (!string.Equals(control.Path, binding, StringComparison.OrdinalIgnoreCase)) return;
            var context = new CallbackContext(control);
            // A Value action here reports every change as performed and never cancels; in Unity a
            // Value action is canceled when its control returns to its default, as a stick let go
            // back to zero.
            if (type == InputActionType.Value || pressed) performed?.Invoke(context);
            else canceled?.Invoke(context);
        }

        public readonly struct CallbackContext
        {
            internal CallbackContext(InputControl control) => this.control = control;
            public InputControl control { get; }
        }
    }
}

namespace UnityEngine.InputSystem.LowLevel
{
    public enum GamepadButton
    {
        DpadUp = 0, DpadDown = 1, DpadLeft = 2, DpadRight = 3, North = 4, East = 5, South = 6, West = 7,
        LeftStick = 8, RightStick = 9, LeftShoulder = 10, RightShoulder = 11, Start = 12, Select = 13, LeftTrigger = 32, RightTrigger = 33
    }
}
