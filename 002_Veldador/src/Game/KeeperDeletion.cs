/*
 * Shows a scaled confirmation dialog for deleting the selected Keeper. Begin records the session's
 * slot and name. Draw enables deletion only when DELETE is typed exactly, the session is idle and
 * unblocked, and the selected slot still matches the recorded one. Delete sends slot, name and
 * typed text to the session, then closes on success or shows the status.
 */
using System.Threading.Tasks;
using Veldador.UI;
using Veldador.Workshop;
using UnityEngine;

namespace Veldador.Game {
	/// <summary>Backend-enforced destructive action behind a deliberately typed confirmation.</summary>
	public sealed class KeeperDeletion {
		private Vector2 scroll;
		private string confirmation = "", message = "", slot, name;
		public bool Open { get; private set; }

		public void Begin(WorkshopSession session) {
			slot = session.SelectedSlot; name = (string)session.State?["characterName"] ?? "";
			confirmation = message = ""; scroll = Vector2.zero; Open = true;
		}
		public void Close() => Open = false;

		public void Draw(float width, float height, WorkshopSession session) {
			Matrix4x4 previous = GUI.matrix;
			// The scale never exceeds 1; for example, width 270 gives 0.5. Dividing width and
			// height by it lets the layout use unscaled coordinates.
			float uiScale = Mathf.Min(1, width / 540f, height / 580f);
			GUI.matrix = previous * Matrix4x4.Scale(new Vector3(uiScale, uiScale, 1));
			width /= uiScale; height /= uiScale;
			bool cancel = DialogTheme.BeginDialog(new Rect((width - 500) / 2, (height - 540) / 2, 500, 540),
				"Delete " + (name.Length > 0 ? name : "this Keeper") + "?",
				"Character deletion", !session.IsWorking);
			scroll = GUILayout.BeginScrollView(scroll, GUILayout.ExpandHeight(true));
			GUILayout.Label("Permanently delete this Keeper and their progress in every town, including inventory, " +
				"equipment, companions and quests. This cannot be undone.", DialogTheme.Body);
			GUILayout.Space(16);
			GUILayout.Label("Your account, towns and other Keepers will remain.", DialogTheme.Small);
			GUILayout.Space(16);
			GUILayout.Label("Type DELETE to confirm", DialogTheme.Body);
			// The six-character limit is just long enough for DELETE.
			GUI.enabled = !session.IsWorking; confirmation = GUILayout.TextField(confirmation, 6, GUILayout.Height(38));
			GUI.enabled = true;
			if (message.Length > 0) GUILayout.Label(message, DialogTheme.Small);
			GUILayout.EndScrollView();
			GUILayout.Space(12);
			// The slot check blocks deletion if the selection changed since Begin.
			GUI.enabled = !session.IsWorking && !session.Blocked && session.SelectedSlot == slot && confirmation == "DELETE";
			if (GUILayout.Button(session.IsWorking ? "Deleting…" : "Permanently delete character",
				DialogTheme.Primary, GUILayout.Height(42))) Delete(session);
			GUI.enabled = !session.IsWorking;
			if (GUILayout.Button("Cancel", GUILayout.Height(36))) cancel = true;
			GUI.enabled = true;
			DialogTheme.EndDialog();
			// The previous matrix is restored so later GUI drawing is not scaled.
			GUI.matrix = previous;
			// Both the dialog's own close control and Cancel are ignored while a request is
			// running.
			if (cancel && !session.IsWorking) Close();
		}

		private async Task Delete(WorkshopSession session) {
			if (await session.DeleteKeeper(slot, name, confirmation)) Close();
			else message = session.Status;
		}
	}
}
