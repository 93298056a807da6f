namespace Veldador.Prototype
{
    /// <summary>In the order of ControllerPreferences' defaults and ControllerSettingsPanel's rows.</summary>
    public enum ControllerAction { Jump, Cancel, Attack, Guard, Activate, Interact }
}
