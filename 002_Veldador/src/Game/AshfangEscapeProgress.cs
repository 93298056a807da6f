/*
 * Polls each frame for the active quest wolf shown as escaped or credited in shared wildlife, then
 * sends a recover command. The pending flag and a three-second cooldown keep requests from
 * overlapping or repeating every frame.
 */
using Newtonsoft.Json.Linq;using UnityEngine;
namespace Veldador.Game{
public sealed class AshfangEscapeProgress:MonoBehaviour
{
	GameFlow flow;bool pending;float next;
	void Awake() { flow=GetComponent<GameFlow>(); }
	void Update()
	{
		if(pending||Time.unscaledTime<next||flow==null||!flow.Entered||flow.Practice||!flow.session.Ready||flow.session.Blocked||flow.session.Busy) return;
		var quest=flow.session.State?["wolfQuest"];
		if((string)quest?["stage"]!="active"||(string)quest?["questId"]!="veldador-graveyard-wolf") return;
		var record=flow.session.SharedWildlife?["records"]?["quest-ashfang-0"];
		if((string)record?["retreat"]?["phase"]!="escaped"&&(bool?)record?["escapeCredit"]!=true) return;
		// The task is discarded; pending guards reentry.
		next=Time.unscaledTime+3;_=Resolve();
	}
	async System.Threading.Tasks.Task Resolve()
	{
		pending=true;
		try { await flow.session.WildlifeCommand(new JObject{["command"]="recover"}); }
		finally { pending=false; }
	}
}
}
