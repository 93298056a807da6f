// Unity stand-in: IMGUI events and control bookkeeping (Event, EventType, KeyCode, GUIUtility, FocusType, ExitGUIException).
using System;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's IMGUI event and control bookkeeping: each event keeps the pointer in screen
    /// space and converts it through GuiState, and the static hot and keyboard control ids decide
    /// which control gets mouse or key events.
    /// </summary>
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Ignore = 11, Used = 12 }
    [Flags] public enum EventModifiers { None = 0, Shift = 1, Control = 2, Alt = 4, Command = 8 }
    public enum KeyCode { None = 0, Return = 13, Escape = 27, KeypadEnter = 271, RightArrow = 275, LeftArrow = 276, RightControl = 305, LeftControl = 306 }
    public enum FocusType { Keyboard = 1, Passive = 2 }

    public sealed class ExitGUIException : Exception { internal ExitGUIException() { } }

    public sealed class Event
    {
        EventType kind;
        // Where the pointer is, in screen pixels from the top left; mousePosition is this in the current GUI space.
        internal Vector2 screenMouse;
        // Host typing: the focused text field takes this text in place of its own.
        internal string typed;

        internal Event(EventType type, Vector2 screen, EventModifiers modifiers)
        {
            kind = type; rawType = type; screenMouse = screen; this.modifiers = modifiers;
        }

        public static Event current { get; set; }

        public EventType type { get => kind; set => kind = value; }
        public EventType rawType { get; }
        public Vector2 mousePosition { get => GuiState.ToLocal(screenMouse); set => screenMouse = GuiState.ToScreen(value); }
        public Vector2 delta { get; set; }
        public int button { get; set; }
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public EventModifiers modifiers { get; set; }
        public bool alt => (modifiers & EventModifiers.Alt) != 0;
        public bool control => (modifiers & EventModifiers.Control) != 0;
        public bool command => (modifiers & EventModifiers.Command) != 0;
        public bool isMouse => kind == EventType.MouseDown || kind == EventType.MouseUp || kind == EventType.MouseDrag;
        public bool isKey => kind == EventType.KeyDown || kind == EventType.KeyUp;

        public void Use()
        {
            if (kind != EventType.Repaint && kind != EventType.Layout) kind = EventType.Used;
        }

        // Mouse events belong to the hot control while there is one; key events belong to the focused control.
        public EventType GetTypeForControl(int controlID)
        {
            switch (kind)
            {
                case EventType.MouseDown: case EventType.MouseUp: case EventType.MouseDrag:
                    return GUIUtility.hotControl == 0 || GUIUtility.hotControl == controlID ? kind : EventType.Ignore;
                case EventType.KeyDown: case EventType.KeyUp:
                    return GUIUtility.keyboardControl == 0 || GUIUtility.keyboardControl == controlID ? kind : EventType.Ignore;
                default:
                    return kind;
            }
        }

        internal bool MainAction(int id) =>
            kind == EventType.KeyDown && GUIUtility.keyboardControl == id && (modifiers & ~EventModifiers.Shift) == 0
            && (keyCode == KeyCode.Return || keyCode == KeyCode.KeypadEnter || character == ' ');
    }

    public static class GUIUtility
    {
        public static int hotControl { get; set; }
        public static int keyboardControl { get; set; }
        /// <summary>
        /// Here this is only a string held in memory, starting empty; Unity's reads and writes the
        /// system clipboard.
        /// </summary>
        public static string systemCopyBuffer { get; set; } = "";

        /// <summary>
        /// Every overload ignores its hint, focus type and rect and hands out ids by call order
        /// alone, whereas Unity also uses the hint and the focus type.
        /// </summary>
        public static int GetControlID(FocusType focus) => GuiState.NextControlId();
        public static int GetControlID(FocusType focus, Rect position) => GuiState.NextControlId();
        public static int GetControlID(int hint, FocusType focus) => GuiState.NextControlId();
        public static int GetControlID(int hint, FocusType focus, Rect position) => GuiState.NextControlId();

        public static Vector2 GUIToScreenPoint(Vector2 guiPoint) => GuiState.ToScreen(guiPoint);
        public static Vector2 ScreenToGUIPoint(Vector2 screenPoint) => GuiState.ToLocal(screenPoint);

        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
        {
            Vector2 pivot = pivotPoint + GuiState.Offset;
            GUI.matrix = Matrix4x4.Translate(pivot) * Matrix4x4.Rotate(Quaternion.Euler(0f, 0f, angle)) * Matrix4x4.Translate(-pivot) * GUI.matrix;
        }
    }
}
