/*
 * Holds two pieces of static state. KeeperPickupPresence records one gather per Begin under a
 * fresh id and the account, town and slot it began in; Confirm and Finish only affect that id, and
 * Snapshot reports it as JSON until it expires. KeeperPortraitBackdrop renders a camera into one
 * shared 1024x576 texture with the given actors hidden, which portrait drawing paints tinted
 * underneath.
 */
using System;using System.Linq;
using Newtonsoft.Json;using Newtonsoft.Json.Linq;
using UnityEngine;using UnityEngine.InputSystem;
using Veldador.Prototype;
namespace Veldador.Game{
/// <summary>One server-authoritative gather completion, never a repeated render-frame tool pose.</summary>
public static class KeeperPickupPresence{
static string id,identity;static Vector3 point;
static KeeperActions actions;static float started,ended;
static bool finished,confirmed;
[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
static void Reset(){identity=null;id=null;actions=null;finished=confirmed=false;}
static string Identity(GameFlow flow)=>flow.session.Account?["id"]+":"+flow.session.SelectedTownId+":"+flow.session.SelectedSlot;
public static string Begin(GameFlow flow,KeeperActions action,Vector3 position){
id=Guid.NewGuid().ToString("N");identity=Identity(flow);actions=action;point=position;started=Time.unscaledTime;
finished=confirmed=false;return id;}
public static void Confirm(string eventId){if(eventId==id){confirmed=true;}}
public static void Finish(string eventId){
if(eventId!=id){return;}finished=true;ended=Time.unscaledTime;}
public static JObject Snapshot(){
var flow=GameFlow.Current;
// Null with no entered game, a changed account, town or slot, a downed Keeper, over 35 seconds
// since Begin, or over 8 since Finish.
if(flow==null||!flow.Entered||id==null||identity!=Identity(flow)||
WildlifeCombat.KeeperDown||
Time.unscaledTime-started>35||(finished&&Time.unscaledTime-ended>8)){return null;}
bool active=!finished&&actions!=null&&actions.Current==KeeperAction.Gather;
return new JObject{
["id"]=id,["active"]=active,["confirmed"]=confirmed,
["time"]=active?actions.ActionTime:0,
["x"]=point.x,["y"]=point.y,["z"]=point.z};}
}
public static class KeeperPortraitBackdrop{
static RenderTexture image;
public static Texture Image=>image;
public static void Capture(Camera camera,GameObject actors){
if(camera==null){return;}
if(image==null){image=new RenderTexture(1024,576,24){
name="Keeper selection backdrop",hideFlags=HideFlags.DontSave};}
var previous=camera.targetTexture;float aspect=camera.aspect;bool shown=actors!=null&&actors.activeSelf;
// The finally block restores the camera's target and aspect and the actors' own active state.
try{if(actors!=null){actors.SetActive(false);}
camera.targetTexture=image;camera.aspect=1024f/576f;camera.Render();
}finally{camera.targetTexture=previous;camera.aspect=aspect;
if(actors!=null){actors.SetActive(shown);}}}
public static void Draw(Rect rect){
if(image==null||!image.IsCreated()){return;}
var previous=GUI.color;GUI.color=new Color(.72f,.76f,.82f,1);
GUI.DrawTexture(rect,image,ScaleMode.ScaleAndCrop);GUI.color=previous;}
public static void Clear(){if(image==null){return;}image.Release();
if(Application.isPlaying){UnityEngine.Object.Destroy(image);}
else{UnityEngine.Object.DestroyImmediate(image);}image=null;}
}
}
