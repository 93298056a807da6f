/*
 * Drives an NPC's animation from a per-frame speed and an optional combat JSON record. Priest,
 * lady and gentleman rigs are handed their state and ticked through their own methods. Any other
 * model uses a playable graph built by Initialize, whose four-input mixer holds idle (0), the walk
 * cycle (1), a combat clip (2) and run (3). SetCombat chooses the combat clip and its time from
 * timestamps, and Update blends the mixer weights. On this generic path SetCombat and Update do
 * nothing until Initialize has created the graph.
 */
using Veldador.Game;
using Newtonsoft.Json.Linq;
using System;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;
namespace Veldador.Game {
public sealed class NpcAnimation : MonoBehaviour {
 public float speed;
 PlayableGraph graph;
 AnimationMixerPlayable mixer;
 AnimationClipPlayable idle,run; NpcWalkCycle walk;
 AnimationClip idleClip,walkClip,runClip;
 float authoredSpeed,authoredRunSpeed;float weight,runWeight;bool running,pursuing;
 AnimationClipPlayable combatAction;AnimationClip combatClip;bool fighting;
 AnimationClip fightClip,attackClip,deathClip;
 NativeGentleman gentleman;
 NativePriest priest;
 NativeLady lady;
 float priestScale;
 KeeperAction npcAction;float npcActionTime;
/// <summary>
/// Both authored speeds are multiplied by the rig scale, so the running test in Update is made
/// against the scaled values.
/// </summary>
public void InitializeLady(NativeLady rig,float scale){lady=rig;authoredSpeed=1.03f*scale;authoredRunSpeed=4.745436f*scale;}
public void SetNativeCombatClips(AnimationClip fight,AnimationClip attack,AnimationClip death){fightClip=fight;attackClip=attack;deathClip=death;}
public void InitializePriest(NativePriest rig,float scale){priest=rig;priestScale=scale;rig.Prepare();}
public void InitializeGentleman(NativeGentleman rig,float scale){gentleman=rig;authoredSpeed=1.869f*scale;authoredRunSpeed=5.28f*scale;}
public void SetCombat(JObject combat,double now,bool female){
 if(priest)return;
 // Fighting requires a combat record with no "phase" key and an NPC that is nearly stationary; a
 // dead NPC fights regardless, and a missing health value does not count as dead.
 fighting=combat!=null&&combat["phase"]==null&&speed<=.01f;
 bool dead=(int?)combat?["health"]<=0;pursuing=combat!=null&&!dead;fighting|=dead;
 if(gentleman||lady){
  // The phase starts 1.5 s before the next attack: now 10 with nextAttackAt 11 gives 0.5, so
  // Attack is chosen; nextAttackAt 12 gives -0.5, so Run is chosen.
  double phase=now-((double?)combat?["nextAttackAt"]??now)+1.5;
  npcAction=dead?KeeperAction.Death:fighting&&phase>=0?KeeperAction.Attack:KeeperAction.Run;
  // Death time is counted from "expires" minus 60 s. Attack time stretches the 1.5 s window over
  // the clip, so phase 0.75 with a 2 s clip gives 1 s.
  npcActionTime=dead?(float)(now-((double?)combat?["expires"]-60??now)):(float)phase*((lady?lady.Assets.Clip("Attack"):gentleman.Clip("Right slash")).length)/1.5f;
  return;
 }
 // On the generic path the combat clip is only touched while fighting, but pursuing has already
 // been updated above.
 if(!fighting||!graph.IsValid())return;
 double attackPhase=now-((double?)combat["nextAttackAt"]??now)+1.5;
 // The clips load once from the sex-specific folder. A missing attack or death clip falls back to
 // the fight clip, and a missing fight clip falls back to idle.
 if(fightClip==null){
  string prefix="KeeperActions/"+(female?"female/":"male/");
  fightClip=Resources.Load<AnimationClip>(prefix+"Fight")??idleClip;
  attackClip=Resources.Load<AnimationClip>(prefix+"Attack")??fightClip;
  deathClip=Resources.Load<AnimationClip>(prefix+"Death")??fightClip;
 }
 AnimationClip clip=dead?deathClip:attackPhase>=0?attackClip:fightClip;
 // Mixer input 2 is rebuilt only when the clip changes. Its speed is 0, so only SetTime moves it.
 if(combatClip!=clip){
  if(combatAction.IsValid()){graph.Disconnect(mixer,2);graph.DestroyPlayable(combatAction);}
  combatAction=AnimationClipPlayable.Create(graph,clip);combatAction.SetApplyFootIK(false);combatAction.SetSpeed(0);graph.Connect(combatAction,0,mixer,2);combatClip=clip;
 }
 // The fight clip loops on wall time modulo its length, with a floor of 0.001 so a zero-length
 // clip cannot divide by zero; the result is clamped just short of the clip's end.
 double clipTime=dead?now-(combat["expires"].Value<double>()-60):attackPhase>=0?attackPhase*clip.length/1.5:now%Math.Max(.001,clip.length);
 combatAction.SetTime(Math.Clamp(clipTime,0,Math.Max(0,clip.length-.001)));
}
public void Initialize(Animator animator,AnimationClip idleSource,AnimationClip walkSource,float metresPerSecond,AnimationClip runSource,float runMetresPerSecond,AnimationClip shortWalkSource){
 idleClip=idleSource;walkClip=walkSource;authoredSpeed=metresPerSecond;runClip=runSource;authoredRunSpeed=runMetresPerSecond;
 // With the controller cleared and root motion off, only the graph poses the rig and the NPC's
 // position is left to other code.
 animator.runtimeAnimatorController=null;animator.applyRootMotion=false;
 graph=PlayableGraph.Create("Villager idle / walk");mixer=AnimationMixerPlayable.Create(graph,4);
 idle=AnimationClipPlayable.Create(graph,idleClip);
 walk=new NpcWalkCycle(graph,walkClip,shortWalkSource,authoredSpeed);
 run=AnimationClipPlayable.Create(graph,runClip);run.SetApplyFootIK(false);
 idle.SetApplyFootIK(false);
 graph.Connect(idle,0,mixer,0);
 graph.Connect(walk.Output,0,mixer,1);
 graph.Connect(run,0,mixer,3);
 AnimationPlayableOutput.Create(graph,"Villager",animator).SetSourcePlayable(mixer);
 // Idle starts at full weight so the NPC shows a pose before the first Update.
 mixer.SetInputWeight(0,1);graph.Play();
}
void Update(){
 if(priest){priest.Tick(speed,Time.deltaTime,priestScale);return;}
 if(lady){
  running=NpcLocomotion.Running(speed,authoredSpeed,running);
  lady.TickNpc(speed,running,npcAction,npcActionTime,Time.deltaTime);
  return;
 }
 if(gentleman){
  running=NpcLocomotion.Running(speed,authoredSpeed,running);
  gentleman.TickNpc(speed,running,authoredSpeed,authoredRunSpeed,npcAction,npcActionTime,Time.deltaTime);
  return;
 }
 if(!graph.IsValid())return;
 // The move weight changes by 6 per second, so a full switch between idle and walk takes about 1/6
 // s.
 weight=Mathf.MoveTowards(weight,speed>.01f?1:0,Time.deltaTime*6f);
 // Running only counts while pursuing, so non-combat NPCs never blend into run.
 running=pursuing&&NpcLocomotion.Running(speed,authoredSpeed,running);
 runWeight=Mathf.MoveTowards(runWeight,running?1:0,Time.deltaTime*6f);
 // The weights add up to 1. For example, weight 1 and runWeight 0.25 give walk 0.75 and run 0.25,
 // while fighting gives everything to input 2.
 mixer.SetInputWeight(0,fighting?0:1-weight);mixer.SetInputWeight(1,fighting?0:weight*(1-runWeight));mixer.SetInputWeight(3,fighting?0:weight*runWeight);mixer.SetInputWeight(2,fighting?1:0);
 walk.Advance(Time.deltaTime,speed);
 run.SetSpeed(NpcLocomotion.Playback(speed,authoredRunSpeed));
 // Idle and run times are wrapped into the clip length to keep them bounded; zero-length clips are
 // skipped.
 if(idle.GetTime()>=idleClip.length&&idleClip.length>0)idle.SetTime(idle.GetTime()%idleClip.length);
 if(run.GetTime()>=runClip.length&&runClip.length>0)run.SetTime(run.GetTime()%runClip.length);
}
/// <summary>
/// The graph plays, stops and is destroyed together with this component.
/// </summary>
void OnEnable(){if(graph.IsValid())graph.Play();}
void OnDisable(){if(graph.IsValid())graph.Stop();}
void OnDestroy(){if(graph.IsValid())graph.Destroy();}
}}
