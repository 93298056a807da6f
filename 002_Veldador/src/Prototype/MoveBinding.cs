namespace Veldador.Prototype
{
    /// <summary>In the slot order of ControlPreferences' presets and DesktopSettings' labels.</summary>
    public enum MoveBinding { Forward, Backward, TurnLeft, TurnRight, StrafeLeft, StrafeRight, Walk, SwimUp, SwimDown }
}
