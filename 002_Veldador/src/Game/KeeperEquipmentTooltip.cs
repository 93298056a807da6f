/*
 * Holds, as static state, the single tooltip the keeper HUD shows each frame and draws it beside
 * the cursor. Hover setters called while drawing pick one source: an inventory gem, a GearCard or
 * plain text. Each setter clears the others, and Draw, later in the same repaint, gives the gem
 * first priority, then gear, then text. Item, Details and Gem build the plain-text descriptions
 * from equipment JSON, with moonshard names and bonuses read from a catalog that is parsed once
 * from the Resources asset "Hud/catalog".
 */
using Veldador.UI;
using Veldador.Workshop;
using Newtonsoft.Json.Linq;
using UnityEngine;
namespace Veldador.Game {
 public static class KeeperEquipmentTooltip {
  /// <summary>
  /// Reset leaves equipHint and socketed alone; they are read only with gear or gem, and the
  /// setters that fill those also assign them.
  /// </summary>
  static JObject catalog; static string hovered; static GUIStyle text; static GearCard gear; static Texture wornIcon; static bool equipHint;
  static bool socketed; static HudInventory.Item gem;
  /// <summary>
  /// Parsed on first access and kept for the rest of the process.
  /// </summary>
  static JObject Catalog => catalog ??= JObject.Parse(Resources.Load<TextAsset>("Hud/catalog").text);
  /// <summary>
  /// Ignored outside Repaint, so hover state changes only on the pass that also draws.
  /// </summary>
  internal static void HoverItem(HudInventory.Item item,Texture icon=null) { if(Event.current.type==EventType.Repaint) { Reset(); gem=item; wornIcon=icon; socketed=false; } }
  internal static void HoverGem(HudInventory.Item item,bool fitted=false) { if(Event.current.type==EventType.Repaint) { Reset(); gem=item; socketed=fitted; } }
  public static void Reset(){ hovered=null; gear=null; gem=null; wornIcon=null; }
  internal static void HoverGear(ArmorPresentation.Item item,HudSnapshot model,Texture icon=null) { if(Event.current.type==EventType.Repaint) { gem=null; gear=GearCard.For(item,model); hovered=null; equipHint=!item.Equipped; wornIcon=icon; } }
  /// <summary>
  /// Unlike the other setters, this one checks the cursor against the rect itself.
  /// </summary>
  public static void Hover(Rect rect,string value) { if(Event.current.type==EventType.Repaint&&rect.Contains(Event.current.mousePosition)) { gem=null; hovered=value; gear=null; } }
  public static string Item(JObject state,string slot) {
   bool female=EquipmentLabels.Female(state); var label=EquipmentLabels.Slot(slot,female); var item=ArmorPresentation.Equipped(state,slot);
   // Empty boots and offhand slots are described as appearance only, an empty weapon slot as the
   // starter knife, and any other empty slot as "Not equipped".
   if(item==null) { if(slot=="boots"||slot=="offhand") return label+"\nAppearance only\nEquipable items are not yet available."; if(slot=="weapon") return "Knife\nStarter weapon"; return label+"\nNot equipped"; }
   return Describe(state,item,slot);
  }
  /// <summary>
  /// The slot comes from the item's own "slot" field.
  /// </summary>
  public static string Details(JObject state,JObject item) { return Describe(state,item,(string)item["slot"]); }
  static string Describe(JObject state,JObject item,string slot) {
   bool female=EquipmentLabels.Female(state); var label=EquipmentLabels.Slot(slot,female); var d=(item["inspectionDetails"] as JObject)??item;
   // Type suffix: weapon gives Weapon, offhand gives Defense, and every other slot gives Armor.
   var lines=new System.Collections.Generic.List<string> { EquipmentLabels.Name(d,female),"Type: "+label+(slot=="weapon"?" · Weapon":slot=="offhand"?" · Defense":" · Armor") };
   if(VampireCoatEquipment.IsCoat(d)||KeeperApparelStyle.IsBrooch(d)) lines.Add(KeeperApparelStyle.Restriction(d));
   if(d["quality"]!=null) lines.Add("Quality: "+(string)d["quality"]);
   // When the state flags public inspection and the item lacks inspectionDetails, level and armor
   // figures are withheld.
   if((bool?)state?["publicInspection"]==true&&item["inspectionDetails"]==null) lines.Add("Armor and level details unavailable.");
   else { lines.Add("Required level: "+ArmorPresentation.RequiredLevel(d)); if(WeaponPresentation.IsWeapon(d)) lines.Add(WeaponPresentation.Summary(d)); else lines.Add("Armor: "+((double?)d["armor"]??0).ToString()+" base + "+ArmorPresentation.Bonus(d,Catalog,"warding")+" from moonshards"); }
   // Sockets are numbered from 1; a null entry is "Not fitted" and a blank moonshard is "Empty".
   int n=0; foreach(var socket in ArmorPresentation.Sockets(d)) { n++; var effect=(string)socket?["moonshard"];
    lines.Add("Socket "+n+": "+(socket==null?"Not fitted":string.IsNullOrEmpty(effect)?"Empty":Name(effect)+" · Rank "+ArmorPresentation.Rank(socket,Catalog))); }
   return string.Join("\n",lines);
  }
  /// <summary>
  /// Falls back to the raw effect id when the catalog has no name for it.
  /// </summary>
  static string Name(string effect) { return (string)Catalog["moonshards"]?["attunements"]?[effect]?["name"] ?? effect; }
  public static string Gem(JObject socket,bool weapon=false,bool offhand=false) {
   var effect=(string)socket?["moonshard"]; if(string.IsNullOrEmpty(effect)) return socket==null?"Socket not fitted":"Empty moonshard socket";
   if(weapon) return WeaponPresentation.Effect(socket,offhand);
   var lines=new System.Collections.Generic.List<string>{ Name(effect),"Moonshard · Rank "+ArmorPresentation.Rank(socket,Catalog) };
   // A deep copy of the one socket is wrapped in a throwaway belt item, so ArmorPresentation.Bonus
   // yields just this shard's contribution.
   var item=new JObject{["slot"]="belt",["sockets"]=new JArray(((JToken)socket).DeepClone())};
   // Only positive bonuses are listed, each with the unit at the same index in Units.
   for(int i=0;i<ArmorPresentation.Effects.Length;i++) { var value=ArmorPresentation.Bonus(item,Catalog,ArmorPresentation.Effects[i]); if(value>0) lines.Add("+"+value+" "+ArmorPresentation.Units[i]); }
   return string.Join("\n",lines);
  }
  public static void Draw() {
   if(Event.current.type!=EventType.Repaint||gem==null&&gear==null&&string.IsNullOrEmpty(hovered)) return;
   if(text==null) text=new GUIStyle(DialogTheme.Body){ fontSize=14, richText=false, wordWrap=true };
   // Layout size is the screen divided by the GUI matrix scale, floored at .01 so it never divides
   // by zero; 1920 wide at scale 2 gives 960.
   float scale=Mathf.Max(.01f,GUI.matrix.lossyScale.x), layoutWidth=Screen.width/scale, layoutHeight=Screen.height/scale;
   // Cards are 376 wide and text 310, capped at the layout width minus 24.
   float width=Mathf.Min(gear!=null||gem!=null?376:310,layoutWidth-24);
   float height=gem!=null?GemTooltipCard.Height(gem,width):gear!=null?gear.Height(width,equipHint):text.CalcHeight(new GUIContent(hovered),width-24)+24;
   // Placed 18 right of and below the cursor and clamped to a 12 margin; with the cursor at x 900,
   // a layout of 960 and a width of 310, x becomes 960-310-12=638.
   Vector2 p=Event.current.mousePosition; var r=new Rect(Mathf.Clamp(p.x+18,12,layoutWidth-width-12),Mathf.Clamp(p.y+18,12,layoutHeight-height-12),width,height);
   if(gem!=null) { GemTooltipCard.Draw(r,gem,socketed,wornIcon); return; }
   if(gear!=null) { gear.Draw(r,false,equipHint,wornIcon); return; }
   GUI.Box(r,GUIContent.none,DialogTheme.Panel); GUI.Label(new Rect(r.x+12,r.y+12,width-24,height-24),hovered,text); }
 }
}
