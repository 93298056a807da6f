/*
 * Builds the rounded-rectangle textures shared by the dialog styles.
 */
using UnityEngine;
namespace Veldador.UI{
static class DialogTextures{
 /// <summary>
 /// Uses a rounded-box signed distance on a 40×40 grid: fill sits inside -1.5, the border colour
 /// blends in over the last pixel, and alpha fades to zero between -.5 and +.5. With radius 10 the
 /// corner pixel lies 3.43 outside the shape, so it is transparent.
 /// </summary>
 internal static Texture2D Rounded(Color fill,Color border,float radius=10){var texture=new Texture2D(40,40,TextureFormat.RGBA32,false){name="Dialog surface",hideFlags=HideFlags.HideAndDontSave,wrapMode=TextureWrapMode.Clamp};var pixels=new Color[1600];for(int y=0;y<40;y++)for(int x=0;x<40;x++){var p=new Vector2(Mathf.Abs(x+.5f-20),Mathf.Abs(y+.5f-20));p-=Vector2.one*(20-radius);float distance=new Vector2(Mathf.Max(p.x,0),Mathf.Max(p.y,0)).magnitude+Mathf.Min(Mathf.Max(p.x,p.y),0)-radius;var color=Color.Lerp(border,fill,Mathf.Clamp01(-distance-.5f));color.a*=Mathf.Clamp01(-distance+.5f);pixels[y*40+x]=color;}texture.SetPixels(pixels);texture.Apply(false,true);return texture;}
}}
