using Newtonsoft.Json.Linq;
namespace Veldador.Game {
 internal static class NpcQuestCommand {
  internal static JObject Create(NpcQuestEntries.Entry entry,string command,string choice="")=>
	new JObject {["command"]=command,["chainId"]=entry.Chain["id"],["stepId"]=entry.Step["id"],["choice"]=choice,
	 ["acceptConversation"]=command=="accept"||command=="restart",
	 ["progressRevision"]=(int?)((entry.Chain["progress"] as JObject)?["revision"])??0
	};
  // The conversation stays open while an offer remains or the accepted entry is unlocked.
  internal static bool KeepOpen(JObject catalog,string npc,string acceptedKey)=>System.Linq.Enumerable.Any(
   NpcQuestEntries.For(catalog,npc),e=>e.Offer||(!e.Locked&&e.Key==acceptedKey));
 }
}
