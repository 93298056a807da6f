/*
 * Builds a hidden set of furnishings, a rug and warm point lights under one child root of a house,
 * and records the original property blocks of its wood-floor and plaster-wall renderers. TryFloor
 * measures the wood floor in house-local space; the constructor takes such bounds and places each
 * item at a floor-relative point. Refresh then shows each item whose id is in the state's
 * home.owned list and tints every floor or wall area that is not owned. Dispose puts back the
 * recorded blocks, destroys the materials this class created and removes the root.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Veldador.Game {
/// <summary>Visual-only furnishings and finishes for the selected home's restorations.</summary>
public sealed partial class HomeRestorationVisuals:System.IDisposable {
    public static bool TryFloor(Transform house,out Bounds result) {
        result=default; bool found=false;
        foreach(MeshFilter mesh in house.GetComponentsInChildren<MeshFilter>()) {
            // Only meshes named Interior_floor that use at least one material with "Wood" in its
            // name count toward the floor.
            if(mesh.name.StartsWith("Interior_floor") && mesh.sharedMesh!=null && mesh.GetComponent<Renderer>() is Renderer r && r!=null && r.sharedMaterials.Any(m=>m!=null && m.name.Contains("Wood"))) {
                Bounds b=mesh.sharedMesh.bounds;
                for(int i=0;i<8;i++) {
                    // The three low bits of i pick the sign of each extent, so the loop visits all
                    // eight box corners; for example, i=5 (binary 101) gives the corner at (+x,
                    // -y, +z).
                    Vector3 local=b.center+Vector3.Scale(b.extents,new Vector3((i&1)==0?-1:1,(i&2)==0?-1:1,(i&4)==0?-1:1));
                    // Each corner goes from mesh space to world space and then into house space,
                    // so the bounds stay correct under nested child transforms.
                    Vector3 p=house.InverseTransformPoint(mesh.transform.TransformPoint(local));
                    if(!found) {result=new Bounds(p,Vector3.zero);found=true;} else result.Encapsulate(p);
                }
            }}
        // When no mesh matches, this returns false and result stays default.
        return found;
    }
    readonly Transform house;
    readonly Transform root;
    readonly Dictionary<string,GameObject> items=new Dictionary<string,GameObject>();
    /// <summary>
    /// Holds each renderer's property block as it was at construction, so Refresh and Dispose can
    /// restore the untinted look.
    /// </summary>
    readonly List<(Renderer renderer,MaterialPropertyBlock original,string area)> finishes=new List<(Renderer,MaterialPropertyBlock,string)>();
    readonly List<Material> materials=new List<Material>();
    readonly Bounds floor;
    /// <summary>
    /// Holds the sorted owned list from the last Refresh, so repeated calls with the same ownership
    /// do nothing.
    /// </summary>
    string signature;

    public HomeRestorationVisuals(Transform building,Bounds bounds) {
        house=building;floor=bounds;root=new GameObject("Keeper home - personal restoration").transform;root.SetParent(house,false);
        foreach(Renderer renderer in house.GetComponentsInChildren<Renderer>()) {
            // The floor test runs first, so a wood floor renderer that also uses a plaster
            // material counts as floor, not walls.
            string area=renderer.name.StartsWith("Interior_floor") && renderer.sharedMaterials.Any(m=>m!=null && m.name.Contains("Wood"))?"floor":
                renderer.sharedMaterials.Any(m=>m!=null && m.name.Contains("Plaster"))?"walls":null;
            if(area!=null) {
                MaterialPropertyBlock properties=new MaterialPropertyBlock();
                renderer.GetPropertyBlock(properties);
                finishes.Add((renderer,properties,area));
            }
        }

        Add("bed","bed",.7f,-.45f,1.65f,180);
        Add("chair","chair",.18f,.28f,.8f,-60);
        Add("sofa","sofa",-.22f,-.08f,2.4f,90);
        Add("cabinet","cabinet",-.7f,-.58f,1.5f,0);
        Add("books","books",-.7f,.2f,1.2f,90);
        Add("dining","dining",0,-.6f,2.7f,0);
        for(int i=0;i<4;i++) {
            string id="dining-chair-"+i;
            // The metre offsets are divided by the floor extents to match the fractional units the
            // other Add calls use. For i=0 the chair gets x=-1.075/extents.x and
            // z=-0.6-1.362/extents.z with no turn; i=2 flips z to +1.362 and turns 180 degrees.
            // Each chair is then moved under the table and dropped from items, so it shows and
            // hides with the table.
            Add(id,"chair",(i%2==0?-1.075f:1.075f)/floor.extents.x,-.6f+(i<2?-1.362f:1.362f)/floor.extents.z,.6f,i<2?0:180);
            if(items.TryGetValue(id,out GameObject chair)) {chair.transform.SetParent(items["dining"].transform,true);items.Remove(id);}
        }
        // The lift is the bookcase collider's height, so the stack sits on top of it; the keepsake
        // is lifted onto the cabinet the same way.
        Add("book-stack","book-stack",-.7f,.2f,.35f,0,items["books"].GetComponent<BoxCollider>().size.y);
        if(items.TryGetValue("book-stack",out GameObject books)) {books.transform.SetParent(items["books"].transform,true);items.Remove("book-stack");}
        Add("planters","planters",-.7f,.65f,1.1f,0);
        Add("keepsake","keepsake",-.7f,-.58f,.28f,0,items["cabinet"].GetComponent<BoxCollider>().size.y);

        GameObject rug=GameObject.CreatePrimitive(PrimitiveType.Cube);rug.name="Moon-pattern rug";rug.transform.SetParent(root,false);
        // The lift is a little more than half the rug's 0.025 thickness, so the slab sits just
        // above the floor.
        rug.transform.localPosition=Point(.08f,.12f)+Vector3.up*.015f;rug.transform.localScale=new Vector3(2.5f,.025f,1.7f);
        Object.Destroy(rug.GetComponent<Collider>());
        // Shader.Find returns null when a shader is missing, so the Standard shader is the
        // fallback. Dispose destroys this material separately because it is not in the materials
        // list.
        Material mat=new Material(Shader.Find("Universal Render Pipeline/Lit")??Shader.Find("Standard"));mat.color=new Color(.1f,.18f,.2f);rug.GetComponent<Renderer>().sharedMaterial=mat;items["rug"]=rug;

        GameObject lighting=new GameObject("Restored warm lighting");lighting.transform.SetParent(root,false);
        foreach(float x in new[]{-.5f,.5f}) {
            GameObject cap=new GameObject("Warm home light");cap.transform.SetParent(lighting.transform,false);cap.transform.localPosition=Point(x,0)+Vector3.up*2.3f;
            Light light=cap.AddComponent<Light>();light.type=LightType.Point;light.range=8;light.intensity=1.3f;light.color=new Color(1,.76f,.45f);
        }
        items["lights"]=lighting;
        // Everything starts hidden until Refresh reports ownership.
        foreach(GameObject item in items.Values) item.SetActive(false);
    }
    void Add(string id,string asset,float x,float z,float width,float turn,float lift=0) {
        // A missing prefab only logs a warning, so that id never enters items and Refresh never
        // shows it.
        GameObject source=Resources.Load<GameObject>("Home/"+asset);
        if(source==null) {Debug.LogWarning("Missing home furnishing: "+asset);return;}
        GameObject cap=new GameObject(id);cap.transform.SetParent(root,false);cap.transform.localPosition=Point(x,z)+Vector3.up*lift;cap.transform.localRotation=Quaternion.Euler(0,turn,0);
        GameObject obj=Object.Instantiate(source,cap.transform,false);
        if(obj.GetComponentsInChildren<Renderer>().Length==0) return;
        foreach(Renderer r in obj.GetComponentsInChildren<Renderer>()) {
            // Every material is replaced by an opaque copy in the geometry queue. Each copy is
            // tracked so Dispose can destroy it.
            r.sharedMaterials=r.sharedMaterials.Select(source=>{
                Material copy=new Material(source);materials.Add(copy);copy.SetOverrideTag("RenderType","Opaque");copy.renderQueue=2000;
                foreach(string property in new[]{"_Surface","_Mode","_DstBlend"}) if(copy.HasProperty(property)) copy.SetFloat(property,0);
                foreach(string property in new[]{"_SrcBlend","_ZWrite"}) if(copy.HasProperty(property)) copy.SetFloat(property,1);
                copy.DisableKeyword("_SURFACE_TYPE_TRANSPARENT");copy.DisableKeyword("_ALPHABLEND_ON");copy.DisableKeyword("_ALPHAPREMULTIPLY_ON");
                return copy;
            }).ToArray();
        }
        MeshFilter[] filters=obj.GetComponentsInChildren<MeshFilter>();Bounds bounds=default;bool found=false;
        // The bounds use every vertex in the cap's space, so rotations and scales set inside the
        // prefab are included.
        foreach(MeshFilter filter in filters) if(filter.sharedMesh!=null) foreach(Vector3 v in filter.sharedMesh.vertices) {
            Vector3 p=cap.transform.InverseTransformPoint(filter.transform.TransformPoint(v));if(!found){bounds=new Bounds(p,Vector3.zero);found=true;}else bounds.Encapsulate(p);
        }
        float adaptiveFactor=HomeFurnishingScale.Factor(asset,bounds.size,width);
        obj.transform.localScale *= adaptiveFactor;
        // This moves the model so the bottom centre of its bounds sits at the cap's origin, which
        // puts the item on the floor at its point.
        obj.transform.localPosition=(obj.transform.localPosition-new Vector3(bounds.center.x,bounds.min.y,bounds.center.z))*adaptiveFactor;
        if(id!="keepsake") {
            BoxCollider collider=cap.AddComponent<BoxCollider>();collider.size=bounds.size*adaptiveFactor;
            // The collider's size is scaled by the same factor as the model, and its centre is
            // raised by half its height so it rests on the cap's origin.
            collider.center=Vector3.up*collider.size.y/2;
        }
        items[id]=cap;
    }
    public void Refresh(Newtonsoft.Json.Linq.JObject state) {
        // A missing state, home key or owned array gives an empty set.
        var owned=((state?["home"]?["owned"] as Newtonsoft.Json.Linq.JArray)?.Values<string>()??null)?.ToHashSet()??new HashSet<string>();
        string next=state==null?"none":string.Join(",",owned.OrderBy(s=>s));if(signature==next) return;signature=next;
        foreach(KeyValuePair<string,GameObject> item in items) item.Value.SetActive(state!=null && owned.Contains(item.Key));
        foreach((Renderer renderer,MaterialPropertyBlock original,string area) in finishes) {
            // A null state or an owned area restores the original block. Otherwise the current
            // block gets a muted colour under both _BaseColor and _Color, which covers either
            // shader's colour property.
            if(state==null || owned.Contains(area)) renderer.SetPropertyBlock(original); else {
                MaterialPropertyBlock block=new MaterialPropertyBlock();renderer.GetPropertyBlock(block);
                Color color=area=="floor"?new Color(.42f,.34f,.28f):new Color(.48f,.46f,.41f);
                block.SetColor("_BaseColor",color);block.SetColor("_Color",color);renderer.SetPropertyBlock(block);
            }
        }
    }
    public void Dispose() {
        // The null test skips renderers that Unity has already destroyed.
        foreach((Renderer renderer,MaterialPropertyBlock original,string _) in finishes) if(renderer!=null) renderer.SetPropertyBlock(original);
        if(items.TryGetValue("rug",out GameObject rug) && rug!=null) Object.Destroy(rug.GetComponent<Renderer>().sharedMaterial);
        foreach(Material material in materials) Object.Destroy(material);
        if(root!=null) Object.Destroy(root.gameObject);
    }
}
}
