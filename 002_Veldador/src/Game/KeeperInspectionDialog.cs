using UnityEngine;
using Newtonsoft.Json.Linq;
using Veldador.Game;
using Veldador.UI;

namespace Veldador.Game {
/// <summary>On-demand inspection of a town peer. The preview is created only from
/// peer data while this modal is presented.</summary>
public sealed class KeeperInspectionDialog {
	readonly KeeperEquipmentPage equipment = new();
	KeeperPagePreview preview;

	public void Reset() {
		equipment.Select("arms");
	}

	// Keep the portrait in the scene; having no active 3D object between characters is the
	// dialog's only transition behaviour.
	public void Hide() {
		if (preview != null) preview.gameObject.SetActive(false);
	}
	public void Dispose() {
		if (preview != null) Object.Destroy(preview.gameObject);
	}

	/// <summary>Returns <c>false</c> only after the viewer presses Close.</summary>
	public bool Draw(float width, float height, JObject peer) {
		// A null peer keeps the dialog open without drawing, so a peer still loading does not
		// close it.
		if (peer == null) return true;
		// The portrait object is created once and reused across peers; only Dispose destroys it.
		if (preview == null) preview = new GameObject("Inspection portrait").AddComponent<KeeperPagePreview>();
		preview.gameObject.SetActive(true);
		preview.ShowPublic(peer);
		JObject state = KeeperInspectionData.State(peer);
		var dialog = GameplayDialog.Left(width, height, 540f, 750f);
		var name = (string)peer["characterName"];
		var open = GameplayDialog.Begin(dialog,
			string.IsNullOrWhiteSpace(name) ? "Keeper" : name, true, true);
		GUILayout.Label("Level " + ((int?)peer["level"] ?? 1) + " · Keeper of Broken Things", DialogTheme.Eyebrow);
		// The portrait takes the dialog height less 132 for the title and label, but never less
		// than 260.
		float portraitHeight = Mathf.Max(260f, dialog.height - 132f);
		var portraitRect = GUILayoutUtility.GetRect(dialog.width - 40f, portraitHeight);
		preview.Draw(KeeperPortraitLayout.Portrait(portraitRect));
		equipment.DrawRail(portraitRect, state, false, null);
		// Closes the area opened by GameplayDialog.Begin; the tooltip is drawn after it so it is
		// not clipped to the dialog.
		GUILayout.EndArea();
		KeeperEquipmentTooltip.Draw();
		return open;
	}
}
}
