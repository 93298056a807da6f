/*
 * Draws a flat gold ring on the ground around an NPC from a runtime mesh and material, both of
 * which are destroyed with the component.
 */
using Veldador.UI;
using UnityEngine;
using UnityEngine.Rendering;
namespace Veldador.Game {
 public sealed class NpcConversationRing:MonoBehaviour {Mesh mesh;Material material;
  void Awake(){material=new Material(Resources.Load<Shader>("DialogTheme/ConversationRing"));material.color=DialogTheme.Gold;                                                                                                         var renderer=gameObject.AddComponent<MeshRenderer>();renderer.sharedMaterial=material;renderer.shadowCastingMode=ShadowCastingMode.Off;renderer.receiveShadows=false;mesh=new Mesh{name="NPC conversation ring"};gameObject.AddComponent<MeshFilter>().sharedMesh=mesh;}
  /// <summary>
  /// The 64-segment band is rebuilt on each enable, so re-enabling re-samples the ground at the
  /// current position. Each segment has an inner vertex at radius 0.65, an outer one at 0.73 and
  /// two triangles, and (i+1)%steps joins the last segment to the first.
  /// </summary>
  void OnEnable(){const int steps=64,vertices=steps*2,triangles=vertices*3;Vector3[] points=new Vector3[vertices];int[] indices=new int[triangles];for(int i=0;i<steps;i++){float angle=i*Mathf.PI*2f/steps;                                                                          Vector3 direction=new Vector3(Mathf.Cos(angle),0,Mathf.Sin(angle));
   for(int edge=0;edge<2;edge++){Vector3 world=transform.position+direction*(edge==0?0.65f:0.73f);
    // Vertices sit 0.035 above the sampled terrain, or above the object's own height when no
    // ground is found, and are stored relative to the transform.
    if(NpcGround.TryHeight(world,out float terrain))world.y=terrain+0.035f;else world.y+=0.035f;points[i*2+edge]=world-transform.position;}int a=i*2,b=((i+1)%steps)*2,t=i*6;indices[t]=a;indices[t+1]=b;indices[t+2]=a+1;indices[t+3]=a+1;indices[t+4]=b;indices[t+5]=b+1;}                       
   mesh.Clear();mesh.vertices=points;mesh.triangles=indices;mesh.RecalculateBounds();LateUpdate();}    
  /// <summary>
  /// Identity rotation keeps the world-aligned vertex offsets flat, and the 1/1.3 local scale
  /// shrinks the 0.65 radius to 0.5.
  /// </summary>
  void LateUpdate(){using(new GraphicsPathDiagnostics.Scope("LateUpdate/NpcConversationRing")){transform.rotation=Quaternion.identity;transform.localScale=Vector3.one/1.3f;}}
  void OnDestroy(){if(mesh!=null)Destroy(mesh);if(material!=null)Destroy(material);}
 }
}
