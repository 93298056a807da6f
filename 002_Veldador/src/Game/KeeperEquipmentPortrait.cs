/*
 * Draws one badge per keeper equipment slot inside an IMGUI area and returns the slot clicked this
 * frame, or null. Each badge shows the slot name, a card styled by quality and selection, the worn
 * or fallback icon, a status caption and a centered row of moonshard sockets. The shared tooltip
 * state is cleared first. Hover details are then passed to KeeperEquipmentTooltip during repaint,
 * so its Draw, called later in the frame, shows whatever the cursor is over.
 */
using System.Linq;
using Veldador.UI;
using Veldador.Workshop;
using Newtonsoft.Json.Linq;
using UnityEngine;
namespace Veldador.Game {
 public static class KeeperEquipmentPortrait {
  /// <summary>
  /// Built on the first Draw and reused afterwards; label serves slot names, captions and socket
  /// markers, rank the bold rank digit.
  /// </summary>
  static GUIStyle label, rank;
  public static string Draw(Rect area,JObject state,string selected,HudSnapshot model=null) {
   // Cleared every call so a hover from an earlier frame disappears when the cursor leaves every
   // badge.
   KeeperEquipmentTooltip.Reset();
   if(label==null) label=new GUIStyle(DialogTheme.Small){ fontSize=12, alignment=TextAnchor.MiddleCenter };
   if(rank==null) rank=new GUIStyle(DialogTheme.Small){ fontSize=14, fontStyle=FontStyle.Bold, alignment=TextAnchor.MiddleCenter };
   bool female=EquipmentLabels.Female(state); string clicked=null;
   for(int i=0;i<KeeperEquipmentPage.Slots.Length;i++) {
    var slot=KeeperEquipmentPage.Slots[i]; var group=KeeperPortraitLayout.Group(area,i); var badge=KeeperPortraitLayout.Badge(area,i);
    var item=ArmorPresentation.Equipped(state,slot);
    GUI.Label(new Rect(group.x,group.y,group.width,20),EquipmentLabels.Slot(slot,female),label);
    // A nested inspectionDetails object, when present, supplies quality and sockets; otherwise the
    // item itself is read.
    var details=(item?["inspectionDetails"] as JObject)??item;
    // The selected-tile base is used only for an empty selected slot; an equipped selected item
    // keeps the card base and its selection is passed on to ArmorQualityStyle.
    var style=item==null&&selected==slot?DialogTheme.SelectedTile:DialogTheme.Card;
    GUI.Box(badge,GUIContent.none,ArmorQualityStyle.Card(style,details,selected==slot));
    // The snapshot's worn portrait is tried only for equipped slots; the `!icon` test uses Unity's
    // object check, so a destroyed texture also falls back to EquipmentPortraitIcons.
    Texture icon=item!=null?model?.WornPortraits?.Get(slot):null;
    if(!icon) icon=EquipmentPortraitIcons.Get(item,slot,female,state,true);
    if(icon!=null) GUI.DrawTexture(new Rect(badge.x+5,badge.y+5,badge.width-10,badge.height-10),icon,ScaleMode.ScaleToFit);
    // An invisible button over the badge reports the click, with the slot label as its tooltip
    // text.
    if(GUI.Button(badge,new GUIContent("",EquipmentLabels.Slot(slot,female)),GUIStyle.none)) clicked=slot;
    if(Event.current.type==EventType.Repaint&&badge.Contains(Event.current.mousePosition)) {
     // The rich gear card needs both a snapshot and an item; otherwise the plain text from
     // KeeperEquipmentTooltip.Item is shown.
     if(model!=null&&item!=null) KeeperEquipmentTooltip.HoverGear(new ArmorPresentation.Item{Data=item,Slot=slot,Equipped=true,Name=EquipmentLabels.Name(item,female)},model,icon);
     else KeeperEquipmentTooltip.Hover(badge,KeeperEquipmentTooltip.Item(state,slot));
    }
    string caption=(string)details?["quality"]??(item==null?"Not equipped":"Equipped");
    // From slot index 4 on, an equipped item without quality is captioned "Knife" for the weapon
    // slot and "Outfit" otherwise.
    if(i>=4&&item!=null&&details?["quality"]==null) caption=slot=="weapon"?"Knife":"Outfit";
    float scale=KeeperPortraitLayout.Scale(area);
    GUI.Label(new Rect(group.x,badge.yMax,group.width,18*scale),caption,label);
    // Sockets start 19 scaled pixels below the badge, one pixel past the 18-pixel caption.
    if(details!=null) DrawSockets(area,group,badge.yMax+19*scale,details);
   }
   return clicked;
  }
  static void DrawSockets(Rect area,Rect group,float y,JObject item) {
   var sockets=ArmorPresentation.Sockets(item).ToArray();
   // The row is centered on the group: three sockets at scale 1 give 3*32+2*6=108, so the first
   // starts 54 left of center. The gap is not scaled.
   float size=32*KeeperPortraitLayout.Scale(area), gap=6, total=sockets.Length*size+(sockets.Length-1)*gap;
   for(int i=0;i<sockets.Length;i++) {
    var socket=sockets[i]; var effect=(string)socket?["moonshard"];
    var r=new Rect(group.center.x-total/2+i*(size+gap),y,size,size);
    GUI.Box(r,GUIContent.none,DialogTheme.SelectedTile);
    // A null socket entry is unfitted and shows "+"; a fitted socket with no moonshard shows "◇".
    if(string.IsNullOrEmpty(effect)) GUI.Label(r,socket==null?"+":"◇",label);
    else {
     var icon=MoonshardVisuals.Icon(effect); if(icon!=null) GUI.DrawTexture(r,icon,ScaleMode.ScaleToFit);
     var badge=new Rect(r.xMax-18,r.yMax-18,18,18);
     // An 18-pixel rank badge sits in the bottom-right corner: a white texture tinted
     // DialogTheme.Base with corner radius 4.
     GUI.DrawTexture(badge,Texture2D.whiteTexture,ScaleMode.StretchToFill,true,0,DialogTheme.Base,0,4);
     GUI.Label(badge,((int?)socket["rank"]??1).ToString(),rank);
    }
    GUI.Label(r,new GUIContent("",effect??(socket==null?"Unfitted socket":"Empty socket")),GUIStyle.none);
    if(Event.current.type==EventType.Repaint&&r.Contains(Event.current.mousePosition)) {
     // A matching inventory gem for this effect and rank (rank 1 when absent) gets the gem card;
     // otherwise the text from Gem is shown.
     var gem=HudGemBag.Socketed(effect,(int?)socket?["rank"]??1);
     if(gem!=null) KeeperEquipmentTooltip.HoverGem(gem,true);
     else KeeperEquipmentTooltip.Hover(r,KeeperEquipmentTooltip.Gem(socket,WeaponPresentation.IsWeapon(item),GuardPresentation.IsOffhand(item)));
    }
   }
  }
 }
}
