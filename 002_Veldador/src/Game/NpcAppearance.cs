/*
 * Maps authored appearance ids to bodies and clothing. NpcAppearance converts between the enum and
 * its string ids by array index, and splits an id into sex and look. NpcBodyModels uses those ids
 * to choose which native rig or vampire body to instantiate, to scale it, and to pose it at idle.
 * NpcClergyOutfit binds Resources-loaded priest garments to the skeleton of the body's main
 * skinned mesh.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
namespace Veldador.Game {
/// <summary>Stable authored appearance IDs.</summary>
public static class NpcAppearance {
 /// <summary>
 /// The enum value is used directly as an index, so the enum order and the Ids order must agree.
 /// </summary>
 public static string Id(AuthoredNpc.Appearance appearance)=>Ids[(int)appearance];
 public static AuthoredNpc.Appearance Parse(string id){int i=System.Array.IndexOf(Ids,id);if(i<0)throw new ArgumentException("Unknown NPC appearance: "+id);return(AuthoredNpc.Appearance)i;}
 /// <summary>
 /// The id is first replaced by its current wardrobe id. Custom ids count as male and use the whole
 /// id as the look, while female ids lose their "female-" prefix, so "female-midnight" gives
 /// "midnight".
 /// </summary>
 public static void Resolve(string id,out bool female,out string look){id=NpcWardrobe.Current(id);if(NpcBodyModels.IsCustom(id)){female=false;look=id;return;}female=id.StartsWith("female-",StringComparison.Ordinal);look=id.Substring(female?7:12);}
 /// <summary>
 /// Ten fixed ids come first, then the Sylelix outfit ids, then the Victorian outfits with a
 /// "female-" prefix added; the enum order is tied to this sequence.
 /// </summary>
 static readonly string[] Ids=new[]{"pink-plaid","striped-punk","sylelix","elias","valentin","female-periwinkle","female-midnight","female-distressed-goth","male-tattooed","male-necklaces"}.Concat(SylelixOutfits.Ids).Concat(FemaleVictorianOutfits.Ids.Select(s=>"female-"+s)).ToArray();
}
/// <summary>Runtime resolution for every hand-authored voice-box appearance.</summary>
public static class NpcBodyModels {
 public const string RomanVampire="roman-vampire";public const string Resource="GothicVampire/Vampire";
 public const float VampirePlayerRatio=1.125f;
 public static float VampirePlacementScale=>1.56f;
 public static bool IsCustom(string id)=>id==RomanVampire||NpcNativeCatalog.Contains(id);
 /// <summary>
 /// "npc-victorian" always uses Sylelix and custom ids never do. Other ids use it only when they
 /// resolve to male with a look other than "roman-fbx".
 /// </summary>
 public static bool UsesSylelix(string id){
  if(id=="npc-victorian")return true;
  if(IsCustom(id))return false;
  NpcAppearance.Resolve(id,out bool f,out var look);
  return !f&&look!="roman-fbx";
 }
 /// <summary>
 /// Native components are checked first, each with its own idle sampling. Otherwise frame 0 of the
 /// sex's generic idle clip is sampled, or nothing happens if that clip is null.
 /// </summary>
 public static void SampleIdle(GameObject body,KeeperModels models,bool female){
  if(body.TryGetComponent(out NativeGothicVampire vampire)){vampire.SampleIdle();return;}
  if(body.TryGetComponent(out NativeCampaignNpc campaign)){campaign.SampleIdle();return;}
  if(body.TryGetComponent(out NativePriest priest)){priest.SampleIdle();return;}
  if(body.TryGetComponent(out NativeGentleman gentleman)){gentleman.SampleTravel("Natural idle",0);return;}
  if(body.TryGetComponent(out NativeLady lady)){lady.SampleTravel("Natural idle",0);return;}
  AnimationClip clip=female?models.femaleIdle:models.maleIdle;if(clip==null)return;
  clip.SampleAnimation(body,0);
 }
 public static GameObject Create(KeeperModels models,Transform parent,string id,int layer,bool shadows,string hat,out bool female){
  var body=CreateSource(models,parent,id,layer,shadows,hat,out female);
  // Priest bodies keep their own size, and every other body is scaled to the height chosen for its
  // character id.
  return body.GetComponent<NativePriest>()?body:NpcHumanHeight.Apply(body,NpcHumanHeight.ForCharacter(id));
 }
 static GameObject CreateSource(KeeperModels models,Transform parent,string id,int layer,bool shadows,string hat,out bool female){
  if(NpcNativeCatalog.Contains(id)){female=false;return NpcNativeCatalog.Create(id,parent,layer,shadows);}
  // Non-custom ids produce a lady or a gentleman. A male id throws when native gentleman NPCs are
  // disabled.
  if(!IsCustom(id)){NpcAppearance.Resolve(id,out female,out _);return female?NativeLady.Create(parent,layer,shadows):NativeGentlemanAssets.NpcsEnabled?NativeGentleman.Create(parent,layer,shadows,true):throw new InvalidOperationException("Current male NPC definition must be enabled; retired Keeper models are excluded from builds.");}
  // The remaining custom id is the vampire, whose instantiated scale is divided by 1.3.
  female=false;var body=NativeGothicVampire.Create(parent,layer,shadows);body.transform.localScale/=1.3f;return body;
 }
}
/// <summary>Priest-class jackets are full outfits, not material choices on the
/// Victorian jacket mesh. They are Resources-backed; cassocks additionally override
/// the worn-body mesh.</summary>
public static class NpcClergyOutfit {
 public static bool IsClergy(NpcApparelSettings.Jacket style)=>style==NpcApparelSettings.Jacket.PriestCoat||style==NpcApparelSettings.Jacket.PriestCassock;
 public static void Attach(GameObject model,NpcApparelSettings.Jacket style,int layer,bool shadows,bool overcoat=false){
  if(!IsClergy(style))return;
  // The body is taken to be the first skinned renderer with more than 2000 vertices; First throws
  // if no renderer qualifies.
  var body=model.GetComponentsInChildren<SkinnedMeshRenderer>().First(r=>r.sharedMesh!=null&&r.sharedMesh.vertexCount>2000);
  string id=style==NpcApparelSettings.Jacket.PriestCoat?"priest-coat":"priest-cassock";
  // A cassock worn with the overcoat loads the "-jacket" variant of the prefab.
  if(style==NpcApparelSettings.Jacket.PriestCassock&&overcoat)id+="-jacket";
  var prefab=Resources.Load<GameObject>("NpcApparel/Clergy/"+id);
  if(!prefab)throw new InvalidOperationException("Missing NPC clergy outfit: "+id);
  // A cassock also swaps the body's mesh for the cassock body mesh.
  if(style==NpcApparelSettings.Jacket.PriestCassock)body.sharedMesh=Resources.Load<Mesh>("NpcApparel/Clergy/cassock-body")??throw new InvalidOperationException("Missing cassock body occlusion mesh");
  var outfit=UnityEngine.Object.Instantiate(prefab,body.transform,false);outfit.name="NPC "+id;
  foreach(var t in outfit.GetComponentsInChildren<Transform>(true))t.gameObject.layer=layer;
  foreach(var r in outfit.GetComponentsInChildren<SkinnedMeshRenderer>(true)){
   // Each garment renderer reuses the body's bones, root bone and bounds, so it deforms with the
   // body's skeleton.
   r.bones=body.bones;r.rootBone=body.rootBone;r.localBounds=body.localBounds;r.shadowCastingMode=shadows?ShadowCastingMode.On:ShadowCastingMode.Off;r.updateWhenOffscreen=false;r.quality=SkinQuality.Bone4;
  }
  // Both clergy garments use the tailored-black wardrobe preset and cloth tints.
  foreach(var m in body.sharedMaterials){
   if(m.HasProperty("_WardrobeEnabled"))MaleWardrobe.Apply(m,"tailored-black-black-dress-dress");
   foreach(var p in new[]{"_ShirtTint","_VestTint","_PantsDye","_ShoesDye"})if(m.HasProperty(p))m.SetColor(p,new Color(.075f,.072f,.08f));
   WorldMattePolicy.Apply(m,false);
  }
 }
}}
