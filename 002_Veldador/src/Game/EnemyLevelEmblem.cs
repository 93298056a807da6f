/*
 * Shows a faction or creature emblem in place of an enemy's level number when the enemy outranks
 * the keeper by ten or more levels, and draws either the emblem or the plain number.
 */
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Veldador.Game {
	public static class EnemyLevelEmblem {
		public static string Icon(int enemyLevel, int keeperLevel, bool enemy, JObject data,
		                          string species = null) {
			// Example: enemy 25 against keeper 15 leaves a gap of 10 and goes on; against keeper
			// 16 the gap is 9, so the result is null and Draw shows the number.
			if (!enemy || enemyLevel - keeperLevel < 10 || data == null) return null;
			if (species == null) species = (string)data["species"];
			if (species == "wolf") return "wolven-insignia";
			if (species == "bat") return "bat-form";
			var definition = data["npcTemplate"] as JObject ?? data;
			if (NpcActor.IsVampireDefinition(definition)) return "bat-form";
			if (NpcActor.IsLycanDefinition(definition)) return "wolven-insignia";
			Color color; string icon;
			return KeeperFactionStyle.TryGet((string)data["faction"], out color, out icon) ? icon : null;
		}

		public static void Draw(Rect rect, int level, int keeperLevel, bool enemy, JObject data,
		                        GUIStyle numberStyle, string species = null) {
			var icon = Icon(level, keeperLevel, enemy, data, species);
			if (icon == null) {
				GUI.Label(rect, level.ToString(), numberStyle);
			} else HudArt.Icon(new Rect(rect.x + 2f, rect.y + 2f, rect.width - 4f, rect.height - 4f), icon);
		}
	}
}
