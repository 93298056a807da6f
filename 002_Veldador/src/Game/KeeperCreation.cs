/*
 * Runs the Keeper creation panel. Begin resets the fields and builds a default male Preview. Draw
 * then renders an IMGUI panel each frame that edits the name and Preview, using SetLook and the
 * section editors, which return a replacement Preview. The create button sends the Preview fields
 * to the session. Create and Recover run asynchronously: each closes the panel on success, and a
 * failed Create shows the session status.
 */
using System.Linq;
using System.Threading.Tasks;
using Veldador.UI;
using Veldador.Workshop;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Veldador.Game {
	public sealed class KeeperCreation {
		private string name = "", message = "";
		private Vector2 scroll;
		private int section;
		private static readonly string[] Sections = { "Appearance", "Clothing", "Gear colors" };
		public bool Open { get; private set; }
		public JObject Preview { get; private set; }
		public string Character => (string)Preview["character"];

		public void Begin() {
			section = 0;
			name = message = "";
			scroll = Vector2.zero;
			Preview = null;
			SetLook("male", "gent-brown-clean-none-tailored-black-red-dress-dress");
			Open = true;
		}
		public void Close() => Open = false;

		/// <summary>
		/// Example: if Preview is male with a hat and the player picks Female, the hat becomes
		/// black-top-hat, black gloves and boots are set, and no male overrides carry over.
		/// </summary>
		private void SetLook(string character, string look) {
			// The current hat is kept only when the character type is unchanged; a missing hat
			// becomes "none".
			string hat = (string)Preview?["character"] == character ? (string)Preview?["characterHat"] ?? "none" : "none";
			var previous = Preview;
			if (character == "female" && (string)previous?["character"] != "female") hat = "black-top-hat";
			// characterName holds the name as of this call; Create sends the live name separately.
			Preview = new JObject { ["characterHat"] = hat, ["character"] = character,
				["characterLook"] = look, ["characterName"] = name };
			// A fresh female Keeper starts with black gloves and boots; an edit keeps her existing palette.
			if (character == "female" && (string)previous?["character"] != "female")
				Preview["outfitColors"] = new JObject { ["gloves"] = "Black", ["boots"] = "Black" };
			// Preserve creation overrides while the character type stays the same.
			if ((string)previous?["character"] == character)
				foreach (string key in new[] { "outfitColors", "armorItems", "equippedArmor", "skirtStyle" })
					if (previous[key] != null) Preview[key] = previous[key].DeepClone();
		}

		public void Draw(float width, float height, WorkshopSession session, KeeperStage stage) {
			// Example: width 1000 gives 280, which is clamped up to 310.
			float panelWidth = Mathf.Clamp(width * 0.28f, 310, 370);
			GUILayout.BeginArea(new Rect(width - panelWidth - 24, 100, panelWidth, height - 185), EntryStyle.Glass);
			GUILayout.Label("Create your Keeper", DialogTheme.Heading);
			// All inputs are disabled while the session is working or blocked.
			GUI.enabled = !session.IsWorking && !session.Blocked;
			GUILayout.Space(12);
			GUILayout.Label("Name", DialogTheme.Eyebrow);
			name = GUILayout.TextField(name, 24, GUILayout.Height(38));
			GUILayout.Space(14);
			GUILayout.BeginHorizontal();
			if (GUILayout.Button("Male", Character == "male" ? DialogTheme.Primary : GUI.skin.button, GUILayout.Height(42)))
				SetLook("male", "gent-brown-clean-none-tailored-black-red-dress-dress");
			if (GUILayout.Button("Female", Character == "female" ? DialogTheme.Primary : GUI.skin.button, GUILayout.Height(42)))
				SetLook("female", "lady-natural");
			GUILayout.EndHorizontal();
			GUILayout.Space(14);
			// Switching tabs resets the scroll position so the new section starts at the top.
			int newSection = GUILayout.Toolbar(section, Sections);
			if (newSection != section) {
				section = newSection;
				scroll = Vector2.zero;
			}
			GUILayout.Space(8);
			scroll = GUILayout.BeginScrollView(scroll);
			if (Character == "female") {
				if (section == 0) GUILayout.Label(
					"Lady — fitted apparel and native animations. Choose each garment’s colours under Clothing and Gear colors.",
					DialogTheme.Small);
				// In the Appearance and Clothing tabs the female look is forced back to
				// lady-natural. SetLook keeps her overrides because the type is unchanged.
				if (section != 2 && (string)Preview["characterLook"] != "lady-natural") SetLook("female", "lady-natural");
				// Clothing passes true and Gear colors passes false.
				if (section != 0) Preview = CreationOutfitColors.Draw(Preview, section == 1);
			} else {
				Preview = MaleCreationOptions.Draw(section, Preview);
			}
			if (section == 2) GUILayout.Label(
				"Your Keeper starts in this outfit. Equip armor to upgrade it.", DialogTheme.Small);
			GUILayout.EndScrollView();
			GUILayout.Space(12);
			// Creating also needs a name that is not blank.
			GUI.enabled = !session.IsWorking && !session.Blocked && !string.IsNullOrWhiteSpace(name);
			// The returned task is not awaited; the label follows session.IsWorking until it
			// finishes.
			if (GUILayout.Button(session.IsWorking ? "Creating…" : "Create character", EntryStyle.Button, GUILayout.Height(56)))
				Create(session);
			GUI.enabled = true;
			if (session.IsWorking || message.Length > 0)
				GUILayout.Label(session.IsWorking ? "Creating your Keeper…" : message, DialogTheme.Small);
			// Offered only when blocked and idle, as a way out of the blocked state.
			if (session.Blocked && !session.IsWorking && GUILayout.Button("Reload server selection")) Recover(session);
			GUILayout.EndArea();
			EntryStyle.DrawName(new Rect(width * 0.3f, height - 140, width * 0.35f, 40), name);
			GUI.enabled = !session.IsWorking;
			// The drag area covers the space left of the panel; Max keeps its width from going
			// negative on narrow screens.
			if (GUI.enabled) stage.DragPreview(new Rect(0, 75, Mathf.Max(0, width - panelWidth - 24), height - 75));
			GUI.Label(new Rect(width * 0.36f, height - 76, 220, 30), "Drag to rotate", DialogTheme.Small);
			// GUI.enabled is still !IsWorking here, so Cancel cannot close the panel mid-request.
			if (GUI.Button(new Rect(width - 244, height - 74, 220, 60), "Cancel", EntryStyle.Button)) Close();
			GUI.enabled = true;
		}

		private async Task Create(WorkshopSession session) {
			// The name is trimmed; outfitColors is null when absent or not an object, and
			// skirtStyle is null when absent.
			if (await session.CreateKeeper(Character, (string)Preview["characterLook"], name.Trim(),
				(string)Preview["characterHat"], Preview["outfitColors"] as JObject,
				(string)Preview["skirtStyle"])) Close();
			else message = session.Status;
		}
		private async Task Recover(WorkshopSession session) {
			await session.Reload();
			// Closes only when the reload clears the block and the session reports ready.
			if (!session.Blocked && session.Ready) Close();
		}
	}
}
