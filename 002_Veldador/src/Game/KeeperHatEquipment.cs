/*
 * Attaches fitted headwear to a model, moves the two "socket-arms" jewelry settings onto it and
 * tints its band by quality. Initialize stores the model and render settings and attaches the
 * standard style, which maps to the black top hat. Apply swaps the style when the hat is visible
 * and the choice differs, then tints it. Change builds the new hat before releasing the old one,
 * so the sockets are reparented first.
 */
using System.Collections.Generic;
using UnityEngine;
namespace Veldador.Game {
 public sealed class KeeperHatEquipment {
  GameObject hat, model; Renderer renderer; MaterialPropertyBlock band;
  Dictionary<string,Transform> parts; bool female, shadows; int layer;
  string style;
  public void Initialize(GameObject body,bool woman,int renderLayer,bool castShadows,Dictionary<string,Transform> equipmentParts) {
   model=body; female=woman; layer=renderLayer; shadows=castShadows; parts=equipmentParts;
   band=new MaterialPropertyBlock(); Change("standard");
  }
  void Change(string choice) {
   var old=hat;
   hat=SylelixHeadwear.Attach(model,choice=="standard"?"black-top-hat":choice,female,layer,shadows);
   // Throws before any state changes, so the previous hat stays in place.
   if(hat==null) throw new System.InvalidOperationException("Missing fitted headwear: "+choice);
   style=choice; hat.name="armor-top-hat";
   renderer=hat.GetComponent<Renderer>();
   var bounds=hat.GetComponent<MeshFilter>().sharedMesh.bounds;
   for(int i=0;i<2;i++) {
    if(!parts.TryGetValue("socket-arms-"+i,out var socket)) throw new System.InvalidOperationException("Missing hat jewelry setting "+i);
    socket.SetParent(hat.transform,false);
    // Default placement uses the mesh bounds; a "hat-setting-i" child, when present, overrides
    // position, rotation and scale.
    socket.localPosition=new Vector3((i==0?-1:1)*.023f,.033f,bounds.extents.z/1.63f*.99f);
    socket.localRotation=Quaternion.identity; socket.localScale=new Vector3(.012f,.015f,.012f);
    var fixture=hat.transform.Find("hat-setting-"+i); if(fixture!=null) { socket.localPosition=fixture.localPosition; socket.localRotation=fixture.localRotation; socket.localScale=new Vector3(.009f,.011f,.009f); }
   }
   // Released only after the sockets have moved, since as its children they would otherwise be
   // destroyed with it.
   if(old!=null) { old.SetActive(false); Release(old); }
  }
  public void Apply(bool visible,string quality,string appearance) {
   var choice=HeadwearVariants.Normalize(appearance);
   // A hidden hat keeps its current style until it is next shown.
   if(visible&&choice!=style) Change(choice);
   hat.SetActive(visible);
   // Non-standard styles are tinted by HatQualityAppearance instead.
   if(style!="standard") { HatQualityAppearance.Apply(renderer,style,quality,band); return; }
   // No quality color gives a neutral gray; "sturdy" is replaced with a cooler gray.
   if(!KeeperArmorTint.TryColor(quality,out var tint)) tint=new Color(.6f,.576f,.576f);
   else if(quality=="sturdy") tint=new Color(.467f,.482f,.522f);
   // Reads material 1's current block first so unrelated properties survive, then sets the color
   // under three names used by different shaders, with baseColorFactor in linear space.
   renderer.GetPropertyBlock(band,1);
   if(style=="standard") ApparelPattern.Fill(band,ApparelPattern.Surface.HatBand);
   band.SetColor("_BaseColor",tint); band.SetColor("_Color",tint);
   band.SetColor("baseColorFactor",tint.linear);
   renderer.SetPropertyBlock(band,1);
  }
  static void Release(GameObject value) { if(Application.isPlaying) Object.Destroy(value); else Object.DestroyImmediate(value); }
  public void Dispose() { if(hat!=null) Release(hat); }
 }
}
