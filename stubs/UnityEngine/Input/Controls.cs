// Unity stand-in: Input System controls (buttons, keys, 2D values, sticks, the d-pad) with this-frame press and release flags.
namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl : InputControl<float>
    {
        bool down, pressedSince, releasedSince, pressedFrame, releasedFrame;

        internal ButtonControl(string name, InputDevice device, string path) : base(name, device, path) { }

        public bool isPressed => down;
        public bool wasPressedThisFrame => pressedFrame;
        public bool wasReleasedThisFrame => releasedFrame;
        /// <summary>
        /// Only 0 or 1 here; an Input System button may carry an analog value, with isPressed
        /// judged against a press point.
        /// </summary>
        public override float ReadValue() => down ? 1f : 0f;

        // Returns whether the state changed; a press and a release between two frames both show in the next frame.
        internal bool Set(bool value)
        {
            if (value == down) return false;
            down = value;
            if (value) pressedSince = true; else releasedSince = true;
            return true;
        }

        internal void Roll()
        {
            pressedFrame = pressedSince;
            releasedFrame = releasedSince;
            pressedSince = releasedSince = false;
        }
    }

    public class KeyControl : ButtonControl
    {
        internal KeyControl(string name, InputDevice device, string path, Key key) : base(name, device, path) => keyCode = key;
        public Key keyCode { get; }
    }

    public class Vector2Control : InputControl<Vector2>
    {
        internal Vector2 value;
        internal Vector2Control(string name, InputDevice device, string path) : base(name, device, path) { }
        public override Vector2 ReadValue() => value;
    }

    public class StickControl : Vector2Control
    {
        internal StickControl(string name, InputDevice device, string path) : base(name, device, path) { }
    }

    public class DpadControl : Vector2Control
    {
        internal DpadControl(InputDevice device, string path) : base("dpad", device, path)
        {
            up = new ButtonControl("up", device, path + "/up");
            down = new ButtonControl("down", device, path + "/down");
            left = new ButtonControl("left", device, path + "/left");
            right = new ButtonControl("right", device, path + "/right");
        }

        public ButtonControl up { get; }
        public ButtonControl down { get; }
        public ButtonControl left { get; }
        public ButtonControl right { get; }
        /// <summary>
        /// Up plus right reads (1, 1) here, whereas the Input System by default normalizes a
        /// diagonal to length 1.
        /// </summary>
        public override Vector2 ReadValue() => new Vector2(right.ReadValue() - left.ReadValue(), up.ReadValue() - down.ReadValue());
    }
}
