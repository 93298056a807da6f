/*
 * Puts a two-input mixer after the locomotion playable and fades a fall clip in over it while
 * falling. The clip is held at speed zero and scrubbed by the elapsed fall time, reaching its end
 * at 0.65 s. Connect must run first; if the clip is missing, it returns locomotion unchanged and
 * Tick does nothing.
 */
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;
namespace Veldador.Prototype{
 // Falling is a separate mixer input blended over locomotion; its clip is
 // scrubbed by the time spent falling.
 public sealed class KeeperFallAnimation{
  PlayableGraph graph;AnimationMixerPlayable mixer;AnimationClipPlayable clip;
  bool connected;float length,weight;public bool Available{get;private set;}public float Weight=>weight;
  public Playable Connect(PlayableGraph owner,Playable locomotion,Animator animator){
   graph=owner;bool female=false;
   foreach(var t in animator.GetComponentsInChildren<Transform>(true))if(t.name.StartsWith("rp_sophia_")){female=true;break;}
   string folder=female?"female/":"male/";
   var falling=Resources.Load<AnimationClip>("KeeperJumps/"+folder+"Fall");
   Available=falling!=null;weight=0;connected=false;
   if(!Available){Debug.LogError("Keeper falling clip missing");return locomotion;}
   length=falling.length;mixer=AnimationMixerPlayable.Create(graph,2);graph.Connect(locomotion,0,mixer,0);mixer.SetInputWeight(0,1);
   clip=AnimationClipPlayable.Create(graph,falling);clip.SetApplyFootIK(false);clip.SetSpeed(0);
   return mixer;
  }
  public void Tick(bool falling,float elapsed,float dt){
   if(!Available||!mixer.IsValid()||(!falling&&weight==0))return;
   // The clip sits on input 1 only while falling or fading out, and is disconnected once the
   // weight is back to zero.
   if(falling&&!connected){graph.Connect(clip,0,mixer,1);connected=true;}
   // Fades in over 0.12 s and out over 0.08 s; e.g. dt 0.016 raises the weight by about 0.133 per
   // frame.
   weight=Mathf.MoveTowards(weight,falling?1:0,dt/(falling?.12f:.08f));
   if(falling)clip.SetTime(length*Mathf.Clamp01(elapsed/.65f));
   mixer.SetInputWeight(0,1-weight);mixer.SetInputWeight(1,weight);
   if(!falling&&weight==0&&connected){graph.Disconnect(mixer,1);connected=false;}
  }
 }
}
