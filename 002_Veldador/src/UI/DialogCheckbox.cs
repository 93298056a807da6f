/*
 * Draws a themed checkbox row for IMGUI layout. Layout reserves a full-width row and lets
 * GUI.Toggle take clicks anywhere on it, using a label style with no background. During Repaint it
 * paints a generated box icon over the label's left padding. Ensure rebuilds that style when
 * DialogTheme.Body changes and builds the four icon textures once, which Icon rasterises with
 * SegmentDistance drawing the tick.
 */
using UnityEngine;
namespace Veldador.UI{
/// <summary>Checkbox/icon/label in one clickable row.</summary>
public static class DialogCheckbox{
 const float IconSize=22f,Row=36f;
 static GUIStyle label,theme;static Texture2D empty,checkedBox,emptyHover,checkedHover;
 /// <summary>
 /// The icon is painted only on Repaint, after the toggle has handled input, so it shows this
 /// frame's result; hover counts only while GUI is enabled. Its top is offset by (36-22)/2 = 7,
 /// which centres it in the minimum row height rather than in a taller wrapped row.
 /// </summary>
 public static bool Layout(bool value,string text){Ensure();var content=new GUIContent(text);var rect=GUILayoutUtility.GetRect(content,label,GUILayout.ExpandWidth(true),GUILayout.MinHeight(Row));bool result=GUI.Toggle(rect,value,content,label);if(Event.current.type==EventType.Repaint){bool hover=GUI.enabled&&rect.Contains(Event.current.mousePosition);var box=result?hover?checkedHover:checkedBox:hover?emptyHover:empty;GUI.DrawTexture(new(rect.x+2,rect.y+((Row-IconSize)*.5f),IconSize,IconSize),box);}return result;}
/// <summary>Stock GUI.Toggle cannot separate its hitbox from its text. Keep one clickable row, but draw the icon and label independently.</summary>
 static void Ensure(){
 // The check compares references, so any new Body style instance triggers a rebuild. The left
 // padding of 34 keeps text clear of the 22-wide icon drawn at x+2.
 if(label==null||theme!=DialogTheme.Body){theme=DialogTheme.Body;label=new(theme){alignment=TextAnchor.MiddleLeft,wordWrap=true,padding=new(34,8,7,7),margin=new(3,3,4,4),fixedHeight=0,stretchWidth=true};foreach(var state in new[]{label.normal,label.hover,label.active,label.focused,label.onNormal,label.onHover,label.onActive,label.onFocused}){state.background=null;state.textColor=DialogTheme.Text;}label.hover.textColor=label.onHover.textColor=label.focused.textColor=label.onFocused.textColor=DialogTheme.Gold;}
 if(empty!=null)return;empty=Icon(false,false);checkedBox=Icon(true,false);emptyHover=Icon(false,true);checkedHover=Icon(true,true);
 }
 static Texture2D Icon(bool selected,bool hover){
  var texture=new Texture2D(64,64,TextureFormat.RGBA32,false){name="Dialog checkbox",hideFlags=HideFlags.HideAndDontSave,filterMode=FilterMode.Bilinear,wrapMode=TextureWrapMode.Clamp};
  var pixels=new Color[4096];
  var border=selected|hover?DialogTheme.Gold:DialogTheme.Text;
  var fill=selected?DialogTheme.Gold:DialogTheme.Base;
  for(int y=0;y<64;y++)for(int x=0;x<64;x++){
   var p=new Vector2((x+.5f)/64,(y+.5f)/64);
   var color=Mathf.Min(p.x,p.y,1-p.x,1-p.y)<.09f?border:fill;
   // Texture rows start at the bottom, so the shared vertex at y .31 is the low point of the tick.
   // Pixels within .045 of either segment become Base, those beyond .065 keep their colour, and
   // SmoothStep blends between them.
   if(selected){float d=Mathf.Min(SegmentDistance(p,new(.23f,.51f),new(.43f,.31f)),SegmentDistance(p,new(.43f,.31f),new(.79f,.74f)));float alpha=Mathf.SmoothStep(0,1,Mathf.InverseLerp(.045f,.065f,d));color=Color.Lerp(DialogTheme.Base,color,alpha);}
   pixels[y*64+x]=color;
  }
  texture.SetPixels(pixels);texture.Apply(false,true);return texture;
 }
 static float SegmentDistance(Vector2 point,Vector2 start,Vector2 end){var line=end-start;float t=Mathf.Clamp01(Vector2.Dot(point-start,line)/line.sqrMagnitude);return Vector2.Distance(point,start+(line*t));}
}}
