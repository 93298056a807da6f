/*
 * Tracks one airborne episode, fall or jump, from per-frame flags and reports it as JSON with a
 * stable id. The report stays available until two seconds after the episode ends.
 */
using Newtonsoft.Json.Linq;
using System;
using UnityEngine;
namespace Veldador.Prototype{
 // Carries the client's coherent departure through network latency/actor births.
 public sealed class KeeperAirbornePresence{
  string id,kind;bool active;float elapsed,ended;
  public void Observe(bool jumping,bool falling,float jumpTime,float fallTime,float now){
   var next=falling?"fall":jumping?"jump":null;
   if(next!=null){
    // A new id is made only when an episode starts or switches kind, so every frame of one episode
    // shares the same id.
    if(!active||next!=kind)id=Guid.NewGuid().ToString("N");
    kind=next;active=true;elapsed=Mathf.Clamp(falling?fallTime:jumpTime,0,120);return;
   }
   if(!active)return;
   active=false;ended=now;
  }
  public JObject Snapshot(float now)=>id==null||(!active&&now-ended>2)?null:new JObject{["id"]=id,["kind"]=kind,["active"]=active,["elapsed"]=elapsed,["endedAge"]=active?0:Mathf.Max(0,now-ended)};
  public void Reset(){id=kind=null;active=false;elapsed=ended=0;}
 }
}
