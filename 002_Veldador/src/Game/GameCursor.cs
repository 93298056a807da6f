/*
 * Installs one persistent cursor object after the first scene load, loads seven cursor shapes
 * resampled to 80px, and picks which shape to show each frame. LateUpdate falls back to the arrow
 * when the world is not in play, the UI holds the pointer or a mouse button is down. Otherwise, at
 * most every 0.1 s of unscaled time, it asks CorpseLootMarker and then InteractionCursorTarget,
 * via a world raycast, for a cursor kind and hint text. Apply calls the platform only when the
 * kind changes. Focus changes and OnDisable reset that tracking. OnGUI draws the hint in a themed
 * box beside the pointer.
 */
using System;
using UnityEngine;
using UnityEngine.InputSystem;
using Unity.Profiling;
using Veldador.UI;
using Veldador.Prototype;
#region GameCursor
namespace Veldador.Game
{
    // Cursor textures are resampled once into 80px RGBA textures, keeping their alpha,
    // rather than leaving the platform to scale the authored images.
    public sealed class GameCursor : MonoBehaviour
    {
        /// <summary>
        /// Guards against installing a second host.
        /// </summary>
        private static GameCursor instance;
        /// <summary>
        /// Indexed by (int)InteractionCursorKind, so the order in Awake and in Hotspots must match
        /// the kind values.
        /// </summary>
        private readonly Texture2D[] textures = new Texture2D[7];
        /// <summary>
        /// -1 means nothing is applied, so the next Apply always reaches the platform.
        /// </summary>
        private int applied=-1;
        private const int CursorSize=80;
        /// <summary>
        /// Unscaled time before which no new hover probe runs.
        /// </summary>
        private float nextProbe;
        private string hint;
        private readonly GUIContent hintContent=new GUIContent();
        /// <summary>
        /// In 48px units; Apply scales them, e.g. (25,2) becomes (41.67,3.33) and rounds to (42,3).
        /// </summary>
        private static readonly Vector2[] Hotspots=
        {
            new Vector2(6,2),new Vector2(25,2),new Vector2(6,43),new Vector2(25,2),
            new Vector2(2,2),new Vector2(6,43),new Vector2(2,2)
        };
        private static readonly ProfilerMarker ProbeMarker=new ProfilerMarker("Veldador.Cursor.Probe");
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Install()
        {
            if (instance!=null) return;
            var host=new GameObject("Veldador cursor");
            // Survives scene loads, so one cursor serves the whole session.
            UnityEngine.Object.DontDestroyOnLoad(host);
            instance=host.AddComponent<GameCursor>();
        }

        private void Awake()
        {
            // talk and knife load twice on purpose, so slots 5 and 6 are separate textures that
            // can be dimmed without changing slots 2 and 4.
            var allShapes=new[]{"arrow","hand","talk","approach","knife","talk","knife"};
            for (int i=0;i<allShapes.Length;i++) textures[i]=LoadCursor(allShapes[i]);
            // An unavailable action reads as such even without hovering for the hint text.
            Dim(textures[3]);Dim(textures[5]);Dim(textures[6]);
            Apply(InteractionCursorKind.Arrow);
        }

        private static void Dim(Texture2D texture)
        {
            if (texture==null) return;
            var pixels=texture.GetPixels();
            for (int i=0;i<pixels.Length;i++)
            {
                var pixel=pixels[i];
                // Colour moves 65% toward a darkened gray and alpha drops to 85%, e.g. 1 becomes
                // 0.85.
                float gray=pixel.grayscale*0.7f;
                pixels[i]=new Color(Mathf.Lerp(pixel.r,gray,0.65f),Mathf.Lerp(pixel.g,gray,0.65f),
                    Mathf.Lerp(pixel.b,gray,0.65f),pixel.a*0.85f);
            }
            texture.SetPixels(pixels);
            // Uploaded without mipmaps.
            texture.Apply(false,false);
        }

        private static Texture2D LoadCursor(string name)
        {
            var source=Resources.Load<Texture2D>("Cursors/"+name);
            // A missing resource leaves a null slot; Apply then installs the platform default
            // cursor for that kind.
            if (source==null) return null;
            var cursor=new Texture2D(CursorSize,CursorSize,TextureFormat.RGBA32,false);
            cursor.name="Veldador cursor "+name;
            cursor.wrapMode=TextureWrapMode.Clamp;
            var sourcePixels=source.GetPixels();
            var pixels=new Color[CursorSize*CursorSize];
            for (int y=0;y<CursorSize;y++)
            {
                // Bilinear sampling with pixel-center mapping; for a 48px source, y=0 maps to
                // -0.2, clamped to 0, and y=79 maps to 47.2, clamped to 47.
                float sourceY=Mathf.Clamp((y+0.5f)*source.height/CursorSize-0.5f,0,source.height-1);
                // At the last row y1 clamps to y0, so nothing is read past the edge.
                int y0=Mathf.FloorToInt(sourceY),y1=Mathf.Min(y0+1,source.height-1);
                for (int x=0;x<CursorSize;x++)
                {
                    float sourceX=Mathf.Clamp((x+0.5f)*source.width/CursorSize-0.5f,0,source.width-1);
                    int x0=Mathf.FloorToInt(sourceX),x1=Mathf.Min(x0+1,source.width-1);
                    var top=Color.Lerp(sourcePixels[y0*source.width+x0],sourcePixels[y0*source.width+x1],sourceX-x0);
                    var bottom=Color.Lerp(sourcePixels[y1*source.width+x0],sourcePixels[y1*source.width+x1],sourceX-x0);
                    pixels[y*CursorSize+x]=Color.Lerp(top,bottom,sourceY-y0);
                }
            }
            cursor.SetPixels(pixels);
            // Kept readable so Dim can call GetPixels on it afterwards.
            cursor.Apply(false,false);
            return cursor;
        }

        private void LateUpdate()
        {
            using (GraphicsPathDiagnostics.Scope graphics=new GraphicsPathDiagnostics.Scope("LateUpdate/GameCursor"))
            {
            // Unfocused, hidden or locked: leave the cursor as it is.
            if (!Application.isFocused||!Cursor.visible||Cursor.lockState==CursorLockMode.Locked)return;
            var mouse=Mouse.current;var flow=GameFlow.Current;
            // Any of these means hovering should not suggest an action, so clear the hint and show
            // the arrow.
            if (mouse==null||flow==null||!flow.Entered||flow.player==null
                ||flow.cameraRig==null||flow.session==null||flow.session.Blocked
                ||flow.workshop==null||TownChat.Typing||GameFlow.BlocksWorld
                ||WildlifeCombat.KeeperDown
                ||flow.workshop.IsOpen||flow.workshop.PointerOverUi||DesktopSettings.IsOpen
                ||DesktopSettings.PointerOverButton||KeeperHud.ModalOpen||KeeperHud.PointerOverPanels
                ||WildlifeLootPreview.PointerOverUi
                ||KeeperTravelForm.BlocksInteraction||mouse.rightButton.isPressed||mouse.leftButton.isPressed
                ||GatheringApproach.CollectionActive(flow))
            {hint=null;Apply(InteractionCursorKind.Arrow);return;}
            var position=mouse.position.ReadValue();
            if (position.x<0||position.y<0||position.x>=Screen.width||position.y>=Screen.height)
            {hint=null;Apply(InteractionCursorKind.Arrow);return;}
            // Between probes the last cursor and hint stay as they are.
            if (Time.unscaledTime<nextProbe)return;nextProbe=Time.unscaledTime+0.1f;
            using (ProbeMarker.Auto())
            {
                // Corpse markers take priority and get top-down GUI coordinates, hence the flipped
                // y.
                if (CorpseLootMarker.TryCursor(new Vector2(position.x,Screen.height-position.y),flow,out var corpseShape,
                    out hint)) {Apply(corpseShape);return;}
                var camera=flow.cameraRig.GetComponent<Camera>();
                // Without a camera, Resolve receives a null hit.
                var hit=camera!=null?WorldPointerRaycast.First(camera.ScreenPointToRay(position)):null;
                Apply(InteractionCursorTarget.Resolve(hit,flow,out hint));
            }
            }
        }

        private void Apply(InteractionCursorKind kind)
        {
            int index=(int)kind;
            // Skips redundant platform calls.
            if (applied==index)return;
            // Hotspots and textures are defined at 48px; keep the same physical position.
            var hotspot=Hotspots[index]*(80f/48f);
            hotspot=new Vector2(Mathf.Round(hotspot.x),Mathf.Round(hotspot.y));
            // A null texture gets a zero hotspot, giving the default cursor.
            Cursor.SetCursor(textures[index],textures[index]!=null?hotspot:Vector2.zero,CursorMode.Auto);
            applied=index;
        }

        private void OnApplicationFocus(bool focused)
        {
            // Resetting applied and nextProbe makes the next Apply reinstall and the next
            // LateUpdate probe at once.
            hint=null;applied=-1;nextProbe=0;
            // Unity removes the runtime cursor while unfocused, then expects the application
            // to reinstall it after returning. Do this immediately: hover probes are paced and
            // would otherwise leave the game without a visible cursor for a moment.
            if (focused) Apply(InteractionCursorKind.Arrow);
            else Cursor.SetCursor(null,Vector2.zero,CursorMode.Auto);
        }

        private void OnGUI()
        {
            using (GraphicsPathDiagnostics.Scope graphics=GraphicsPathDiagnostics.Gui("GameCursor",Event.current))
            {
            // Draws only during repaint, and only while a hint exists.
            if (Event.current.type!=EventType.Repaint||string.IsNullOrEmpty(hint)
                ||!Application.isFocused||Mouse.current==null)return;
            using var style=DialogTheme.Use();var m=Mouse.current.position.ReadValue();
            hintContent.text=hint;var size=DialogTheme.Small.CalcSize(hintContent)+new Vector2(16,10);
            // A lower depth draws on top of other OnGUI output; the finally block restores the old
            // value even if drawing throws.
            int depth=GUI.depth;GUI.depth=-200;
            // 20px right of and 24px below the pointer, clamped on screen; Max(0, …) keeps the
            // range valid when the box is larger than the screen.
            var rect=new Rect(Mathf.Clamp(m.x+20,0,Mathf.Max(0,Screen.width-size.x)),
                Mathf.Clamp(Screen.height-m.y+24,0,Mathf.Max(0,Screen.height-size.y)),size.x,size.y);
            try{GUI.Box(rect,GUIContent.none,DialogTheme.Panel);
                GUI.Label(new Rect(rect.x+8,rect.y+5,size.x-16,size.y-10),hintContent,DialogTheme.Small);}
            finally{GUI.depth=depth;}
            }
        }

        private void OnDisable()
        {
            hint=null;applied=-1;
            // Hands the platform default cursor back while disabled.
            Cursor.SetCursor(null,Vector2.zero,CursorMode.Auto);
        }

        private void OnDestroy()
        {
            foreach (Texture2D texture in textures) if (texture!=null) Destroy(texture);
            // Clearing instance lets Install create a fresh host.
            if (instance==this) instance=null;
        }
    }
}
#endregion
