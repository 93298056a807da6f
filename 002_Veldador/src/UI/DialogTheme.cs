/*
 * Builds one shared dialog skin and the named styles the other dialog code reads, then frames
 * dialogs with it. Ensure runs once, cloning the active GUI.skin and replacing its fonts, labels,
 * surfaces, buttons, fields, slider and scrollbars with rounded gold-accented textures. Use
 * returns a Scope that installs the skin and restores the previous GUI state when disposed.
 * BeginDialog and DrawFrame draw the shadow, frame and close button, and BeginDialog opens a
 * layout area that EndDialog closes.
 */
using UnityEngine;
namespace Veldador.UI
{
 /// <summary>Market Lantern theme: one rounded shape and spare gold accents, following the Veldador resource.</summary>
 public static class DialogTheme
 {
  public static readonly Color Base=Hex("10191e"),Raised=Hex("1a272d"),Border=Hex("405158"),Text=Hex("edeae1"),Muted=Text,Gold=Hex("d6b777");
  /// <summary>
  /// Both stay null until Ensure runs. shadow is a translucent black surface drawn behind every
  /// frame.
  /// </summary>
  static GUISkin skin;static GUIStyle shadow;
  /// <summary>
  /// Every style property is null until Use has run once. Code that reads them, such as
  /// DialogCheckbox reading Body, depends on that order.
  /// </summary>
  public static GUIStyle Title{get;private set;}public static GUIStyle Heading{get;private set;}public static GUIStyle Body{get;private set;}public static GUIStyle Small{get;private set;}public static GUIStyle Eyebrow{get;private set;}
  public static GUIStyle Panel{get;private set;}public static GUIStyle Card{get;private set;}public static GUIStyle Tile{get;private set;}public static GUIStyle SelectedTile{get;private set;}public static GUIStyle Tab{get;private set;}public static GUIStyle Primary{get;private set;}public static GUIStyle Close{get;private set;}
  readonly static GUIContent CloseLabel=new GUIContent("×","Close dialog");
  public static Scope Use(){Ensure();return new Scope(skin);}
  /// <summary>
  /// Fonts load from Resources with a fallback to the current skin font. skin.font has to be set
  /// before Label and Surface run, because both copy it.
  /// </summary>
  static void Ensure(){if(skin!=null)return;skin=Object.Instantiate(GUI.skin);skin.name="Veldador dialog theme";skin.hideFlags=HideFlags.HideAndDontSave;var body=Resources.Load<Font>("DialogTheme/Body");var title=Resources.Load<Font>("DialogTheme/Title");skin.font=body!=null?body:GUI.skin.font;
   // Title is cloned from Heading after Heading's font is set, so the two share the title font and
   // differ only in size.
   Body=Label(15,Muted);Small=Label(12,Muted);Small.alignment=TextAnchor.UpperCenter;Eyebrow=Label(11,Gold);Eyebrow.fontStyle=FontStyle.Bold;Heading=Label(22,Text);Heading.font=title;Title=new GUIStyle(Heading){fontSize=30};skin.label=new GUIStyle(Body);
   Panel=Surface(Base,Border,14);Panel.padding=new RectOffset(24,24,20,20);Card=Surface(Raised,Border,8);Card.padding=new RectOffset(18,18,16,16);Card.margin=new RectOffset(0,0,4,12);Tile=new GUIStyle(Card){fontSize=12,alignment=TextAnchor.UpperCenter,padding=new RectOffset(4,4,2,2)};SelectedTile=new GUIStyle(Tile);SelectedTile.normal.background=DialogTextures.Rounded(Raised,Gold,8);SelectedTile.normal.textColor=Gold;skin.box=new GUIStyle(Card);skin.box.alignment=TextAnchor.UpperCenter;shadow=Surface(new(0,0,0,.28f),Color.clear,14);
   // Button must fill skin.button before Tab, Primary, Close and the later toggle copy it, because
   // each starts from that style.
   skin.button=Button();Tab=new GUIStyle(skin.button){fontSize=13,wordWrap=true};Tab.padding=new RectOffset(10,10,8,8);Primary=new GUIStyle(skin.button);Primary.normal.background=DialogTextures.Rounded(Raised,Gold,6);Primary.normal.textColor=Gold;Close=new GUIStyle(skin.button){fontSize=20,fixedWidth=32,fixedHeight=32,padding=new RectOffset()};
   skin.textField=Surface(Base,Border,6);skin.textField.padding=new RectOffset(10,10,8,8);skin.textField.wordWrap=false;skin.textField.focused.background=DialogTextures.Rounded(Base,Gold,6);
   // Cloning the finished text field lets text areas keep its textures and padding and differ only
   // by wrapping.
   skin.textArea=new GUIStyle(skin.textField){wordWrap=true};
   skin.toggle=new GUIStyle(skin.button){alignment=TextAnchor.MiddleLeft};
   skin.horizontalSlider=Surface(Border,Border,3);skin.horizontalSlider.border=new RectOffset(3,3,3,3);skin.horizontalSlider.fixedHeight=6;skin.horizontalSlider.margin=new RectOffset(4,4,10,14);
   skin.horizontalSliderThumb=Surface(Gold,Gold,8);skin.horizontalSliderThumb.border=new RectOffset(8,8,8,8);skin.horizontalSliderThumb.fixedWidth=16;skin.horizontalSliderThumb.fixedHeight=16;skin.horizontalSliderThumb.overflow=new RectOffset(0,0,5,5);
   skin.verticalScrollbar=Surface(Base,Base,5);skin.verticalScrollbar.border=new RectOffset(4,4,4,4);skin.verticalScrollbar.fixedWidth=10;
   skin.verticalScrollbarThumb=Surface(Border,Border,5);skin.verticalScrollbarThumb.border=new RectOffset(4,4,4,4);skin.verticalScrollbarThumb.fixedWidth=10;skin.verticalScrollbarThumb.padding=new RectOffset(0,0,12,12);
   skin.verticalScrollbarUpButton=new GUIStyle{fixedWidth=10,fixedHeight=0};skin.verticalScrollbarDownButton=new GUIStyle{fixedWidth=10,fixedHeight=0};
   skin.horizontalScrollbar=new GUIStyle(skin.verticalScrollbar){fixedWidth=0,fixedHeight=10};skin.horizontalScrollbarThumb=new GUIStyle(skin.verticalScrollbarThumb){fixedWidth=0,fixedHeight=10};skin.horizontalScrollbarLeftButton=new GUIStyle{fixedWidth=0,fixedHeight=10};skin.horizontalScrollbarRightButton=new GUIStyle{fixedWidth=0,fixedHeight=10};
  }
  /// <summary>
  /// Labels start from the stock label style but take the theme font and wrap by default, with 3
  /// units of vertical padding.
  /// </summary>
  static GUIStyle Label(int size,Color color)=>new GUIStyle(GUI.skin.label){font=skin.font,fontSize=size,wordWrap=true,padding=new RectOffset(0,0,3,3),normal={textColor=color}};
  /// <summary>
  /// All eight states share one texture, so plain surfaces never change on hover or press. The
  /// 16-unit border nine-slices the 40-pixel texture so its rounded corners keep their size at any
  /// rect size.
  /// </summary>
  static GUIStyle Surface(Color fill,Color border,float radius)
  {
   var style=new GUIStyle{font=skin.font,fontSize=15,wordWrap=true,border=new RectOffset(16,16,16,16),margin=new RectOffset(3,3,3,3)};
   var texture=DialogTextures.Rounded(fill,border,radius);foreach(var state in new[]{style.normal,style.hover,style.active,style.focused,style.onNormal,style.onHover,style.onActive,style.onFocused}){state.background=texture;state.textColor=Text;}return style;
  }
  static GUIStyle Button()
  {
   // Normal state keeps the Raised fill. Hover and focus use a lighter fill with a gold rim, and
   // the on-states also turn text gold, so a toggled-on button, and any toggle copied from it,
   // reads as selected.
   var style=Surface(Raised,Border,6);style.padding=new RectOffset(14,14,10,10);style.alignment=TextAnchor.MiddleCenter;style.fontSize=14;var hover=DialogTextures.Rounded(Hex("263840"),Gold,6);var selected=DialogTextures.Rounded(Hex("263840"),Gold,6);style.hover.background=hover;style.focused.background=hover;style.active.background=selected;foreach(var state in new[]{style.onNormal,style.onHover,style.onActive,style.onFocused}){state.background=selected;state.textColor=Gold;}return style;
  }
  /// <summary>
  /// Dims the whole given area with 45% black, restoring GUI.color afterwards so later drawing is
  /// not tinted.
  /// </summary>
  public static void Backdrop(float width,float height)
  {
   var old=GUI.color;GUI.color=new(0,0,0,.45f);GUI.DrawTexture(new(0,0,width,height),Texture2D.whiteTexture);GUI.color=old;
  }
  public static bool DrawFrame(Rect rect,Rect ornament,Rect closeButton,bool canClose)
  {
   // The shadow is the frame rect shifted 3 right and 8 down.
   GUI.Box(new Rect(rect.x+3,rect.y+8,rect.width,rect.height),GUIContent.none,shadow);
#pragma warning disable CS0618
   PopupHeader.Frame(rect,true);
#pragma warning restore CS0618
   PopupHeader.Crest(rect);
   // Ands canClose into GUI.enabled and restores it afterwards, so the close button greys out only
   // when closing is blocked.
   bool enabled=GUI.enabled;GUI.enabled&=canClose;bool closePressed=GUI.Button(closeButton,CloseLabel,Close);GUI.enabled=enabled;return closePressed;
  }
  /// <summary>A rounded panel in the given fill, its rim gold when accented (such as while hovered).</summary>
  public static void DrawPanel(Rect rect,Color fill,bool accented){GUI.DrawTexture(rect,Texture2D.whiteTexture,ScaleMode.StretchToFill,true,0,fill,0,6);GUI.DrawTexture(rect,Texture2D.whiteTexture,ScaleMode.StretchToFill,true,0,accented?Gold:Border,1,6);}
  public static bool BeginDialog(Rect rect,string title,string eyebrow,bool canClose=true)
  {
   // The ornament is capped at 350 wide and leaves at least 110 of the dialog width free.
   float ornamentWidth=Mathf.Min(350,rect.width-110);
   bool closePressed=DrawFrame(rect,new Rect(rect.center.x-ornamentWidth/2,rect.y+16,ornamentWidth,44),new Rect(rect.xMax-48,rect.y+18,32,32),canClose);
   // Content is inset 24 on each side, 66 from the top and 24 from the bottom. The area stays open
   // until EndDialog.
   GUILayout.BeginArea(new Rect(rect.x+24,rect.y+66,rect.width-48,rect.height-90));
   if(!string.IsNullOrEmpty(eyebrow))GUILayout.Label(eyebrow.ToUpperInvariant(),Eyebrow);
   PopupHeader.LayoutTitle(title,Title);GUILayout.Space(12);return closePressed;
  }
  public static void EndDialog(){GUILayout.EndArea();}
  /// <summary>
  /// The stored colours are hex digits without "#", so it is prepended before parsing.
  /// </summary>
  static Color Hex(string value){ColorUtility.TryParseHtmlString("#"+value,out var color);return color;}
  /// <summary>
  /// Scope saves the skin, matrix, three tint colours and enabled flag, then resets the tints to
  /// white so caller tints do not alter the theme. Dispose restores all six, undoing changes made
  /// inside the block; use it in a using block.
  /// </summary>
  public readonly struct Scope:System.IDisposable{readonly GUISkin previous;readonly Matrix4x4 matrix;readonly Color color,background,content;readonly bool enabled;internal Scope(GUISkin theme){previous=GUI.skin;matrix=GUI.matrix;color=GUI.color;background=GUI.backgroundColor;content=GUI.contentColor;enabled=GUI.enabled;GUI.skin=theme;GUI.contentColor=GUI.backgroundColor=GUI.color=Color.white;}public void Dispose(){GUI.skin=previous;GUI.matrix=matrix;GUI.color=color;GUI.backgroundColor=background;GUI.contentColor=content;GUI.enabled=enabled;}}
 }
}
