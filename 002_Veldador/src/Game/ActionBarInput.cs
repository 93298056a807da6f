/*
 * Turns mouse, keyboard and gamepad input into action bar slot activations, and lays out, paints
 * and labels the bar. ActionBarInput's event handlers and the controller bar feed a small queue,
 * and the caller drains one slot per Read call. Enable must run first. Read rebuilds key and
 * gamepad actions whenever preferences change, and Dispose tears everything down so Enable can run
 * again. Slot rectangles come from ActionBarLayout, whose columns shift when the parasol slot is
 * shown; the static DrawerOpen flag is shared by input and layout. Tooltip cards are recorded
 * while hovering and painted later in one pass, cooldowns draw as fills and countdowns, and
 * ActorSpawnFailures tracks per-id retry backoff.
 */
using System;
using System.Collections.Generic;
using Veldador.Prototype;
using Veldador.UI;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;

namespace Veldador.Game
{
    internal sealed class ActionBarInput : IDisposable
    {
        /// <summary>
        /// Controller-side action bar; Read polls it with Queue as its callback, so its activations
        /// share the keyboard and mouse queue.
        /// </summary>
        private readonly ControllerActionBar controller = new ControllerActionBar();

        internal void DrawController(float width, float height)
        {
            controller.Draw(width, height);
        }

        /// <summary>
        /// Slot index under the current mouse press, or -1 when there is none; Poll sets it on
        /// press and clears it on release, slide-off or scale change, and a right or middle click
        /// also clears it.
        /// </summary>
        private int pressed = -1;
        /// <summary>
        /// HudScale recorded at press time; a different scale at release cancels the press because
        /// the slot rectangles have moved.
        /// </summary>
        private float pressedScale;
        /// <summary>
        /// Pending slot activations, drained one per Read; Queue keeps it free of duplicates and
        /// below ten entries.
        /// </summary>
        private readonly Queue<int> queued = new Queue<int>();
        /// <summary>
        /// Keyboard actions and the keys they were built for, one pair per bar binding;
        /// RefreshBindings rebuilds an entry only when its preferred key differs from the stored
        /// one.
        /// </summary>
        private readonly InputAction[] keys = new InputAction[8];
        private readonly Key[] bindings = new Key[8];
        /// <summary>
        /// Re-evaluated on every Queue, Pointer and Read call, so a change in permission takes
        /// effect at once.
        /// </summary>
        private Func<bool> canUse;
        /// <summary>
        /// Decides whether the gamepad attack button queues KnifeSlot or BufferedPlainStrike.
        /// </summary>
        private Func<bool> gemmedKnife;
        private InputAction attack;
        /// <summary>
        /// Button the current attack action was built for, compared with the preference to detect a
        /// rebinding.
        /// </summary>
        private GamepadButton attackBinding;
        // A press selects a slot; only release over the same slot activates it.
        private InputAction click;
        private InputAction pointer;
        /// <summary>
        /// Pressing either extra mouse button cancels a pending left-button press.
        /// </summary>
        private InputAction right;
        private InputAction middle;
        internal const int KnifeSlot = 5;
        /// <summary>
        /// Queued by the gamepad attack button when no gemmed knife is available; it is above every
        /// slot index the layout uses.
        /// </summary>
        internal const int BufferedPlainStrike = 100;
        /// <summary>
        /// Whether the food drawer is expanded; static so ActionBarLayout can move the food tabs
        /// and reveal the spicy slots without a reference to an input instance.
        /// </summary>
        internal static bool DrawerOpen { get; private set; }

        internal static void SetDrawer(bool open)
        {
            DrawerOpen = open;
        }

        /// <summary>
        /// Largest GUI scale at which a 1100 by 700 logical layout fits, capped at 1.15; at
        /// 1280x720, 1280/1100 is about 1.164 and 720/700 about 1.029, so the scale is 1.029.
        /// </summary>
        internal static float HudScale
        {
            get
            {
                return Mathf.Min(1.15f, Screen.width / 1100f, Screen.height / 700f);
            }
        }

        /// <summary>
        /// Builds the mouse actions once; a second call before Dispose returns at once and keeps
        /// the first callbacks.
        /// </summary>
        internal void Enable(Func<bool> allowed, Func<bool> hasKnifeAbility)
        {
            if (click != null) return;
            canUse = allowed; gemmedKnife = hasKnifeAbility;
            click = new InputAction("Action bar left click", InputActionType.Button, "<Mouse>/leftButton");
            pointer = new InputAction("Action bar pointer", InputActionType.Value, "<Mouse>/position");
            right = new InputAction("Cancel action bar right chord", InputActionType.Button, "<Mouse>/rightButton");
            middle = new InputAction("Cancel action bar middle chord", InputActionType.Button, "<Mouse>/middleButton");
            // Input System supplies both endpoints; release attempts activation.
            click.performed += ctx => Pointer(ctx.control?.device as Mouse, true, true, false);
            click.canceled += ctx => Pointer(ctx.control?.device as Mouse, false, false, true);
            // Motion matters only while a press is pending, where Poll cancels the press once the
            // pointer leaves the pressed slot.
            pointer.performed += ctx => { if (pressed >= 0) Pointer(ctx.control?.device as Mouse, false, true, false); };
            right.performed += _ => pressed = -1;
            middle.performed += _ => pressed = -1;
            // Bindings are built immediately so keys work before the first Read.
            click.Enable(); pointer.Enable(); right.Enable(); middle.Enable(); RefreshBindings();
        }

        /// <summary>
        /// Runs on every Read, rebuilding the gamepad action only when a gamepad is connected and
        /// the preferred attack button changed, and each key action only when its preferred key
        /// changed. Old actions are disposed before replacement so their handlers stop queueing.
        /// </summary>
        private void RefreshBindings()
        {
            Gamepad gamepad = Gamepad.current;
            GamepadButton desired = ControllerPreferences.Get(ControllerAction.Attack);
            if (gamepad != null && (attack == null || desired != attackBinding))
            {
                if (attack != null) attack.Dispose();
                attackBinding = desired;
                // The binding path uses the control name from the current gamepad; the press
                // interaction fires at a quarter of full travel, so an analog trigger counts once
                // lightly pulled.
                attack = new InputAction("Controller knife", InputActionType.Button, "<Gamepad>/" + gamepad[desired].name, "press(pressPoint=0.25)");
                attack.performed += ctx =>
                {
                    // Ignores presses from a gamepad that is no longer current, and presses while
                    // controller input is unavailable or in pointer mode.
                    if (ctx.control.device != Gamepad.current || !ControllerInput.Available || ControllerInput.PointerMode) return;
                    // Only NPC fights or wildlife controller combat let the attack button queue
                    // anything; Queue still applies canUse.
                    if (!NpcCombat.Fighting && !WildlifeCombat.ControllerCombatActive) return;
                    Queue(gemmedKnife.Invoke() ? KnifeSlot : BufferedPlainStrike);
                };
                attack.Enable();
            }
            Keyboard keyboard = Keyboard.current;
            if (keyboard == null) return;
            for (int i = 0; i < keys.Length; i++)
            {
                // Picks each key's binding: keys 0 to 2 are Food1 onward, 3 is Gems, 4 is
                // Accessories, and 5 to 7 are Upgrades onward, so key 6 is Upgrades + 1.
                int binding = i < 3 ? i + (int)HudBinding.Food1 : i == 3 ? (int)HudBinding.Gems : i == 4 ? (int)HudBinding.Accessories : (int)HudBinding.Upgrades + i - 5;
                HudBinding slot = (HudBinding)binding;
                Key key = ActionPreferences.Get(slot);
                if (keys[i] != null && bindings[i] == key) continue;
                if (keys[i] != null) keys[i].Dispose();
                bindings[i] = key;
                // Picks each key's bar slot: a food key uses its position in DisplayOrder plus 2,
                // so one listed first queues slot 2; key 3 queues 5, key 4 queues 6, and key 5
                // queues FirstSpicy plus the position of 3 in SpicyDisplayOrder.
                int index = i < 3 ? Array.IndexOf(FoodPresentation.DisplayOrder, i) + 2 :
                    i == 3 ? 5 : i == 4 ? 6 : ActionBarLayout.FirstSpicy + Array.IndexOf(FoodPresentation.SpicyDisplayOrder, i - 2);
                keys[i] = new InputAction("Action bar " + slot, InputActionType.Button, "<Keyboard>/" + keyboard[key].name);
                // index is a fresh local in each iteration, so each handler captures its own slot.
                keys[i].performed += _ => Queue(index);
                keys[i].Enable();
            }
        }

        /// <summary>
        /// Rejects activations when the bar may not be used, when the slot is already waiting, or
        /// once ten are pending, so the backlog never exceeds ten.
        /// </summary>
        private void Queue(int slot)
        {
            if (canUse?.Invoke() == true && !queued.Contains(slot) && queued.Count < 10) queued.Enqueue(slot);
        }

        private void Pointer(Mouse mouse, bool down, bool held, bool up)
        {
            if (mouse == null) return;
            // Mouse position counts from the bottom left while GUI rectangles count from the top
            // left, so y is flipped; on a 1080-pixel screen, 1000 becomes 80.
            Vector2 position = mouse.position.ReadValue(); position.y = Screen.height - position.y;
            float scale = HudScale;
            // A press is allowed only when the bar is usable, no right or middle button is held,
            // and the pointer is not over chat or home-restoration UI; width and height are
            // divided by scale so Poll works in the HUD's logical space.
            int index = Poll(position, down, held, up,
                canUse?.Invoke() == true && !mouse.rightButton.isPressed && !mouse.middleButton.isPressed &&
                    !TownChat.PointerOverUi && !HomeRestoration.PointerOverUi, scale, Screen.width / scale, Screen.height / scale);
            if (index >= 0) Queue(index);
        }

        /// <summary>
        /// Advances keyboard and controller activations, clears pending input
        /// when the bar may not be used, and returns one queued slot or -1.
        /// </summary>
        internal int Read()
        {
            RefreshBindings();
            if (Keyboard.current?.escapeKey.wasPressedThisFrame == true) SetDrawer(false);
            // The controller bar gets the permission flag and Queue as its callback; Queue also
            // checks canUse itself.
            controller.Poll(Queue, canUse?.Invoke() ?? false);
            // A disallowed frame drops the press, the drawer and every pending slot, so nothing
            // queued earlier fires when the bar becomes usable again.
            if (canUse?.Invoke() != true)
            {
                SetDrawer(false);
                pressed = -1; queued.Clear(); return -1;
            }
            // At most one activation per call; the rest wait for later calls in order of arrival.
            return queued.Count > 0 ? queued.Dequeue() : -1;
        }

        public void Dispose()
        {
            // Returns to the state before Enable by dropping callbacks, queue and actions and
            // nulling their fields, so Enable's guard lets a later call rebuild everything; the
            // bindings array keeps old keys, but a null keys entry forces a rebuild anyway.
            SetDrawer(false);
            controller.Reset();
            if (attack != null) attack.Dispose();
            attack = null; gemmedKnife = null; canUse = null; pressed = -1; queued.Clear();
            if (click != null) click.Dispose();
            if (pointer != null) pointer.Dispose();
            if (right != null) right.Dispose();
            if (middle != null) middle.Dispose();
            click = null; pointer = null; right = null; middle = null;
            for (int i = 0; i < keys.Length; i++) { if (keys[i] != null) keys[i].Dispose(); keys[i] = null; }
        }

        /// <summary>
        /// Food entries are numbered from zero and offset by 2 to reach layout indices.
        /// </summary>
        internal static Rect FoodSlot(float width, float height, int index) { return ActionBarLayout.Slot(width, height, index + 2); }
        /// <summary>
        /// Routes bar indices to rectangles. Gems, Parasol, CombatForm, Parish, the food tabs, the
        /// spicy slots and indices 0 to 6 go straight to the layout. Index 7 is the map slot at the
        /// right end, 9 reuses layout position 7, and 8 or any other index gives Rect.zero, which
        /// contains no point.
        /// </summary>
        internal static Rect Slot(float width, float height, int index)
        {
            if (index == ActionBarLayout.Gems || index == ActionBarLayout.Parasol || index == ActionBarLayout.CombatForm || index == ActionBarLayout.Parish)
                return ActionBarLayout.Slot(width, height, index);
            if (index == 9) return ActionBarLayout.Slot(width, height, 7);
            return index >= ActionBarLayout.FirstFoodTab && index <= ActionBarLayout.LastFoodTab ? ActionBarLayout.Slot(width, height, index) :
                index >= ActionBarLayout.FirstSpicy && index <= ActionBarLayout.LastSpicy ? ActionBarLayout.Slot(width, height, index)
                : index < 7 ? ActionBarLayout.Slot(width, height, index)
                : index == 7 ? ActionBarLayout.MapSlot(width, height) : Rect.zero;
        }

        /// <summary>
        /// Scale-independent affordance state machine. A press can become a
        /// movement without executing; only release before exit can activate.
        /// </summary>
        internal int Poll(Vector2 pixels, bool down, bool held, bool up, bool allowed, float scale, float width, float height)
        {
            // Pixels are divided by scale so hit tests happen in layout units; at scale 1.15 a
            // pixel at 575 maps to 500.
            Vector2 point = pixels / scale;
            // Disallowed input or a nonpositive scale cancels any press.
            if (!allowed || scale <= 0f) { pressed = -1; return -1; }
            if (down)
            {
                pressed = -1;
                // Hit-tests the bottom row: indices 0 to 8, or 0 to 9 once the travel form is
                // unlocked, always skipping 8. Later tests override earlier ones, so the tabs and
                // spicy slots checked last win where areas overlap.
                for (int i = 0; i < (KeeperTravelForm.Unlocked ? ActionBarLayout.Gems : 9); i++) if (i != 8 && Slot(width, height, i).Contains(point)) pressed = i;
                if (Slot(width, height, ActionBarLayout.Parish).Contains(point)) pressed = ActionBarLayout.Parish;
                if (KeeperHud.ShowParasol && Slot(width, height, ActionBarLayout.Parasol).Contains(point)) pressed = ActionBarLayout.Parasol;
                for (int i = ActionBarLayout.FirstSpicy; i <= ActionBarLayout.LastFoodTab; i++) if (Slot(width, height, i).Contains(point)) pressed = i;
                // A press outside every slot and outside the open drawer closes the drawer.
                if (DrawerOpen && pressed < 0 && !ActionBarLayout.FoodDrawer(width, height).Contains(point)) SetDrawer(false);
                pressedScale = scale;
            }
            if (pressed < 0) return -1;
            // The press survives only while the pointer stays on the same slot at the same scale.
            if (!Slot(width, height, pressed).Contains(point) || !Mathf.Approximately(scale, pressedScale)) { pressed = -1; return -1; }
            if (up) { int index = pressed; pressed = -1; return index; }
            // A motion event with the button no longer held drops the press without activating.
            if (!held) pressed = -1;
            return -1;
        }
    }

    internal static class ActionBarLayout
    {
        /// <summary>
        /// Slots are 52 units wide with an 8-unit gap, so columns are 60 apart.
        /// </summary>
        private const float Size = 52f, Gap = 8f, Step = Size + Gap;
        /// <summary>
        /// Slot indices shared with ActionBarInput; the food-tab range and the spicy range each
        /// cover three indices drawn above slots 2 to 4.
        /// </summary>
        internal const int Parish = 19, Gems = 10, Parasol = 11,
            FirstFoodTab = 16, LastFoodTab = 18, FirstSpicy = 13, LastSpicy = 15, CombatForm = 12;
        /// <summary>
        /// Rebuilt only when the town minute differs from clockMinute, so the string is not rebuilt
        /// on every frame.
        /// </summary>
        static string clockText;

        /// <summary>
        /// Bottom-row column count: 9, or 10 once the travel form is unlocked, plus one while the
        /// parasol shows.
        /// </summary>
        static int Count => (KeeperTravelForm.Unlocked ? Gems : 9) + (KeeperHud.ShowParasol ? 1 : 0);
        /// <summary>
        /// With 9 columns the row spans 8 * 60 + 52 = 532 units.
        /// </summary>
        internal static float TotalWidth { get { return (Count - 1) * Step + Size; } }
        internal static Rect Slot(float width, float height, int index)
        {
            if (index >= FirstFoodTab && index <= LastFoodTab)
            { Rect r = Slot(width, height, index - FirstFoodTab + 2); r.y -= ActionBarInput.DrawerOpen ? 84 : 32; r.height = 24f; return r; }
            if (index >= FirstSpicy && index <= LastSpicy)
            { Rect r = Slot(width, height, index - FirstSpicy + 2); if (!ActionBarInput.DrawerOpen) return Rect.zero; r.y -= 56f; return r; }
            int column = Column(index, KeeperHud.ShowParasol, false);
            // The row is centred horizontally, 76 units above the bottom edge; a slot without a
            // column gets Rect.zero.
            return column < 0 ? Rect.zero : new Rect((width - TotalWidth) / 2f + column * Step, height - 76f, Size, Size);
        }

        /// <summary>
        /// Gives an index's bottom-row column, or -1 for Gems, CombatForm and a hidden parasol;
        /// combat is not read. Parish takes column 2, or 3 with the parasol in column 1. Other
        /// slots shift past them: without the parasol, index 2 goes 3, 4, then back to 3; with it,
        /// 3, 4, 5, then 4.
        /// </summary>
        internal static int Column(int index, bool parasol, bool combat)
        {
            int column = index == Gems ? 2 : index >= 2 ? index + 1 : index;
            if (index == CombatForm || index == Gems)
                return -1;
            if (index == Parasol)
            {
                if (!parasol) return -1;
                column = 1;
            }
            else if (parasol && column > 0)
                column++;
            if (index == Parish)
                return parasol ? 3 : 2;
            if (column >= (parasol ? 3 : 2)) column++;
            return column <= (parasol ? 4 : 3) ? column : column - 1;
        }

        /// <summary>
        /// Right-most column, aligned with the last slot of the row.
        /// </summary>
        internal static Rect MapSlot(float width, float height)
        { return new Rect((width + TotalWidth) / 2f - Size, height - 76f, Size, Size); }

        /// <summary>
        /// Drawer panel anchored to slot 2's top-left, reaching 108 units up and 188 across.
        /// </summary>
        internal static Rect FoodDrawer(float width, float height)
        { Rect anchor = Slot(width, height, 2); return new Rect(anchor.x - 8f, anchor.y - 108f, 188f, 106f); }

        /// <summary>
        /// Whole bar area with a 32-unit margin on each side; its top is 112 units above the bottom
        /// edge, or 188 while the drawer is open.
        /// </summary>
        internal static Rect Bounds(float width, float height)
        {
            float y = height - (ActionBarInput.DrawerOpen ? 188 : 112);
            return new Rect((width - TotalWidth) / 2f - 32f, y, TotalWidth + 64f, ActionBarInput.DrawerOpen ? 185 : 109);
        }

        internal static void DrawTray(float width, float height)
        {
            Rect first = Slot(width, height, 0);
            TownClock.Snapshot now = TownClock.At(TownClock.Now);
            // clockMinute starts at -1, so the first call always builds the label.
            if (clockMinute != now.MinuteOfDay) { clockMinute = now.MinuteOfDay; clockText = now.PlayerLabel + " · " + now.Phase; }
            Rect tray = new Rect(first.x - 20f, first.y - 9f, TotalWidth + 40f, 74f);
            OrnamentalDialogFrame.Draw(tray, true);
            // One bevelled square per column, stepped from slot 0 by the column stride rather than
            // placed through Column.
            for (int i = 0; i < Count; i++)
            {
                Rect bevel = new Rect(first.x + i * Step - 1f, first.y - 1f, Size + 2f, Size + 2f);
                GUI.DrawTexture(bevel, Texture2D.whiteTexture, ScaleMode.StretchToFill, false, 0f, DialogTheme.Border, 0f, 3f);
                Rect interior = new Rect(bevel.x + 1f, bevel.y + 1f, Size, Size);
                GUI.DrawTexture(interior, Texture2D.whiteTexture, ScaleMode.StretchToFill, false, 0f, DialogTheme.Base, 0f, 2f);
            }
            // The clock plaque sits above the right end of the tray.
            Rect strip = new Rect(first.x + TotalWidth - 128f, tray.y - 19f, 124f, 22f);
            HudArt.Frame(strip, "plaque");
            HudPaint.Text(strip, clockText, 12, true, false);
            DrawCrest(tray.x - 10f, first.center.y, "vampire");
            DrawCrest(tray.xMax + 10f, first.center.y, "lycan");
        }

        private static void DrawCrest(float x, float y, string faction)
        {
            Rect ring = new Rect(x - 26f, y - 26f, Size, Size);
            string badgeId = HudLevelBadge.DrawFrame(ring, faction, true);
            // The icon covers 90 percent of the 52-unit ring, about 46.8 units, centred on the
            // same point.
            float inset = ring.width * 0.9f;
            HudArt.Icon(new Rect(x - inset / 2f, y - inset / 2f, inset, inset), badgeId);
        }

        static int clockMinute = -1;
    }

    // Description card shown above a hovered action bar slot.
    internal static class ActionBarTooltip
    {
        /// <summary>
        /// Cached styles; the fields below hold state recorded by Draw and consumed by Paint, and a
        /// null headingText means no card is pending.
        /// </summary>
        static GUIStyle title, body;
        static Rect anchor;
        static float screenWidth;
        static Texture2D portrait;
        static string headingText, description, gemstone;

        internal static void Clear() { headingText = null; }
        /// <summary>
        /// True only during Repaint, so hover checks never fire in layout or input passes.
        /// </summary>
        internal static bool Hovered(Rect slot)
        { return Event.current.type == EventType.Repaint && slot.Contains(Event.current.mousePosition); }

        internal static void Utility(Rect slot, float viewport, string icon, string name, string detail)
        { if (Hovered(slot)) Draw(slot, viewport, HudArt.Texture(icon), name, detail); }

        /// <summary>
        /// Records the card instead of painting it, so a later Paint can draw it after the rest of
        /// the HUD; the last call before Paint wins.
        /// </summary>
        internal static void Draw(Rect slot, float viewport, Texture2D icon, string name, string detail, string gem = null)
        { anchor = slot; screenWidth = viewport; portrait = icon; headingText = name; description = detail; gemstone = gem; }

        /// <summary>
        /// Paints the pending card on a Repaint event and clears it, so the slot must be hovered
        /// again before the next repaint for the card to stay.
        /// </summary>
        internal static void Paint()
        {
            if (headingText == null || Event.current.type != EventType.Repaint) return;
            PaintCard(anchor, screenWidth, portrait, headingText, description, gemstone); Clear();
        }

        static void PaintCard(Rect slot, float viewport, Texture2D icon, string name, string detail, string gem)
        {
            if (title == null) title = HudArt.Label(20, true, true, TextAnchor.MiddleLeft);
            if (body == null) body = new GUIStyle(DialogTheme.Body) { fontSize = 15, wordWrap = true, padding = new RectOffset() };
            // At most 325 wide, keeping 8 units clear on each side of a narrow viewport.
            float w = Mathf.Min(325f, viewport - 16f);
            GUIContent content = new GUIContent(detail);
            // 78 units cover the header and divider; the body is measured at the card width minus
            // 32 and is never shorter than two lines.
            float h = 78f + Mathf.Max(body.lineHeight * 2f, body.CalcHeight(content, w - 32f));
            // Centred horizontally and 14 units above the slot, but never closer than 6 to the top
            // edge.
            Rect card = new Rect((viewport - w) * 0.5f, Mathf.Max(6f, slot.y - h - 14f), w, h);
            GearCard.Frame(card, DialogTheme.Base, DialogTheme.Gold, 8);
            GearCard.Frame(new Rect(card.x + 3f, card.y + 3f, w - 6f, h - 6f), DialogTheme.Base, DialogTheme.Border, 6);
            Rect badge = new Rect(card.x + 14f, card.y + 10f, 44f, 44f);
            GearCard.Frame(badge, DialogTheme.Raised, DialogTheme.Border, 5);
            if (icon) GUI.DrawTexture(new Rect(badge.x + 3f, badge.y + 3f, 38f, 38f), icon, ScaleMode.ScaleToFit);
            float titleX = badge.xMax + 10f;
            GUIContent label = new GUIContent(name);
            // The title takes its natural width, capped so 14 units of margin remain, or 58 when a
            // gem icon follows it.
            float titleW = Mathf.Min(title.CalcSize(label).x + 2f, card.xMax - titleX - (gem == null ? 14 : 58));
            GUI.Label(new Rect(titleX, badge.y, titleW, 44f), label, title);
            if (gem != null)
            {
                Texture2D gemstone = Veldador.Workshop.MoonshardVisuals.Icon(gem);
                if (gemstone) GUI.DrawTexture(new Rect(titleX + titleW + 8f, badge.y + 3f, 38f, 38f), gemstone, ScaleMode.ScaleToFit);
            }
            GUI.DrawTexture(new Rect(card.x + 15f, card.y + 60f, w - 30f, 1f), Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0f, DialogTheme.Border, 0f, 0f);
            GUI.Label(new Rect(card.x + 16f, card.y + 66f, w - 32f, h - 72f), content, body);
        }
    }

    internal static class ActionCooldownVisual
    {
        internal static readonly Color Gold = new Color(.84f, .72f, .47f);
        static GUIStyle countdownText, countdownShadow;

        /// <summary>
        /// Fills the slot from the bottom up in proportion to fraction, clamped to 0..1, and draws
        /// nothing at 0. On a 52-unit slot the inset area is 44 high, so 0.25 fills the bottom 11.
        /// </summary>
        internal static void DrawFill(Rect slot, float fraction, Color color)
        {
            fraction = Mathf.Clamp01(fraction);
            if (fraction <= 0f || Event.current.type != EventType.Repaint) return;
            Rect r = new Rect(slot.x + 4f, slot.y + 4f, slot.width - 8f, slot.height - 8f);
            bool oldEnabled = GUI.enabled;
            Color oldColor = GUI.color;
            // GUI.enabled is forced on so a disabled slot does not grey the overlay; both GUI
            // settings are restored after drawing.
            GUI.enabled = true; color.a = 0.38f; GUI.color = color;
            Texture2D white = Workshop.MooncraftTheme.Surface(Color.white, Color.white, 7).normal.background;
            // Texture coordinates cut the texture to the same fraction, so the fill is cropped
            // rather than squashed.
            GUI.DrawTextureWithTexCoords(new Rect(r.x, r.yMax - r.height * fraction, r.width, r.height * fraction), white, new Rect(0f, 0f, 1f, fraction), true);
            GUI.color = oldColor; GUI.enabled = oldEnabled;
        }

        /// <summary>
        /// Shows whole seconds rounded up, so 2.1 reads 3, and nothing is drawn once remaining
        /// reaches 0.
        /// </summary>
        internal static void DrawCountdown(Rect slot, double remaining)
        {
            if (remaining <= 0d || Event.current.type != EventType.Repaint) return;
            if (countdownText == null)
            {
                countdownText = new GUIStyle(HudArt.Label(20, false, true, TextAnchor.MiddleCenter)) { normal = { textColor = Color.white } };
                countdownShadow = new GUIStyle(countdownText) { normal = { textColor = Color.black } };
            }
            bool oldEnabled = GUI.enabled; Color oldColor = GUI.color;
            GUI.enabled = true; GUI.color = Color.white;
            string seconds = Math.Ceiling(remaining).ToString();
            // A black copy one unit down and right is drawn first as a shadow behind the white
            // text.
            GUI.Label(new Rect(slot.x + 1, slot.y + 1, slot.width, slot.height), seconds, countdownShadow);
            GUI.Label(slot, seconds, countdownText);
            GUI.color = oldColor; GUI.enabled = oldEnabled;
        }
    }

    /// <summary>
    /// Exponential-backoff memory for optional world actors. A failed load must
    /// not become a per-frame request, yet recovery should not wait for a
    /// scene restart.
    /// </summary>
    public sealed class ActorSpawnFailures
    {
        /// <summary>
        /// retryAt is the earliest time for the next attempt; delay is the backoff that produced it
        /// and seeds the next doubling.
        /// </summary>
        struct Failure { public float retryAt, delay; }
        readonly Dictionary<string, Failure> failed = new Dictionary<string, Failure>();

        /// <summary>False only while a prior failure for <paramref name="id"/> is
        /// inside its exponential-backoff retry-at window.</summary>
        public bool CanAttempt(string id, float now)
        {
            Failure state;
            return !failed.TryGetValue(id, out state) || now >= state.retryAt;
        }

        /// <summary>Records a failed load and returns true only on the first one,
        /// so the caller can log exactly once; the delay doubles up to 60 seconds
        /// on each subsequent failure.</summary>
        public bool Failed(string id, float now)
        {
            Failure state;
            bool first = !failed.TryGetValue(id, out state);
            // Successive failures wait 5, 10, 20, 40, then 60 seconds, and stay at 60.
            float delay = first ? 5f : Math.Min(60f, state.delay * 2f);
            failed[id] = new Failure { retryAt = now + delay, delay = delay };
            return first;
        }

        /// <summary>Clears retry state for an id whose load now succeeds.</summary>
        public void Succeeded(string id)
        {
            failed.Remove(id);
        }

        /// <summary>Forgets all retry state.</summary>
        public void Clear()
        {
            failed.Clear();
        }
    }
}
