/*
 * Builds the player-facing armor list from a JSON game state, decides which item fills each slot,
 * and adds moonshard socket bonuses to armor values. Items reads the armorItems map and can also
 * include weapons and wardrobe pieces. It appends a synthetic leather vest entry when the old
 * inventory counts one, parsing the equipment resource once and caching it. Equipped and the
 * Equipped flag both require CanEquip, so a stored equip of an item the keeper cannot wear is
 * ignored. Command turns an Item into an equip or unequip request.
 */
using System;using System.Collections.Generic;using System.Linq;using Newtonsoft.Json.Linq;using UnityEngine;
namespace Veldador.Game{public static class ArmorPresentation
{
/// <summary>
/// BaseArmor is 0 when Data or its armor field is missing.
/// </summary>
public sealed class Item{public string Id,Slot,Name;public JObject Data;public bool Legacy,Equipped;public int Quantity=1;public double BaseArmor=>(double?)Data?["armor"]??0;}
public static readonly string[] Slots={"gloves","harness","belt","arms","boots"},Effects={"warding","vitality","fortune","renewal"},Units={"armor","maximum health","% gathering luck","% rest recovery"};
static JObject equipment;
public static string Label(string slot,JObject state)=>EquipmentLabels.Slot(slot,EquipmentLabels.Female(state));
/// <summary>
/// Missing or sub-1 levels clamp to 1, e.g. level 0 gives 1.
/// </summary>
public static int RequiredLevel(JObject item)=>Math.Max(1,item?["level"]?.Value<int?>()??1);
public static bool CanEquip(JObject state,JObject item)=>KeeperProgress.Level(state?["xp"]?.Value<double?>()??0)>=RequiredLevel(item)&&
	KeeperApparelStyle.CanEquip(state,item);
public static JObject Equipped(JObject state,string slot)
{
	string id=(string)(state?["equippedArmor"] as JObject)?[slot];var item=id==null?null:(state?["armorItems"] as JObject)?[id] as JObject;
	// A stored id whose item is missing, sits in another slot or fails CanEquip falls back to the
	// socket loadout outfit for that slot.
	return (string)item?["slot"]==slot&&CanEquip(state,item)?item:SocketLoadout.Outfit(state,slot);
}
public static IEnumerable<JObject> Sockets(JObject item)
{
	// Belt, offhand and weapon items get one socket; every other slot gets two.
	if(item==null)yield break;var sockets=item["sockets"] as JArray;string slot=(string)item["slot"];int count=slot=="belt"||slot=="offhand"||slot=="weapon"?1:2;
	// Without a sockets array, the first socket is built from the item's own moonshard only when
	// its socket flag is true. Missing or non-object array entries yield null.
	for(int i=0;i<count;i++)yield return sockets==null?i==0&&(bool?)item["socket"]==true?new JObject{["moonshard"]=item["moonshard"]?.DeepClone()}:null:i<sockets.Count?sockets[i] as JObject:null;
}
/// <summary>
/// Rank is clamped to 1..maxRank, e.g. rank 5 with maxRank 3 gives 3; a missing maxRank caps every
/// rank at 1.
/// </summary>
public static int Rank(JObject socket,JObject catalog)=>Math.Max(1,Math.Min((int?)catalog?["moonshards"]?["maxRank"]??1,(int?)socket?["rank"]??1));
public static double Bonus(JObject item,JObject catalog,string effect)
{
	if(WeaponPresentation.IsWeapon(item))return 0;
	// Each socketed moonshard adds its bonus for the effect times its rank, e.g. bonus 2 at rank 3
	// adds 6; unknown ids or effects add 0.
	return Sockets(item).Sum(socket=>(string)socket?["moonshard"] is string id?((double?)catalog?["moonshards"]?["attunements"]?[id]?["bonuses"]?[effect]
		?? 0)*Rank(socket,catalog):0);
}
public static double Armor(Item item,JObject catalog)=>item==null?0:item.BaseArmor+Bonus(item.Data,catalog,"warding");
public static List<Item> Items(JObject state,bool includeWeapons=false)
{
	var items=new List<Item>();var inventory=state?["armorItems"] as JObject??new JObject();
	// Armor slots always pass; weapons and wardrobe entries pass only when includeWeapons is set.
	foreach(var property in inventory.Properties())if(property.Value is JObject data&&(Slots.Contains((string)data["slot"])||(includeWeapons&&(WeaponPresentation.IsWeapon(data)||(string)data["slot"]=="wardrobe"))))
	{var slot=(string)data["slot"];items.Add(new Item{Id=property.Name,Slot=slot,Name=EquipmentLabels.Name(data,EquipmentLabels.Female(state)),Data=data,Equipped=(string)(state?["equippedArmor"] as JObject)?[slot]==property.Name&&CanEquip(state,data)});}
	int legacy=(int?)(state?["inventory"]as JObject)?["leatherVest"]??0;
	if(legacy>0)
	{
		// Parsed once, then reused from the static field on later calls.
		if(equipment==null)equipment=JObject.Parse(Resources.Load<TextAsset>("Workshop/equipment").text);
		var item=(JObject)equipment["leatherVest"].DeepClone();item["slot"]="arms";var eq=state?["equipment"]as JObject;
		// The vest counts as equipped only if no armor item already fills arms and the old
		// equipment map names leatherVest under arms, or under chest when arms is absent.
		items.Add(new Item{Id="legacy:leatherVest",Slot="arms",Name=(string)item["name"],Data=item,Legacy=true,Quantity=legacy,Equipped=!items.Any(i=>i.Slot=="arms"&&i.Equipped)&&(string)(eq?["arms"]??eq?["chest"])=="leatherVest"});
	}
	return items;
}
public static JObject Command(Item item,bool equip)
{var command=new JObject{["command"]=equip?"equipment-equip":"equipment-unequip"};if(!item.Legacy)command["armorId"]=item.Id;return command;}
}}
