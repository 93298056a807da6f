/*
 * Decides and draws the level badge beside an NPC nameplate from the NPC's JSON data and an
 * optional combat record. Space reserves 36 for elite NPCs, 28 for level-only ones and 0
 * otherwise. Draw frames elite badges, then, only when displayLevel is set, passes the level, the
 * keeper's XP-derived level and an aggressiveness flag to EnemyLevelEmblem.
 */
using Newtonsoft.Json.Linq; using UnityEngine; using Veldador.UI;
namespace Veldador.Game {
 public static class NpcNameplateDetails {
  public static bool Elite(JObject data) => (bool?)data?["elite"] == true;
  public static bool DisplayLevel(JObject data) => (bool?)data?["displayLevel"] == true;
  /// <summary>
  /// The combat record's level is preferred over the transformation's combat level, and a missing
  /// or lower value becomes at least 1, e.g. level 0 gives Max(1,0)=1.
  /// </summary>
  public static int Level(JObject data,JObject combat) => Mathf.Max(1,(int?)(combat?["level"]??data?["transformation"]?["combat"]?["level"])??1);
  public static float Space(JObject data) => Elite(data)?36:DisplayLevel(data)?28:0;
  public static Rect Badge(Rect plate) => new Rect(plate.x,plate.center.y-18,36,36);
  public static void Draw(Rect plate,JObject data,JObject combat) {
   bool elite=Elite(data);
   Rect badge=elite?Badge(plate):new Rect(plate.x+2,plate.y,26,plate.height);
   if(elite)HudArt.Frame(badge,"level");
   if(!DisplayLevel(data))return;
   var style=new GUIStyle(HudArt.Label(elite?17:14,true)){normal={textColor=DialogTheme.Gold}};
   // Protected NPCs are never aggressive; otherwise a combat record is enough, or else the faction
   // behavior resolved from the encounter's behavior.
   bool aggressive=!KeeperFaction.Protected(data)&&(combat!=null||KeeperFaction.Behavior(data,(string)(data["encounter"] as JObject)?["behavior"])=="aggressive");
   int keeperLevel=KeeperProgress.Level((double?)GameFlow.Current?.session?.State?["xp"]??0);
   EnemyLevelEmblem.Draw(badge,Level(data,combat),keeperLevel,aggressive,data,style);
  }
 }
}
