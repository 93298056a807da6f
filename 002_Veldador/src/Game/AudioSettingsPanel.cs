/*
 * Draws the audio settings with immediate-mode GUI, reading effect and music preferences each
 * frame and writing back what the checkboxes and sliders return.
 */
using Veldador.UI;using UnityEngine;
namespace Veldador.Game{
public static class AudioSettingsPanel
{
	public static void Draw()
	{
		GUILayout.Label("Combat sound effects",DialogTheme.Heading);
		bool effects=DialogCheckbox.Layout(EffectsPreferences.Enabled,"Play combat sound effects");
		GUILayout.Label("Effects volume: "+Mathf.RoundToInt(EffectsPreferences.Volume*100)+"%",DialogTheme.Body);
		// Rounds to whole percent, e.g. 0.456 becomes 0.46.
		float effectVolume=Mathf.Round(GUILayout.HorizontalSlider(EffectsPreferences.Volume,0,1)*100)/100;
		// Called on every draw, changed or not.
		EffectsPreferences.Set(effects,effectVolume);
		GUILayout.Space(18);
		GUILayout.Label("Background music",DialogTheme.Heading);
		bool enabled=DialogCheckbox.Layout(MusicPreferences.Enabled,"Play background music");
		GUILayout.Space(10);
		GUILayout.Label("Music volume: "+Mathf.RoundToInt(MusicPreferences.Volume*100f)+"%",DialogTheme.Body);
		float volume=Mathf.Round(GUILayout.HorizontalSlider(MusicPreferences.Volume,0,1)*100)/100;
		MusicPreferences.Set(enabled,volume);
		GUILayout.Space(8);
		GUILayout.Label("Changes apply immediately and are remembered on this computer. Turning music off keeps your chosen volume.",DialogTheme.Small);
		GUILayout.Space(10);
		// Off takes precedence, then 0% volume, then whether anything is playing.
		GUILayout.Label(!enabled?"Music is off.":volume==0?"Music is muted at 0%.":string.IsNullOrEmpty(MusicRuntime.NowPlaying)?"No music playing here.":"Playing: "+MusicRuntime.NowPlaying,DialogTheme.Body);
		GUILayout.Label("Music changes gently as you move between the login screen and different places in the world.",DialogTheme.Small);
	}
}
}
