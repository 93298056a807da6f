/*
 * Adds a three-input mixer over the ground playable: input 0 is ground, and inputs 1 and 2 hold
 * take-off and airborne clips that are frozen at speed zero and scrubbed by elapsed jump time.
 * Connect must run before Tick; without both clips it returns ground and Tick exits. While
 * jumping, the jump weight eases in over 0.055 s and take-off hands over to airborne over 0.11 s.
 * After landing, the last weight eases out over 0.08 s on the airborne input alone.
 */
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;

namespace Veldador.Prototype {
 /* Jump clips are windows through a continuous upward arc, not a cyclic glide.
    Take-off eases in, airborne bends onto the tumble, then the tail gives way
    to ground locomotion without a pop or reverse arc. */
 public sealed class KeeperJumpAnimation {
  AnimationMixerPlayable mixer;PlayableGraph graph;
  AnimationClipPlayable takeoff,airborne;float startLength,airLength;float weight;bool wasJumping;
  float landingWeight,landingTime;bool connected;
  public bool Available{get;private set;}public float Weight=>weight;
  public Playable Connect(PlayableGraph graph,Playable ground,Animator animator){
   this.graph=graph;connected=false;bool female=false;
   foreach(var t in animator.GetComponentsInChildren<Transform>(true))if(t.name.StartsWith("rp_sophia_")){female=true;break;}
   string folder=female?"female/":"male/";
   var start=Resources.Load<AnimationClip>("KeeperJumps/"+folder+"Jump_Start");
   var loop=Resources.Load<AnimationClip>("KeeperJumps/"+folder+"Jump_Loop");
   Available=start!=null&&loop!=null;weight=landingTime=landingWeight=0;wasJumping=false;
   if(!Available){Debug.LogError("Keeper jump clips missing: KeeperJumps/"+folder);return ground;}
   startLength=start.length;airLength=loop.length;
   mixer=AnimationMixerPlayable.Create(graph,3);graph.Connect(ground,0,mixer,0);
   takeoff=AnimationClipPlayable.Create(graph,start);airborne=AnimationClipPlayable.Create(graph,loop);
   takeoff.SetApplyFootIK(false);airborne.SetApplyFootIK(false);
   takeoff.SetSpeed(0);airborne.SetSpeed(0);mixer.SetInputWeight(0,1);
   return mixer;
  }
  public void Tick(bool jumping,float elapsed,float dt){
   if(!Available||!mixer.IsValid())return;
   if(!jumping&&!wasJumping&&weight==0)return;
   if(jumping&&!connected){
    graph.Connect(takeoff,0,mixer,1);graph.Connect(airborne,0,mixer,2);connected=true;
   }
   if(jumping){
    weight=Smooth(elapsed/.055f);
    float airPhase=Mathf.Clamp01(elapsed/.65f);
    float blend=Smooth(elapsed/.11f);
    // Only the last 15% of take-off plays, spread over 0.11 s; e.g. at elapsed 0.055 the take-off
    // clip sits at 92.5% of its length.
    takeoff.SetTime(startLength*(.85f+.15f*Mathf.Clamp01(elapsed/.11f)));
    airborne.SetTime(airLength*airPhase);
    mixer.SetInputWeight(1,weight*(1-blend));mixer.SetInputWeight(2,weight*blend);
   }else{
    // The first frame after jumping ends captures the current weight as the starting point of the
    // landing fade.
    if(wasJumping){landingTime=0;landingWeight=weight;}
    landingTime+=dt;weight=landingWeight*(1-Smooth(landingTime/.08f));
    mixer.SetInputWeight(1,0);mixer.SetInputWeight(2,weight);
   }
   mixer.SetInputWeight(0,1-weight);wasJumping=jumping;
   if(!jumping&&weight==0&&connected){graph.Disconnect(mixer,1);graph.Disconnect(mixer,2);connected=false;}
  }
  /// <summary>
  /// Smoothstep on t clamped to 0..1: t*t*(3-2t) gives 0.5 at t=0.5, with zero slope at both ends.
  /// </summary>
  static float Smooth(float t){t=Mathf.Clamp01(t);return t*t*(3-2*t);}
 }
}
