/*
 * Holds a humanoid's authored clothing choices, converts them to and from JSON, and applies them
 * to a model. Export and Read convert between settings and JSON using the same string ids. Attach
 * sends lady and gentleman rigs to their own outfit code and leaves priest and campaign models
 * unchanged. Any other model gets accessories mounted and materials changed one garment at a time,
 * with the skirt, corset-free hat fallback and parasol limited to female models and jackets
 * limited to male ones.
 */
using Veldador.Game;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using UnityEngine;
using UnityEngine.Rendering;
namespace Veldador.Game {
/// <summary>Authored clothing for one humanoid. The live rig turns these choices
/// into the correct mounted accessories or material channels at runtime.</summary>
[Serializable]
public sealed class NpcApparelSettings {
 public SkirtCut skirtStyle;public bool corset,gloves,boots,hat;
 public enum Parasol{None,Open,Closed,Auto}public Parasol parasol;
 public enum Jacket{None,VictorianJacket,VampireCoat,PriestCoat,PriestCassock}
 public Jacket jacket;public bool cassockJacket;public bool belt,cane;public string headwear;
 public NpcOutfitColors outfitColors=new NpcOutfitColors();
 /// <summary>
 /// Headwear that is empty or "none" counts as absent, and so does an outfit-color object that is
 /// null.
 /// </summary>
 public bool Any=>(outfitColors?.Any??false)||skirtStyle!=0||corset||gloves||boots||hat||belt||cane||jacket!=0||parasol!=Parasol.None||(!string.IsNullOrEmpty(headwear)&&headwear!="none");
 public JObject Export(bool female=true){
  // For male models the female-only fields are written as off or "none", and for female models the
  // jacket is written as "none". Female models also drop the priest hat headwear.
  var json=new JObject{["skirtStyle"]=SkirtShape.Id(female?skirtStyle:0),["corset"]=female&&corset,["gloves"]=gloves,["boots"]=boots,["hat"]=female&&hat,["parasol"]=female?parasol.ToString().ToLowerInvariant():"none",["headwear"]=string.IsNullOrWhiteSpace(headwear)||female&&headwear=="priest-saturno-black"?"none":headwear,["belt"]=belt,["cane"]=cane,["jacket"]=female?"none":jacket==Jacket.VictorianJacket?"victorian":jacket==Jacket.VampireCoat?"vampire":jacket==Jacket.PriestCoat?"priest-coat":jacket==Jacket.PriestCassock?"priest-cassock":"none"};
  JObject colors=outfitColors?.Export(female);
  // The cassock overcoat flag is written only for a male priest cassock, and only when it is true.
  if(!female&&jacket==Jacket.PriestCassock&&cassockJacket)json["cassockJacket"]=true;
  // Omit absent garments so authored characters don't enlarge their serialized definition.
  if(colors!=null&&colors.HasValues)json["outfitColors"]=colors;
  return json;
 }
 /// <summary>
 /// Missing keys read as false or None, unknown jacket and parasol strings become None, and
 /// headwear is kept raw, so it may be null.
 /// </summary>
 public static NpcApparelSettings Read(JToken value)=>new NpcApparelSettings{cassockJacket=value?["cassockJacket"]?.Value<bool>()??false,outfitColors=(value?["outfitColors"] as JObject)?.ToObject<NpcOutfitColors>()??new NpcOutfitColors(),skirtStyle=SkirtShape.Parse((string)value?["skirtStyle"]),corset=value?["corset"]?.Value<bool>()??false,gloves=value?["gloves"]?.Value<bool>()??false,boots=value?["boots"]?.Value<bool>()??false,hat=value?["hat"]?.Value<bool>()??false,headwear=(string)value?["headwear"],belt=value?["belt"]?.Value<bool>()??false,cane=value?["cane"]?.Value<bool>()??false,jacket=(string)value?["jacket"]switch{"victorian"=>Jacket.VictorianJacket,"vampire"=>Jacket.VampireCoat,"priest-coat"=>Jacket.PriestCoat,"priest-cassock"=>Jacket.PriestCassock,_=>Jacket.None},parasol=(string)value?["parasol"]switch{"open"=>Parasol.Open,"closed"=>Parasol.Closed,"auto"=>Parasol.Auto,_=>Parasol.None}};
}
/// <summary>Lightweight authored apparel for the static statue-pose travelling NPCs.</summary>
[DisallowMultipleComponent]
public sealed class NpcApparelVisuals : MonoBehaviour {
 KeeperGloveEquipment gloves;
 /// <summary>
 /// Native rigs return early with their own configuration. After that, a model gets at most one
 /// component, so a second call on the same model does nothing.
 /// </summary>
 public static void Attach(GameObject model,NpcApparelSettings settings,int layer,bool shadows,bool female=true){
  if(model.TryGetComponent(out NativeLady lady)){lady.ConfigureNpc(settings);return;}
  if(model.TryGetComponent(out NativeGentleman gentleman)){NpcGentlemanOutfit.Apply(gentleman,settings);return;}
  if(model.GetComponent<NativePriest>()||model.GetComponent<NativeCampaignNpc>())return;
  if(settings==null||!settings.Any||model.GetComponent<NpcApparelVisuals>()!=null)return;
  var component=model.AddComponent<NpcApparelVisuals>();
  if(female)model.GetComponent<FemaleSkirtMotion>()?.SetCut(settings.skirtStyle);
  model.GetComponent<FemaleDress>()?.ApplyCorset(settings.corset?"sturdy":null);
  // Explicit headwear takes priority; otherwise the female hat flag falls back to the
  // "black-top-hat" id.
  string hat=!string.IsNullOrEmpty(settings.headwear)&&settings.headwear!="none"?settings.headwear:female&&settings.hat?"black-top-hat":null;
  // The priest hat id has its own mounting helper, and every other id goes through
  // SylelixHeadwear.
  if(hat=="priest-saturno-black")NpcPriestHat.Attach(model,female,layer,shadows);else if(hat!=null)SylelixHeadwear.Attach(model,hat,female,layer,shadows);
  if(!female&&settings.jacket==NpcApparelSettings.Jacket.VictorianJacket){var jacket=KeeperTorsoApparel.For(model,false);jacket.Apply("sturdy");}
  if(!female&&settings.jacket==NpcApparelSettings.Jacket.VampireCoat)VampireCoatEquipment.ApplyTo(model,true);
  if(settings.belt)NpcOutfitMounts.Belt(model,female,layer,shadows);
  if(settings.cane)NpcOutfitMounts.Cane(model,layer,shadows);
  if(settings.gloves){
    // The glove equipment is kept on the component so that OnDestroy can dispose of it.
    component.gloves=new KeeperGloveEquipment();
    component.gloves.Initialize(model,female,layer,shadows,new System.Collections.Generic.Dictionary<string,Transform>());
    component.gloves.Apply(true,"sturdy");
  }
  if(settings.boots)KeeperBootEquipment.For(model,female).Show(true,"sturdy");
  if(female&&settings.parasol!=NpcApparelSettings.Parasol.None)model.AddComponent<NpcParasol>().Initialize(settings.parasol,layer,shadows);
  if(settings.outfitColors?.Any??false)new OutfitColorView().Apply(model,settings.outfitColors.Export(female));
  if(!female&&NpcClergyOutfit.IsClergy(settings.jacket))NpcClergyOutfit.Attach(model,settings.jacket,layer,shadows,settings.cassockJacket);
 }
 /// <summary>
 /// A missing mesh throws instead of returning null, so callers never receive a null mesh.
 /// </summary>
 public static Mesh Resource(string name)=>Resources.Load<Mesh>("NpcApparel/"+name)??throw new InvalidOperationException("Missing NPC accessory mesh: "+name);
 /// <summary>
 /// Setting _Cull to 0 turns off back-face culling in URP Lit, so both sides of thin accessory
 /// meshes render.
 /// </summary>
 public static Material Material(string name,Color color,float smoothness){var m=new Material(Shader.Find("Universal Render Pipeline/Lit")){name=name};m.SetColor("_BaseColor",color);m.SetFloat("_Smoothness",smoothness);m.SetFloat("_Cull",0);return m;}
 void OnDestroy(){gloves?.Dispose();}
}}
