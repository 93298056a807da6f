/*
 * Draws the workshop's immediate-mode GUI pieces: a fixed palette, textures and GUIStyles that are
 * built lazily and cached by their inputs, and thin wrappers that draw boxes, fills, text and
 * buttons with those styles. Asset lookups for "gem-" and "socket-" names try the moonshard icon
 * first and fall back to a cached Resources load under "Mooncraft/". Styles from Surface and Label
 * are shared objects, so Text and Button set the text color on each call before drawing.
 */
using System.Collections.Generic;
using Veldador.UI;
using UnityEngine;

namespace Veldador.Workshop
{
    internal static class MooncraftTheme
    {
        internal static readonly Color Ink=ColorOf("#0b141b");
        internal static readonly Color Tray=ColorOf("#152630");
        internal static readonly Color Line=ColorOf("#3b515d");
        internal static readonly Color Gold=ColorOf("#d9bb7b");
        internal static readonly Color Paper=ColorOf("#e4edf2");
        private static readonly Dictionary<string,GUIStyle> surfaces=new(),labels=new();
        private static readonly Dictionary<string,Texture2D> assets=new();
        private static GUIStyle normalTab,selectedTab;
        internal static Color ColorOf(string hex){ColorUtility.TryParseHtmlString(hex,out Color color);return color;}
        internal static Texture2D Asset(string name){
            // Only the part after the first dash goes to the icon lookup, so "socket-ember~2" asks
            // for "ember~2", which the icon lookup shortens to "ember"; a null icon falls through
            // to the Mooncraft asset.
            if((name.StartsWith("gem-")||name.StartsWith("socket-"))){
                Texture2D icon=MoonshardVisuals.Icon(name.Substring(name.IndexOf('-')+1));
                if(icon!=null)return icon;
            }
            // A failed load stores null too, so a missing asset is looked up in Resources only
            // once.
            if(!assets.TryGetValue(name,out Texture2D texture))assets[name]=texture=Resources.Load<Texture2D>("Mooncraft/"+name);
            return texture;
        }
        internal static void Image(Rect rect,string name){var texture=Asset(name);if(texture!=null)GUI.DrawTexture(rect,texture,ScaleMode.ScaleToFit);}
        internal static void Card(Rect rect){var texture=Asset("card");if(texture!=null)GUI.DrawTexture(rect,texture);}
        /// <summary>
        /// Both tab styles are built on the first call and then reused; they differ only in fill
        /// and border color.
        /// </summary>
        internal static GUIStyle Tab(bool selected){normalTab??=new GUIStyle(Surface(DialogTheme.Raised,Line))
            {fontSize=12,padding=new RectOffset(6,6,4,4)};
            selectedTab??=new GUIStyle(Surface(ColorOf("#294251"),Gold)){fontSize=12,padding=new RectOffset(6,6,4,4)};return selected?selectedTab:normalTab;}
        internal static GUIStyle Surface(Color fill,Color border,int radius=8){
            // The key joins both RGBA hex strings and the radius, so opaque white on opaque black
            // at radius 8 gives "FFFFFFFF000000FF8".
            var key=ColorUtility.ToHtmlStringRGBA(fill)+ColorUtility.ToHtmlStringRGBA(border)+radius;
            if(surfaces.TryGetValue(key,out var cached))return cached;
            // The 16-pixel borders make the rounded texture scale as nine slices, so the corners
            // keep their size at any rect size.
            var style=new GUIStyle(GUI.skin.button){border=new RectOffset(16,16,16,16),padding=new RectOffset(10,10,6,6),
                margin=new RectOffset(),fontSize=14,wordWrap=true};
            style.normal.background=DialogTextures.Rounded(fill,border,radius);
            style.normal.textColor=Paper;
            // Hover lightens the fill 6% toward Paper and swaps the border to Gold; pressed reuses
            // the hover texture.
            style.hover.background=DialogTextures.Rounded(Color.Lerp(fill,Paper,0.06f),Gold,radius);
            style.active.background=style.hover.background;
            return surfaces[key]=style;
        }
        internal static void Box(Rect rect,Color fill,Color border,int radius=8)
        {
            var style=Surface(fill,border,radius);
            // The 16-pixel borders on both sides need at least 32 pixels, so smaller rects stretch
            // the plain texture instead.
            if(rect.width<32||rect.height<32){GUI.DrawTexture(rect,style.normal.background);return;}
            GUI.Box(rect,GUIContent.none,style);
        }
        /// <summary>
        /// Multiplying keeps any tint or alpha already set by the caller, and the old color is
        /// restored afterwards.
        /// </summary>
        internal static void Fill(Rect rect,Color color){var old=GUI.color;GUI.color*=color;GUI.DrawTexture(rect,Texture2D.whiteTexture);GUI.color=old;}
        internal static GUIStyle Label(int size=14,bool serif=false,bool bold=false,TextAnchor align=TextAnchor.UpperLeft)
        {
            var key=size+":"+serif+":"+bold+":"+align;
            if(labels.TryGetValue(key,out var cached))return cached;
            var style=new GUIStyle(serif?DialogTheme.Heading:DialogTheme.Body){fontSize=size,
                fontStyle=bold?FontStyle.Bold:FontStyle.Normal,alignment=align,padding=new RectOffset(),
                margin=new RectOffset(),wordWrap=true};
            style.normal.textColor=Paper;
            return labels[key]=style;
        }
        internal static void Text(Rect rect,string value,int size=14,Color? color=null,bool serif=false,
            bool bold=false,TextAnchor align=TextAnchor.UpperLeft){var style=Label(size,serif,bold,align);style.normal.textColor=color??Paper;GUI.Label(rect,value,style);}
        internal static bool Button(Rect rect,string text,bool allowed=true,bool primary=false)
        {
            // The AND keeps a control disabled when an outer scope has already disabled the GUI;
            // the old state is restored before returning.
            var wasEnabled=GUI.enabled;GUI.enabled&=allowed;
            // A disallowed primary button is drawn like a normal one, not in gold.
            var style=Surface(primary&&allowed?Gold:DialogTheme.Raised,
                primary&&allowed?Gold:Line);
            style.normal.textColor=primary&&allowed?Ink:Paper;
            var pressed=WorkshopControllerGui.Button(rect,text,style);
            GUI.enabled=wasEnabled;return pressed;
        }
        internal static void Center(Rect rect,string text,int size=13,Color? color=null,bool bold=false)
            =>Text(rect,text,size,color,false,bold,TextAnchor.UpperCenter);
    }
}
