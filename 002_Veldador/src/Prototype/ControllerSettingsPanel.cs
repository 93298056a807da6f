/*
 * Draws the controller section of the IMGUI settings screen with GUILayout and writes any edits
 * back to ControllerPreferences. It shows whether a controller is connected, fixed help text,
 * sliders for camera speed (60 to 300 °/s) and stick dead zone (5% to 40%), and a Y-invert toggle.
 * It then shows one rebindable row per action and a reset button.
 */
using UnityEngine;
using Veldador.UI;

namespace Veldador.Prototype
{
    public static class ControllerSettingsPanel
    {
        /// <summary>
        /// Row order must match the ControllerAction values 0 to 5, because the drawing loop casts
        /// each index straight to ControllerAction.
        /// </summary>
        private static readonly string[] Labels={"Jump / swim up / cursor click","Cancel","Attack","Guard","Quest tracker / combat form","Talk / gather / loot / target"};

        public static void Draw()
        {
            GUILayout.Space(18); GUILayout.Label("Xbox controller",DialogTheme.Heading);
            GUILayout.Label(ControllerInput.Connected?"Controller connected":"Connect an Xbox controller to use these controls.",DialogTheme.Small);
            GUILayout.Label(
                "Left stick: move (gentle = walk, full = run). Right stick: camera.\n" +
                "View: cursor mode. In menus: right stick moves cursor; left stick scrolls.\n" +
                "X: quest tracker outside combat; Combat Form in combat. LB: inventory. RB: Travel Form outside combat, cycle enemies in combat, dive while swimming. Menu: Settings.\n" +
                "Quest windows: D-pad up/down selects, left/right switches list/actions, A activates, B goes back.\n" +
                "Face a nearby item, NPC or enemy to see its controller prompt.",
                DialogTheme.Small);
            // The slider starts from the stored preference each frame, so the value it returns is
            // the user's edit for this frame, if there is one.
            float sensitivity=GUILayout.HorizontalSlider(ControllerPreferences.Sensitivity,60f,300f);
            GUILayout.Label("Controller camera speed: "+sensitivity.ToString("F0")+"°/s",DialogTheme.Small);
            float deadZone=GUILayout.HorizontalSlider(ControllerPreferences.DeadZone,.05f,.4f);
            // "P0" prints the fraction as a whole percentage, so .15 shows as 15%.
            GUILayout.Label("Stick dead zone: "+deadZone.ToString("P0"),DialogTheme.Small);
            bool invert=GUILayout.Toggle(ControllerPreferences.InvertY,"Invert controller camera Y");
            // Configure is called only when a value actually changed, so frames with no edit write
            // nothing. Approximately keeps float noise from counting as a change.
            if(!Mathf.Approximately(sensitivity,ControllerPreferences.Sensitivity)||!Mathf.Approximately(deadZone,ControllerPreferences.DeadZone)||invert!=ControllerPreferences.InvertY)ControllerPreferences.Configure(sensitivity,deadZone,invert);

            for(int i=0;i<Labels.Length;i++)
            {
                GUILayout.BeginHorizontal(); GUILayout.Label(Labels[i],DialogTheme.Body);
                // The button caption is the action's current binding, and clicking it calls Cycle
                // for that action.
                if(GUILayout.Button(ControllerPreferences.Label((ControllerAction)i),DialogTheme.Tab,GUILayout.Width(160))) ControllerPreferences.Cycle((ControllerAction)i);
                GUILayout.EndHorizontal();
            }
            GUILayout.Label("Default controls: Y gathers, loots or targets. Press A to collect inspected loot or B to close. In combat, RT (R2) uses your knife action and LT (L2) uses Guard.\nClick a binding to cycle buttons. Conflicts swap. View, Menu, LB, RB and D-pad stay fixed.",DialogTheme.Small);
            if(GUILayout.Button("Reset controller controls",DialogTheme.Tab)) ControllerPreferences.Reset();
        }
    }
}
