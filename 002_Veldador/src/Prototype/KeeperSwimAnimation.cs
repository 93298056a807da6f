/*
 * Blends a tread clip and a swim-stroke clip over ground locomotion through a three-input mixer,
 * and loops both clips. The water weight follows swimming at 4 per second. The stroke weight rises
 * at 3 per second only when swimming faster than 0.12. Tread gets the part of the water weight the
 * stroke leaves. Connect must run first; if either clip is missing, the ground playable stays in
 * place and Tick does nothing.
 */
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;

namespace Veldador.Prototype {
 /* The buoyant float and open-water swim are separate provided clips, blended
    over ground locomotion while in water. */
 public sealed class KeeperSwimAnimation {
  AnimationMixerPlayable mixer;
  AnimationClipPlayable swim,tread;
  float swimLength,treadLength;
  float waterWeight,strokeWeight;
  public bool Available{get;private set;}
  public Playable Connect(PlayableGraph graph,Playable ground,Animator animator){
   bool female=false;
   foreach(var t in animator.GetComponentsInChildren<Transform>(true))if(t.name.StartsWith("rp_sophia_")){female=true;break;}
   string folder=female?"female/":"male/";
   var stroke=Resources.Load<AnimationClip>("KeeperSwims/"+folder+"Swim");
   var water=Resources.Load<AnimationClip>("KeeperSwims/"+folder+"Tread");
   Available=stroke!=null&&water!=null;
   waterWeight=strokeWeight=0;
   if(!Available){Debug.LogWarning("Keeper swim clips missing: KeeperSwims/"+folder);return ground;}
   swimLength=stroke.length;treadLength=water.length;
   mixer=AnimationMixerPlayable.Create(graph,3);graph.Connect(ground,0,mixer,0);
   tread=AnimationClipPlayable.Create(graph,water);swim=AnimationClipPlayable.Create(graph,stroke);
   tread.SetApplyFootIK(false);swim.SetApplyFootIK(false);
   graph.Connect(tread,0,mixer,1);graph.Connect(swim,0,mixer,2);
   mixer.SetInputWeight(0,1);
   return mixer;
  }
  /// <summary>
  /// A null player counts as not swimming at zero speed.
  /// </summary>
  public void Tick(DesktopPlayer player,float dt)=>Tick(player!=null&&player.IsSwimming,player?player.Velocity.magnitude:0,dt);

  public void Tick(bool swimming,float speed,float dt){
   if(!Available||!mixer.IsValid())return;
   waterWeight=Mathf.MoveTowards(waterWeight,swimming?1:0,dt*4f);
   strokeWeight=Mathf.MoveTowards(strokeWeight,swimming&&speed>.12f?1:0,dt*3f);
   // Stroke playback follows movement speed over 2.6, clamped to 0.65–1.3; e.g. speed 1.3 plays at
   // 0.65 and 3.9 plays at 1.3.
   swim.SetSpeed(Mathf.Clamp(speed/2.6f,.65f,1.3f));
   mixer.SetInputWeight(0,1-waterWeight);
   mixer.SetInputWeight(1,waterWeight*(1-strokeWeight));
   mixer.SetInputWeight(2,waterWeight*strokeWeight);
   Loop(swim,swimLength);Loop(tread,treadLength);
  }
  /// <summary>
  /// Wraps the time back into the clip with a modulo; e.g. 2.3 on a 2.0-long clip becomes 0.3.
  /// </summary>
  static void Loop(AnimationClipPlayable playable,float length){
   if(length>0&&playable.GetTime()>=length)playable.SetTime(playable.GetTime()%length);}
 }
}
