/*
 * Mounts the male priest hat prefab on an NPC's head bone using the fit stored in the loaded
 * SylelixHeadwear asset, sets layer and shadows, and registers the hat with HeadwearNameplate.
 * Female models get no hat, and null is returned.
 */
using System.Linq;using UnityEngine;using UnityEngine.Rendering;
namespace Veldador.Game {
 public static class NpcPriestHat {
  public const string Id="priest-saturno-black";
  // Male headwear prefab mounted on the NPC's own head bone
  public static GameObject Attach(GameObject model,bool female,int layer,bool shadows) {
	if(female)return null;
   var headwear=Resources.Load<SylelixHeadwear>("NpcApparel/Clergy/priest-hat-"+(female?"female":"male"));
   var head=model.GetComponentsInChildren<Transform>(true).FirstOrDefault(t=>t.name.EndsWith("_head"));
   // Throws when the asset, its prefab or a bone ending in _head is missing.
   if(!headwear||!headwear.prefab||!head)throw new System.InvalidOperationException("Missing NPC priest hat fit");
   var hat=UnityEngine.Object.Instantiate(headwear.prefab,head,false);
	hat.name="NPC priest hat";
   // The stored position, rotation and scale are local to the head bone, since the hat was
   // parented without keeping its world pose.
   hat.transform.localPosition=headwear.headPosition;
   hat.transform.localRotation=headwear.headRotation;hat.transform.localScale=headwear.headScale;
   foreach(Transform t in hat.GetComponentsInChildren<Transform>(true))t.gameObject.layer=layer;
   foreach(var r in hat.GetComponentsInChildren<Renderer>())r.shadowCastingMode=shadows?ShadowCastingMode.On:ShadowCastingMode.Off;
   HeadwearNameplate.Register(model,hat);
   return hat;
  }
 }
}
