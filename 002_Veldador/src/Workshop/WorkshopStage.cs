/*
 * Runs one workshop stage and submits its answer through the callback. Draw resets its marks,
 * slider value and message whenever the key changes. It then branches on the stage type: fitting,
 * slider, or a list of label buttons. The Complete stage button stays disabled until that mode
 * reports it is ready.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
namespace Veldador.Workshop{public sealed class WorkshopStage{string identity;readonly HashSet<int> marked=new HashSet<int>();float value=20f;readonly WorkshopFitting fitting=new WorkshopFitting();string message="";
/// <summary>
/// A fitting stage submits every part index, 0 to n-1. A slider stage submits its rounded value and
/// is ready inside the inclusive min–max range. For "parts" each button toggles its mark and one
/// mark is enough. Any other type accepts only the next index in order: with three labels and only
/// mark 0 set, clicking label 3 shows "Follow mark 2 next". That type is ready only when every
/// label is marked. Marks are submitted sorted.
/// </summary>
public void Draw(JObject stage,string key,System.Action<JToken> submit){if(identity!=key){identity=key;marked.Clear();value=20;message="";}GUILayout.Label((string)stage["title"],WorkshopPanel.Heading);GUILayout.Label((string)stage["instructions"],WorkshopPanel.Paragraph);string type=(string)stage["type"];bool ready;JToken token;if(type=="fitting"){var activity=stage["activity"]as JObject;ready=fitting.Draw(activity,key,550,0,false);token=new JArray(Enumerable.Range(0,(activity?["parts"]as JArray)?.Count??0));}else if(type=="slider"){value=Mathf.Round(WorkshopControllerGui.LayoutSlider(value,0,100));ready=value>=(int)stage["min"]&&value<=(int)stage["max"];GUILayout.Label($"{value} · Target range: {stage["min"]}–{stage["max"]} · {(ready?"In range":"Adjust the slider")}");token=new JValue((int)value);}else{var labels=stage["labels"]as JArray??new JArray();for(int i=0;i<labels.Count;i++){if(WorkshopControllerGui.LayoutButton($"{i+1}. {labels[i]}"+(marked.Contains(i)?" ✓":""))){if(type=="parts"){if(!marked.Add(i))marked.Remove(i);}else if(marked.Count==i)marked.Add(i);else message=$"Follow mark {marked.Count+1} next. No materials lost.";}}ready=type=="parts"?marked.Count>0:marked.Count==labels.Count;token=new JArray(marked.OrderBy(x=>x));GUILayout.Label(message);}bool was=GUI.enabled;GUI.enabled=was&&ready;if(WorkshopControllerGui.LayoutButton("Complete stage",GUILayout.Height(34)))submit(token);GUI.enabled=was;}}}
