/*
 * Maps the two keeper factions to a color and icon and draws a framed, filled faction nameplate
 * with an optional emblem, falling back to a plain plaque frame for any other faction.
 */
namespace Veldador.Game {
 public static class KeeperFactionStyle {
  public static bool TryGet(string faction,out UnityEngine.Color color,out string icon) { color=UnityEngine.Color.clear; icon=null;
   if(faction=="vampire") { color=new UnityEngine.Color32(121,38,50,255); icon="bat-form"; } else if(faction=="lycan") { color=new UnityEngine.Color32(85,91,96,255); icon="wolven-insignia"; }
   // Success depends on the icon being set, so it holds only for vampire and lycan.
   return icon!=null; }
  public static void Nameplate(UnityEngine.Rect plate,string faction,bool showEmblem=true) {
   if(!TryGet(faction,out var color,out var icon)) { HudArt.Frame(plate,"plaque"); return; }
   // The frame reaches 8 pixels past the plate on each side and 4 above and below; the fill is
   // inset 5 and 3.
   Veldador.UI.OrnamentalDialogFrame.Draw(new UnityEngine.Rect(plate.x-8,plate.y-4,plate.width+16,plate.height+8),!showEmblem);
   FactionNameplateFill.Draw(new UnityEngine.Rect(plate.x+5,plate.y+3,plate.width-10,plate.height-6),color);
   if(showEmblem) HudArt.Icon(new UnityEngine.Rect(plate.x+4,plate.center.y-14,28,28),icon);
  }
 }
}
