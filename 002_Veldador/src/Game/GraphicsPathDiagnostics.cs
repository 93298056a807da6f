/*
 * Accumulates Stopwatch timings for labelled code paths. Constructing an instance makes it the
 * static active collector; the static Hud and Gui helpers build cached labels and return Scope
 * values that add elapsed ticks to a pending per-label sample when disposed. Commit merges pending
 * samples into one of five mode buckets, or discards them, and takes a population snapshot on
 * acceptance. Report converts a mode's totals into per-frame milliseconds grouped by label prefix.
 * Scopes opened while no collector is active record nothing, and disposing the collector stops
 * further additions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using UnityEngine;
namespace Veldador.Game {
/// Cumulative timings of instrumented LateUpdate, HUD, and OnGUI paths.
public sealed class GraphicsPathDiagnostics:IDisposable {
 static GraphicsPathDiagnostics active;
 /// <summary>
 /// Ticks is the summed duration, maximum is the longest single call in ticks, and calls is the
 /// invocation count.
 /// </summary>
 struct Sample {internal long ticks,maximum;internal int calls;}
 bool disposed;
 readonly GraphicsPopulationSamples population=new GraphicsPopulationSamples();
 readonly Dictionary<string,Sample>pending=new Dictionary<string,Sample>();
 /// <summary>
 /// The mode index passed to Commit and Report selects one of these five buckets; an index outside
 /// 0 to 4 throws.
 /// </summary>
 readonly Dictionary<string,Sample>[]modes=new Dictionary<string,Sample>[5];
 /// <summary>
 /// These caches map event shapes to label strings so they are built once, not on every event.
 /// </summary>
 readonly Dictionary<int,string>hudLabels=new Dictionary<int,string>();readonly Dictionary<(KeyCode,EventModifiers,bool),string>keyLabels=new Dictionary<(KeyCode,EventModifiers,bool),string>();
 readonly Dictionary<(string,EventType),string>guiLabels=new Dictionary<(string,EventType),string>();
 public GraphicsPathDiagnostics(){for(var i=0;i<modes.Length;i++)modes[i]=new Dictionary<string,Sample>();active=this;}
 /// <summary>
 /// Sample is a struct, so the updated copy must be written back into the dictionary; zero-tick
 /// entries only raise the call count.
 /// </summary>
 void Add(string label,long ticks) {var sample=pending.TryGetValue(label,out var value)?value:new Sample();sample.calls++;sample.ticks+=ticks;sample.maximum=Math.Max(sample.maximum,ticks);pending[label]=sample;}
 public readonly struct Scope:IDisposable {readonly GraphicsPathDiagnostics owner;readonly string label;readonly long started;
  /// <summary>
  /// The collector is captured at creation; with none active, start stays 0 and Dispose adds
  /// nothing, which is also what a default Scope does.
  /// </summary>
  public Scope(string label){owner=active;this.label=label;started=owner==null?0:Stopwatch.GetTimestamp();}
  public void Dispose() {if(owner==null||owner.disposed)return;owner.Add(label,Stopwatch.GetTimestamp()-started);}
 }
 /// <summary>
 /// The shape packs the event type and two flags into one int: type × 4, plus 1 if skipped, plus 2
 /// if interactive UI is open; for example, type value 3, skipped, UI open gives 15.
 /// </summary>
 public static Scope Hud(Event input,bool skipped,bool interactiveUi){if(active==null||input==null)return default;var shape=(int)input.type*4+(skipped?1:0)+(interactiveUi?2:0);
  if(!active.hudLabels.TryGetValue(shape,out var label))active.hudLabels[shape]=label="HUD "+(skipped?"skipped ":"executed ")+input.type+(interactiveUi?" (dialog/chat/workshop open)":" (closed HUD)");
  // Key events on an executed, closed HUD also log a zero-duration entry per key, modifier set and
  // character presence, which counts how often each occurs.
  if(!skipped&&!interactiveUi&&input.isKey){var key=(input.keyCode,input.modifiers,input.character!=0);if(!active.keyLabels.TryGetValue(key,out var keyLabel))active.keyLabels[key]=keyLabel="HUD key detail: "+key.keyCode+"; character present="+key.Item3+"; modifiers="+key.Item2;active.Add(keyLabel,0);}
  return new Scope(label);}
 public static Scope Gui(string component,Event input){if(active==null||input==null)return default;var key=(component,input.type);if(!active.guiLabels.TryGetValue(key,out var label))active.guiLabels[key]=label="OnGUI/"+component+"/"+input.type;return new Scope(label);}
 /// Adds pending samples to the mode's totals only when accepted; pending samples are always cleared.
 public void Commit(int mode,bool accept) {
  // Accepted samples add their calls and ticks to the mode totals and keep the larger maximum.
  if(accept)foreach(var item in pending){var total=modes[mode].TryGetValue(item.Key,out var value)?value:new Sample();total.calls+=item.Value.calls;total.ticks+=item.Value.ticks;
   total.maximum=Math.Max(total.maximum,item.Value.maximum);modes[mode][item.Key]=total;}
  pending.Clear();if(accept)population.Sample(mode);
 }
 public string Report(int mode,int frames) {
  // Zero frames returns empty to avoid dividing by zero; the factor converts ticks to
  // milliseconds, so at a frequency of 10,000,000, 50,000 ticks over 100 frames gives 0.005
  // ms/frame.
  if(frames==0)return "";var output=new StringBuilder(population.Report(mode));var totals=modes[mode];var nanoseconds=1000.0/Stopwatch.Frequency;
  // HUD lines are sorted by name and exclude section labels; their call counts are totals, not
  // per-frame values.
  foreach(var item in totals.Where(p=>p.Key.StartsWith("HUD ")&&!p.Key.StartsWith("HUD section/")).OrderBy(p=>p.Key))output.AppendLine($"  {item.Key}: {item.Value.calls} calls; {item.Value.ticks*nanoseconds/frames:F3} ms/frame");
  var veldador=totals.Where(p=>p.Key.StartsWith("LateUpdate/")).OrderByDescending(p=>p.Value.ticks).ToArray();
  // The sum covers every LateUpdate label, while only the 12 costliest are itemized below.
  output.AppendLine($"  Instrumented Veldador LateUpdate: {veldador.Sum(p=>p.Value.ticks)*nanoseconds/frames:F3} ms/frame (excludes engine/third-party callbacks)");
  foreach(var item in veldador.Take(12))output.AppendLine($"    {item.Key}: {item.Value.ticks*nanoseconds/frames:F3} ms/frame; {item.Value.calls/(double)frames:F1} calls/frame; max call {item.Value.maximum*nanoseconds:F3} ms");
  foreach(var item in totals.Where(p=>p.Key.StartsWith("OnGUI/")).OrderByDescending(p=>p.Value.ticks).Take(15))output.AppendLine($"  {item.Key}: {item.Value.ticks*nanoseconds/frames:F3} ms/frame; {item.Value.calls} calls");
  // These prefixes keep dictionary order and use four decimals because their per-frame costs are
  // small.
  foreach(var item in totals.Where(p=>p.Key.StartsWith("Distance/")||p.Key.StartsWith("LOD/")||p.Key.StartsWith("Update/")))output.AppendLine($"  {item.Key}: {item.Value.ticks*nanoseconds/frames:F4} ms/frame; {item.Value.calls/(double)frames:F1} calls/frame; max call {item.Value.maximum*nanoseconds:F3} ms");
  foreach(var item in totals.Where(p=>p.Key.StartsWith("HUD section/")).OrderByDescending(p=>p.Value.ticks))output.AppendLine($"  {item.Key}: {item.Value.ticks*nanoseconds/frames:F3} ms/frame");
  return output.ToString();
 }
 /// <summary>
 /// The static reference is cleared only if no newer collector has replaced this one.
 /// </summary>
 public void Dispose() {disposed=true;if(active==this)active=null;}
}
}
