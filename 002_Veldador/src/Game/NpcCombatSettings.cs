/*
 * Holds inspector-edited combat settings for one NPC and converts them to and from JSON. Export
 * checks each value against its inspector range and throws before building any JSON. Read never
 * validates: it fills defaults (120 health, level 5, threshold 50, wolf damage 1.5, interval 1.8)
 * for missing keys, and returns all defaults for null.
 */
using Newtonsoft.Json.Linq;
using System;
using UnityEngine;
namespace Veldador.Game {
 [Serializable]public sealed class NpcCombatSettings{public enum LootProfile{[InspectorName("Existing random equipment reward")]Legacy,[InspectorName("No equipment drop")]None,[InspectorName("Guaranteed equipment test drop")]TestEquipment}
  /// <summary>
  /// Unknown values fall back to legacy, as Read does, so None round-trips as none and
  /// TestEquipment as test-equipment.
  /// </summary>
  string LootId=>lootProfile switch{LootProfile.None=>"none",LootProfile.TestEquipment=>"test-equipment",_=>"legacy"};
  public bool enabled;[Range(20f,10000f)]public int maxHealth=120;[Range(1f,60f)]public int level=5;public LootProfile lootProfile=LootProfile.Legacy;[Range(1f,99f)]public float threshold=50;[Range(1f,5f)]public float wolfDamage=1.5f;[Range(1.5f,5f)]public float wolfInterval=1.8f;
  /// <summary>
  /// IsDefined rejects integers cast into the enum that have no named member.
  /// </summary>
  public JObject Export(){if(maxHealth<20||maxHealth>10000||level<1||level>60||!float.IsFinite(threshold)||threshold<1||threshold>99||!float.IsFinite(wolfDamage)||wolfDamage<1||wolfDamage>5||!float.IsFinite(wolfInterval)||wolfInterval<1.5f||wolfInterval>5)throw new InvalidOperationException("Choose valid NPC combat health, level, threshold and wolf strength.");       if(!Enum.IsDefined(typeof(LootProfile),lootProfile))throw new InvalidOperationException("Choose a supported NPC loot profile.");return new JObject{["enabled"]=enabled,["maxHealth"]=maxHealth,["level"]=level,["lootProfile"]=LootId,["threshold"]=threshold,["wolfDamage"]=wolfDamage,["wolfInterval"]=wolfInterval};}
  public static NpcCombatSettings Read(JObject value)=>value==null?new():new(){enabled=value["enabled"]?.Value<bool>()==true,maxHealth=value["maxHealth"]?.Value<int>()??120,lootProfile=(string)value["lootProfile"]switch{"none"=>LootProfile.None,"test-equipment"=>LootProfile.TestEquipment,_=>LootProfile.Legacy},level=value["level"]?.Value<int>()??5,threshold=value["threshold"]?.Value<float>()??50,wolfDamage=value["wolfDamage"]?.Value<float>()??1.5f,wolfInterval=value["wolfInterval"]?.Value<float>()??1.8f};
 }
}
