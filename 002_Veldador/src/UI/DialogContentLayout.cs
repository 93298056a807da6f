/*
 * Sizes a dialog to its measured content and scrolls only the body once that content no longer
 * fits. Each frame Fit must run first, then Begin/End around the scrolling body and
 * BeginFixed/EndFixed around up to two fixed sections. The heights those calls record on Repaint
 * feed the next frame's Fit, so size changes take effect one frame late. contentHeight starts at a
 * guess of 180.
 */
using UnityEngine;
namespace Veldador.UI
{
    /// <summary>Keeps footer visible and scrolls body content if it exceeds maximum height</summary>
    public sealed class DialogContentLayout
    {
        public const float HeightFraction=2f/3f;
        public const float FrameHeight=112f;
        float contentHeight=180f,bodyWidth;
        bool scrolling;
        readonly float[] fixedHeights=new float[2];
        public Rect Fit(Rect rect,string title=null,bool useAvailableHeight=false)
        {
            float guiHeight=Screen.height/Mathf.Max(.01f,GUI.matrix.lossyScale.y);
            // Example: on a 900-unit-high GUI with rect.y 100, the default cap is min(600, 780) =
            // 600. Content of 180 plus frame 112 gives 292, so there is no scrolling.
            float max=useAvailableHeight?Mathf.Min(rect.height,guiHeight-rect.y-20):Mathf.Min(guiHeight*HeightFraction,guiHeight-rect.y-20);
            float frame=string.IsNullOrEmpty(title)?FrameHeight:Mathf.Max(FrameHeight,82+DialogTheme.Heading.CalcHeight(new GUIContent(title),rect.width-40)+DialogTheme.Heading.margin.vertical);
            float desired=contentHeight+frame+fixedHeights[0]+fixedHeights[1];
            rect.height=Mathf.Min(desired,max);
            scrolling=desired>max;bodyWidth=Mathf.Max(1,rect.width-40-(scrolling?18:0));return rect;
        }
        public void Begin(ref Vector2 scroll)
        {
            // Clearing the offset keeps a body that has shrunk from staying scrolled away from its
            // top.
            if(!scrolling)scroll=Vector2.zero;
            scroll=GUILayout.BeginScrollView(scroll,false,scrolling,GUIStyle.none,scrolling?GUI.skin.verticalScrollbar:GUIStyle.none);
            GUILayout.BeginVertical(GUILayout.Width(bodyWidth),GUILayout.ExpandHeight(false));
        }
        public void End()
        {
            GUILayout.EndVertical();
            if(Event.current.type==EventType.Repaint)contentHeight=Mathf.Ceil(GUILayoutUtility.GetLastRect().height);
            GUILayout.EndScrollView();
        }
        public void BeginFixed(){GUILayout.BeginVertical(GUILayout.ExpandHeight(false));}
        /// <summary>
        /// section indexes fixedHeights, so only 0 and 1 are valid.
        /// </summary>
        public void EndFixed(int section)
        {
            GUILayout.EndVertical();
            if(Event.current.type==EventType.Repaint)fixedHeights[section]=Mathf.Ceil(GUILayoutUtility.GetLastRect().height);
        }
    }
}
