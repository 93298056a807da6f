/*
 * Builds a cabbage wedge with layered leaves, five carrot slices with cores and an onion quarter
 * with layers, all under the given parent. They are made from Unity primitives whose materials
 * come from the caller's colour-to-material function. Each part loses its collider and sits on
 * layer 2, so it is purely visual. Release destroys objects in the way suited to play or edit
 * mode.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace Veldador.Game
{
    // Builds small vegetable models from primitives.
    static class CookingFoodModels
    {
        internal static void Vegetables(Transform parent, Func<Color, Material> material)
        {
            Material leaf=material(new Color(.42f,.56f,.18f)), leafRim=material(new Color(.65f,.72f,.32f));
            Material carrot=material(new Color(.86f,.36f,.075f)), carrotCore=material(new Color(.96f,.57f,.16f));
            Material onion=material(new Color(.91f,.8f,.57f)), onionSkin=material(new Color(.65f,.37f,.13f));
            Part(parent,"Cabbage wedge",PrimitiveType.Sphere,new Vector3(-.105f,.068f,0f),new Vector3(.2f,.085f,.21f),leaf);
            // Five leaves step right by 0.022, get shorter in depth by 0.012 and tilt from −22 to
            // +14 degrees.
            for(int i=0;i<5;i++) Part(parent,"Layered cabbage leaf",PrimitiveType.Sphere,new Vector3(-.145f+i*.022f,.083f,.005f),
                new Vector3(.028f,.075f,.185f-i*.012f),leafRim).transform.localRotation=Quaternion.Euler(0,0,-22+i*9);
            for(int i=0;i<5;i++)
            {
                // The slices form a grid three wide: i%3 picks the column at x = 0.025, 0.084 or
                // 0.143, and i/3 picks the row, so slices 0–2 sit at z = −0.095 and slices 3–4 at
                // z = −0.022.
                float x=.025f+i%3*.059f,z=-.095f+i/3*.073f;
                Part(parent,"Carrot slice",PrimitiveType.Cylinder,new Vector3(x,.048f,z),new Vector3(.066f,.014f,.062f),carrot)
                    .transform.localRotation=Quaternion.Euler(0,i*23,8);
                Part(parent,"Carrot core",PrimitiveType.Cylinder,new Vector3(x,.063f,z),new Vector3(.029f,.001f,.026f),carrotCore);
            }
            Part(parent,"Onion quarter skin",PrimitiveType.Sphere,new Vector3(.105f,.063f,.085f),new Vector3(.13f,.074f,.11f),onionSkin);
            for(int i=0;i<4;i++) Part(parent,"Onion layers",PrimitiveType.Sphere,new Vector3(.075f+i*.018f,.076f,.082f),
                new Vector3(.016f,.062f,.085f-i*.009f),onion);
        }
        static GameObject Part(Transform parent,string name,PrimitiveType type,Vector3 position,Vector3 scale,Material material)
        {
            // Layer 2 is Unity's Ignore Raycast layer, which the controller focus scans leave out
            // of their layer mask.
            var item=GameObject.CreatePrimitive(type); item.name=name; item.layer=2;
            // The collider is disabled right away because Destroy takes effect only at the end of
            // the frame.
            var collider=item.GetComponent<Collider>(); collider.enabled=false; Release(collider);
            item.transform.SetParent(parent,false); item.transform.localPosition=position; item.transform.localScale=scale;
            var renderer=item.GetComponent<Renderer>(); renderer.sharedMaterial=material; renderer.shadowCastingMode=ShadowCastingMode.Off;
            return item;
        }
        internal static void Release(UnityEngine.Object target)
        { if(Application.isPlaying) UnityEngine.Object.Destroy(target); else UnityEngine.Object.DestroyImmediate(target); }
    }
}
