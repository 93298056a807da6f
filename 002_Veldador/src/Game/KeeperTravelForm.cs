/*
 * Manages the Keeper's account-unlocked travel form. Static properties read the current GameFlow
 * session state to decide which form is unlocked, whether it is active, and what speed,
 * interaction and combat rules follow. The component instance sends the "travel-form" command and
 * draws action-bar slot 7. Toggle vets a player request and calls Change, which awaits the session
 * command and then posts a mouse message. Every LateUpdate runs UpdateBoundary, picks the form
 * name to present, switches the camera rig when that name changes, and drives TravelFormVisual.
 * UpdateBoundary forces a return to human form inside town interiors or while swimming, and marks
 * that return in the static returning field.
 */
using System;
using System.Linq;
using Veldador.Prototype;
using Veldador.UI;
using Veldador.Workshop;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Veldador.Game
{
    /// <summary>A small second action-bar binding, respecting the player's view and visual limits.</summary>
    public sealed class KeeperTravelForm : MonoBehaviour
    {
        /// <summary>
        /// cameraForm remembers the last form name sent to the camera rig, so ChangeCameraForm runs
        /// only on a change. combat is the optional sibling KeeperCombatForm.
        /// </summary>
        GameFlow flow; TravelFormVisual presentation; string cameraForm; KeeperCombatForm combat;
        /// <summary>
        /// pending stops overlapping commands. entering stays true while an enter request is in
        /// flight, so UpdateBoundary keeps checking before Active flips. returnQueued marks a
        /// forced return. tested and inside cache the InBuilding answer.
        /// </summary>
        WorkshopSession subscribedSession; bool pending, entering, returnQueued, tested, inside;
        /// <summary>
        /// retryAt is the unscaled time before which automatic or combat-driven exits are not
        /// re-sent. It is set 2 seconds after every exit attempt.
        /// </summary>
        Vector3 lastTest; float retryAt; Scene testedScene; bool townScene;
        internal GameObject EyeLightModel { get { return presentation?.EyeLightModel; } }
        /// <summary>
        /// A single static slot shared by all instances. Only the instance that set it clears it.
        /// </summary>
        static KeeperTravelForm returning;
        /// <summary>True only while this exact forced return belongs to the current player.</summary>
        public static bool Returning { get {
            // Comparing against GameFlow.Current keeps a leftover instance from an earlier flow
            // from reporting a return.
            return returning != null && returning.flow == GameFlow.Current;
        } }
        /// <summary>
        /// Slot, town and account id seen at the last boundary check. A change to any of them
        /// resets the forced-return state.
        /// </summary>
        string boundarySlot, boundaryTown, boundaryAccount;
        /// <summary>
        /// Also drops the InBuilding cache, so the next check recomputes from scratch.
        /// </summary>
        void ClearBoundary()
        {
            // Guarded so that clearing this instance cannot cancel a forced return owned by
            // another instance.
            if (returning == this)
            {
                returning = null;
            }
            returnQueued = tested = inside = false;
            retryAt = 0f;
        }

        /// <summary>
        /// The result is recomputed only when the active scene or the player position changes. It
        /// is false in any scene not named VeldadorTown.
        /// </summary>
        bool InBuilding()
        {
            Vector3 position = flow.player.transform.position;
            Scene scene = SceneManager.GetActiveScene();
            // A new scene invalidates the cache and re-reads whether this is the town scene.
            if (!tested || testedScene != scene)
            {
                tested = false;
                testedScene = scene;
                townScene = scene.name == "VeldadorTown";
            }
            // Vector3.Equals is exact component equality, so any movement at all triggers a new
            // TravelInteriors lookup.
            if (!tested || !lastTest.Equals(position))
            {
                inside = townScene && TravelInteriors.Contains(position);
                tested = true;
                lastTest = position;
            }
            return inside;
        }

        /// <summary>Nameplates ignore the special on-screen foot, so use the real traversal point.</summary>
        public bool TryNameplateAnchor(out Vector3 point)
        {
            point = default;
            // Reports false after OnDisable has dropped the visual, or before Bind has created it.
            return presentation != null && presentation.TryNameplateAnchor(out point);
        }

        /// <summary>The account-bound transformation, or null when none is unlocked.</summary>
        public static string Unlock(JObject state)
        {
            // Mapping examples: lycan with nature human and transformation declined gives
            // direwolf; lycan with nature lycan and transformation completed gives wolf; lycan
            // with nature human and anything else gives null.
            JToken allegiance = state?["keeperAllegiance"];
            string faction = (string)allegiance?["faction"];
            if (faction != "vampire" && faction != "lycan")
            {
                return null;
            }
            // Humans who declined the change still get a non-animal form: cloak for vampires,
            // direwolf for lycans.
            if ((string)allegiance["nature"] == "human" && (string)allegiance["transformation"] == "declined")
            {
                return faction == "vampire" ? "cloak" : "direwolf";
            }
            // Otherwise the nature must match the faction and the transformation must be
            // completed.
            if ((string)allegiance["nature"] != faction || (string)allegiance["transformation"] != "completed")
            {
                return null;
            }
            return faction == "vampire" ? "bat" : "wolf";
        }

        /// <summary>
        /// Requires an entered, non-practice flow with a session whose state unlocks a form.
        /// </summary>
        public static bool Unlocked { get { return GameFlow.Current != null && GameFlow.Current.Entered
               && !GameFlow.Current.Practice && GameFlow.Current.session != null
               && Unlock(GameFlow.Current.session.State) != null; } }
        /// <summary>
        /// Active when the saved unityCombat.travelForm equals the unlocked form. The lycan combat
        /// form counts as active regardless of the saved value.
        /// </summary>
        public static bool Active { get { return Unlocked && ((string)GameFlow.Current.session.State
            ?["unityCombat"]?["travelForm"] == Unlock(GameFlow.Current.session.State) || KeeperCombatForm.Active); } }
        /// <summary>
        /// Forms that TravelFormVisual.IsAnimal accepts move at 1.5x, others at 1.35x. A forced
        /// return drops speed to 1x immediately, even while the session still reports the form
        /// active.
        /// </summary>
        public static float SpeedMultiplier { get { return Returning || !Active ? 1f
               : TravelFormVisual.IsAnimal(Unlock(GameFlow.Current.session.State)) ? 1.5f : 1.35f; } }
        /// <summary>
        /// Only active non-animal forms block interaction.
        /// </summary>
        public static bool BlocksInteraction { get { return Active && !TravelFormVisual.IsAnimal(Unlock(GameFlow.Current.session.State)); } }
        /// <summary>
        /// Returns true when the caller must abort; it posts the reason to the mouse message.
        /// </summary>
        public static bool RequireHuman()
        {
            if (!BlocksInteraction) { return false; }
            GameFlow.Current.workshop.mouse.message = "End travel before interacting.";
            return true;
        }
        /// <summary>
        /// Every active form except wolf has to be left before combat.
        /// </summary>
        public static bool CombatReturnRequired { get { return Active && Unlock(GameFlow.Current.session.State) != "wolf"; } }
        /// <summary>
        /// Returns true only when combat may start. Otherwise it requests an exit, paced by retryAt
        /// and skipped while the session is blocked, and returns false so the caller tries again
        /// later.
        /// </summary>
        public static bool PrepareCombat()
        {
            if (!CombatReturnRequired) { return true; }
            var form = GameFlow.Current.GetComponent<KeeperTravelForm>();
            if (form != null && Time.unscaledTime >= form.retryAt && !form.flow.session.Blocked) { form.Change(false); }
            return false;
        }

        void Awake() { Bind(); }
        void OnEnable() { Bind(); }
        /// <summary>
        /// Called from Awake, OnEnable and every entry point, and safe to repeat. Returns false
        /// until both the GameFlow component and its session exist.
        /// </summary>
        bool Bind()
        {
            if (flow == null) { flow = GetComponent<GameFlow>(); }
            WorkshopSession current = flow != null ? flow.session : null;
            // The flow's session object can be replaced. Moving the Changed subscription keeps
            // Refresh attached only to the live session.
            if (subscribedSession != current)
            {
                Unsubscribe();
                subscribedSession = current;
                if (subscribedSession != null) { subscribedSession.Changed += Refresh; }
            }
            if (flow == null || current == null) { return false; }
            // Recreated here after OnDisable nulls it.
            if (presentation == null) { presentation = new TravelFormVisual(); }
            if (!combat) { combat = GetComponent<KeeperCombatForm>(); }
            return true;
        }
        void Unsubscribe()
        {
            if (subscribedSession != null) { subscribedSession.Changed -= Refresh; }
            subscribedSession = null;
        }
        /// <summary>
        /// Any session change marks the body stale, so the next Present rebuilds it.
        /// </summary>
        void Refresh() { presentation?.InvalidateBody(); }

        /// <summary>
        /// direwolf reads Ride, cloak reads Glide, and every other form reads Form.
        /// </summary>
        string ButtonLabel { get { return Unlock(flow.session.State) == "direwolf" ? "Ride" : Unlock(flow.session.State) == "cloak" ? "Glide" : "Form"; } }

        public void Toggle()
        {
            // During bat traversal the player must land and use the Fly/Walk buttons instead.
            if (flow && flow.player && flow.player.Traversal?.Bat == true)
            {
                flow.workshop.mouse.message = "Land, then choose Fly or Walk.";
                return;
            }
            // Any busy, modal, typing or forced-return condition ignores the press without a
            // message.
            if (!Bind() || !Unlocked || pending || flow.session.IsWorking || flow.session.Blocked
                || WildlifeCombat.KeeperDown || KeeperHud.ModalOpen || flow.workshop.IsOpen
                || DesktopSettings.IsOpen || TownChat.Typing || returnQueued) { return; }
            // The direction comes from the current state, so a press while active is an exit
            // request.
            bool enter = !Active;
            // This check applies to both entering and leaving.
            if (combat && combat.AttackInProgress)
            {
                flow.workshop.mouse.message = "Finish the attack before changing form.";
                return;
            }
            // Wolf may enter mid-combat, matching CombatReturnRequired, which exempts it.
            if (enter && Unlock(flow.session.State) != "wolf" && (NpcCombat.Fighting || WildlifeCombat.ControllerCombatActive))
            {
                flow.workshop.mouse.message = "Finish combat before entering travel form.";
                return;
            }
            // Only non-animal forms are refused indoors, the same rule that triggers the forced
            // return in UpdateBoundary.
            if (enter && !TravelFormVisual.IsAnimal(Unlock(flow.session.State)) && InBuilding())
            {
                flow.workshop.mouse.message = "Step outside to use travel form.";
                return;
            }
            if (enter && (flow.player.IsSwimming || GatheringApproach.CollectionActive(flow)))
            {
                flow.workshop.mouse.message = "Finish swimming or gathering before changing form.";
                return;
            }
            if (enter)
            {
                // Entering cancels any gathering approach and map travel so they do not continue
                // in the new form.
                flow.GetComponent<GatheringApproach>()?.Stop();
                flow.player.GetComponent<TownMapTravel>()?.Cancel();
            }
            Change(enter);
        }
        /// <summary>
        /// Slot, town and account are captured before the await. If any of them differs afterwards,
        /// or the object was destroyed, the reply posts no message.
        /// </summary>
        async void Change(bool enter)
        {
            if (pending || flow.session.IsWorking) { return; }
            pending = true;
            entering = enter;
            WorkshopSession session = flow.session;
            string slot = session.SelectedSlot, town = session.SelectedTownId;
            string account = (string)session.Account?["id"];
            try
            {
                JObject result = await flow.session.Command(new JObject { ["command"] = "travel-form", ["active"] = enter }, "workshop-command");
                // this == null is Unity's destroyed-object check, since the component may be gone
                // when the await resumes.
                if (this == null || flow.session != session || session.SelectedSlot != slot
                    || session.SelectedTownId != town || (string)session.Account?["id"] != account) { return; }
                // A null result shows the session status. Otherwise Active is read after the
                // reply, so it reflects the updated state.
                flow.workshop.mouse.message = result == null ? flow.session.Status
                    : returnQueued ? (Active ? "Returning to human form at the entrance." : "Travel ended at the entrance.") : Active
                    ? "Travel active. Click " + ButtonLabel + " to end travel." : "Travel ended.";
            }
            finally
            {
                // Runs on stale replies too. Example: an exit sent at unscaled time 10 blocks
                // automatic exits until 12.
                pending = entering = false;
                if (!enter) { retryAt = Time.unscaledTime + 2f; }
            }
        }
        void LateUpdate()
        {
            using (GraphicsPathDiagnostics.Scope profile = new GraphicsPathDiagnostics.Scope("LateUpdate/KeeperTravelForm"))
            {
                // UpdateBoundary runs before the form is chosen, so a return queued this frame
                // already hides the form.
                if (!Bind() || flow.player == null) { return; }
                bool active = Active;
                UpdateBoundary(active);
                // Null while returning or while the Keeper is down, which presents the normal
                // body.
                string form = active && !returnQueued && !WildlifeCombat.KeeperDown ? Unlock(flow.session.State) : null;
                // Bat traversal overrides the unlocked form, and the lycan combat form overrides
                // both.
                if (flow.player.Traversal?.Bat == true && !WildlifeCombat.KeeperDown) { form = "bat"; }
                if (KeeperCombatForm.Active) { form = "lycan-combat"; }
                if (cameraForm != form)
                {
                    // A null form hands the rig null, leaving any special camera form.
                    flow.cameraRig?.ChangeCameraForm(form == null ? null : presentation);
                    cameraForm = form;
                }
                // While climbing, the full velocity drives animation, since ground velocity omits
                // vertical motion.
                presentation.Present(form, flow.player.transform, flow.player.visual,
                    flow.player.Traversal?.Climbing == true ? flow.player.Velocity.magnitude
                    : flow.player.GroundVelocity.magnitude, Time.deltaTime,
                    combat && combat.Striking, combat ? combat.StrikeSequence : 0, LycanCoats.Saved(flow.session.State),
                    flow.player.Traversal?.Climbing == true, flow.player.Traversal?.Choice == true);
            }
        }
        /// <summary>
        /// Handles forced returns. It also runs while an enter request is pending, so entering
        /// inside a building is caught as soon as Active flips.
        /// </summary>
        void UpdateBoundary(bool active)
        {
            // When travel is off, leftover boundary state is cleared once and then left alone.
            if (!active && !entering)
            {
                if (returnQueued || tested) { ClearBoundary(); }
                return;
            }
            WorkshopSession session = flow.session;
            string account = (string)session.Account?["id"];
            // Switching slot, town or account discards any forced return from the previous
            // context.
            if (boundarySlot != session.SelectedSlot || boundaryTown != session.SelectedTownId
                || boundaryAccount != account)
            {
                ClearBoundary();
                boundarySlot = session.SelectedSlot;
                boundaryTown = session.SelectedTownId;
                boundaryAccount = account;
            }
            // Set once per return. Setting the static slot makes Returning and the 1x speed apply
            // before the server answers.
            if (!returnQueued && !TravelFormVisual.IsAnimal(Unlock(session.State)) && InBuilding())
            {
                returnQueued = true;
                returning = this;
                flow.workshop.mouse.message = "Returning to human form at the entrance.";
            }
            // The exit is sent only when travel is active, the session is ready and idle, and
            // retryAt has passed. The 2-second spacing paces repeats if the form stays active.
            if (active && (returnQueued || flow.player.IsSwimming) && !session.Blocked && session.Ready
                && !pending && !session.IsWorking && Time.unscaledTime >= retryAt) { Change(false); }
        }

        /// <summary>
        /// Draws nothing while no form is unlocked. Otherwise it draws the Fly/Walk choice, the
        /// slot 7 frame, the icon, the label and the tooltip.
        /// </summary>
        public void Draw(float width, float height)
        {
            if (!Bind() || !Unlocked) { return; }
            DrawTraversalChoice(width, height);
            Rect cell = ActionBarLayout.Slot(width, height, 7);
            HudArt.Frame(cell, "action");
            // The gold fill marks active travel and is withheld during a forced return.
            if (Active && !returnQueued) { ActionCooldownVisual.DrawFill(cell, 1f, ActionCooldownVisual.Gold); }
            string form = Unlock(flow.session.State);
            // Wolf and direwolf use the wolven insignia; the vampire forms use the bat icon.
            string icon = form == "wolf" || form == "direwolf" ? "wolven-insignia" : "bat-form";
            HudArt.Icon(new Rect(cell.x + 4f, cell.y + 4f, cell.width - 8f, cell.height - 8f), icon);
            GUI.Label(new Rect(cell.x - 8f, cell.yMax + 1f, cell.width + 16f, 15f),
                returnQueued ? "Returning…" : pending ? "Wait…" : Active ? "End " + ButtonLabel : ButtonLabel,
                HudArt.Label(10, false, true));
            if (Active && !returnQueued) { HudPaint.Text(new Rect(cell.x, cell.y - 20f, cell.width, 18f), "Active", 11); }
            if (ActionBarTooltip.Hovered(cell))
            {
                // Maps the unlocked form to its display name; any other value falls through to
                // Cloak glide.
                string name = form == "bat" ? "Bat form" : form == "wolf" ? "Wolf form"
                    : form == "direwolf" ? "Direwolf ride" : "Cloak glide";
                ActionBarTooltip.Draw(cell, width, HudArt.Texture(icon), name,
                    Active ? "Return to Keeper form." : form == "wolf"
                        ? "Move at 1.5x speed. Jump toward a cliff to climb; jump again to release. Reduced fall damage."
                        : form == "bat" ? "Jump toward a wall to ascend as a bat. Falls become glides; land to choose Fly or Walk. Flight uses ascend/dive controls."
                        : "Enter travel form to move faster.");
            }
        }

        /// <summary>
        /// The Fly/Walk buttons sit above slot 7 and appear only while the traversal reports a
        /// pending choice.
        /// </summary>
        void DrawTraversalChoice(float width, float height)
        {
            KeeperTraversal traversal = flow.player ? flow.player.Traversal : null;
            if (traversal?.Choice != true) { return; }
            Rect slot = ActionBarLayout.Slot(width, height, 7), fly = new Rect(slot.x - 100f, slot.y - 64f, 94f, 34f),
                walk = new Rect(slot.x, slot.y - 64f, 94f, 34f);
            // GUI.enabled is saved and restored so the disabled state does not leak into later GUI
            // calls.
            bool wasEnabled = GUI.enabled;
            GUI.enabled = wasEnabled && !traversal.Pending && !KeeperHud.ModalOpen && !TownChat.Typing;
            if (GUI.Button(fly, "Fly", DialogTheme.Primary)) { traversal.Choose(true); }
            if (GUI.Button(walk, "Walk", DialogTheme.Primary)) { traversal.Choose(false); }
            GUI.enabled = wasEnabled;
            GUI.Label(new Rect(fly.x, fly.y - 22f, 200f, 20f), traversal.Pending ? "Confirming landing…" : "Choose how to travel",
                HudArt.Label(12, false, false));
        }
        /// <summary>
        /// Example: the hit rect runs from slot.x-100 to slot.x+94 and from slot.y-86 to slot.y-30.
        /// It covers both 94x34 buttons at slot.y-64 and the prompt label 22 units above them.
        /// </summary>
        internal bool ContainsTraversalChoice(Vector2 point, float width, float height)
        {
            if (flow?.player?.Traversal?.Choice != true) { return false; }
            Rect slot = ActionBarLayout.Slot(width, height, 7);
            return new Rect(slot.x - 100f, slot.y - 86f, 194f, 56f).Contains(point);
        }

        void OnDisable()
        {
            // Returns the camera to its normal form, clears the boundary, unsubscribes and
            // discards the visual. Bind rebuilds these on the next enable.
            if (flow && flow.cameraRig && cameraForm != null) { flow.cameraRig.ChangeCameraForm(null); }
            cameraForm = null;
            ClearBoundary();
            Unsubscribe();
            presentation?.Clear();
            presentation = null;
        }
        /// <summary>
        /// OnDestroy releases the subscription and the visual's objects without resetting the
        /// camera.
        /// </summary>
        void OnDestroy() { Unsubscribe(); presentation?.Clear(); }
    }
}
