/*
 * Draws the local player's nameplate on each GUI repaint, when it is enabled and the player is in
 * play outside practice. The head-end bone is looked up again only when the visual changes. The
 * anchor is that bone, else 2.15 units above the root, else the mount's anchor while travelling.
 * Name, level and faction come from the session state.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Veldador.Game
{
    /// <summary>
    /// The resident's own pill, drawn directly above the rig.
    /// </summary>
    public sealed class OwnKeeperNameplate : MonoBehaviour
    {
        readonly KeeperNameplateRenderer label = new KeeperNameplateRenderer();
        GameFlow flow;
        Transform body;
        Transform headTop;
        KeeperTravelForm travel;

        void Awake()
        {
            flow = GetComponent<GameFlow>();
            travel = GetComponent<KeeperTravelForm>();
        }

        void OnGUI()
        {
            using var prior = GraphicsPathDiagnostics.Gui(nameof(OwnKeeperNameplate), Event.current);
            // Layout and input events are ignored so the plate is drawn once per repaint.
            if (Event.current.type != EventType.Repaint ||
                !NameplatePreferences.ShowOwnName ||
                flow == null || !flow.Entered || flow.Practice ||
                flow.player == null || flow.player.visual == null) return;
            // The character scene keeps its displayed outfit under `Visual`.
            if (body != flow.player.visual)
            {
                body = flow.player.visual;
                // May be null when no transform name ends in "_head_end"; the fallback anchor
                // below then applies.
                headTop = body.GetComponentsInChildren<Transform>(true).FirstOrDefault(
                    t => t.name.EndsWith("_head_end"));
            }
            var root = flow.player.transform;
            var anchor = headTop != null ? headTop.position :
                root.TransformPoint(Vector3.up * 2.15f);
            // Mounted only: the normal rig's own head-end is authoritative.
            if (travel != null && travel.TryNameplateAnchor(out var mounted)) anchor = mounted;
            var state = flow.session.State;
            var name = (string)state?["characterName"] ?? "";
            // An empty or whitespace-only character name is shown as "Keeper".
            if (string.IsNullOrWhiteSpace(name)) name = "Keeper";
            var faction = (string)(state?["keeperAllegiance"] as JObject)?["faction"];
            // A missing xp value counts as level 0.
            label.Draw(body.gameObject, root, anchor, name,
                KeeperProgress.Level((double?)state?["xp"] ?? 0), faction);
        }
    }
}
