/*
 * A traversal state machine covering ground, falling, climbing, bat glide, bat landing and flight.
 * Tick resets on any change of flow, slot, town or account, and binds requests only to an entered
 * non-practice session. It restores a saved bat phase and applies a fly or walk choice once the
 * server phase matches it. Velocity gives movement for the current state, while Observe detects
 * falls and landings from height changes; each fall's id travels with its start and land requests.
 */
using System;
using Veldador.Game;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Veldador.Prototype {
 /* Fall starts, landings and bat glide choices are sent as traversal requests
    while the session is entered. */
 public sealed class KeeperTraversal {
  public enum Motion{Ground,Falling,Climbing,BatClimb,Glide,LandedBat,Flight}
  readonly DesktopPlayer player;readonly CharacterController controller;
  readonly TraversalSurface surface;
  string id,choice;float peak,departure,airborneTime;
  bool tracked;Vector3 cliffNormal;
  GameFlow flow;string slot,town,account;bool entered;public Motion State{get;private set;}
  public bool Climbing=>State==Motion.Climbing||State==Motion.BatClimb;
  public bool Bat=>State==Motion.Glide||State==Motion.LandedBat||State==Motion.Flight||State==Motion.BatClimb;
  public bool Choice=>State==Motion.LandedBat;
  public bool Pending=>requests.Pending;
  readonly TraversalRequests requests=new TraversalRequests();
  public KeeperTraversal(DesktopPlayer owner,CharacterController motor){player=owner;controller=motor;surface=new TraversalSurface(motor);controller.slopeLimit=48;}
  public bool Grounded=>surface.Grounded;
  public void Tick(){
   surface.BeginFrame();
   var current=GameFlow.Current;
   var account=(string)(current?.session?.Account?["id"]);
   if(flow!=current||slot!=current?.session?.SelectedSlot||town!=current?.session?.SelectedTownId||this.account!=account){
    Reset();flow=current;slot=current?.session?.SelectedSlot;town=current?.session?.SelectedTownId;entered=false;this.account=account;
   }
   requests.Bind(flow!=null&&flow.Entered&&!flow.Practice?flow.session:null);
   if(flow!=null&&flow.Entered&&!flow.Practice&&!entered){
    // Only on the first entered frame does a saved glide, fly or landed phase resume, as Glide
    // with its stored id.
    var restored=flow.session.State?["unityCombat"]?["traversal"];
    var phase=(string)restored?["phase"];
    if(phase=="glide"||phase=="fly"||phase=="landed"){
     id=(string)restored["id"];State=Motion.Glide;
    }
   }entered=flow!=null&&flow.Entered;
   requests.Pump();
   if(choice!=null&&!requests.Pending&&flow!=null){
    string phase=(string)flow.session.State?["unityCombat"]?["traversal"]?["phase"];
    // A choice is applied only once the session phase agrees with it; choosing fly also lifts the
    // controller by 0.25.
    if(choice=="fly"&&phase=="fly"){State=Motion.Flight;controller.Move(Vector3.up*.25f);}
    else if(choice=="walk"&&phase=="done"){State=Motion.Ground;id=null;tracked=false;}
    choice=null;
   }if(WildlifeCombat.KeeperDown){Reset();requests.Bind(null);}
  }
  bool Vampire=>flow!=null&&flow.Entered&&KeeperTravelForm.Unlock(flow.session?.State)=="bat";
  void StartFall(){
   // At most one start request per fall: it is skipped if an id exists or outside an entered
   // non-practice session.
   if(id!=null||flow==null||!flow.Entered||flow.Practice)return;
   id=Guid.NewGuid().ToString("N");requests.Add("start",id,peak);
   if(Vampire)State=Motion.Glide;
  }
  public Vector3 Velocity(Vector3 direction,float speed,float vertical,bool jump,bool allowed,bool swimming,float dt,ref float fallSpeed){
   // Entering water finishes any fall at the current height and then returns the state to Ground.
   if(swimming){Finish(player.transform.position.y);Reset();return Vector3.zero;}
   if(Climbing){
    bool release=State==Motion.BatClimb?(!Vampire||!allowed):!KeeperCombatForm.Active||!allowed;
    // A fresh jump attempt lets go of the wall.
    if(release||jump){State=Bat?Motion.Glide:Motion.Falling;tracked=false;fallSpeed=0;return Vector3.zero;}
   }
   Vector3 facing=player.visual?player.visual.forward:player.transform.forward;
   if(allowed&&jump){
    // A jump with input toward a cliff starts climbing in combat or bat form; a bat climb also
    // opens a fall, with the current height as its peak.
    if((KeeperCombatForm.Active||Vampire)&&direction.sqrMagnitude>.01f&&!Climbing&&!Bat&&surface.Cliff(facing,out var cliff,Vampire,false)){
     if(Vampire){peak=player.transform.position.y;StartFall();}
     State=Vampire?Motion.BatClimb:Motion.Climbing;cliffNormal=cliff.normal;fallSpeed=0;tracked=false;
    }
   }
   if(Climbing){
    if(!surface.Cliff(-cliffNormal,out var wall,State==Motion.BatClimb,true)){
     // When the wall is lost, the keeper moves up and toward where the wall was, at 1.5 on each.
     State=Bat?Motion.Glide:Motion.Falling;fallSpeed=0;return-cliffNormal*1.5f+Vector3.up*1.5f;
    }cliffNormal=wall.normal;
    if(player.visual)player.visual.rotation=Quaternion.LookRotation(-Vector3.ProjectOnPlane(cliffNormal,Vector3.up).normalized);
    var lateral=Vector3.Cross(Vector3.up,cliffNormal).normalized;
    float away=Vector3.Dot(direction,-Vector3.ProjectOnPlane(cliffNormal,Vector3.up).normalized);
    // Input toward the wall climbs at 2, sideways input moves along it at 2, and a 0.6 push into
    // the wall keeps contact.
    return Vector3.up*away*2+lateral*Vector3.Dot(direction,lateral)*2-cliffNormal*.6f;
   }
   if(State==Motion.LandedBat){
    if(!Grounded)State=Motion.Glide;
    else{fallSpeed=-2;return Vector3.down*2;}
   }
   if(State==Motion.Glide){
    fallSpeed=-3;
    return surface.Constrain(direction)*speed+Vector3.down*3;
   }
   if(State==Motion.Flight){
    fallSpeed=0;
    return direction*speed+Vector3.up*(allowed?vertical*4:0);
   }
   return surface.Constrain(direction)*speed+Vector3.up*fallSpeed;
  }
  public void Observe(float beforeY,float dt,bool swimming){
   if(swimming||Climbing){tracked=false;return;}
   float now=player.transform.position.y;
   // Touching ground without rising more than 0.02 counts as a landing; LandedBat is kept rather
   // than replaced by Ground.
   if(Grounded&&now<=beforeY+.02f){
    Finish(now);tracked=false;airborneTime=0;
    State=State==Motion.LandedBat?Motion.LandedBat:Motion.Ground;return;
   }
   if(!tracked){tracked=true;peak=departure=beforeY;airborneTime=0;}
   peak=Mathf.Max(peak,now);
   airborneTime+=dt;
   // A fall needs a drop of more than 1 below departure height and more than 0.15 s airborne; a
   // jump that lands at its own height never starts one.
   if(!Bat&&!Climbing&&now<departure-1&&airborneTime>.15f){
    State=Motion.Falling;
    StartFall();
   }
  }
  /// <summary>
  /// In bat form the id is kept for the later choice, and once in LandedBat, repeat landings send
  /// no second land request.
  /// </summary>
  void Finish(float height){if(id!=null&&State!=Motion.LandedBat)requests.Add("land",id,height);if(Bat)State=Motion.LandedBat;else id=null;}
  public void Choose(bool fly){
   // A choice is sent only from a grounded LandedBat with no pending request, while the session
   // phase is landed.
   if(!Choice||requests.Pending||id==null||!Grounded||flow==null)return;
   if((string)flow.session.State?["unityCombat"]?["traversal"]?["phase"]!="landed")return;
   requests.Add(fly?"fly":"walk",id,player.transform.position.y);choice=fly?"fly":"walk";
  }
  public void Reset(){State=Motion.Ground;id=choice=null;tracked=false;airborneTime=0;}
 }
}
