/*
 * Builds fitted glove meshes over a character model's skinned bodies, then shows, hides and tints
 * them by equipment quality. Initialize makes one shell per body and side that shares that body's
 * bones, adds a lining copy for female models, disables the separate glove overlay renderers and
 * repositions the glove sockets. Apply toggles everything and sets per-material property blocks.
 * Dispose destroys the objects Initialize created.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
namespace Veldador.Game {
 public sealed class KeeperGloveEquipment {
  readonly List<SkinnedMeshRenderer> shells=new List<SkinnedMeshRenderer>();
  readonly List<SkinnedMeshRenderer> linings=new List<SkinnedMeshRenderer>();
  MaterialPropertyBlock tint, edgeTint;
  bool femaleTrim;
  public void Initialize(GameObject model,bool female,int layer,bool shadows,Dictionary<string,Transform> parts) {
   femaleTrim=female;
   foreach(var body in model.GetComponentsInChildren<SkinnedMeshRenderer>(true))
    foreach(var side in new[]{"l","r"}) {
     // Build returns null when a body has no glove surface for that side, and that side is
     // skipped.
     var mesh=GloveSurface.Build(body,side); if(mesh==null) continue;
     var fitted=new GameObject("fitted-glove-"+side){layer=layer}; fitted.transform.SetParent(body.transform.parent,false);
     // Copying the body's local transform under the same parent, together with its bones, keeps
     // the shell aligned and deforming with the skeleton.
     fitted.transform.localPosition=body.transform.localPosition; fitted.transform.localRotation=body.transform.localRotation; fitted.transform.localScale=body.transform.localScale;
     var renderer=fitted.AddComponent<SkinnedMeshRenderer>(); renderer.sharedMesh=mesh; renderer.bones=body.bones; renderer.rootBone=body.rootBone;
     renderer.sharedMaterials=GloveMaterials.Get(female); renderer.localBounds=body.localBounds; renderer.quality=body.quality;
     renderer.shadowCastingMode=shadows?ShadowCastingMode.On:ShadowCastingMode.Off; shells.Add(renderer);
     if(female) {
      // The lining clones the finished shell, so it shares mesh and bones, then swaps in lining
      // materials and casts no shadow.
      var lining=Object.Instantiate(fitted,body.transform.parent).GetComponent<SkinnedMeshRenderer>(); lining.name="glove-lining-"+side; lining.sharedMaterials=GloveMaterials.Lining();
      lining.shadowCastingMode=ShadowCastingMode.Off; linings.Add(lining);
     }
    }
   for(int side=0;side<2;side++) {
    // Renderers under the armor glove overlays are disabled so only the fitted meshes show.
    if(parts.TryGetValue("armor-gloves-"+side,out var overlay)) foreach(Transform child in overlay) if(child.TryGetComponent<Renderer>(out var r)) r.enabled=false;
    if(parts.TryGetValue("socket-gloves-"+side,out var socket)) {
     // Keeps the side's z sign and sets its size to .29 for female and .20 for male; female also
     // fixes y at .12.
     var p=socket.localPosition; p.z=Mathf.Sign(p.z)*(female?.29f:.20f); if(female) p.y=.12f; socket.localPosition=p;
     socket.localScale=female?new Vector3(.12f,.15f,.12f):new Vector3(.07f,.0875f,.07f);
     if(female) GloveBrooch.Attach(socket);
    }
   }
  }
  public void Apply(bool visible,string quality) {
   tint??=new MaterialPropertyBlock();
   bool hasTint=KeeperArmorTint.TryColor(quality,out var color);
   // Cleared and refilled each call so a colorless quality drops any earlier tint.
   tint.Clear(); ApparelPattern.Fill(tint,ApparelPattern.Surface.GloveBand); if(hasTint) tint.SetColor("_BaseColor",color);
   // The edge block is created lazily and used only for female trim, tinting material index 2
   // while the pattern block goes to index 1.
   if(femaleTrim&&(edgeTint??=new MaterialPropertyBlock()) is {} edge) { edge.Clear(); if(hasTint) edge.SetColor("_BaseColor",color); }
   foreach(var renderer in shells) {
    renderer.gameObject.SetActive(visible); renderer.SetPropertyBlock(tint,1); if(femaleTrim) renderer.SetPropertyBlock(edgeTint,2);
   }
   foreach(var lining in linings) lining.gameObject.SetActive(visible);
  }
  public void Dispose() {
   // Destroy in play mode and DestroyImmediate in the editor.
   foreach(var renderer in shells.Concat(linings).Where(s=>s!=null)) if(Application.isPlaying) Object.Destroy(renderer.gameObject);
   else Object.DestroyImmediate(renderer.gameObject);
   shells.Clear(); linings.Clear();
  }
 }
}
