/*
 * Draws a quest marker badge on an NPC nameplate. Markers showing ◇ or ? grow with distance and
 * are drawn in screen space: the badge rect is mapped out of the nameplate matrix and GUI.matrix
 * is set to identity. The saved matrix is restored in finally, even when drawing throws.
 */
using UnityEngine;
namespace Veldador.Game {
 internal static class NpcQuestBadge {
  internal static bool ScalesWithDistance(QuestMarkerStyle.Marker marker)=>marker?.Symbol=="◇"||marker?.Symbol=="?";
  internal static Rect ScreenRect(Rect local,Matrix4x4 plate,float distance,float uiScale) {
   // Size eases from min(32*uiScale,60) at 6 units to 60 at 25; at uiScale 1 and distance 15.5
   // SmoothStep gives .5, so the size is 46.
   float logical=Mathf.Lerp(Mathf.Min(32*uiScale,60),60,Mathf.SmoothStep(0,1,Mathf.InverseLerp(6,25,distance)));
   var center=plate.MultiplyPoint3x4(new Vector3(local.xMax,local.center.y,0));
   // The square's right edge ends at the mapped nameplate point, and it is centered on that point
   // vertically.
   return new Rect(center.x-logical,center.y-logical/2,logical,logical);
  }
  internal static void Draw(Rect badge,QuestMarkerStyle.Marker marker,Vector3 target,float uiScale) {
   var matrix=GUI.matrix;bool scale=ScalesWithDistance(marker);
   if(scale) {
    var point=((Component)GameFlow.Current.player).transform.position;
    badge=ScreenRect(badge,matrix,Vector3.Distance(point,target),uiScale);
    GUI.matrix=Matrix4x4.identity;
   }
   try {
	HudArt.Frame(badge,"level");
	// A scaled glyph keeps a 46:60 ratio to badge height, e.g. 46 at full size.
	int size=scale?Mathf.RoundToInt(badge.height*46/60):26;
	QuestMarkerGlyph.Draw(badge,marker.Symbol,marker.Color,HudArt.Label(size,false));
    QuestMarkerDistance.Draw(badge,marker,target);
    var secondaryRect=QuestMarkerGlyph.DrawSecondary(badge,marker);
    if(marker.Secondary!=null)QuestMarkerStyle.Tooltip(secondaryRect,marker.Tooltip);
    QuestMarkerStyle.Tooltip(badge,marker.Tooltip);
   } finally { GUI.matrix=matrix; }
  }
 }
}
