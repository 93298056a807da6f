/*
 * Maps item quality to tile colors and card styles for the GUI. Items without a quality draw as
 * sturdy, while unknown quality names fall back to theme colors and an unchanged basis style. Card
 * caches one style per basis style, quality and selection state, so its rounded textures are built
 * once per combination.
 */
using System.Collections.Generic;using UnityEngine;using Newtonsoft.Json.Linq;using Veldador.UI;
namespace Veldador.Game{public static class ArmorQualityStyle{
static readonly Dictionary<(GUIStyle,string,bool),GUIStyle> cards=new Dictionary<(GUIStyle,string,bool),GUIStyle>();
/// <summary>
/// A null item gives null, which selects the theme defaults.
/// </summary>
static string TileQuality(JObject item)=>item==null?null:WeaponPresentation.Quality(item)??"sturdy";
public static Color Fill(JObject item)=>TileQuality(item)switch{"sturdy"=>new Color(.055f,.06f,.075f),"fine"=>new Color(.075f,.16f,.25f),
	"exquisite"=>new Color(.26f,.29f,.49f),_=>DialogTheme.Raised};
public static GUIStyle Card(GUIStyle basis,JObject item,bool selected=false)
{
	string quality=TileQuality(item);
	// Unknown qualities return basis and are not cached.
	if(quality is not("sturdy"or"fine"or"exquisite"))return basis;var key=(basis,quality,selected);
	// Selected cards use a gold border instead of the quality accent.
	if(cards.TryGetValue(key,out var style))return style;Color color=selected?DialogTheme.Gold:Accent(item);
	var normal=DialogTextures.Rounded(Fill(item),color,10);
	// Hover fill is 6% closer to white than the normal fill.
	var hover=DialogTextures.Rounded(Color.Lerp(Fill(item),Color.white,.06f),selected?DialogTheme.Gold:Accent(item),10);
	style=new GUIStyle(basis);style.normal.background=style.onNormal.background=style.focused.background=style.onFocused.background=normal;
	style.hover.background=style.onHover.background=style.active.background=style.onActive.background=hover;cards[key]=style;return style;
}
public static Color Accent(JObject item)=>TileQuality(item)switch{"sturdy"=>new Color(.46f,.51f,.55f),"fine"=>new Color(.41f,.72f,1),
	"exquisite"=>new Color(.72f,.72f,1),_=>DialogTheme.Border};
/// <summary>
/// Quality is read without the sturdy default, so only fine and exquisite items get accent text.
/// </summary>
public static Color Text(JObject item)=>WeaponPresentation.Quality(item)is "fine"or"exquisite"?Accent(item):DialogTheme.Text;
/// <summary>
/// Draws only for items with an explicit quality field, as a 4-pixel bar inset 2 pixels from the
/// left edge.
/// </summary>
public static void Stripe(Rect rect,JObject item)
{if(item?["quality"]==null)return;GUI.DrawTexture(new Rect(rect.x+2,rect.y+2,4,rect.height-4),Texture2D.whiteTexture,ScaleMode.StretchToFill,true,0,Accent(item),0,0);}
public static void Heading(ArmorPresentation.Item item,GUIStyle style)
{var old=style.normal.textColor;style.normal.textColor=Text(item.Data);GUILayout.Label(item.Name,style);style.normal.textColor=old;}
}}
