// Unity stand-in: the IMGUI frame for the player host (GuiHost) and the per-call GUI state behind GUI and GUILayout (GuiState).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine.InputSystem;

namespace UnityEngine
{
    internal static class GuiHost
    {
        internal sealed class Item
        {
            public string Kind { get; internal set; }
            public string Text { get; internal set; }
            public Rect Rect { get; internal set; }
            public bool Enabled { get; internal set; }
            public string Value { get; internal set; }
            public int FieldNumber { get; internal set; }
            internal bool Selected, Hidden;
            // The OnGUI that drew it.
            internal GuiOwner Owner;
            // Where a click lands: the middle of the visible part, in screen pixels from the top left.
            internal Vector2 Point;
            // The innermost scroll view around the item, for items scrolled out of view.
            internal ScrollState Scroll;
            internal Rect ScrollClip;
            internal float ScaleY = 1f;
        }

        static IReadOnlyList<Item> last = new List<Item>(), before = new List<Item>();
        static readonly Queue<Event> queue = new Queue<Event>();

        internal static IReadOnlyList<Item> Screen => last;

        internal static void Enqueue(Event e) => queue.Enqueue(e);

        // Input events go front to back and stop once used; the Repaint pass goes back to front. Each call gets a Layout event first.
        internal static void RunPasses(IList<Action> onGui)
        {
            var calls = new List<(Action call, GuiOwner owner)>();
            foreach (var call in onGui) if (call != null) calls.Add((call, GuiState.OwnerOf(call)));
            // Sorts by descending depth with the original index as tie-breaker, so an OnGUI with
            // higher GUI.depth is drawn first and lies underneath; input dispatch reverses this
            // list so the topmost OnGUI gets the event first.
            List<(Action, GuiOwner)> BackToFront() => calls.Select((c, i) => (c, i)).OrderByDescending(p => p.c.owner.depth).ThenBy(p => p.i).Select(p => p.c).ToList();
            while (queue.Count > 0)
            {
                var e = queue.Dequeue();
                var order = BackToFront();
                order.Reverse();
                Dispatch(order, e, true);
                if (e.rawType == EventType.MouseUp) GUIUtility.hotControl = 0;
            }
            var items = new List<Item>();
            GuiState.Recording = items;
            GuiState.Drawn.Clear();
            try { Dispatch(BackToFront(), GuiState.NewEvent(EventType.Repaint), false); }
            finally { GuiState.Recording = null; }
            // Keyboard focus does not outlive its control: a field that is no longer drawn loses it.
            if (!GuiState.Drawn.Contains(GUIUtility.keyboardControl)) GUIUtility.keyboardControl = 0;
            // A label drawn just before the same text a few pixels away is its shadow.
            for (int i = items.Count - 1; i >= 0; i--)
            {
                var a = items[i];
                if (a.Kind != "label" && a.Kind != "box") continue;
                // Only the next three items are compared (j runs from i+1 to i+3); a match within
                // 3 pixels in position and size removes the earlier item, item i.
                for (int j = i + 1; j < Math.Min(items.Count, i + 4); j++)
                {
                    Rect r = a.Rect, s = items[j].Rect;
                    if (items[j].Text == a.Text && Math.Abs(r.x - s.x) <= 3f && Math.Abs(r.y - s.y) <= 3f && Math.Abs(r.width - s.width) <= 3f
                        && Math.Abs(r.height - s.height) <= 3f) { items.RemoveAt(i); break; }
                }
            }
            // A picture button without text or tooltip is known by the first label its own OnGUI draws on it, as a player reads it.
            for (int i = items.Count - 1; i >= 0; i--)
            {
                var b = items[i];
                if ((b.Kind != "button" && b.Kind != "toggle") || b.Text.Length > 0) continue;
                var label = items.Skip(i + 1).FirstOrDefault(l => l.Kind == "label" && l.Owner == b.Owner && b.Rect.Contains(l.Rect.center));
                // A textless button or toggle with no label from the same owner centred inside it
                // is dropped from the list altogether.
                if (label == null) items.RemoveAt(i); else b.Text = label.Text;
            }
            int field = 0;
            // Fields are numbered 1, 2, 3 in drawing order, and Type and Print use these numbers.
            foreach (var item in items) if (item.Kind == "field") item.FieldNumber = ++field;
            before = last;
            last = items;
        }

        static void Dispatch(List<(Action call, GuiOwner owner)> order, Event e, bool stopWhenUsed)
        {
            foreach (var (call, owner) in order)
            {
                var layout = new Event(EventType.Layout, e.screenMouse, e.modifiers);
                // If the Layout call throws (ExitGUIException included), the real event is not
                // sent to that OnGUI.
                if (!Invoke(call, owner, layout)) continue;
                Invoke(call, owner, e);
                if (stopWhenUsed && e.type == EventType.Used) break;
            }
        }

        static bool Invoke(Action call, GuiOwner owner, Event e)
        {
            bool ok = true;
            GuiState.Begin(owner, e);
            try { call(); }
            catch (ExitGUIException) { ok = false; }
            catch (TargetInvocationException ex) when (ex.InnerException is ExitGUIException) { ok = false; }
            catch (TargetInvocationException ex) { ok = false; Debug.LogException(ex.InnerException ?? ex); }
            catch (Exception ex) { ok = false; Debug.LogException(ex); }
            finally { GuiState.End(ok); }
            if (ok && e.rawType == EventType.Layout) owner.layout.Finish();
            return ok;
        }

        // The text as print shows it: a line break reads " / ".
        static Item Find(Func<Item, bool> match, string text) =>
            last.FirstOrDefault(i => match(i) && i.Text.Replace("\n", " / ") == text) ?? last.FirstOrDefault(i => match(i) && i.Text.Replace("\n", " / ").StartsWith(text, StringComparison.Ordinal));

        // Drawn at the same place in the last two passes, as a player sees it.
        static bool StandsStill(Item item) => before.Any(i => i.Kind == item.Kind && i.Text == item.Text && i.Rect == item.Rect);

        // A control is clicked once it stands still.
        internal static bool Click(string text)
        {
            if (text == null) return false;
            var item = Find(i => i.Enabled && (i.Kind == "button" || i.Kind == "toggle"), text);
            if (item == null || !StandsStill(item) || !Reach(item, out var point)) return false;
            InputHost.ClickAt(point);
            return true;
        }

        // Where a control or label stands still on screen, for a right click or a drag: by its text (or, for a slider, its kind),
        // and "TEXT #N" for the N-th of them.
        internal static bool Locate(string text, out Vector2 point)
        {
            point = default;
            // For "Save #2", mark finds " #", n parses as 2 and text becomes "Save"; if the suffix
            // does not parse, the failed TryParse leaves n at 0, so it is reset to 1 and the whole
            // text is kept.
            int mark = text.LastIndexOf(" #", StringComparison.Ordinal), n = 1;
            if (mark >= 0 && int.TryParse(text.Substring(mark + 2), out n)) text = text.Substring(0, mark); else n = 1;
            var item = last.Where(i => i.Enabled && (i.Text == text || i.Kind == text)).ElementAtOrDefault(n - 1) ?? (n == 1 ? Find(i => i.Enabled, text) : null);
            if (item == null || !StandsStill(item) || !Reach(item, out point)) return false;
            // A card drawn over a button takes a press only beside it, where a player presses it.
            var p = point;
            var under = last.TakeWhile(i => i != item).LastOrDefault(i => i.Kind == "button" && i.Rect.Contains(p));
            if (item.Kind == "label" && under != null && item.Rect.xMax > under.Rect.xMax) point.x = (under.Rect.xMax + item.Rect.xMax) / 2f;
            return true;
        }

        internal static bool Type(int fieldNumber, string text)
        {
            var item = last.FirstOrDefault(i => i.Kind == "field" && i.FieldNumber == fieldNumber);
            if (item == null || !item.Enabled || !Reach(item, out var point)) return false;
            InputHost.ClickAt(point);
            queue.Enqueue(new Event(EventType.KeyDown, point, InputHost.Modifiers) { typed = text ?? "" });
            return true;
        }

        // An item scrolled out of view is first scrolled into the middle of its view by a wheel event.
        static bool Reach(Item item, out Vector2 point)
        {
            point = item.Point;
            if (!item.Hidden) return true;
            var state = item.Scroll;
            if (state == null || item.ScaleY <= 0f) return false;
            // Example: scroll.y 0, item centre y 500, view centre y 200 and ScaleY 1 give wanted
            // 300 (clamped to max.y); the point moves up by 300 and the wheel delta is 15, one
            // unit per 20 pixels.
            float wanted = Mathf.Clamp(state.scroll.y + (item.Rect.center.y - item.ScrollClip.center.y) / item.ScaleY, 0f, state.max.y);
            float moved = wanted - state.scroll.y;
            point = new Vector2(item.Rect.center.x, item.Rect.center.y - moved * item.ScaleY);
            if (!item.ScrollClip.Contains(point)) return false;
            queue.Enqueue(new Event(EventType.ScrollWheel, item.ScrollClip.center, InputHost.Modifiers) { delta = new Vector2(0f, moved / 20f) });
            return true;
        }

        internal static string Print()
        {
            var text = new StringBuilder();
            foreach (var item in last.Where(i => i.Kind != "image"))
            {
                var tags = new List<string> { item.Kind == "field" ? "field " + item.FieldNumber : item.Kind };
                if (item.Kind == "toggle") tags.Add(item.Value);
                if (item.Selected) tags.Add("selected");
                if (!item.Enabled) tags.Add("disabled");
                if (item.Hidden) tags.Add("hidden");
                string shown = item.Kind == "slider" || item.Kind == "field" ? item.Value : item.Text;
                text.Append('[').Append(string.Join(" ", tags)).Append("] ").Append((shown ?? "").Replace("\r", "").Replace("\n", " / ")).Append('\n');
            }
            // World text (a TextMesh) that an enabled camera has in view, as a player reads it on screen.
            foreach (var mesh in Object.FindObjectsByType<TextMesh>())
            {
                var renderer = mesh.GetComponent<Renderer>();
                if (string.IsNullOrWhiteSpace(mesh.text) || renderer == null || !renderer.enabled) continue;
                if (Camera.allCameras.Any(c => c.enabled && InView(c.WorldToViewportPoint(mesh.transform.position))))
                    text.Append("[text] ").Append(mesh.text.Replace("\r", "").Replace("\n", " / ")).Append('\n');
            }
            return text.ToString();
        }

        static bool InView(Vector3 viewport) => viewport.z > 0f && viewport.x >= 0f && viewport.x <= 1f && viewport.y >= 0f && viewport.y <= 1f;
    }

    internal sealed class GuiOwner
    {
        internal int depth;
        internal readonly int idBase;
        internal readonly LayoutCache layout = new LayoutCache();
        internal readonly Dictionary<int, ScrollState> scrolls = new Dictionary<int, ScrollState>();
        internal GuiOwner(int idBase) => this.idBase = idBase;
    }

    internal sealed class ScrollState
    {
        internal Vector2 scroll, max;
        internal bool apply;
        internal Rect position;
    }

    internal static class GuiState
    {
        sealed class Clip
        {
            internal Vector2 offset;
            internal Rect screen;
            internal ScrollState scroll;
            internal Rect scrollScreen;
        }

        static readonly ConditionalWeakTable<object, Dictionary<MethodInfo, GuiOwner>> owners = new ConditionalWeakTable<object, Dictionary<MethodInfo, GuiOwner>>();
        static readonly Dictionary<MethodInfo, GuiOwner> staticOwners = new Dictionary<MethodInfo, GuiOwner>();
        static readonly List<Clip> clips = new List<Clip>();
        static readonly Dictionary<string, int> named = new Dictionary<string, int>();
        static readonly Event idle = new Event(EventType.Layout, Vector2.zero, EventModifiers.None);
        static int serial, nextId;
        static string pendingName;
        static GuiOwner owner;

        internal static List<GuiHost.Item> Recording;
        internal static readonly HashSet<int> Drawn = new HashSet<int>();
        internal static GuiOwner Owner => owner ?? (owner = NewOwner());
        internal static LayoutCache Layout => Owner.layout;
        internal static Event Current => Event.current ?? idle;

        // Owners live as long as their behaviour; control ids of different owners lie a million apart.
        static GuiOwner NewOwner() => new GuiOwner((serial = serial % 2000 + 1) << 20);

        // An OnGUI delegate is known by its behaviour, so a new delegate each frame keeps its owner.
        internal static GuiOwner OwnerOf(Action call)
        {
            object key = call.Target;
            // The ConditionalWeakTable lets an owner map go once its delegate's target object is
            // collected; static methods share one map keyed by method.
            var table = key == null ? staticOwners : owners.GetValue(key, _ => new Dictionary<MethodInfo, GuiOwner>());
            if (!table.TryGetValue(call.Method, out var found)) table[call.Method] = found = NewOwner();
            return found;
        }

        internal static Event NewEvent(EventType type) => new Event(type, InputHost.GuiPointer, InputHost.Modifiers);

        internal static void Begin(GuiOwner o, Event e)
        {
            owner = o;
            Event.current = e;
            nextId = o.idBase;
            clips.Clear();
            pendingName = null;
            GUI.ResetState();
            if (e.type == EventType.Repaint) GUI.tooltip = "";
            o.layout.Begin(e.type == EventType.Layout);
        }

        internal static void End(bool ok)
        {
            if (ok && clips.Count > 0) Debug.LogError("GUI Error: You are pushing more GUIClips than you are popping. Make sure they are balanced.");
            else if (ok && owner.layout.Depth != 1) Debug.LogError("GUI Error: Invalid GUILayout state. Verify that all layout Begin/End calls match.");
            clips.Clear();
        }

        internal static int NextControlId()
        {
            int id = ++nextId;
            if (Recording != null && Current.type == EventType.Repaint) Drawn.Add(id);
            if (pendingName != null) { named[pendingName] = id; pendingName = null; }
            return id;
        }

        internal static void NameNext(string name) => pendingName = name;

        internal static void Focus(string name)
        {
            if (string.IsNullOrEmpty(name)) GUIUtility.keyboardControl = 0;
            else if (named.TryGetValue(name, out int id)) GUIUtility.keyboardControl = id;
        }

        internal static string FocusedName()
        {
            int focused = GUIUtility.keyboardControl;
            if (focused == 0) return "";
            foreach (var pair in named) if (pair.Value == focused) return pair.Key;
            return "";
        }

        internal static ScrollState Scroll(int id)
        {
            if (!Owner.scrolls.TryGetValue(id, out var state)) Owner.scrolls[id] = state = new ScrollState();
            return state;
        }

        static Clip Top => clips.Count > 0 ? clips[clips.Count - 1] : null;
        internal static Vector2 Offset => Top?.offset ?? Vector2.zero;
        static Rect ClipRect => Top?.screen ?? new Rect(0f, 0f, Screen.width, Screen.height);

        internal static Vector2 ToScreen(Vector2 local) => GUI.matrix.MultiplyPoint3x4(local + Offset);
        internal static Vector2 ToLocal(Vector2 screen) => (Vector2)GUI.matrix.inverse.MultiplyPoint3x4(screen) - Offset;

        static Rect ToScreen(Rect local)
        {
            Vector2 a = ToScreen(new Vector2(local.xMin, local.yMin)), b = ToScreen(new Vector2(local.xMax, local.yMin));
            Vector2 c = ToScreen(new Vector2(local.xMin, local.yMax)), d = ToScreen(new Vector2(local.xMax, local.yMax));
            return Rect.MinMaxRect(Math.Min(Math.Min(a.x, b.x), Math.Min(c.x, d.x)), Math.Min(Math.Min(a.y, b.y), Math.Min(c.y, d.y)),
                Math.Max(Math.Max(a.x, b.x), Math.Max(c.x, d.x)), Math.Max(Math.Max(a.y, b.y), Math.Max(c.y, d.y)));
        }

        /// <summary>
        /// Taking the max of the min and max edges keeps width and height at zero, never negative,
        /// when the rects do not overlap.
        /// </summary>
        static Rect Intersect(Rect a, Rect b) =>
            Rect.MinMaxRect(Math.Max(a.xMin, b.xMin), Math.Max(a.yMin, b.yMin), Math.Max(Math.Max(a.xMin, b.xMin), Math.Min(a.xMax, b.xMax)),
                Math.Max(Math.Max(a.yMin, b.yMin), Math.Min(a.yMax, b.yMax)));

        // Inside the visible part of the current clip and inside the rect in the current GUI space.
        internal static bool HitTest(Rect local)
        {
            var e = Current;
            return ClipRect.Contains(e.screenMouse) && local.Contains(ToLocal(e.screenMouse));
        }

        // A group or scroll view: later rects are relative to it (shifted by contentOffset) and drawing is clipped to it.
        internal static void PushClip(Rect local, Vector2 contentOffset, ScrollState scroll)
        {
            var screen = Intersect(ToScreen(local), ClipRect);
            var parent = Top;
            clips.Add(new Clip
            {
                offset = Offset + local.position + contentOffset,
                screen = screen,
                scroll = scroll ?? parent?.scroll,
                scrollScreen = scroll != null ? screen : parent?.scrollScreen ?? default
            });
        }

        internal static ScrollState PopClip()
        {
            var top = Top;
            if (top == null) { Debug.LogError("GUI Error: You are popping more GUIClips than you are pushing. Make sure they are balanced."); return null; }
            clips.RemoveAt(clips.Count - 1);
            // Returns the popped scroll state only when this clip brought it rather than
            // inheriting it from its parent, so popping a plain group nested in a scroll view
            // yields null.
            return top.scroll != Top?.scroll ? top.scroll : null;
        }

        internal static void Tooltip(Rect local, GUIContent content)
        {
            if (Current.type == EventType.Repaint && !string.IsNullOrEmpty(content?.tooltip) && HitTest(local)) GUI.tooltip = content.tooltip;
        }

        internal static void Record(string kind, GUIContent content, GUIStyle style, Rect local, string value, bool selected)
        {
            if (Recording == null || Current.type != EventType.Repaint) return;
            string text = style != null ? style.Visible(content?.text) : content?.text ?? "";
            bool control = kind == "button" || kind == "toggle";
            // A picture button is known by its tooltip; text drawn fully transparent is not on the screen.
            if (text.Length == 0 && control) text = content?.tooltip ?? "";
            if (text.Length == 0 && kind != "field" && kind != "slider" && !control) return;
            if (!control && kind != "field" && GUI.color.a * GUI.contentColor.a <= 0.004f) return;
            Rect screen = ToScreen(local), visible = Intersect(screen, ClipRect);
            bool hidden = visible.width <= 0f || visible.height <= 0f;
            var top = Top;
            if (hidden && top?.scroll == null) return;
            Recording.Add(new GuiHost.Item
            {
                Kind = kind, Text = text, Rect = screen, Enabled = GUI.enabled, Value = value, Selected = selected, Hidden = hidden,
                Point = hidden ? screen.center : visible.center, Scroll = top?.scroll, ScrollClip = top?.scrollScreen ?? default,
                ScaleY = GUI.matrix.lossyScale.y, Owner = Owner
            });
        }
    }
}
