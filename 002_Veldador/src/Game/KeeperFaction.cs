/*
 * Works out how an actor stands toward the keeper's chosen faction, as "friendly", "hostile",
 * "neutral" or "default", and turns that into a protection flag, nameplate color and AI behavior.
 * The overload that takes only an actor reads the state from the current game session.
 */
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Veldador.Game {
 public static class KeeperFaction {
  public static string Relation(JObject actor) { return Relation(GameFlow.Current?.session?.State, actor); }
  public static string Relation(JObject state, JObject actor) {
   string allegiance = (string)(state?["keeperAllegiance"] as JObject)?["faction"];
   // A null actor, or an allegiance other than vampire or lycan, gives "default".
   if(actor==null||(allegiance!="vampire"&&allegiance!="lycan")) return "default";
   // An explicit factionRelations entry for the keeper's allegiance overrides inference.
   string declared=(string)(actor["factionRelations"] as JObject)?[allegiance];
   if(declared=="friendly"||declared=="hostile"||declared=="neutral") return declared;
   string faction=(string)actor["faction"];
   // A missing or "automatic" faction is inferred from the template, or the actor itself: the
   // vampire flag, a lycan definition or the wolf species, else neutral, which then yields
   // "default".
   if(string.IsNullOrEmpty(faction)||faction=="automatic") { var def=actor["npcTemplate"] as JObject??actor; faction=(bool?)def["vampire"]==true?"vampire":NpcActor.IsLycanDefinition(def)||(string)actor["species"]=="wolf"?"lycan":"neutral"; }
   if(faction!="vampire"&&faction!="lycan") return "default";
   // The same faction is friendly and the opposite one hostile.
   return allegiance==faction?"friendly":"hostile";
  }
  public static bool Protected(JObject actor) { return Relation(actor)=="friendly"||Relation(actor)=="neutral"; }
  public static Color NameColor(JObject actor,Color fallback) { string r=Relation(actor); return r=="hostile"?new Color32(240,115,105,255):r=="friendly"?new Color32(147,214,157,255):(Color32)fallback; }
  public static string Behavior(JObject actor,string fallback) { string r=Relation(actor); return r=="hostile"?"aggressive":r=="friendly"||r=="neutral"?"passive":fallback; }
 }
}
