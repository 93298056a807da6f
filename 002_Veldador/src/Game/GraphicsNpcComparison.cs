/*
 * Runs a three-phase frame-time comparison in town: a normal baseline, a phase during which
 * SuppressNpcs reads true, and a restored phase. Begin snapshots the player position, camera pose,
 * screen size, NPC identity and serialized graphics preferences, and each Update cancels the run
 * if any of these drift, focus is lost, or combat or dialogue starts. Each phase ignores its first
 * two seconds, samples frame times and workload until ten seconds, appends a summary, then starts
 * the next phase. OnGUI shows progress while running and keeps a notice up for a while after
 * completion or cancellation.
 */
using System;
using System.Text;
using System.Collections.Generic;
using UnityEngine;
using Veldador.UI;
namespace Veldador.Game {
public sealed class GraphicsNpcComparison:MonoBehaviour {
 /// <summary>
 /// Phase 0 and 1 have their own names and any other value reads as restored; OnGUI only shows a
 /// phase while running, so it shows 0 to 2.
 /// </summary>
 static GraphicsNpcComparison instance;static string PhaseName(int value) => value==0?"Normal baseline":value==1?"NPC presentation paused":"Normal restored";
 public static bool Running { get; private set; }public static string Result { get; private set; }="No NPC comparison yet.";
 /// <summary>
 /// Reads true only while a run is active and in phase 1, and is exposed for other code to consult.
 /// </summary>
 public static bool SuppressNpcs => Running && instance!=null && instance.phase==1;
 /// <summary>
 /// The position, rotation, identity, settings and size fields form the snapshot Begin takes and
 /// Update compares against every frame.
 /// </summary>
 GraphicsWorkloadDiagnostics workload;float started,seconds,noticeUntil;int phase,width,height;GameFlow flow;Camera view;Vector3 position,cameraPosition;Quaternion rotation;string identity,settings;
 public static void Begin() {
  GraphicsDiagnostics.Cancel("Starting NPC comparison.");
  // The host object is created once and survives scene loads, so later calls reuse the same
  // component.
  if(instance==null){var owner=new GameObject("NPC performance comparison");DontDestroyOnLoad(owner);instance=owner.AddComponent<GraphicsNpcComparison>();}
  // Cancel does nothing unless a run is active, so this only matters when Begin is called mid-run;
  // the Result it writes may be overwritten below.
  Cancel("Restarted.");var current=GameFlow.Current;
  // A non-practice session that has entered town, with a player and camera rig, is required; on
  // failure Running stays false and only Result changes.
  if(current==null||!current.Entered||current.Practice||current.player==null||current.cameraRig==null){Result="Enter town before comparing NPC performance.";return;}
  instance.flow=current;instance.view=current.cameraRig.GetComponent<Camera>();if(instance.view==null){Result="Gameplay camera unavailable.";return;}
  instance.position=current.player.transform.position;instance.cameraPosition=instance.view.transform.position;instance.rotation=instance.view.transform.rotation;
  // Preferences are serialized to JSON so Update can detect any setting change with one string
  // comparison.
  instance.identity=current.GetComponent<TownNpcs>()?.Identity;instance.settings=JsonUtility.ToJson(GraphicsPreferences.Current);
  instance.width=Screen.width;instance.height=Screen.height;instance.results.Clear();instance.phase=0;Running=true;instance.StartPhase();
 }
 void StartPhase() {samples.Clear();seconds=0;started=Time.realtimeSinceStartup;workload?.Dispose();workload=new GraphicsWorkloadDiagnostics();}
 readonly System.Collections.Generic.List<float>samples=new System.Collections.Generic.List<float>();
 readonly StringBuilder results=new StringBuilder();
 void Update() {
  if(!Running)return;
  // Any environmental change cancels the run instead of letting one phase be measured under
  // different conditions.
  if(!Application.isFocused||flow==null||!flow.Entered||flow.player==null||view==null||Screen.width!=width||Screen.height!=height||flow.GetComponent<TownNpcs>()?.Identity!=identity||JsonUtility.ToJson(GraphicsPreferences.Current)!=settings){Cancel("Focus, Keeper, window, or settings changed.");return;}
  // Tolerances are 0.5 units of movement for the player and camera and 2 degrees of camera
  // rotation.
  if(Vector3.Distance(position,flow.player.transform.position)>.5f||Vector3.Distance(cameraPosition,view.transform.position)>.5f||Quaternion.Angle(rotation,view.transform.rotation)>2){Cancel("Keep your character and camera still for the comparison.");return;}
  if(NpcCombat.Engaged||NpcDialogue.ActiveActor!=null){Cancel("Conversation or NPC combat started.");return;}
  // The first two seconds of each phase add no frame or workload samples.
  var elapsed=Time.realtimeSinceStartup-started;if(elapsed<2f)return;workload.Sample();
  // Deltas are stored in milliseconds, so 0.0167 s becomes 16.7; a phase ends at ten seconds,
  // leaving about eight seconds of samples.
  var delta=Time.unscaledDeltaTime;if(delta>0){samples.Add(delta*1000);seconds+=delta;}if(elapsed<10f)return;
  results.AppendLine(PhaseName(phase)+": "+GraphicsDiagnostics.Describe(samples,seconds));results.AppendLine(workload.Finish());workload=null;
  // Incrementing past phase 2 ends the run; Result then holds all three summaries plus the
  // settings JSON, and the notice stays up for 60 seconds.
  if(++phase<3)StartPhase();else {Running=false;Result="NPC comparison completed.\n"+results+"Comparison settings: "+settings;noticeUntil=Time.unscaledTime+60;}
 }
 /// <summary>
 /// This is a no-op when idle; a cancellation notice stays up for 15 seconds.
 /// </summary>
 public static void Cancel(string reason) {if(!Running)return;Running=false;instance.workload?.Dispose();instance.workload=null;Result="NPC comparison cancelled: "+reason;instance.noticeUntil=Time.unscaledTime+15;}
 void OnGUI() {
  // The timing scope is opened before the early return, so hidden calls are still counted under
  // this component.
  using var gui=GraphicsPathDiagnostics.Gui("GraphicsNpcComparison",Event.current);if(!Running&&Time.unscaledTime>noticeUntil)return;
  using(DialogTheme.Use()){
  float width=Mathf.Min(460,Screen.width-20);GUILayout.BeginArea(new Rect((Screen.width-width)/2f,12,width,115),DialogTheme.Panel);
  // The countdown rounds up the remaining phase time, so 3.4 s elapsed shows 7s.
  GUILayout.Label(Running?$"NPC comparison · {PhaseName(phase)} · {Mathf.CeilToInt(Mathf.Max(0,10-(Time.realtimeSinceStartup-started)))}s":"Comparison stopped. Open Graphics → Copy diagnostics.",DialogTheme.Body);
  if(Running){GUILayout.Label("Keep still. NPCs briefly disappear, then return automatically.",DialogTheme.Small);
   if(GUILayout.Button("Cancel comparison",DialogTheme.Tab))Cancel("Stopped by player.");}
  GUILayout.EndArea();
  }
 }
 void OnDisable() {Cancel("Diagnostic closed.");}
 /// <summary>
 /// The static reference is cleared only when it still points at this component.
 /// </summary>
 void OnDestroy() {Cancel("Diagnostic closed.");if(instance==this)instance=null;}
}
}
