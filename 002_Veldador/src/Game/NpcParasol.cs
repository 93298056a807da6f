/*
 * Keeps an NPC's parasol open, closed or stowed every late update. Initialize records whether the
 * choice is automatic or fixed, finds the hip and arm bones and builds the visual; Pose does
 * nothing until then, because visual is still null. Automatic parasols close while running or busy
 * and are stowed at the hip while busy, and any parasol closes while the shelter reports cover.
 */
using UnityEngine;
namespace Veldador.Game {
 /// <summary>
 /// It runs in edit mode too, and later than scripts at the default order, so it poses after them
 /// in each frame.
 /// </summary>
 [ExecuteAlways,DefaultExecutionOrder(200)]
 public sealed class NpcParasol:MonoBehaviour {
  ParasolVisual visual;ParasolArmPose arm;Transform hip;bool open,automatic,requestedOpen;
  public bool IsOpen=>open;
  public bool IsStowed { get;private set; }
  NpcActor actor;
  readonly ParasolShelter shelter=new ParasolShelter();
  public void Initialize(NpcApparelSettings.Parasol choice,int layer,bool shadows) {
   automatic=choice==NpcApparelSettings.Parasol.Auto;
   requestedOpen=automatic||choice==NpcApparelSettings.Parasol.Open;
   open=requestedOpen&&!shelter.IsCovered(transform,Time.realtimeSinceStartup);
   actor=GetComponentInParent<NpcActor>();
   var bones=GetComponentsInChildren<Transform>();
   Transform Bone(string suffix)=>System.Linq.Enumerable.First(bones,t=>t.name.EndsWith(suffix));
   hip=Bone("_hip");
   arm=new ParasolArmPose(bones);
   visual=new ParasolVisual(gameObject,"NPC "+(open?"open":"closed")+" parasol",layer,shadows);
   visual.SetOpen(open);
  }
  public void Pose(bool running=false,bool busy=false) {
   if(visual==null)return;
   // Open is recomputed on every call: Auto with running and busy both false and no cover gives
   // open, while Auto with busy true gives closed and stowed.
   arm.Release();open=(automatic?!running&&!busy:requestedOpen)&&!shelter.IsCovered(transform,Time.realtimeSinceStartup);IsStowed=automatic&&busy;visual.SetOpen(open);
   if(IsStowed) { // stowed at the hip
    // The hip offset is multiplied by the actor's x scale, so at scale 2 the parasol sits .5 to
    // the right.
    visual.Root.position=hip.position+(transform.right*.25f-transform.forward*.06f+transform.up*.06f)*transform.lossyScale.x;
    visual.Root.rotation=transform.rotation*Quaternion.Euler(180,0,-20);
   } else visual.Root.SetPositionAndRotation(arm.Apply(transform,open,false),ParasolArmPose.Rotation(transform,open));
  }
  void OnDisable() { arm?.Release();shelter.Invalidate(); }
  /// <summary>
  /// Escaping counts as running, and a non-null combat state counts as busy.
  /// </summary>
  void LateUpdate() { using var _=new GraphicsPathDiagnostics.Scope("LateUpdate/NpcParasol");Pose(actor!=null&&actor.Escaping,actor!=null&&actor.CombatState!=null); }
 }
}
