/*
 * Computes where an NPC stands, which way it faces and whether it is walking at a given time, from
 * its route data and a JSON clock. An unexpired combat record takes priority, then an escape
 * record, then the looping patrol route. A held clock then stops movement and may force a facing.
 * Checkpoint and Elapsed express progress as route-local time with any hold removed.
 */
using Newtonsoft.Json.Linq;using UnityEngine;
namespace Veldador.Game {
 public static class NpcPatrol {
  public static Vector3 Sample(JObject npc,JObject clock,double now,out float yaw,out bool moving) {
   var combat=clock?["combat"] as JObject;
   // Combat overrides only while its expires time is later than now; an expired record falls
   // through to escape or route.
   if(combat!=null&&(double)combat["expires"]>now)return NpcEncounterRuntime.Sample(combat,now,out yaw,out moving);
   var result=clock?["escape"] is JObject?NpcTransformationBehavior.SampleEscape(clock,now,out yaw,out moving):SampleRoute(npc,clock,now,out yaw,out moving);
   if(IsHeld(clock,now)) {
    moving=false;
    // A numeric facing applies until facingUntil, or until the hold's until time when facingUntil
    // is absent.
    if((clock["facing"]?.Type==JTokenType.Float||clock["facing"]?.Type==JTokenType.Integer)&&now<=((double?)clock["facingUntil"]??(double)clock["until"]))
     yaw=-(float)clock["facing"]*Mathf.Rad2Deg;
   }
   return result;
  }
  /// <summary>
  /// A hold counts only while now is at or before until.
  /// </summary>
  public static bool IsHeld(JObject clock,double now)=>clock?["held"]!=null&&clock["held"].Type!=JTokenType.Null&&now<=(double)clock["until"];
  /// <summary>
  /// There is no checkpoint without a key, or while an escape or combat record exists.
  /// </summary>
  public static JObject Checkpoint(JObject clock,double now)=> // current route-local elapsed time
   clock?["key"]==null||clock["escape"] is JObject||clock["combat"] is JObject?null:new JObject{
	 ["key"]=(string)clock["key"],["elapsed"]=Elapsed(clock,now)
   };
  static double Elapsed(JObject clock,double now) {
   double offset=(double)clock["offset"];
   if(clock["held"]!=null&&clock["held"].Type!=JTokenType.Null) {
    // During a hold, time stops at the held moment; afterwards the hold's length is added to
    // offset, e.g. offset 10, held 20, until 25 and now 30 give 30-15=15.
    if(now<=(double)clock["until"])now=(double)clock["held"];
    else offset+=(double)clock["until"]-(double)clock["held"];
   }
   return System.Math.Max(0,now-offset);
  }
  static Vector3 SampleRoute(JObject npc,JObject clock,double now,out float yaw,out bool moving) {
   float fallbackX=(float)npc["x"],fallbackZ=(float)npc["z"];yaw=-(float)npc["rotation"]*Mathf.Rad2Deg;moving=false;
   var segments=npc["segments"] as JArray;if(clock==null||segments==null||segments.Count==0)
    return new Vector3(-fallbackX,0,fallbackZ);
   bool held=IsHeld(clock,now);
   double speed=(double?)npc["route"]?["speed"]??1,period=0;
   // The period is each segment's wait plus its travel time; waits of 2 and 2 with lengths 6 and 4
   // at speed 2 give 2+3+2+2=9.
   foreach(var segment in segments)period+=(double)segment["from"]["wait"]+(double)segment["length"]/speed;
   if(period<=1e-6)return new Vector3(-fallbackX,0,fallbackZ);
   // Phase wraps elapsed time to one loop, and the loop below subtracts whole segments until the
   // phase falls inside one.
   double phase=Elapsed(clock,now)%period;
   foreach(var segment in segments) {
    double wait=(double)segment["from"]["wait"],end=wait+(double)segment["length"]/speed;
    if(phase>=end){phase-=end;continue;}
    var points=(JArray)segment["points"];var lengths=(JArray)segment["lengths"];
    double traveled=System.Math.Max(0,phase-wait)*speed;int b=1;
    while(b<points.Count-1&&(double)lengths[b]<traveled)b++;
    double span=(double)lengths[b]-(double)lengths[b-1];
    float progress=span>0?Mathf.Clamp01((float)((traveled-(double)lengths[b-1])/span)):0;
    var a=new Vector3(-(float)points[b-1]["x"],0f,(float)points[b-1]["z"]);
    var c=new Vector3(-(float)points[b]["x"],0f,(float)points[b]["z"]);
    var motion=c-a;yaw=Mathf.Atan2(motion.x,motion.z)*Mathf.Rad2Deg;
    if(phase<wait&&segment["from"]["facing"]!=null&&segment["from"]["facing"].Type!=JTokenType.Null)
	  yaw=-(float)segment["from"]["facing"]*Mathf.Rad2Deg;
    // Moving requires the wait to be over and no hold still in force.
    moving=phase>=wait&&(!held||!(now<=(double)clock["until"]));
    return Vector3.Lerp(a,c,progress);
   }
   return new Vector3(-fallbackX,0,fallbackZ);
  }
 }
}
