using Veldador.UI;
using UnityEngine;

namespace Veldador.Game
{
/// <summary>Player-local presentation preferences needed before or without a connected player.</summary>
public static class NameplatePreferences
{
    const string Key = "Veldador.Nameplates.ShowOwnPlayerName";
    static bool? enabled;
    /// <summary>Prototype default: nearby players use the same name and guild nameplates as everyone else.</summary>
    public static bool ShowOwnName
    {
        // Read once and cached; defaults to off when nothing is saved.
        get { if (!enabled.HasValue) enabled = PlayerPrefs.GetInt(Key, 0) == 1; return enabled.Value; }
    }
    public static void SetShowOwnName(bool value)
    {
        // Saved right away, as this changes only on a checkbox click.
        enabled = value; PlayerPrefs.SetInt(Key, value ? 1 : 0); PlayerPrefs.Save();
    }
    public static void Draw()
    {
        bool next = DialogCheckbox.Layout(ShowOwnName, "Show own player name");
        if (next != ShowOwnName) SetShowOwnName(next);
    }
}
}
