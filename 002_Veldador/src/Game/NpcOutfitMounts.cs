/*
 * Copies keeper equipment props onto an NPC model: the hip equipment mount as a belt and a walking
 * cane held in the right hand. Both props are located by bone-name suffix on the model, which
 * throws when no matching bone exists. Both finish through Prepare, which puts every descendant,
 * inactive ones included, on the given layer and sets shadow casting for every renderer.
 */
using System.Linq;using UnityEngine;using UnityEngine.Rendering;
namespace Veldador.Game {
 static class NpcOutfitMounts {
  // The keeper's hip equipment mount, fitted to the NPC's hip with sockets and stones hidden
  internal static void Belt(GameObject model,bool female,int layer,bool shadows) {
   var keeper=Resources.Load<GameObject>("KeeperEquipment/"+(female?"female":"male")).GetComponentsInChildren<Transform>(true);
   // Single throws unless exactly one transform in the loaded prefab has this name.
   var mount=keeper.Single(t=>t.name=="equipment-mount-0");
   var hips=model.GetComponentsInChildren<Transform>(true).First(t=>t.name.EndsWith("_hip"));
   var belt=UnityEngine.Object.Instantiate(mount.gameObject,hips,false);belt.name="NPC belt";
   foreach(Transform t in belt.GetComponentsInChildren<Transform>(true))if(t.name.StartsWith("socket-")||t.name.StartsWith("stone-"))t.gameObject.SetActive(false);
   Prepare(belt,layer,shadows);
  }
  internal static void Cane(GameObject model,int layer,bool shadows) { // walking cane placed at the NPC's right hand
   // The variable named hip holds the first transform whose name ends in _hand_r.
   var hip=model.GetComponentsInChildren<Transform>(true).First(t=>t.name.EndsWith("_hand_r"));
   var resource=Resources.Load<GameObject>("KeeperCane/Walking cane");
   var cane=UnityEngine.Object.Instantiate(resource,model.transform,false);cane.name="NPC walking cane";
   // The cane is placed in world space at a point offset in the hand's local space, tilted 12
   // degrees and turned to the model's yaw, then reparented to the hand while keeping that world
   // pose.
   cane.transform.SetPositionAndRotation(hip.TransformPoint(new Vector3(6,-1,0)),Quaternion.Euler(12,model.transform.eulerAngles.y,0));
   cane.transform.SetParent(hip,true);Prepare(cane,layer,shadows);
  }
  static void Prepare(GameObject prop,int layer,bool shadows) {
   foreach(Transform t in prop.GetComponentsInChildren<Transform>(true))t.gameObject.layer=layer;
   foreach(var r in prop.GetComponentsInChildren<Renderer>(true))r.shadowCastingMode=shadows?ShadowCastingMode.On:ShadowCastingMode.Off;
  }
 }
}
