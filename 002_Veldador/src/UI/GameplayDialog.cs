/*
 * Places and frames gameplay panels with the HUD's own scale. Left computes a rect between the HUD
 * columns and above the action bar. Begin draws the frame, crest, title and an optional close
 * button, then opens a layout area that the caller must close with GUILayout.EndArea.
 */
using Veldador.Game;
using UnityEngine;
namespace Veldador.UI
{
 /// <summary>Places dismissible gameplay panels left of the action bar, sharing the same HUD scale.</summary>
 public static class GameplayDialog
 {
  public static float TopPadding(float hudScale)=>52*hudScale;
  public static Rect Left(float width,float height,float preferredWidth,float preferredHeight=float.MaxValue)
  {
   float guiScale=Mathf.Max(.01f,GUI.matrix.lossyScale.x);
   // HUD scale fits a 1100×700 design and is capped at 1.15. At 1920×1080 it is min(1.15, 1.745,
   // 1.543) = 1.15, so left = 164×1.15 + 12 ≈ 200.6 when the GUI matrix is unscaled.
   float scale=Mathf.Min(1.15f,Screen.width/1100f,Screen.height/700f);
   float guiWidth=Screen.width/scale,guiHeight=Screen.height/scale;
   float left=164*scale/guiScale+12;
   float right=326*scale/guiScale+12;
   float top=TopPadding(scale)/guiScale;
   float bottom=ActionBarLayout.Bounds(guiWidth,guiHeight).y*scale/guiScale;
   // Height never drops below 1, even when the action bar crowds the top padding.
   return new Rect(left,top,Mathf.Min(preferredWidth,width-left-right),Mathf.Min(preferredHeight,Mathf.Max(1,bottom-top-12)));
  }
  public static bool Begin(Rect rect,string title,bool canClose=true,bool showClose=true)
  {
#pragma warning disable CS0618
   PopupHeader.Frame(rect,true);
#pragma warning restore CS0618
   PopupHeader.Crest(rect);
   bool enabled=GUI.enabled;GUI.enabled&=canClose;
   // With showClose false the button is never drawn, so pressed stays false.
   bool pressed=showClose&&GUI.Button(new Rect(rect.xMax-40,rect.y+16,26,26),"×",DialogTheme.Close);GUI.enabled=enabled;
   GUILayout.BeginArea(new Rect(rect.x+20,rect.y+52,rect.width-40,rect.height-72));
   PopupHeader.LayoutTitle(title,null);GUILayout.Space(6);return pressed;
  }
 }
}
