/*
 * Runs the client side of a melee fight with one NPC, where the server owns the encounter state
 * and every action is a command round trip. Begin opens the fight. Update picks at most one
 * command per frame (strike, retaliate or tick) and Request sends it and adopts the reply. End
 * clears local state and can send a leave. One pending flag serialises commands, and an account,
 * town and slot string is rechecked after each await so replies from a switched session are
 * dropped.
 */
using Veldador.Prototype;
using Newtonsoft.Json.Linq;
using System.Threading.Tasks;
using UnityEngine;
namespace Veldador.Game {
 /// <summary>
 /// encounter is the last server combat object, and serverNow and receivedAt pair its server clock
 /// with local unscaled time. strikeAt, tickAt and retryAt are unscaled-time gates for the next
 /// strike, poll and retry.
 /// </summary>
 public sealed class NpcCombat:MonoBehaviour{GameFlow flow;NpcActor target;JObject encounter;double serverNow;float receivedAt,strikeAt,tickAt,retryAt;bool pending,abilityQueued,queuedGemEffect;string identity;
  public bool PlainStrikeReady=>(GetComponent<KnifeAbilityAction>()?.StrikeRemaining??0)<=0&&!pending;
  public bool AbilityQueued=>abilityQueued;
  /// <summary>
  /// A gem ability skips the cooldown check but not the stance checks: the player must be nearly
  /// still (speed under 0.2, since 0.2 squared is 0.04) and in range. If a command is in flight,
  /// Update sends the queued strike later. abilityQueued stays set until that strike's reply
  /// arrives.
  /// </summary>
  public bool QueueKnifeAbility(){bool gem=GetComponent<KnifeAbilityAction>()?.HasAbility==true;if(!gem&&!PlainStrikeReady)return false;if(KeeperTravelForm.CombatReturnRequired||!IsFighting||abilityQueued||flow.player.GroundVelocity.sqrMagnitude>=0.04f||!InRange(target))return false;abilityQueued=true;queuedGemEffect=gem;float animation=KeeperCombatAnimation.Play(flow.player,target.transform.position,true);strikeAt=Time.unscaledTime+animation;GetComponent<KnifeAbilityAction>()?.BeginStrike(animation,true);if(!pending&&!flow.session.IsWorking)Request("strike",queuedGemEffect,true);return true;}
  /// <summary>
  /// Unlike IsFighting, this keeps the target during the retreat-blocked phase, so the ring stays
  /// shown while the NPC has yielded.
  /// </summary>
  public NpcActor RingTarget=>target!=null&&encounter?["health"]?.Value<int>()>0&&(encounter["phase"]==null||(string)encounter["phase"]=="retreat-blocked")?target:null;
  public bool RetainsPresentation(NpcActor actor)=>target==actor||(pending&&target==null);
  public bool IsFighting=>target!=null&&encounter!=null&&encounter["health"]?.Value<int>()>0&&encounter["phase"]==null;
  public static bool Fighting=>GameFlow.Current?.GetComponent<NpcCombat>()?.IsFighting==true;
  public static bool Engaged=>GameFlow.Current?.GetComponent<NpcCombat>()?.target!=null;
  /// <summary>
  /// Compared before and after awaits, because a change of account, town or slot means a reply
  /// belongs to another session.
  /// </summary>
  string Identity=>(string)flow.session.Account?["id"]+":"+flow.session.SelectedTownId+":"+flow.session.SelectedSlot;
  void Awake(){flow=GetComponent<GameFlow>();if(GetComponent<CombatGroundRing>()==null)gameObject.AddComponent<CombatGroundRing>();}
  public bool InRange(NpcActor actor)=>actor!=null&&flow?.player!=null&&Vector3.Distance(flow.player.transform.position,actor.transform.position)<=2.4f;
  /// <summary>
  /// Story-configured NPCs can start only from a direct approach, never from detection, and only
  /// when their story state allows it.
  /// </summary>
  public bool CanBegin(NpcActor actor,bool detected=false){if(pending||target!=null||actor==null||KeeperFaction.Protected(actor.Data))return false;if(flow==null||!flow.Entered||flow.Practice||flow.session.Blocked)return false;return!NpcStoryEncounter.Enabled(actor.Data)||!detected&&NpcStoryEncounter.CanStart(actor.Data,flow.session.State,flow.session.Quests);}
  /// <summary>
  /// The command is ready for story NPCs, engage when detected and start otherwise. A reply whose
  /// phase is already over is ended at once. Setting strikeAt to now lets the first strike go
  /// without delay.
  /// </summary>
  public async Task<bool> Begin(NpcActor actor,bool detected=false){if(!CanBegin(actor,detected))return false;bool configured=NpcStoryEncounter.Enabled(actor.Data);pending=true;string owner=Identity;try{var result=await flow.session.NpcCombatCommand(actor.Id,configured?"ready":detected?"engage":"start");if(this==null||Identity!=owner||result==null)return false;target=actor;identity=owner;flow.GetComponent<WildlifeCombat>()?.LeaveCombat();Adopt(result);strikeAt=Time.unscaledTime;if(encounter?["phase"]!=null&&(string)encounter["phase"]!="retreat-blocked"){End(false);return false;}return true;}finally{pending=false;}}
  /// <summary>
  /// Each reply pushes the next tick poll 0.8 s out.
  /// </summary>
  void Adopt(JObject result){encounter=result["combat"] as JObject;serverNow=(double)result["now"];receivedAt=Time.unscaledTime;tickAt=Time.unscaledTime+0.8f;if(result["feedback"] is JObject feedback)GetComponent<CombatMissText>()?.ReceiveNpc(feedback,target);}
  /// <summary>
  /// A null reply shows the session status and blocks new commands for 1 s. A finished phase or
  /// zero health ends the fight locally without a leave, because the server has already closed it.
  /// </summary>
  async Task Request(string command,bool knifeAbility=false,bool manualStrike=false){if(pending||target==null)return;pending=true;var selected=target;string owner=identity;try{var result=await flow.session.NpcCombatCommand(selected.Id,command,null,knifeAbility);if(this==null||target!=selected||Identity!=owner)return;if(result==null){flow.workshop.mouse.message=flow.session.Status;retryAt=Time.unscaledTime+1f;return;}Adopt(result);string loot=(result["feedback"] as JObject)?["loot"]?.Value<string>();string lootText=loot==null?"":" Collected "+loot+" in your equipment bag.";if(encounter?["phase"]!=null&&(string)encounter["phase"]!="retreat-blocked"){flow.workshop.mouse.message=(encounter["health"]?.Value<int>()<=0?NpcLoot.DefeatNotice(selected,encounter):selected.DisplayName+": "+encounter["phase"]+".")+lootText;End(false);return;}if(encounter==null||encounter["health"]?.Value<int>()<=0){flow.workshop.mouse.message=NpcLoot.DefeatNotice(selected,encounter)+lootText;End(false);}}finally{pending=false;if(manualStrike)abilityQueued=false;}}
  /// <summary>
  /// Each sending branch returns, so the order of checks is the priority order. estimate
  /// extrapolates server time: with serverNow 1000 received at local 50, at local 52.5 it is
  /// 1002.5. Leaving the area or pressing leave calls End(true), but a session switch ends without
  /// a leave.
  /// </summary>
  void Update(){if(target==null)return;if(!flow.Entered||Identity!=identity){End(false);return;}bool token=target.Data["encounter"]?["enabled"]?.Value<bool>()==true;if(KeeperFaction.Protected(target.Data)||WildlifeCombat.KeeperDown||ControllerInput.LeaveCombatPressed||(token?!NpcEncounterRuntime.Inside(target.Data,flow.player.transform.position):Vector3.Distance(flow.player.transform.position,target.transform.position)>4)){End(true);return;}KeeperActions.ForPlayer(flow.player)?.SetCombatStance(Fighting);if(pending||flow.session.IsWorking||Time.unscaledTime<retryAt)return;double estimate=serverNow+Time.unscaledTime-receivedAt;if((string)encounter?["phase"]=="retreat-blocked"){flow.workshop.mouse.message=target.DisplayName+" has yielded. "+((string)encounter["escapeWarning"]??"Waiting for the escape route to start.");if(Time.unscaledTime>=tickAt)Request("tick");return;}if(target.CombatState?["phase"]!=null){flow.workshop.mouse.message=target.CombatState["health"]?.Value<int>()<=0?NpcLoot.DefeatNotice(target,target.CombatState):target.DisplayName+": "+target.CombatState["phase"]+".";End(false);return;}if(target.CombatState?["health"]?.Value<int>()<=0){flow.workshop.mouse.message=NpcLoot.DefeatNotice(target,target.CombatState);End(false);return;}if(encounter==null||estimate>=(double)encounter["expires"]){flow.workshop.mouse.message="The encounter has reset. Speak to the NPC to fight again.";End(true);return;}bool inRange=InRange(target);if(Fighting)KeeperTravelForm.PrepareCombat();if(KeeperTravelForm.CombatReturnRequired)abilityQueued=false;if(abilityQueued){if(!inRange||KeeperHud.ModalOpen||DesktopSettings.IsOpen||flow.player.InputBlocked){abilityQueued=false;return;}Request("strike",queuedGemEffect,true);return;}JObject bleed=encounter["weaponBleed"] as JObject;if(bleed!=null&&bleed["yours"]?.Value<bool>()==true&&estimate>=(double)bleed["nextAt"]&&Time.unscaledTime>=tickAt){Request("tick");return;}if(!inRange){flow.workshop.mouse.message="Move into melee range.";if(Time.unscaledTime>=tickAt)Request("tick");return;}if(KeeperFaction.Behavior(target.Data,(string)target.Data["encounter"]?["behavior"])!="passive"&&encounter?["youAreTarget"]?.Value<bool>()==true&&estimate>=(double)encounter["nextAttackAt"]){Request("retaliate");return;}if(!KeeperTravelForm.CombatReturnRequired&&!KeeperHud.ModalOpen&&!DesktopSettings.IsOpen&&!flow.player.InputBlocked&&flow.player.GroundVelocity.sqrMagnitude<0.04f&&Time.unscaledTime>=strikeAt&&PlainStrikeReady){float animation=KeeperCombatAnimation.Play(flow.player,target.transform.position,false);strikeAt=Time.unscaledTime+animation;GetComponent<KnifeAbilityAction>()?.BeginStrike(animation,false);Request("strike");return;}if(Time.unscaledTime>=tickAt)Request("tick");}
  /// <summary>
  /// target and identity are read before clearing, so Release can still address the old NPC and
  /// session.
  /// </summary>
  void End(bool release){string id=target?.Id;string owner=identity;target=null;encounter=null;abilityQueued=false;KeeperActions.ForPlayer(flow.player)?.SetCombatStance(false);if(release&&id!=null)Release(id,owner);}
  /// <summary>
  /// Waits in 100 ms steps while the session is busy, then sends leave only if the same session is
  /// still entered.
  /// </summary>
  async Task Release(string id,string owner){while(this!=null&&flow.Entered&&Identity==owner&&flow.session.IsWorking)await Task.Delay(100);if(this!=null&&flow.Entered&&Identity==owner)await flow.session.NpcCombatCommand(id,"leave");}
 }
}
