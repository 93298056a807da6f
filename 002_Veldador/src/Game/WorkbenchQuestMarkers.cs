/*
 * Draws an on-screen marker over the workbench or storage station named by the steps of the
 * tracked quest chain. OnGUI walks the steps of that chain during Repaint and resolves each step's
 * station to a world point through Position. It keeps only steps that Marker accepts and that lie
 * within 35 units of the player, then projects each point to the screen and draws a framed glyph
 * with distance and tooltip. The bench list is static and shared by all instances. It is rescanned
 * at most once per second, and Awake resets it.
 */
using System.Linq;
using Veldador.UI;
using Veldador.Workshop;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Veldador.Game {
    /// <summary>Points at the bench or storage needed by the tracked quest step.</summary>
    internal sealed class WorkbenchQuestMarkers : MonoBehaviour {
        static WorkshopTarget[] benches=new WorkshopTarget[0];
        static float nextScan;
        GameFlow flow;
        void Awake() {
            flow=GetComponent<GameFlow>();
            benches=new WorkshopTarget[0];
            nextScan=0;
        }
        /// <summary>
        /// Offers and locked steps never point at a station. Other steps use their guidanceStation,
        /// or an empty string when there is none.
        /// </summary>
        internal static string Station(NpcQuestEntries.Entry entry)=>entry.Offer||entry.Locked?"":(string)entry.Step?["guidanceStation"]??"";
        internal static bool Position(string station,out Vector3 point) {
            point=Vector3.zero;
            if(string.IsNullOrEmpty(station)) return false;
            if(Time.unscaledTime>=nextScan) {
                benches=FindObjectsByType<WorkshopTarget>(FindObjectsSortMode.None)
                    .Where(b=>b.doorway==null).ToArray();
                nextScan=Time.unscaledTime+1;
            }
            // The null check also skips benches destroyed since the last scan. The first active
            // bench with a matching station wins.
            var bench=benches.FirstOrDefault(b=>b!=null&&b.isActiveAndEnabled&&b.station==station);
            if(bench==null) return false;
            if(WorkshopRequestMarkers.Top(bench.GetComponentsInChildren<Renderer>(),out point))
                return true;
            // When the renderer top cannot be found, the marker falls back to a point 1.5 units
            // above the bench origin.
            point=bench.transform.position+Vector3.up*1.5f;
            return true;
        }
        internal static QuestMarkerStyle.Marker Marker(NpcQuestEntries.Entry entry,string tracked) {
            var marker=QuestMarkerStyle.World(entry,tracked);
            // Steps from chains other than the tracked one get no marker, and tracked ones are
            // given the ◇ symbol.
            if(marker==null||(string)entry.Chain["id"]!=tracked) return null;
            marker.Symbol="◇";
            return marker;
        }
        void OnGUI() {
            using var _=GraphicsPathDiagnostics.Gui("WorkbenchQuestMarkers",Event.current);
            GUI.depth=20;
            // Drawing happens only on Repaint, and only once the player has entered, outside
            // practice, with a ready session and a main camera.
            if(Event.current.type!=EventType.Repaint||flow==null||
                !flow.Entered||flow.Practice||!flow.session.Ready||
                Camera.main==null) return;
            string tracked=KeeperHud.TrackedQuestId;
            foreach(JObject chain in flow.session.Quests["chains"] as JArray??new JArray()) {
                if((string)chain["id"]!=tracked) continue;
                foreach(var raw in chain["steps"] as JArray??new JArray()) {
                    var entry=new NpcQuestEntries.Entry { Chain=chain,Step=(JObject)raw };
                    if(!Position(Station(entry),out var world)) continue;
                    var marker=Marker(entry,tracked);
                    if(marker==null||Vector3.Distance(world,flow.player.transform.position)>35) continue;
                    var screen=Camera.main.WorldToScreenPoint(world);
                    // Points behind the camera project with z at or below zero and are skipped.
                    if(screen.z<=0) continue;
                    var oldMatrix=GUI.matrix;
                    GUI.matrix=Matrix4x4.identity;
                    using(DialogTheme.Use()) {
                        // GUI y grows downward, so the screen y is flipped. The 60 by 60 box is
                        // centred horizontally on the point, with its bottom edge on it.
                        var box=new Rect(screen.x-30,Screen.height-screen.y-60,60,60);
                        var oldColor=GUI.color;
                        GUI.color=Color.white;
                        HudArt.Frame(box,"level");
                        GUI.color=oldColor;
                        QuestMarkerGlyph.Draw(box,marker.Symbol,marker.Color,HudArt.Label(46,false,true,TextAnchor.MiddleCenter));
                        QuestMarkerDistance.Draw(box,marker,world);
                        if(!KeeperHud.PointerOverUi) QuestMarkerStyle.Tooltip(box,marker.Tooltip);
                    }
                    GUI.matrix=oldMatrix;
                }
            }
        }
    }
}
