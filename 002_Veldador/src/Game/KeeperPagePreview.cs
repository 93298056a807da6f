/*
 * Renders Keeper portraits and animates the carried parasol. KeeperPagePreview places an
 * orthographic camera and a point light far out, both culling to layer 30 only, builds the Keeper
 * and companions under one actors object, and renders into a RenderTexture that Draw paints into
 * IMGUI rects while KeeperPortraitRotation turns the bound model on drag. KeeperParasol picks
 * Stowed, Idle, Combat or Hidden in each LateUpdate from actions, remote motion, swimming and
 * speed; it snaps on interruptions and otherwise eases a deployment value. KeeperPortraitLayout
 * computes the card's group, badge and portrait rects, and KeeperPreviewLighting keeps two
 * layer-31 spot lights aimed from the camera's side.
 */
using System.Linq;
using UnityEngine;
using Newtonsoft.Json.Linq;
namespace Veldador.Game{
/// <summary>
/// shown and slot cache what Show last built and publicKey what ShowPublic last built; fitting is
/// the KeeperEquipment that TryOn reuses.
/// </summary>
public sealed class KeeperPagePreview:MonoBehaviour{Camera view;RenderTexture image;GameObject actors;Light portraitLight;readonly WornApparelPortraits apparel=new WornApparelPortraits();readonly KeeperPortraitRotation rotation=new KeeperPortraitRotation();JObject shown;string slot;string publicKey;KeeperEquipment fitting;
/// <summary>
/// The first call builds a model under a new actors object and keeps its KeeperEquipment; later
/// calls only apply the new state to that component while it still exists.
/// </summary>
internal void TryOn(JObject state){if(fitting){fitting.Apply(state);return;}actors=new GameObject("Shop fitting");actors.transform.SetParent(transform,false);var model=KeeperModels.Load().Create(actors.transform,state,"female",30);rotation.Bind(model.transform);fitting=model.GetComponent<KeeperEquipment>();}
public Texture Image=>image;
/// <summary>
/// Places the rig 20000 units out on each axis; camera and light cull to layer 30 only, and the
/// camera clears to a fully transparent colour so the backdrop Draw paints underneath shows
/// through.
/// </summary>
void Awake(){transform.position=new Vector3(20000,20000,20000);var viewObject=new GameObject("Keeper portrait camera");viewObject.transform.SetParent(transform,false);view=viewObject.AddComponent<Camera>();view.cullingMask=1<<30;view.clearFlags=CameraClearFlags.SolidColor;view.backgroundColor=new Color(.063f,.098f,.118f,0);view.nearClipPlane=.01f;view.farClipPlane=15;view.orthographic=true;view.orthographicSize=1.55f;view.transform.localPosition=new Vector3(0,1.5f,4.5f);view.transform.LookAt(transform.position+Vector3.up);viewObject.AddComponent<MinimapAtmosphere>();image=new RenderTexture(480,640,24);view.targetTexture=image;var lightObject=new GameObject("Portrait light");lightObject.transform.SetParent(transform,false);var light=lightObject.AddComponent<Light>();light.type=LightType.Point;light.range=12;light.intensity=6;light.cullingMask=1<<30;portraitLight=light;lightObject.transform.localPosition=new Vector3(-1,3,3);}
/// <summary>
/// Nothing is rebuilt when the same state object (compared by reference) and slot are already
/// shown. Otherwise the old actors are deactivated before Destroy, which only takes effect at frame
/// end, and a keeper plus one preview per companions entry is created; non-bat companions swap
/// PreviewGrounding for a CompanionFooting on this rig. Equipment icons bind the apparel portraits
/// to this camera and light.
/// </summary>
public void Show(GameFlow flow,HudSnapshot model,bool equipmentIcons=true){if(shown==model.State&&slot==flow.session.SelectedSlot&&actors!=null){return;}shown=model.State;slot=flow.session.SelectedSlot;if(actors!=null){actors.SetActive(false);Destroy(actors);}actors=new GameObject("Keeper and owned companions");actors.layer=30;actors.transform.SetParent(transform,false);var models=KeeperModels.Load();var keeper=models.Create(actors.transform,shown,flow.session.SelectedCharacter,30);rotation.Bind(keeper.transform);if(equipmentIcons){apparel.Bind(keeper,shown,view,portraitLight);model.WornPortraits=apparel;}foreach(JToken companion in model.Summary?["companions"] as JArray??new JArray()){var preview=KeeperCompanionPreview.Create(actors.transform,models,(string)companion["kind"],(string)companion["name"],30);CompanionAppearance.Apply(preview,(string)companion["kind"],shown);if((string)companion["kind"]!="bat"){Destroy(preview.transform.parent.GetComponent<PreviewGrounding>());var footing=preview.transform.parent.gameObject.AddComponent<CompanionFooting>();footing.surface=transform;}}}
/// <summary>
/// The cache key is the outfit with character and look copied in, serialised without formatting, so
/// an identical peer payload reuses the model and any change rebuilds it.
/// </summary>
public void ShowPublic(JObject peer){var outfit=RemoteKeeper.PublicOutfit(peer);outfit["character"]=peer["character"]?.DeepClone();outfit["characterLook"]=peer["characterLook"]?.DeepClone();string key=outfit.ToString(Newtonsoft.Json.Formatting.None);if(publicKey==key&&actors!=null){return;}publicKey=key;if(actors!=null){actors.SetActive(false);Destroy(actors);}actors=new GameObject("Inspected Keeper");actors.transform.SetParent(transform,false);var model=KeeperModels.Load().Create(actors.transform,outfit,(string)outfit["character"],30);rotation.Bind(model.transform);}
/// <summary>
/// Must run before CaptureAccountPng: disabling the camera leaves rendering to its explicit Render
/// call, and framing at 480 by 640 makes the texture 480 wide to match ReadPixels; the size is then
/// reset to 1.55 over Frame's 1.23. Each call also moves the rig 100 units right.
/// </summary>
internal void PrepareAccountCapture(){view.enabled=false;transform.position+=Vector3.right*100;Frame(new Rect(0,0,480,640));view.orthographicSize=1.55f;}
/// <summary>
/// The finally block restores the previous active target and destroys the temporary Texture2D
/// whether or not encoding succeeds.
/// </summary>
internal byte[] CaptureAccountPng(){var previous=RenderTexture.active;var portrait=new Texture2D(480,640,TextureFormat.RGBA32,false);try{view.Render();RenderTexture.active=image;portrait.ReadPixels(new Rect(0,0,480,640),0,0);portrait.Apply();return portrait.EncodeToPNG();}finally{RenderTexture.active=previous;Destroy(portrait);}}
/// <summary>
/// Empty rects are ignored. The rotation control sees every event, the camera is reframed only on
/// Repaint, and the backdrop is drawn first so it shows through the transparent clear.
/// </summary>
public void Draw(Rect rect){if(rect.width<=0||rect.height<=0){return;}rotation.Draw(rect,GetEntityId().GetHashCode());if(Event.current.type==EventType.Repaint){Frame(rect);}KeeperPortraitBackdrop.Draw(rect);GUI.DrawTexture(rect,image,ScaleMode.StretchToFill);}
/// <summary>
/// Keeps the texture 640 high with width following the rect's aspect, clamped to 128..1024: a
/// 300x400 rect gives width 480 and size max(1.23,.48/.75)=1.23, while 100x400 gives width 160 and
/// size .48/.25=1.92, keeping .96 units across. The texture is detached from the camera before
/// release.
/// </summary>
void Frame(Rect rect){int width=Mathf.Clamp(Mathf.RoundToInt(640*rect.width/rect.height),128,1024);if(image.width!=width){view.targetTexture=null;image.Release();Destroy(image);image=new RenderTexture(width,640,24);view.targetTexture=image;}
// Fit the whole walking Keeper: head-room for hats/veils, full footwear length and side clearance for the recent locomotion sweep.
view.aspect=rect.width/rect.height;view.orthographicSize=Mathf.Max(1.23f,.48f/view.aspect);view.transform.localPosition=new Vector3(0,1.3f,4.5f);view.transform.LookAt(transform.position+Vector3.up*1.1f);}
/// <summary>
/// Losing the component or application focus drops any drag in progress so the GUI hot control is
/// not left held.
/// </summary>
void LateUpdate(){apparel.CaptureNext();}void OnDisable(){rotation.Release();}void OnApplicationFocus(bool focused){if(!focused){rotation.Release();}}
/// <summary>
/// Disposes the apparel portraits and drops the drag, then detaches the texture from the camera
/// before freeing it.
/// </summary>
void OnDestroy(){apparel.Dispose();rotation.Release();if(view!=null){view.targetTexture=null;}if(image!=null){image.Release();Destroy(image);}}}
/// <summary>
/// The positive execution order runs this LateUpdate after scripts at the default order.
/// </summary>
[DefaultExecutionOrder(150)]
public sealed class KeeperParasol:MonoBehaviour{
internal static readonly Vector3 CombatGrip=Vector3.zero;
/// <summary>
/// Offset in the left hand's local space where the Combat pose seats the parasol; with CombatGrip
/// zero the root sits exactly on it.
/// </summary>
internal static readonly Vector3 LeftPalm=new(-8.7f,1.1f,.5f);
/// <summary>
/// deployment runs from 0 (docked) to 1 (open in the idle hand); idleTime counts settled seconds;
/// manualOpen and manualClosed hold the player's toggle until movement clears them; castStows
/// counts nested cast stows.
/// </summary>
ParasolVisual visual;NativeLady native;NativeLadyCarry nativeCarry;ParasolArmPose idleArm;KeeperCaneGrip leftGrip,rightGrip;Transform left,dock;ParasolMount mount;KeeperActions actions;RemoteKeeperMotion remote;Veldador.Prototype.DesktopPlayer player;float idleTime,deployment;readonly ParasolShelter shelter=new();bool manualOpen,manualClosed;int castStows;
/// <summary>
/// Seconds settled before automatic opening, and the full duration of a draw (0 to 1) and of a stow
/// (1 to 0).
/// </summary>
internal const float IdleDelay=3,DrawSeconds=1.25f,StowSeconds=.65f;
internal enum CarryPose{Stowed,Idle,Combat,Hidden}
/// <summary>Helper casts are visible shows of Keeper magic.  Hide the parasol for the short cast, then let the ordinary carry code restore Stowed or Idle.</summary>
internal void BeginCastStow(){castStows++;UpdateCarry(0);}
/// <summary>
/// Clamped so an unmatched end cannot go negative; resetting idleTime makes automatic opening wait
/// a fresh IdleDelay.
/// </summary>
internal void EndCastStow(){castStows=Mathf.Max(0,castStows-1);idleTime=0;}
/// <summary>Preserve the player's park/open intent across a picking interruption; explicit manual control still wins through UpdateCarry.</summary>
internal void ToggleIdle(){manualClosed=manualOpen||CurrentPose==CarryPose.Idle;manualOpen=!manualClosed;}
internal float Deployment=>deployment;
internal float Openness=>visual==null?0:visual.Openness;
/// <summary>
/// Native models report the back attachment's visibility; otherwise only Stowed with deployment
/// fully back to 0 counts.
/// </summary>
public bool IsStowed=>native?native.Attachments.backParasol.activeSelf:CurrentPose==CarryPose.Stowed&&deployment<=0;
public bool IsOpen=>nativeCarry==null?visual!=null&&visual.IsOpen:nativeCarry.Open;
internal CarryPose CurrentPose{get;private set;}
/// <summary>
/// Native models get a NativeLadyCarry and skip the rest. Otherwise a second call returns early,
/// First throws if no bone name ends in _hand_l, the backpack bone may be absent, and the parasol
/// starts stowed.
/// </summary>
public void Initialize(int layer,bool shadows){native=GetComponent<NativeLady>();if(native){nativeCarry=new NativeLadyCarry(native);return;}if(visual!=null){return;}var bones=GetComponentsInChildren<Transform>(true);left=bones.First(t=>t.name.EndsWith("_hand_l"));idleArm=new ParasolArmPose(bones);leftGrip=new KeeperCaneGrip(left,bones,"l",true);rightGrip=new KeeperCaneGrip(idleArm.Hand,bones,"r",false);visual=new ParasolVisual(gameObject,"Keeper parasol",layer,shadows);mount=new ParasolMount(gameObject,bones.FirstOrDefault(t=>t.name=="inventory-backpack"),layer);dock=mount.Dock;ApplyCarry(CarryPose.Stowed);}
void LateUpdate(){using(new GraphicsPathDiagnostics.Scope("LateUpdate/KeeperParasol")){UpdateCarry(Time.deltaTime);}}
/// <summary>
/// Native path: speed of .08 or more, airborne, swimming or fighting cancels the manual order
/// before the tick. Otherwise an active cast stow forces Stowed, component lookups are cached once
/// found, and drawn comes from the remote combat state or the local WeaponDrawn.
/// </summary>
internal void UpdateCarry(float dt){if(nativeCarry!=null){if(native.Speed>=.08f||native.Airborne||native.Swimming||native.Fighting){manualClosed=manualOpen=false;}nativeCarry.Tick(dt,manualOpen,manualClosed,castStows>0);CurrentPose=nativeCarry.Open?CarryPose.Idle:native.Fighting?CarryPose.Combat:CarryPose.Stowed;return;}if(visual==null){return;}if(castStows>0){ApplyCarry(CarryPose.Stowed);return;}actions=actions!=null?actions:GetComponent<KeeperActions>();remote=remote!=null?remote:GetComponent<RemoteKeeperMotion>();player=player!=null?player:GetComponentInParent<Veldador.Prototype.DesktopPlayer>();var action=actions!=null?actions.Current:KeeperAction.None;bool drawn=remote!=null?remote.Combat!=null&&remote.Combat.Fighting:actions!=null&&actions.WeaponDrawn;
// settled needs no fight, pick, swim or drawn weapon and speed under .08; an unsettled frame
// clears the manual order and idleTime. Priority: Hidden for casting, Stowed for swimming or
// picking, Combat when drawn, then Idle only if settled, not sheltered, and ordered open or
// daytime (any time with neither player nor remote) after IdleDelay.
bool fighting=action==KeeperAction.Cast||action==KeeperAction.Autocast||(remote!=null&&remote.Combat!=null&&remote.Combat.BlocksPickup&&!drawn),picking=action==KeeperAction.Gather||action==KeeperAction.Dig||(remote!=null&&remote.Pickup!=null&&remote.Pickup.Active),swimming=remote!=null?remote.IsSwimming:player!=null&&player.IsSwimming;float moving=remote!=null?remote.Speed:player!=null?player.GroundVelocity.magnitude:0;bool settled=!fighting&&!picking&&!swimming&&!drawn&&moving<.08f;
// Any genuine forward intent means walking, not parking. The idle
// command must survive the part of the Keeper's acceleration ramp
// that can still be travelling one pixel per second.
if(!settled){manualClosed=manualOpen=false;}bool dayIdle=!manualClosed&&((player==null&&remote==null)||!TownClock.IsNight(TownClock.Now));float previous=idleTime;idleTime=settled?idleTime+Mathf.Max(0,dt):0;var desired=fighting?CarryPose.Hidden:swimming||picking?CarryPose.Stowed:drawn?CarryPose.Combat:settled&&(manualOpen||(dayIdle&&idleTime>=IdleDelay))&&!shelter.IsCovered(transform,Time.realtimeSinceStartup)?CarryPose.Idle:CarryPose.Stowed;
// Pickup/combat halts immediately. Normal parking waits, then uses the
// same smooth deployment as before; neither case can double-apply a pose.
if(fighting||swimming||picking||drawn){ApplyCarry(desired);return;}
// A manual idle order is deliberately immediate, but never starts the deployment
// before the walking animation has truly stopped.
// Deployment advances only for stationary seconds after the settled
// threshold. The render-frame clock is then consumed at that exact rate.
float current=desired==CarryPose.Idle?Mathf.Min(Mathf.Max(0,dt),Mathf.Max(0,idleTime-IdleDelay)):Mathf.Max(0,dt);
// Trace: idleTime 2.98 with dt .03 reaches 3.01 and current is min(.03,.01)=.01, so only time past
// the delay deploys. Once the previous frame was past the delay, or for a manual open that would
// otherwise get 0, the whole dt is used.
if(manualOpen||previous>=IdleDelay){if(desired==CarryPose.Idle){current=Mathf.Max(0,dt);}}
AnimateCarry(desired,current);}
/// <summary>
/// Combat and Hidden snap. Idle and Stowed step deployment by dt/1.25 up or dt/.65 down, so dt .05
/// adds .04 opening or removes about .077 stowing; the root is reactivated in case Hidden had
/// disabled it.
/// </summary>
internal void AnimateCarry(CarryPose pose,float dt){if(pose!=CarryPose.Idle&&pose!=CarryPose.Stowed){ApplyCarry(pose);return;}deployment=Mathf.MoveTowards(deployment,pose==CarryPose.Idle?1:0,Mathf.Max(0,dt)/(pose==CarryPose.Idle?DrawSeconds:StowSeconds));ReleasePose();CurrentPose=pose;visual.Root.gameObject.SetActive(true);PresentDeployment();}
void PresentDeployment(){
// Let both hands finish releasing before the reach body-turn begins. No cane part is touched.
mount.SetFastened(1-Mathf.SmoothStep(0,1,Mathf.InverseLerp(.05f,.22f,deployment)));
// Overlapping eased ranges: the mount unfastens over deployment .05-.22, the parasol travels dock
// to idle palm over .18-1, and the canopy opens over .66-1. The .19*sin(present*pi) term is 0 at
// both ends and .19 to the Keeper's right at present .5.
float present=Mathf.SmoothStep(0,1,Mathf.InverseLerp(.18f,1,deployment));float open=Mathf.SmoothStep(0,1,Mathf.InverseLerp(.66f,1,deployment));visual.SetOpenness(open);var p=Vector3.Lerp(dock.position,idleArm.IdlePalm(transform),present)+transform.right*(.19f*Mathf.Sin(present*Mathf.PI));var r=Quaternion.Slerp(dock.rotation,transform.rotation*Quaternion.Euler(180,0,0),present)*Quaternion.Euler(-190*present,0,-8*present);
// At deployment 0 the arms stay released; arm reach and right grip ramp over 0-.18, done as travel
// begins.
visual.Root.SetPositionAndRotation(p,r);if(deployment<=0){return;}float reach=Mathf.SmoothStep(0,1,Mathf.InverseLerp(0,.18f,deployment));idleArm.Reach(transform,p,r,reach);rightGrip.Apply(reach);}
/// <summary>
/// Snaps with no easing: deployment becomes 1 for Idle and 0 otherwise, the mount is fastened only
/// when Stowed, and Hidden just disables the root. Combat seats the root at LeftPalm oriented as
/// the hand, less CombatGrip scaled to the root's world scale.
/// </summary>
internal void ApplyCarry(CarryPose pose){if(visual==null){return;}ReleasePose();CurrentPose=pose;deployment=pose==CarryPose.Idle?1:0;mount.SetFastened(pose==CarryPose.Stowed?1:0);visual.Root.gameObject.SetActive(pose!=CarryPose.Hidden);visual.SetOpen(pose==CarryPose.Idle);if(pose==CarryPose.Hidden){return;}if(pose==CarryPose.Stowed){if(dock!=null){visual.Root.SetPositionAndRotation(dock.position,dock.rotation);}return;}if(pose==CarryPose.Idle){var hand=idleArm.Apply(transform,true,true);rightGrip.Apply(1);visual.Root.SetPositionAndRotation(hand,ParasolArmPose.Rotation(transform,true));return;}var rotation=left.rotation;leftGrip.Apply(1);var palm=left.TransformPoint(LeftPalm);visual.Root.SetPositionAndRotation(palm-rotation*Vector3.Scale(CombatGrip,visual.Root.lossyScale),rotation);}
/// <summary>
/// Disabling clears the manual order, idle timer, shelter state and arm poses, and hides the
/// parasol root.
/// </summary>
void ReleasePose(){leftGrip?.Release();rightGrip?.Release();idleArm?.Release();}void OnDisable(){nativeCarry?.Reset();shelter.Invalidate();manualOpen=manualClosed=false;idleTime=0;ReleasePose();if(visual!=null){visual.Root.gameObject.SetActive(false);}}
/// <summary>
/// Destroy is used in play mode and DestroyImmediate in edit mode, where Destroy is not allowed.
/// </summary>
void OnDestroy(){ReleasePose();if(visual!=null)Release(visual.Root.gameObject);mount?.Dispose();nativeCarry?.Dispose();}static void Release(GameObject node){if(Application.isPlaying){Destroy(node);}else{DestroyImmediate(node);}}}
/// <summary>
/// Fits a 340x470 layout into the area without ever enlarging it: a 170x470 area gives .5.
/// </summary>
public static class KeeperPortraitLayout{public const float ButtonSize=68;public static float Scale(Rect area)=>Mathf.Min(1,area.width/340,area.height/470);
/// <summary>
/// Groups 0-3 form two 158-high columns (2 and 3 on the right), with rows alternating by index;
/// group 4 sits 316 down the left column; 5 and up form a bottom row centred on the area, so at
/// scale 1 index 5 starts 94 left of centre and index 6 at 4 right of it, leaving an 8 gap.
/// </summary>
public static Rect Group(Rect area,int index){float scale=Scale(area),width=90*scale;if(index==4){return new Rect(area.x,area.y+316*scale,width,150*scale);}if(index>=4){return new Rect(area.center.x+(index-5.5f)*(width+8*scale)-width/2,area.yMax-150*scale,width,150*scale);}return new Rect(index>=2?area.xMax-width:area.x,area.y+(index%2)*158*scale,width,158*scale);}
/// <summary>
/// A scaled ButtonSize square centred horizontally in its group, 20 scaled units below the group's
/// top.
/// </summary>
public static Rect Badge(Rect area,int index){var group=Group(area,index);float size=ButtonSize*Scale(area);return new Rect(group.center.x-size/2,group.y+20*Scale(area),size,size);}
/// <summary>
/// Fills the space between the 92-wide side columns and above the 154-high bottom band.
/// </summary>
public static Rect Portrait(Rect area){float scale=Scale(area);return new Rect(area.x+92*scale,area.y,area.width-184*scale,area.height-154*scale);}}
public sealed class KeeperPortraitRotation{Transform model;Quaternion basis;float angle;int capturedControl;
/// <summary>
/// angle persists across binds, so a new model takes the current turn relative to its own starting
/// rotation.
/// </summary>
public void Bind(Transform value){model=value;basis=model.localRotation;Rotate(0);}
/// <summary>
/// Wraps into 0..360 about local Y on top of the bound basis; Draw turns .6 degrees per pixel
/// dragged, leftward drags counting positive.
/// </summary>
public void Rotate(float degrees){angle=Mathf.Repeat(angle+degrees,360);if(model!=null){model.localRotation=basis*Quaternion.Euler(0,angle,0);}}
/// <summary>Claim the primary drag geometrically. Releasing over a sibling card still completes or cancels this gesture.</summary>
public void Draw(Rect rect,int hint){int id=GUIUtility.GetControlID(hint,FocusType.Passive,rect);var input=Event.current;if(input.type==EventType.MouseDown&&input.button==0&&rect.Contains(input.mousePosition)&&GUIUtility.hotControl==0){GUIUtility.hotControl=capturedControl=id;input.Use();return;}if(capturedControl!=id||GUIUtility.hotControl!=id){return;}if(input.type==EventType.MouseDrag&&input.button==0){Rotate(-input.delta.x*.6f);input.Use();}else if(input.rawType==EventType.MouseUp&&input.button==0){Release();input.Use();}else if(input.type==EventType.KeyDown&&input.keyCode==KeyCode.Escape){Release();}}
/// <summary>
/// Clears hot control only while this control still holds it, so another control's claim is left
/// alone.
/// </summary>
public void Release(){if(capturedControl!=0&&GUIUtility.hotControl==capturedControl){GUIUtility.hotControl=0;}capturedControl=0;}}
/// <summary>A preview-only diffuse key and cool fill.</summary>
public sealed class KeeperPreviewLighting:MonoBehaviour{Camera view;Light key,fill;public void Initialize(Camera camera){view=camera;key=Create("Soft Keeper key light",new Color(1,.88f,.73f),5.5f);fill=Create("Soft Keeper fill light",new Color(.73f,.83f,1),2.5f);LateUpdate();}
/// <summary>
/// Lights sit on layer 31 and cull to int.MinValue, which is bit 31 alone, so they light only
/// layer-31 objects and cast no shadows.
/// </summary>
Light Create(string label,Color color,float intensity){var value=new GameObject(label);value.transform.SetParent(transform,false);value.layer=31;var light=value.AddComponent<Light>();light.type=LightType.Spot;light.color=color;light.intensity=intensity;light.range=9;light.spotAngle=100;light.innerSpotAngle=70;light.shadows=LightShadows.None;
light.cullingMask=int.MinValue;return light;}
/// <summary>
/// Aims both lights one unit above the root using the camera direction flattened to horizontal: key
/// 2.8 toward the camera, 1.5 to its left, 1.8 up; fill 2.4 toward it, 2 right, .6 up. Initialize
/// calls this once to place them immediately.
/// </summary>
void LateUpdate(){using(new GraphicsPathDiagnostics.Scope("LateUpdate/KeeperPreviewLighting")){if(view==null||key==null||fill==null){return;}var target=transform.position+Vector3.up;var direction=Vector3.ProjectOnPlane(view.transform.position-target,Vector3.up).normalized;var sideways=view.transform.right;Place(key,target+direction*2.8f-sideways*1.5f+Vector3.up*1.8f,target);Place(fill,target+direction*2.4f+sideways*2+Vector3.up*.6f,target);}}static void Place(Light light,Vector3 position,Vector3 target){light.transform.position=position;light.transform.rotation=Quaternion.LookRotation(target-position);}}
}
