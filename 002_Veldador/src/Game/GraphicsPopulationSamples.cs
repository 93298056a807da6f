/*
 * Counts NPC and wildlife actors in the current town at most once per second per mode, keeping
 * per-mode minimum, maximum and running totals for seven counters, and reports each counter as a
 * mean with a range.
 */
using System;
using System.Text;
using UnityEngine;
namespace Veldador.Game {
 /// Sample grouped actors instead of scanning every scene object. Both gameplay systems explicitly return their actor collections.
 public sealed class GraphicsPopulationSamples {
  static readonly string[] Labels={"named active","named loaded","wildlife active","wildlife loaded","near","medium","far"};
  /// <summary>
  /// The arrays are indexed by mode (5) and counter (7), in the same order as Labels.
  /// </summary>
  readonly int[,]minimum=new int[5,7],maximum=new int[5,7];readonly long[,]totals=new long[5,7];readonly int[]counts=new int[5];
  readonly int[]values=new int[7];readonly float[]next=new float[5];
  public void Sample(int mode){
   var current=GameFlow.Current;if(current==null||!current.Entered||Time.unscaledTime<next[mode])return;next[mode]=Time.unscaledTime+1;
   Array.Clear(values,0,values.Length);
   var npcs=current.GetComponent<TownNpcs>();if(npcs!=null)foreach(var actor in npcs.Actors){values[1]++;if(actor.gameObject.activeInHierarchy)values[0]++;}
   // Active animals also add to counters 4 to 6 by presentation stage; stage 2 lands on index 6,
   // labelled far.
   var wildlife=current.GetComponent<TownWildlife>();if(wildlife!=null)foreach(var actor in wildlife.Animals){values[3]++;if(actor.gameObject.activeInHierarchy){values[2]++;values[4+(int)actor.PresentationStage]++;}}
   // The first snapshot seeds minimum, because the zero-filled array would otherwise pin it at 0.
   for(var index=0;index<values.Length;index++){minimum[mode,index]=counts[mode]==0?values[index]:Mathf.Min(minimum[mode,index],values[index]);maximum[mode,index]=Mathf.Max(maximum[mode,index],values[index]);totals[mode,index]+=values[index];}
   counts[mode]++;
  }
  public string Report(int mode){
   if(counts[mode]==0)return "  Population sampling: unavailable.\n";
   var output=new StringBuilder($"  Population ({counts[mode]} snapshots; mean [min–max]): ");
   // The mean divides the total by the snapshot count, so 30 over 4 snapshots gives 7.5.
   for(var index=0;index<Labels.Length;index++)output.Append($"{Labels[index]} {totals[mode,index]/(double)counts[mode]:F1} [{minimum[mode,index]}–{maximum[mode,index]}]; ");
   return output.AppendLine().ToString();
  }
 }
}
