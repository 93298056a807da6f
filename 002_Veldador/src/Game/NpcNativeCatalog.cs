/*
 * Maps a fixed set of native NPC ids to display labels, campaign mob names and priest variants,
 * and builds their models. Ids and Labels are parallel arrays, and Campaign and Priest compare
 * against fixed indices, so their order must stay aligned. Create tries builders in order: the
 * Victorian gentleman, a priest model, then a campaign mob prefab loaded from Resources under
 * CampaignMobs.
 */
using System;using UnityEngine;
namespace Veldador.Game {
 public static class NpcNativeCatalog {
	public const string Victorian="npc-victorian";
	public static readonly string[] Ids={"npc-red-court","npc-ironfang","npc-priest-cassock","npc-priest-travelling",Victorian};
	public static readonly string[] Labels={"Red Court","Ironfang","Cassock priest","Travelling priest","Victorian base (editable clothing)"};
	public static bool Contains(string id)=>Array.IndexOf(Ids,id)>=0;
	/// <summary>
	/// Only the first two ids map to a campaign name; every other id, including unknown ones, gives
	/// null.
	/// </summary>
	public static string Campaign(string id)=>id==Ids[0]?"RedCourt":id==Ids[1]?"Ironfang":null;
	public static string Priest(string id)=>id==Ids[2]?"Cassock":id==Ids[3]?"Travelling":null;
	public static CampaignMobDefinition Definition(string id) {
	 var name=Campaign(id);return name==null?null:Resources.Load<CampaignMobDefinition>("CampaignMobs/"+name);
	}
	public static GameObject Create(string id,Transform parent,int layer,bool shadows) {
	 if(id==Victorian)return NativeGentleman.Create(parent,layer,shadows,true);
	 var sex=Priest(id);if(sex!=null)return PriestNpcModels.Create(sex,parent,layer,shadows);
	 // Every id that is neither Victorian nor a priest reaches this point, so unknown ids throw
	 // here as well as campaign ids whose definition has no model.
	 var definition=Definition(id);if(definition==null||!definition.model)throw new InvalidOperationException("Missing native NPC model: "+id);
	 // Dividing both scale and local position by 1.3 shrinks the prefab about its parent, e.g. a
	 // local position of (0,1.3,0) becomes (0,1,0).
	 var model=UnityEngine.Object.Instantiate(definition.model,parent,false);model.transform.localScale/=1.3f;model.transform.localPosition/=1.3f;
	 var animation=model.AddComponent<NativeCampaignNpc>();animation.definition=definition;
	 foreach(var t in model.GetComponentsInChildren<Transform>(true))t.gameObject.layer=layer;
	 foreach(var renderer in model.GetComponentsInChildren<Renderer>(true))renderer.shadowCastingMode=shadows?UnityEngine.Rendering.ShadowCastingMode.On:UnityEngine.Rendering.ShadowCastingMode.Off;
	 // The idle pose is sampled once, after layers and shadow modes are set, just before the model
	 // is returned.
	 animation.SampleIdle();return model;
	}
 }
}
