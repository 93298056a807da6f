/*
 * Draws a gold ring on the ground under the wildlife target selected in the sibling WildlifeCombat
 * component. It hides the ring when that target is also the combat's RingTarget. Awake builds a
 * 64-segment band mesh and material on a separate, unparented GameObject. Each frame LateUpdate
 * hands the selection to Present, which fades the ring in or out and re-drapes the band over the
 * terrain at most every 0.05 s. The ring object, mesh and material are created here, so OnDestroy
 * must destroy them itself.
 */
using Veldador.UI;
using UnityEngine;

namespace Veldador.Game {
    public sealed class WildlifeSelectionRing : MonoBehaviour {
        const int Segments=64;
        /// <summary>
        /// Two vertices per segment: even slots are the inner edge and odd slots the outer edge,
        /// stored relative to the ring's position.
        /// </summary>
        readonly Vector3[] vertices=new Vector3[128];
        WildlifeCombat combat;
        WildlifeActor followed;
        GameObject ring;
        Mesh mesh;
        Material material;
        float opacity;
        float rebuildAt;

        internal GameObject SceneVisual => ring;
        void Awake() {
            combat=GetComponent<WildlifeCombat>();
            ring=new GameObject("Selected wildlife - gold circle");
            ring.SetActive(false);
            mesh=new Mesh { name="Terrain-conforming wildlife selection" };
            mesh.MarkDynamic();
            var triangles=new int[Segments*6];
            for(int index=0;index<Segments;index++) {
                int inner=index*2;
                // The modulo joins the last segment back to segment 0, which closes the loop; for
                // index 63, next is 0.
                int next=(index+1)%Segments*2;
                int offset=index*6;
                triangles[offset]=inner;
                triangles[offset+1]=next;
                triangles[offset+2]=inner+1;
                triangles[offset+3]=inner+1;
                triangles[offset+4]=next;
                triangles[offset+5]=next+1;
            }
            // Vertices are assigned before the triangles so every index up to 127 already exists
            // when the triangles are set.
            mesh.vertices=vertices;
            mesh.triangles=triangles;
            ring.AddComponent<MeshFilter>().sharedMesh=mesh;
            material=new Material(Resources.Load<Shader>("DialogTheme/ConversationRing"));
            var renderer=ring.AddComponent<MeshRenderer>();
            renderer.sharedMaterial=material;
            renderer.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows=false;
        }
        void LateUpdate() {
            using var _=new GraphicsPathDiagnostics.Scope("LateUpdate/WildlifeSelectionRing");
            var selected=combat==null?null:combat.SelectedTarget;
            // A target that is also the combat's RingTarget gets no gold ring, so both rings are
            // never drawn for the same target.
            bool show=selected!=null&&combat.RingTarget!=selected;
            Present(selected,show,Time.deltaTime);
        }

        internal void Present(WildlifeActor selected,bool show,float delta) {
            if(followed!=selected) {
                followed=selected;
                // Restarting on a different quarry prevents a stale target from lingering.
                opacity=0;
                // A zero rebuildAt forces a re-drape on the first visible frame.
                rebuildAt=0;
            }
            if(selected==null) {
                opacity=0;
                ring.SetActive(false);
                return;
            }
            // Fades at 4 units per second, so going from 0 to 0.95 takes about 0.24 s.
            opacity=Mathf.MoveTowards(opacity,show?.95f:0f,delta*4f);
            // The ring stays active while it fades out and is turned off only once the alpha is
            // nearly zero.
            ring.SetActive(opacity>.005f);
            if(!ring.activeSelf) return;
            var color=DialogTheme.Gold;
            color.a=opacity;
            material.color=color;
            // The living target can step between frames; a light 20 Hz re-drape
            // keeps the ring attached without rebuilding a 64-segment mesh
            // on every frame.
            if(Time.unscaledTime>=rebuildAt) {
                Rebuild(selected.GroundPosition);
                rebuildAt=Time.unscaledTime+.05f;
            }
        }
        void Rebuild(Vector3 center) {
            ring.transform.position=center;
            for(int index=0;index<Segments;index++) {
                float angle=index*Mathf.PI*2f/Segments;
                var outward=new Vector3(Mathf.Cos(angle),0,Mathf.Sin(angle));
                for(int layer=0;layer<2;layer++) {
                    // Layer 0 is the inner radius 1.02 and layer 1 the outer radius 1.09, giving a
                    // band 0.07 wide.
                    var world=center+outward*(layer==0?1.02f:1.09f);
                    world=CombatZoneGround.ProjectSurface(world);
                    // The small lift keeps the band above the projected surface. Subtracting
                    // center gives local coordinates, because the transform now sits at center.
                    vertices[index*2+layer]=world+Vector3.up*.035f-center;
                }
            }
            mesh.vertices=vertices;
            // The vertices move on every re-drape, so the bounds are recomputed to keep culling
            // correct.
            mesh.RecalculateBounds();
        }
        void OnDisable() {
            opacity=0;
            // Clearing followed makes the next Present after re-enabling treat its target as new
            // and restart the fade.
            followed=null;
            if(ring!=null) ring.SetActive(false);
        }
        void OnDestroy() {
            if(ring!=null) Destroy(ring);
            if(mesh!=null) Destroy(mesh);
            if(material!=null) Destroy(material);
        }
    }
}
