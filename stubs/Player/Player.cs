// Stands in for the Unity player (Veldador-Unity.exe): loads the game library, runs its start-up hooks in
// Unity's order, loads the first scene through the game's start, and runs frames until Application.Quit.
// An input script (--input FILE) drives it and prints screens as text.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.SceneManagement;
using Veldador.Game;
using Veldador.Prototype;

namespace Player
{
    internal static class Program
    {
        const float FrameSeconds = 1f / 30f;

        private static int Main(string[] args)
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            if (Environment.GetEnvironmentVariable("VELDADOR_RESOURCES") == null) Resources.Root = Path.Combine(folder, "Veldador-Unity_Data", "Resources");
            int input = Array.IndexOf(args, "--input");
            var script = new Script(input >= 0 && input + 1 < args.Length ? File.ReadAllLines(args[input + 1]) : new string[0]);
            SynchronizationContext.SetSynchronizationContext(PlayerLoop.Context);

            Assembly game = typeof(VeldadorScenes).Assembly;
            Application.Scenes = VeldadorScenes.Names;
            SceneManager.Builder = VeldadorScenes.Build;
            Hooks(game, RuntimeInitializeLoadType.SubsystemRegistration, RuntimeInitializeLoadType.BeforeSceneLoad);
            SceneManager.Load(VeldadorScenes.Names[0], LoadSceneMode.Single);
            Hooks(game, RuntimeInitializeLoadType.AfterSceneLoad);

            var clock = Stopwatch.StartNew();
            double last = 0;
            while (!Application.QuitRequested)
            {
                double now = clock.Elapsed.TotalSeconds;
                script.Step((float)now);
                PlayerLoop.Frame((float)(now - last));
                last = now;
                double wait = FrameSeconds - (clock.Elapsed.TotalSeconds - now);
                if (wait > 0) Thread.Sleep(TimeSpan.FromSeconds(wait));
            }
            return Application.ExitCode;
        }

        // Static methods marked [RuntimeInitializeOnLoadMethod], in the order Unity runs each load type.
        static void Hooks(Assembly game, params RuntimeInitializeLoadType[] types)
        {
            MethodInfo[] marked = game.GetTypes()
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                .Where(m => m.IsDefined(typeof(RuntimeInitializeOnLoadMethodAttribute))).ToArray();
            foreach (RuntimeInitializeLoadType type in types)
                foreach (MethodInfo method in marked.Where(m => m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>().loadType == type))
                {
                    try { method.Invoke(null, null); }
                    catch (TargetInvocationException e) { UnityEngine.Debug.LogException(e.InnerException); }
                }
        }
    }

    // One step a line: wait N | click TEXT | leftclick TEXT | rightclick TEXT | type N TEXT | press KEY[+KEY] [N] | pad BUTTON[+BUTTON] [N]
    // | stick left|right X Y [N] | drag left|right DX DY [TEXT] | scroll N [TEXT] | clickobject NAME | rightclickobject NAME | see TEXT
    // | seeobject NAME | walkto X Z | face DEGREES | where NAME | close | print; a step followed by "until TEXT" is taken again each frame until TEXT shows
    // (a click every three seconds, as a player clicks again: a click taken each frame would start again what the one before began).
    // A click waits up to 40 seconds for its control to appear; press, pad and stick hold for N seconds (one frame by default).
    // see, seeobject, walkto and face wait up to 120 seconds for what they name (a text on the screen, an object shown, the Keeper's
    // place or heading).
    internal sealed class Script
    {
        const float Patience = 40f, LongPatience = 120f, Arrived = .25f, Near = 1.5f, Retake = 3f;
        readonly Queue<string> steps;
        float busyUntil, startedAt = -1, retakeAt;
        Action release;
        // The signs of the Keeper's remaining way (sideways, forwards) or turn when the step began: a sign that flips means passed.
        int side, ahead, turn;
        // The frames of a drag so far, and where it began (Input System space).
        int dragged;
        Vector2 start;
        readonly HashSet<Key> held = new HashSet<Key>();

        internal Script(IEnumerable<string> lines) { steps = new Queue<string>(lines.Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#"))); }

        internal void Step(float now)
        {
            if (now < busyUntil) return;
            if (release != null) { release(); release = null; }
            if (steps.Count == 0) return;
            string line = steps.Peek();
            if (startedAt < 0) startedAt = now;
            string[] words = line.Split(new[] { ' ' }, 2);
            string verb = words[0], rest = words.Length > 1 ? words[1] : "";
            int until = rest.IndexOf(" until ", StringComparison.Ordinal);
            string awaited = until < 0 ? null : rest.Substring(until + 7);
            if (until >= 0) rest = rest.Substring(0, until);
            bool done = true;
            if (awaited != null && Seen(awaited)) verb = "seen";
            else if (awaited != null && verb.Contains("click") && now < retakeAt) return;
            switch (verb)
            {
                case "seen": break;
                case "wait": busyUntil = now + Number(rest); break;
                case "print": Console.WriteLine("--- screen ---\n" + GuiHost.Print() + "--- end ---"); break;
                case "click": done = GuiHost.Click(rest); break;
                case "see": done = Seen(rest); break;
                case "seeobject": done = Where(rest).StartsWith("at ", StringComparison.Ordinal); break;
                case "walkto": done = WalkTo(rest); break;
                case "face": done = Face(Number(rest)); break;
                case "type":
                    string[] field = rest.Split(new[] { ' ' }, 2);
                    done = GuiHost.Type(int.Parse(field[0]), field.Length > 1 ? field[1] : "");
                    break;
                case "press":
                    Hold(rest, now, name => InputHost.SetKey((Key)Enum.Parse(typeof(Key), name, true), true), name => InputHost.SetKey((Key)Enum.Parse(typeof(Key), name, true), false));
                    break;
                case "pad":
                    Hold(rest, now, name => InputHost.SetButton((GamepadButton)Enum.Parse(typeof(GamepadButton), name, true), true), name => InputHost.SetButton((GamepadButton)Enum.Parse(typeof(GamepadButton), name, true), false));
                    break;
                case "stick":
                    string[] tilt = rest.Split(' ');
                    bool right = tilt[0] == "right";
                    // A pad plugged in now is armed by the game a frame later, while its sticks rest.
                    done = Gamepad.current != null;
                    InputHost.SetStick(right, done ? new Vector2(Number(tilt[1]), Number(tilt[2])) : Vector2.zero);
                    if (done) { busyUntil = now + (tilt.Length > 3 ? Number(tilt[3]) : 0f); release = () => InputHost.SetStick(right, Vector2.zero); }
                    break;
                case "scroll":
                    string[] wheel = rest.Split(new[] { ' ' }, 2);
                    Vector2 over = new Vector2(Screen.width / 2f, Screen.height / 2f);
                    done = wheel.Length == 1 || GuiHost.Locate(wheel[1], out over);
                    if (done) { InputHost.SetMouse(new Vector2(over.x, Screen.height - over.y), false, false); InputHost.SetScroll(Number(wheel[0])); }
                    break;
                case "drag": done = Drag(rest); break;
                case "leftclick": case "rightclick":
                    done = GuiHost.Locate(rest, out Vector2 spot);
                    if (done) Click(new Vector2(spot.x, Screen.height - spot.y), verb == "rightclick", now);
                    break;
                case "clickobject": done = ClickObject(rest, now, false); break;
                case "rightclickobject": done = ClickObject(rest, now, true); break;
                case "close": Application.Quit(); break;
                case "where": Console.WriteLine("--- where ---\n" + string.Join("\n", rest.Split(new[] { " & " }, StringSplitOptions.None).Select(name => name + " " + Where(name))) + "\n--- end ---"); break;
                default: Console.Error.WriteLine("Unknown input step: " + line); break;
            }
            // A step with "until TEXT" is taken again (a click after Retake seconds) until TEXT shows.
            if (awaited != null && verb != "seen") { done = false; retakeAt = now + Retake; }
            if (!done && now - startedAt < (verb.Contains("click") || verb == "type" || verb == "drag" || verb == "scroll" ? Patience : LongPatience)) return;
            if (!done) Console.Error.WriteLine("Input step not possible: " + line + "\n--- screen ---\n" + GuiHost.Print() + "--- end ---");
            steps.Dequeue();
            startedAt = -1;
            retakeAt = 0;
            side = ahead = turn = dragged = 0;
            HoldKeys();
            // What was seen is on this screen: the next step (a print or a where) takes the same screen.
            if ((verb == "see" || verb == "seen" || verb == "seeobject") && done) Step(now);
        }

        // A "\n" in the text stands for a line break, so lines that follow each other can be awaited together;
        // texts parted by "|" are awaited as one of them.
        static bool Seen(string text)
        {
            string screen = GuiHost.Print();
            return text.Split('|').Any(one => screen.Contains(one.Replace("\\n", "\n")));
        }

        static DesktopPlayer Keeper() => UnityEngine.Object.FindAnyObjectByType<DesktopPlayer>();

        // Walks forwards or backwards, then sideways (with Walk held near the end of each), until the Keeper stands at (X, Z).
        bool WalkTo(string rest)
        {
            float[] point = rest.Split(' ').Select(Number).ToArray();
            DesktopPlayer keeper = Keeper();
            if (keeper == null) return false;
            Transform frame = keeper.visual != null ? keeper.visual : keeper.transform;
            Vector3 way = new Vector3(point[0], 0, point[1]) - keeper.transform.position;
            return !Leg(ref ahead, Vector3.Dot(way, frame.forward), MoveBinding.Forward, MoveBinding.Backward)
                && !Leg(ref side, Vector3.Dot(way, frame.right), MoveBinding.StrafeRight, MoveBinding.StrafeLeft);
        }

        // Turns the Keeper until he faces DEGREES (0 is +z, 90 is +x).
        bool Face(float degrees)
        {
            DesktopPlayer keeper = Keeper();
            if (keeper == null) return false;
            Transform frame = keeper.visual != null ? keeper.visual : keeper.transform;
            return !Leg(ref turn, Mathf.DeltaAngle(frame.eulerAngles.y, degrees), MoveBinding.TurnRight, MoveBinding.TurnLeft);
        }

        // One leg of a walk or turn: holds the move towards what is left until that is within reach or passed (sign 2).
        bool Leg(ref int sign, float left, MoveBinding onward, MoveBinding back)
        {
            if (sign == 0) sign = Math.Abs(left) > Arrived ? Math.Sign(left) : 2;
            if (sign != 2 && (Math.Abs(left) <= Arrived || Math.Sign(left) != sign)) sign = 2;
            if (sign == 2) return false;
            HoldKeys(sign > 0 ? onward : back, Math.Abs(left) < Near);
            return true;
        }

        // Holds the key of this move (and Walk's), and only these, until the step comes back next frame; no move lets go of all.
        void HoldKeys(MoveBinding? move = null, bool walking = false)
        {
            var keys = new List<Key>();
            if (move != null) keys.Add(ControlPreferences.Get(move.Value));
            if (walking) keys.Add(ControlPreferences.Get(MoveBinding.Walk));
            foreach (Key key in held.Except(keys).ToList()) { InputHost.SetKey(key, false); held.Remove(key); }
            foreach (Key key in keys.Except(held).ToList()) { InputHost.SetKey(key, true); held.Add(key); }
        }

        // Holds each of the keys or buttons joined by "+" together.
        void Hold(string rest, float now, Action<string> down, Action<string> up)
        {
            string[] parts = rest.Split(' '), names = parts[0].Split('+');
            foreach (string name in names) down(name);
            busyUntil = now + (parts.Length > 1 ? Number(parts[1]) : 0f);
            release = () => { foreach (string name in names) up(name); };
        }

        static float Number(string text) => float.Parse(text, System.Globalization.CultureInfo.InvariantCulture);

        // Presses the button on TEXT (or mid-screen), moves the pointer DX right and DY down over ten frames, and lets go.
        bool Drag(string rest)
        {
            string[] parts = rest.Split(new[] { ' ' }, 4);
            bool right = parts[0] == "right", down = dragged < 11;
            if (dragged == 0)
            {
                Vector2 from = new Vector2(Screen.width / 2f, Screen.height / 2f);
                if (parts.Length > 3 && !GuiHost.Locate(parts[3], out from)) return false;
                start = new Vector2(from.x, Screen.height - from.y);
            }
            InputHost.SetMouse(start + new Vector2(Number(parts[1]), -Number(parts[2])) * Math.Min(dragged, 10) / 10f, down && !right, down && right);
            return ++dragged > 11;
        }

        // Where the named object stands in the world, or that it is not there; hidden while inactive, or while the line it draws
        // (a leash, say) is switched off.
        static string Where(string name)
        {
            GameObject target = UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsInactive.Include).Select(t => t.gameObject).FirstOrDefault(g => g.name == name);
            if (target == null) return "nowhere";
            LineRenderer line = target.GetComponent<LineRenderer>();
            return (target.activeInHierarchy && (line == null || line.enabled) ? "at " : "hidden at ") + target.transform.position.ToString("F2");
        }

        // A mouse click (or right click) on the object through the main camera, as the player's own click.
        bool ClickObject(string name, float now, bool right)
        {
            Camera camera = Camera.main;
            var objects = UnityEngine.Object.FindObjectsByType<Transform>().Select(t => t.gameObject).ToList();
            GameObject target = objects.FirstOrDefault(g => g.name == name) ?? objects.FirstOrDefault(g => g.name.StartsWith(name, StringComparison.Ordinal));
            if (camera == null || target == null) return false;
            // Where the player sees it: its collider, or else its body as drawn.
            Collider collider = target.GetComponentInChildren<Collider>(false);
            Renderer body = target.GetComponentInChildren<Renderer>(false);
            Vector3 point = camera.WorldToScreenPoint(collider != null ? collider.bounds.center : body != null ? body.bounds.center : target.transform.position);
            if (point.z <= 0) return false;
            Click(new Vector2(point.x, point.y), right, now);
            return true;
        }

        // Presses the left or right button at the point (Input System space) and lets go a moment later.
        void Click(Vector2 point, bool right, float now)
        {
            InputHost.SetMouse(point, !right, right);
            busyUntil = now + 0.1f;
            release = () => InputHost.SetMouse(point, false, false);
        }
    }
}
