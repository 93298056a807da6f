/*
 * Gates a quest passage on the player's quest progress and position. Every quarter second of
 * unscaled time, Update reads GameFlow.Current; once the player has entered, SetKeeperState
 * evaluates Allows against the session's quest catalog, caches the result per catalog instance,
 * and then decides whether the gate is open from where the player stands relative to the gate's
 * axes. With both hinges assigned, AdvanceSwing rotates the two leaves over time and toggles their
 * collider. Without hinges, the leaves object is simply shown or hidden. ResetGate closes
 * everything whenever no player is present or the component is disabled.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Veldador.Game
{
    // Bars the door until the quest's seal step is done. The leaves form a pair so entry walks naturally between them.
    [DisallowMultipleComponent, AddComponentMenu("Veldador/Quest Progress Gate")]
    public sealed class QuestProgressGate : MonoBehaviour
    {
        public string questId = "what-the-hollow-keeps";
        public string completedStep = "open-seal";

        [Tooltip("When set, entry also requires this current objective.")]
        public string activeStep;

        [Tooltip("The closed gate barrier. Keep pillars and lamps outside this object.")]
        public GameObject sealedLeaves;
        public Transform leftHinge, rightHinge;

        float checkAt;
        bool open, exiting, permitted;
        JObject checkedCatalog;
        BoxCollider barrier;
        Quaternion leftClosed, rightClosed;
        float swing;
        const float SwingSeconds = 0.85f;
        bool hinged;

        /// <summary>
        /// True only when a chain with the given id exists, its progress object is neither complete
        /// nor abandoned, its done list contains the step, and, if currentStep is non-empty, the
        /// chain's steps array holds an entry with that id. For example, done ["open-seal"] with
        /// complete false passes, but the same progress with complete true fails.
        /// </summary>
        public static bool Allows(JObject catalog, string quest, string step, string currentStep = null)
        {
            var chain = (catalog?["chains"] as JArray)?.OfType<JObject>().FirstOrDefault(c => (string)c["id"] == quest);
            var progress = chain?["progress"] as JObject;
            return progress != null && ((bool?)progress["complete"]) != true && ((bool?)progress["abandoned"]) != true &&
                   (progress["done"] as JArray)?.Values<string>().Contains(step) == true &&
                   (string.IsNullOrEmpty(currentStep) || ((chain?["steps"] as JArray)?.Any(s => (string)s["id"] == currentStep) ?? false));
        }

        void Awake()
        {
            // Both hinges are required for the swinging mode. The closed rotations captured next
            // are the baseline that every swing angle is applied on top of.
            hinged = leftHinge && rightHinge;
            if (!hinged) return;
            leftClosed = leftHinge.localRotation; rightClosed = rightHinge.localRotation;
            // This collider is the one AdvanceSwing enables and disables as the leaves turn.
            barrier = sealedLeaves.GetComponent<BoxCollider>();
        }

        void Update()
        {
            if (!sealedLeaves) return;
            // checkAt starts at 0, and OnDisable returns it to 0, so the first frame after
            // enabling checks immediately. Unscaled time keeps polling while the game is paused.
            if (Time.unscaledTime >= checkAt)
            {
                checkAt = Time.unscaledTime + 0.25f;
                var flow = GameFlow.Current;
                if (flow != null && flow.Entered && flow.player != null) SetKeeperState(flow.session.Quests, flow.player.transform.position);
                else ResetGate();
            }
            // Runs each frame only until swing reaches its target of 1 when open or 0 when closed.
            if (hinged && swing != (open ? 1f : 0f)) AdvanceSwing(Time.deltaTime);
        }

        void SetKeeperState(JObject catalog, Vector3 position)
        {
            // Permission is recomputed only when the session hands over a different catalog
            // object. Changes made inside the same object are not re-evaluated until ResetGate
            // clears the cache.
            if (!ReferenceEquals(checkedCatalog, catalog))
            {
                checkedCatalog = catalog;
                permitted = Allows(catalog, questId, completedStep, activeStep);
            }
            var offset = position - transform.position;
            // Signed distance along the gate's forward axis; positive values are on the far side
            // of the threshold.
            float forward = Vector3.Dot(offset, transform.forward);
            if (hinged)
            {
                // Once the gate is open, the detection box grows from 3 to 4 along the gate's
                // forward axis, so a player standing near the boundary does not make it flicker.
                // The box is also bounded to under 4 vertically and 3.6 sideways.
                float ahead = open ? 4f : 3f;
                bool inside = Mathf.Abs(forward) <= ahead && Mathf.Abs(offset.y) < 4f &&
                              Mathf.Abs(Vector3.Dot(offset, transform.right)) <= 3.6f;
                // Closed valves are solid. They open for an entitled quester and swing back behind anyone who was
                // already past the threshold rather than trapping them in the passage.
                open = inside && (permitted || forward > 0.25f || (open && forward >= -0.8f));
                return;
            }
            // Without hinges, exiting latches once the player is within 10 (squared 100) and more
            // than 0.5 past the threshold. It clears only below -1.5 or beyond 12 (squared 144);
            // between those bounds it keeps its last value.
            if (offset.sqrMagnitude < 100f && Mathf.Abs(offset.y) < 4f && forward > 0.5f) exiting = true;
            if (forward < -1.5f || offset.sqrMagnitude > 144f) exiting = false;
            bool next = permitted || exiting;
            // SetActive is called only when the state actually changes.
            if (open == next) return;
            open = next;
            sealedLeaves.SetActive(!open);
        }

        // A quarter turn each way, eased over a moment; the barrier follows the door so it is still solid while it moves.
        void AdvanceSwing(float seconds)
        {
            // A step of seconds / 0.85 makes a full swing take 0.85 seconds. SmoothStep eases the
            // 0–90° angle, so swing 0.5 gives 45°.
            swing = Mathf.MoveTowards(swing, open ? 1f : 0f, seconds / SwingSeconds);
            var parted = Mathf.SmoothStep(0, 90, swing);
            leftHinge.localRotation = leftClosed * Quaternion.AngleAxis(parted, Vector3.up);
            rightHinge.localRotation = rightClosed * Quaternion.AngleAxis(-parted, Vector3.up);
            // The collider is enabled only at swing exactly 0, meaning fully closed.
            if (barrier && barrier.enabled != (swing == 0f)) barrier.enabled = swing == 0f;
        }

        void ResetGate()
        {
            // Clearing the cached catalog forces Allows to run again the next time the player
            // enters.
            checkedCatalog = null;
            open = exiting = permitted = false;
            // A one-second step exceeds the 0.85-second swing, so this snaps the leaves fully shut
            // in a single call.
            if (hinged && swing != 0) AdvanceSwing(1f);
            if (sealedLeaves && !sealedLeaves.activeSelf) sealedLeaves.SetActive(true);
        }
        void OnDisable() { ResetGate(); checkAt = 0f; }
    }

    // One presented scene object.
    public sealed class QuestSceneReference : MonoBehaviour
    {
        public string questId, objectId;
        public GameObject sceneObject;
    }

    // Draws a quest's hunting area on the map: a dim fill with a brighter rim, plus an outer ring when tracked.
    static class QuestSearchAreas
    {
        internal static void Draw(Rect map, Camera camera, JObject chain, JObject step, bool tracked, bool rectangular,
                                   GatherMarkerRegionFilter regions)
        {
            // Drawing happens only on the Repaint pass, so the same ellipse is not drawn again for
            // layout or input events.
            if (Event.current.type != EventType.Repaint) return;
            var type = (string)step["type"];
            if (type != "hunt" && type != "wildlife-hunt") return;
            var zones = GameFlow.Current?.session.Wildlife?["zones"] as JArray;
            if (zones == null) return;
            foreach (JObject zone in zones)
            {
                // A hunt step matches zones whose questId is the chain's id; a wildlife-hunt step
                // matches the single zone named by the step's wildlife zoneId.
                if ((type == "hunt" ? (string)zone["questId"] != (string)chain["id"] : (string)zone["id"] != (string)step["wildlife"]?["zoneId"])) continue;
                var center = new Vector3(-(float)zone["x"], 0f, (float)zone["z"]);
                if (regions != null && !regions.IncludesQuest(center)) continue;
                var point = camera.WorldToViewportPoint(center);
                // Viewport y grows upward while GUI y grows downward, hence 1 - y.
                var center2d = map.position + new Vector2(point.x * map.width, (1f - point.y) * map.height);
                float radius = Mathf.Max(((float?)zone["radius"]) ?? 0f, ((float?)zone["roamRadius"]) ?? 0f);
                // orthographicSize is half the view height, so world units convert to pixels
                // through 2·size (times aspect for width). For example, radius 10, size 50 and map
                // height 500 give vertical = 10 / 100 * 500 = 50 px.
                float vertical = radius / (2f * camera.orthographicSize) * map.height;
                float horizontal = radius / (2f * camera.orthographicSize * camera.aspect) * map.width;
                if (horizontal <= 0 || vertical <= 0) continue;
                // The ellipse is filled one pixel row at a time. The 4 px margin covers the outer
                // ring, which is 3 px larger.
                for (float y = Mathf.Max(map.y, center2d.y - vertical - 4f); y < Mathf.Min(map.yMax, center2d.y + vertical + 4f); y++)
                {
                    float normal = (y - center2d.y) / vertical;
                    if (Mathf.Abs(normal) <= 1)
                    {
                        // Half-width of the ellipse at this row, from x = a·√(1 − (y/b)²).
                        float half = horizontal * Mathf.Sqrt(1 - normal * normal);
                        Span(map, y, center2d.x - half, center2d.x + half, rectangular, new Color(.475f, .776f, .682f, .18f));
                        Span(map, y, center2d.x - half, center2d.x - half + 1.5f, rectangular, new Color(.475f, .776f, .682f, .9f));
                        Span(map, y, center2d.x + half - 1.5f, center2d.x + half, rectangular, new Color(.475f, .776f, .682f, .9f));
                    }
                    if (!tracked) continue;
                    // The tracked ring is the same ellipse grown by 3 px on each axis, drawn as 1
                    // px edges.
                    float outerNormal = (y - center2d.y) / (vertical + 3);
                    if (Mathf.Abs(outerNormal) > 1) continue;
                    float outerHalf = (horizontal + 3) * Mathf.Sqrt(1 - outerNormal * outerNormal);
                    Span(map, y, center2d.x - outerHalf, center2d.x - outerHalf + 1f, rectangular, new Color(.475f, .776f, .682f, 1f));
                    Span(map, y, center2d.x + outerHalf - 1f, center2d.x + outerHalf, rectangular, new Color(.475f, .776f, .682f, 1f));
                }
            }
        }

        static void Span(Rect map, float y, float left, float right, bool rectangular, Color color)
        {
            float halfWidth = map.width / 2;
            // On a round map, each span is clipped to the inscribed ellipse. It is full width at
            // the center row and shrinks to zero at the top and bottom.
            if (!rectangular)
            {
                float normalY = (y - map.center.y) / (map.height / 2);
                halfWidth *= Mathf.Sqrt(Mathf.Max(0, 1 - normalY * normalY));
            }
            left = Mathf.Max(left, map.center.x - halfWidth);
            right = Mathf.Min(right, map.center.x + halfWidth);
            if (right > left) GUI.DrawTexture(new Rect(left, y, right - left, 1f), Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0, color, 0, 0);
        }
    }
}
