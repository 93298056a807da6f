/*
 * Decides whether each NPC's presentation is active from its patrol position's distance to the
 * player; protected NPCs (talking, escaping or in unexpired combat) are always active. Tick
 * rechecks an actor at most every quarter second of unscaled time, keyed by actor id, unless
 * protected, and Clear drops those timers. While graphics comparison suppresses NPCs, every actor
 * is deactivated, and a protected encounter cancels the comparison first.
 */
using System.Collections.Generic;using Newtonsoft.Json.Linq;using UnityEngine;
namespace Veldador.Game {
 public sealed class NpcPresentationBudget {
  readonly Dictionary<string,float> nextCheck=new Dictionary<string,float>();
  public static bool Protected(JObject clock,double now,bool talking)=>
   talking||(clock?["escape"] is JObject)||((clock?["combat"] as JObject)!=null&&(double?)((JObject)clock["combat"])["expires"]>now);
  public static bool WithinRange(Vector3 player,Vector3 npc,float viewDistance,bool visible) { using var _=new GraphicsPathDiagnostics.Scope("Distance/NPC range arithmetic (nested)");
 // Range is view distance clamped to 60..160 plus 20 when already visible, so a shown NPC must
 // move further away before hiding; view 200 while visible gives 180. Only x and z count.
 float range=Mathf.Clamp(viewDistance,60,160)+(visible?20:0);var p=npc-player;return p.x*p.x+p.z*p.z<=range*range;
  }
  public bool Tick(NpcActor actor,JObject clock,double now,Vector3 player) { using var scope=new GraphicsPathDiagnostics.Scope("Distance/NPC visibility decision including patrol and activation");
   bool protectedActor=Protected(clock,now,NpcDialogue.ActiveActor==actor);
   if(GraphicsNpcComparison.SuppressNpcs&&protectedActor)GraphicsNpcComparison.Cancel("A protected NPC encounter is active.");
   if(GraphicsNpcComparison.SuppressNpcs) { // visual measurement disables hidden NPC presentation deliberately, not by dropping an active encounter
    actor.SetPresentationActive(false,NpcPatrol.Sample(actor.Data,clock,now,out _,out bool suppressedMoving));return false;
   }
   // Between checks the actor's current active state is returned unchanged, and no sampling is
   // done.
   if(!protectedActor&&nextCheck.TryGetValue(actor.Id,out var next)&&Time.unscaledTime<next)return actor.gameObject.activeSelf;
   nextCheck[actor.Id]=Time.unscaledTime+.25f;
   var source=NpcPatrol.Sample(actor.Data,clock,now,out _,out _);
   bool active=protectedActor||WithinRange(player,source,GraphicsPreferences.Current.viewDistance,actor.gameObject.activeSelf);
   actor.SetPresentationActive(active,source);return active;
  }
  public void Clear()=>nextCheck.Clear();
 }
}
