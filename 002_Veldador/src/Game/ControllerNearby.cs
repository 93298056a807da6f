/*
 * Gives a gamepad player a single focused interaction target near them and uses it on demand. Each
 * frame, Tick checks that controller play is active and nothing blocks it. Scan then looks within
 * four units of the player for gather piles, home, quest and station targets, apparel displays,
 * wildlife and NPCs, and keeps the lowest-scoring one that is in view and not blocked by walls.
 * ReadyToUse and the `pending`/`releaseBy` pair decide when that focus is acted on. CycleEnemy
 * steps through attackable enemies in Id order. Initialize must run before Tick or Draw, and Draw
 * paints the prompt at `anchor`.
 */
using System;
using System.Collections.Generic;
using Veldador.Prototype;
using UnityEngine;

namespace Veldador.Game
{
    sealed class ControllerNearby
    {
        /// <summary>
        /// `pending` holds a gather pile the player pressed Interact on while still moving.
        /// `gathering` is the first TownGathering found above any pile, and it is reused for every
        /// pile after that.
        /// </summary>
        GameFlow flow; TownGathering gathering; GatherPile pending;
        /// <summary>
        /// Unscaled time after which `pending` is dropped. ReadyToUse sets it to 0.35 seconds after
        /// the press.
        /// </summary>
        float releaseBy;
        WildlifeCombat combat; NpcLoot npcLoot; NpcCombat npcCombat;
        /// <summary>
        /// True when the latest Scan chose a live actor that can be attacked, rather than something
        /// to use, loot or talk to.
        /// </summary>
        bool enemyCandidate;
        /// <summary>
        /// Overlap buffer shared by Scan and CycleEnemy. It doubles whenever a query fills it, and
        /// read slots are nulled so no colliders stay referenced.
        /// </summary>
        Collider[] hits = new Collider[128];
        readonly List<UnityEngine.Component> enemies = new List<UnityEngine.Component>();
        Camera camera;
        /// <summary>
        /// `selected` is the focus from the last Scan. `nextScan` throttles scanning. `anchor` is
        /// the world point where Draw places the prompt.
        /// </summary>
        UnityEngine.Component selected; float nextScan; Vector3 anchor;

        public void Initialize(GameFlow owner)
        {
            flow = owner;
            npcCombat = flow.GetComponent<NpcCombat>();
            combat = flow.GetComponent<WildlifeCombat>();
            npcLoot = flow.GetComponent<NpcLoot>();
            // With no camera rig, `camera` stays null: Draw then shows nothing and apparel
            // displays skip screen scoring.
            camera = flow.cameraRig != null ? flow.cameraRig.GetComponent<Camera>() : null;
        }

        public void Tick()
        {
            if (!ControllerInput.UsingController || !ControllerInput.Available ||
                ControllerInput.PointerMode || !flow.Entered || flow.Practice ||
                flow.session.Blocked || !flow.session.Ready || flow.player.InputBlocked ||
                WildlifeCombat.KeeperDown || KeeperTravelForm.BlocksInteraction ||
                GatheringApproach.CollectionActive(flow))
            {
                // Resetting `nextScan` to zero makes the first unblocked frame scan at once
                // instead of waiting out the throttle.
                selected = null; pending = null; nextScan = 0f; return;
            }
            bool pressed = ControllerInput.Pressed(ControllerAction.Interact);
            // Cycling takes precedence over an Interact press in the same frame.
            if (ControllerInput.CycleEnemyPressed)
            {
                CycleEnemy();
                selected = null; pending = null;
                return;
            }
            float now = Time.unscaledTime;
            // Holding cancel, jump or dive drops a held pile but keeps the current focus, and no
            // scan runs.
            if (ControllerInput.CancelHeld || ControllerInput.JumpHeld || ControllerInput.DiveHeld)
            {
                pending = null;
                return;
            }
            if (now > releaseBy) pending = null;
            bool moving = ControllerInput.Movement.sqrMagnitude > 0f;
            bool releasePending = pending != null && !moving;
            // Scans run at most every 0.1 seconds. A press, or a held pile once the player stops
            // moving, forces an immediate scan so that input is not lost to the throttle.
            if (now < nextScan && !pressed && !releasePending) return;
            nextScan = now + 0.10f;
            // Once a combat target exists, nearby focus is suppressed entirely.
            if (combat?.SelectedTarget != null || npcCombat?.RingTarget != null)
            {
                selected = null; pending = null;
                return;
            }
            // The focus from before this scan lets ReadyToUse ignore a press if the focus has just
            // moved to a different target.
            UnityEngine.Component previous = selected;
            Scan();
            // In combat stance, only enemy candidates keep focus.
            if (combat?.ShowingCombatStance == true && !enemyCandidate)
            {
                selected = null; pending = null;
                return;
            }
            if (!ReadyToUse(previous, selected, pressed, moving, now)) return;
            if (enemyCandidate)
            {
                SelectEnemy(selected);
                selected = null;
                return;
            }
            // Each Use helper returns false for types it does not handle, so the chain falls
            // through. Piles are checked first, then stations, homes, quests, apparel, wildlife
            // and NPCs.
            if (selected is GatherPile pile) pile.Collect();
            else if (ControllerStationTarget.Use(selected, flow)) { }
            else if (ControllerHomeTarget.Use(selected)) { }
            else if (ControllerQuestTarget.Use(selected)) { }
            else if (selected is ApparelDisplay display) display.Click();
            else if (selected is WildlifeActor wild) combat.Click(wild);
            else if (selected is NpcActor npc)
            {
                // A missing health entry gives null, and null <= 0 is false, so an NPC with no
                // combat state is talked to. Only an NPC with health of 0 or less is looted.
                if ((int?)npc.CombatState?["health"] <= 0) npcLoot.Open(npc);
                else flow.GetComponent<TownNpcs>().Talk(npc);
            }
            // Clearing the focus after use hides the prompt until the next scan picks something
            // again.
            selected = null;
        }

        /// <summary>
        /// Wildlife is clicked through WildlifeCombat. An NPC that is not already the ring target
        /// starts a fight, unless it belongs to the cinder-hollows scene or already has combat
        /// state; in those cases it is talked to instead.
        /// </summary>
        void SelectEnemy(UnityEngine.Component target)
        {
            if (target is WildlifeActor wild) combat.Click(wild);
            else if (target is NpcActor npc && npcCombat.RingTarget != npc)
            {
                if ((string)npc.Data["scene"] == "cinder-hollows" ||
                    npc.CombatState != null)
                    flow.GetComponent<TownNpcs>().Talk(npc);
                else
                    npcCombat.Begin(npc, false);
            }
        }

        /// <summary>
        /// The sort by Id keeps the cycle order stable between presses. With enemies [a, b, c], a
        /// current target of b selects c; no current target gives IndexOf -1, so index 0 selects a;
        /// and c wraps around to a.
        /// </summary>
        void CycleEnemy()
        {
            enemies.Clear();
            Vector3 origin = flow.player.transform.position;
            // The mask drops layer 2, Unity's Ignore Raycast layer, which the cooking models also
            // use.
            const int layers = ~(1 << 2);
            int count;
            // A full buffer means some overlaps may be missing, so the buffer doubles and the
            // query reruns until the count is below capacity.
            while ((count = Physics.OverlapSphereNonAlloc(origin, 4f, hits, layers,
                QueryTriggerInteraction.Collide)) == hits.Length)
                Array.Resize(ref hits, hits.Length * 2);
            for (int i = 0; i < count; i++)
            {
                Collider hit = hits[i]; hits[i] = null;
                if (!hit || !hit.gameObject.activeInHierarchy) continue;
                // When a collider has both actor types among its parents, wildlife wins.
                UnityEngine.Component target = hit.GetComponentInParent<WildlifeActor>();
                if (target == null) target = hit.GetComponentInParent<NpcActor>();
                // One actor can own several colliders, and the Contains check keeps it in the list
                // once.
                if (!CanTarget(target) || enemies.Contains(target)) continue;
                Vector3 position = target is WildlifeActor wildlife ?
                    wildlife.GroundPosition : target.transform.position;
                if (Vector3.Distance(origin, position) > 4f ||
                    Mathf.Abs(position.y - origin.y) > 2f) continue;
                // An enemy is kept when the line from chest height to just above it hits nothing,
                // or hits only the enemy's own hierarchy.
                if (!Physics.Linecast(
                    origin + Vector3.up * 1.1f, position + Vector3.up * 0.55f,
                    out RaycastHit wall, layers, QueryTriggerInteraction.Ignore) ||
                    wall.transform.IsChildOf(target.transform))
                    enemies.Add(target);
            }
            enemies.Sort(delegate(UnityEngine.Component a, UnityEngine.Component b)
            {
                // The cast relies on CanTarget, which admits only WildlifeActor and NpcActor.
                string left = a is WildlifeActor aw ? aw.Id : ((NpcActor)a).Id;
                string right = b is WildlifeActor bw ? bw.Id : ((NpcActor)b).Id;
                return string.CompareOrdinal(left, right);
            });
            // An NPC ring target takes precedence over the selected wildlife when choosing where
            // to continue the cycle.
            UnityEngine.Component current = npcCombat?.RingTarget as UnityEngine.Component;
            if (current == null) current = combat?.SelectedTarget;
            if (enemies.Count > 0) SelectEnemy(enemies[(enemies.IndexOf(current) + 1) % enemies.Count]);
            enemies.Clear();
        }

        /// <summary>
        /// Wildlife can be targeted when no NPC fight is engaged, it is alive and WildlifeCombat
        /// allows it. An NPC must not be escaping or dead and must have no combat phase. The
        /// current ring target counts only while fighting. Other NPCs must be in range and able to
        /// begin a fight. Cinder-hollows NPCs count only inside a dungeon when no work is running.
        /// NPCs with combat state count as targets. All remaining NPCs need combat enabled and an
        /// enabled encounter whose behavior is defensive.
        /// </summary>
        bool CanTarget(UnityEngine.Component target)
        {
            if (target == null || !target.gameObject.activeInHierarchy) return false;
            if (target is WildlifeActor wild)
                return !NpcCombat.Engaged && wild.Health > 0 && combat != null && combat.CanInteract(wild);
            if (target is NpcActor npc && npcCombat != null && !npc.Escaping &&
                !((int?)npc.CombatState?["health"] <= 0) && npc.CombatState?["phase"] == null)
            {
                if (npcCombat.RingTarget == npc) return npcCombat.IsFighting;
                if (!npcCombat.InRange(npc) || !npcCombat.CanBegin(npc, false)) return false;
                if ((string)npc.Data["scene"] == "cinder-hollows")
                    return flow.session.InDungeon && !flow.session.IsWorking;
                if (npc.CombatState != null) return true;
                return npc.CombatEnabled && (bool?)npc.Data["encounter"]?["enabled"] == true &&
                    (string)npc.Data["encounter"]["behavior"] == "defensive";
            }
            return false;
        }

        // A gather pile reached while moving is held briefly and collected once movement stops.
        internal bool ReadyToUse(UnityEngine.Component previous, UnityEngine.Component target, bool interact, bool moving, float now)
        {
            // A held pile is forgotten once the focus changes or the hold window expires.
            if (pending != target || now > releaseBy) pending = null;
            // Without a press, only a held pile can be used, and only after the player stops
            // moving. A press while moving on a pile holds it for 0.35 seconds; stopping within
            // that window makes the forced scan collect it.
            if (target == null || (!interact && (moving || pending == null))) return false;
            // A press never acts on a target other than the one the prompt was showing before this
            // scan.
            if (interact && previous != null && previous != target) return false;
            if (target is GatherPile && moving)
            {
                pending = target as GatherPile;
                releaseBy = now + 0.35f;
                return false;
            }
            pending = null;
            return true;
        }

        void Scan()
        {
            // Clearing first means a scan that finds nothing leaves no focus.
            selected = null;
            enemyCandidate = false;
            Vector3 origin = flow.player.transform.position;
            Vector3 forward = flow.player.visual != null ? flow.player.visual.forward : flow.player.transform.forward;
            const int layers = ~(1 << 2);
            int count;
            while ((count = Physics.OverlapSphereNonAlloc(origin, 4f, hits, layers,
                QueryTriggerInteraction.Collide)) == hits.Length)
                Array.Resize(ref hits, hits.Length * 2);
            float best = float.PositiveInfinity;
            for (int i = 0; i < count; i++)
            {
                Collider hit = hits[i];
                hits[i] = null;
                if (hit == null || !hit.gameObject.activeInHierarchy) continue;
                // The candidate point defaults to the collider's transform, and the resolvers
                // below replace it with their own.
                UnityEngine.Component candidate = null; Vector3 point = hit.transform.position; var enemy = false;
                GatherPile pile = hit.GetComponent<GatherPile>();
                if (pile != null && gathering == null) gathering = pile.GetComponentInParent<TownGathering>();
                // A pile is offered when its gathering accepts requests, no collection is in
                // flight for it and its availability time has passed.
                if (pile != null && gathering != null && gathering.CanRequestCollect &&
                    !pile.CollectionPending && gathering.Now >= pile.AvailableAt)
                {
                    // Piles dropped by players must also be within the gathering's interaction
                    // range.
                    if ((bool?)pile.Item?["playerDrop"] == true &&
                        !GatheringApproach.InRange(origin, point, gathering.InteractionRange))
                        continue;
                    candidate = pile;
                }
                else if (ControllerHomeTarget.Resolve(hit, flow, out UnityEngine.Component home, out Vector3 homePoint))
                { candidate = home; point = homePoint; }
                else if (ControllerQuestTarget.Resolve(hit, flow, out UnityEngine.Component quest, out Vector3 questPoint))
                { candidate = quest; point = questPoint; }
                else if (hit.GetComponentInParent<ApparelDisplay>() is ApparelDisplay apparel)
                {
                    if (!apparel.Nearby(origin)) continue;
                    candidate = apparel; point = apparel.Counter;
                }
                else if (ControllerStationTarget.Resolve(hit, flow, out UnityEngine.Component workshop, out Vector3 station))
                { candidate = workshop; point = station; }
                else
                {
                    WildlifeActor actor = hit.GetComponentInParent<WildlifeActor>();
                    NpcActor npc = hit.GetComponentInParent<NpcActor>();
                    if (actor == null && npc == null) continue;
                    candidate = actor != null ? (UnityEngine.Component)actor : npc;
                    // Here `enemy` means alive: wildlife needs health above 0, and an NPC only
                    // needs not to report health of 0 or less.
                    enemy = actor != null ? actor.Health > 0 : !((int?)npc.CombatState?["health"] <= 0);
                    if (enemy)
                    {
                        // A live actor that cannot be attacked is still offered as a talk target
                        // if its cursor resolves to Talk; otherwise it is skipped.
                        if (!CanTarget(candidate))
                        {
                            if (npc == null ||
                                InteractionCursorTarget.Resolve(hit, flow, out string hostileCursor) !=
                                InteractionCursorKind.Talk) continue;
                            enemy = false;
                        }
                    }
                    else if (CorpseLootMarker.CursorFor(actor, npc, flow, out string corpseCursor, false) !=
                        InteractionCursorKind.Hand) continue;
                    point = actor != null ? actor.GroundPosition : npc.transform.position;
                }
                if (candidate == null) continue;
                float score = Score(origin, forward, point);
                // Apparel displays must be on screen and are re-scored by distance from the screen
                // centre. For a viewport point of (0.75, 0.5), an aspect of 1.6 and a world score
                // of 2: 0.4 × 4 + 2 × 0.08 = 1.76.
                bool screen = candidate is ApparelDisplay;
                if (screen && camera != null && !float.IsPositiveInfinity(score))
                {
                    Vector3 viewport = camera.WorldToViewportPoint(point);
                    if (viewport.z <= 0f || viewport.x < 0f || viewport.x > 1f ||
                        viewport.y < 0f || viewport.y > 1f) continue;
                    score = new Vector2((viewport.x - 0.5f) * camera.aspect, viewport.y - 0.5f).magnitude * 4f + score * 0.08f;
                }
                // The strict comparison means a later candidate with an equal score does not
                // replace the earlier one.
                if (score >= best) continue;
                Vector3 aim = screen ? point : (point + Vector3.up * 0.55f);
                // A blocking hit is ignored when it lands on the candidate itself or on a quest
                // collider it owns.
                if (Physics.Linecast(origin + Vector3.up * 1.1f, aim, out RaycastHit wall, layers,
                    QueryTriggerInteraction.Ignore) && !wall.transform.IsChildOf(candidate.transform) &&
                    !ControllerQuestTarget.OwnsCollider(candidate, wall.collider)) continue;
                enemyCandidate = enemy;
                selected = candidate;
                best = score;
                anchor = aim;
            }
        }

        /// <summary>
        /// Returns infinity for targets more than 2 units above or below, more than 4 units away
        /// horizontally, or with alignment under 0.5. Otherwise it returns distance + (1 −
        /// alignment) × 2. A target 2 units straight ahead scores 2, and one 2 units away at
        /// alignment 0.5 scores 3. Within 0.15 units the target counts as fully aligned, which
        /// avoids dividing by a near-zero distance.
        /// </summary>
        internal static float Score(Vector3 origin, Vector3 forward, Vector3 target)
        {
            Vector3 offset = target - origin;
            if (Mathf.Abs(offset.y) > 2f) return float.PositiveInfinity;
            offset.y = 0f;
            float distance = offset.magnitude;
            if (distance > 4f) return float.PositiveInfinity;
            float alignment = distance < 0.15f ? 1f :
                Vector3.Dot(Vector3.ProjectOnPlane(forward, Vector3.up).normalized, offset / distance);
            if (alignment < 0.5f) return float.PositiveInfinity;
            return distance + (1f - alignment) * 2f;
        }

        public void Draw()
        {
            // Drawing happens only during Repaint and only when an interaction focus exists
            // outside combat stance.
            if (selected == null || combat?.ShowingCombatStance == true ||
                !selected.gameObject.activeInHierarchy ||
                ControllerInput.PointerMode || !ControllerInput.UsingController ||
                !ControllerInput.Available || camera == null ||
                Event.current.type != EventType.Repaint) return;
            Vector3 point = camera.WorldToScreenPoint(anchor);
            if (point.z <= camera.nearClipPlane) return;
            // The GUI matrix is reset so the rectangle is in raw screen pixels, then restored
            // afterwards for other GUI code.
            Matrix4x4 previous = GUI.matrix; GUI.matrix = Matrix4x4.identity;
            float size = Mathf.Clamp(48f * ActionBarInput.HudScale, 36f, 55f);
            // Screen-point y is measured from the bottom, while GUI rectangles start from the top.
            // The icon is therefore flipped, centred on the point and placed 8 pixels above it.
            var rect = new Rect(point.x - size / 2f, Screen.height - point.y - size - 8f, size, size);
            string label = ControllerPreferences.Label(ControllerAction.Interact);
            // The long stick-click labels are shortened to fit inside the small icon.
            if (label == "Left stick click") label = "LS";
            if (label == "Right stick click") label = "RS";
            HudArt.Icon(rect, "level-frame");
            HudArt.Text(rect, label, Mathf.RoundToInt(size * 0.45f), true, true);
            GUI.matrix = previous;
        }
    }
}
