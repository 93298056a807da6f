/*
 * Holds the authored transformation settings for one NPC and converts them to and from the runtime
 * JSON, along with static helpers that sample that JSON. Export checks every field first and
 * throws InvalidOperationException before building anything. It also maps the wolf options to
 * "bat" for vampire NPCs and stores escape points in world space. Read reverses those mappings and
 * falls back to defaults for unknown values. SampleForm and SampleEscape read a clock object to
 * give the current form blend and the position along the escape path.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;
using Newtonsoft.Json.Linq;
namespace Veldador.Game
{
    [Serializable]
    public sealed class NpcTransformationBehavior
    {
        public enum Form { Wolf, Human, Lycan }
        /// <summary>
        /// Export writes Human, Keep and Lycan here, and Human, Keep, Starting and Lycan in After,
        /// by lowercasing the member name, so renaming one changes the saved string that Read
        /// matches.
        /// </summary>
        public enum Before { [InspectorName("Become human")] Human, [InspectorName("Keep current form")] Keep, [InspectorName("Become wolf")] Wolf, [InspectorName("Become Lycan")] Lycan }
        public enum After { [InspectorName("Become wolf")] Wolf, [InspectorName("Keep current form")] Keep, [InspectorName("Become human")] Human, [InspectorName("Return to starting form")] Starting, [InspectorName("Become wolf and run away")] WolfAndRunAway, [InspectorName("Become Lycan")] Lycan }
        public Form startingForm;
        public Before beforeTalking;
        public After afterTalking;
        public string lycanCoat = "automatic";
        [Range(1f, 8f)] public float escapeSpeed = 4f;
        public Vector3[] escapePoints = Array.Empty<Vector3>();
        public NpcCombatSettings combat = new NpcCombatSettings();

        public JObject Export(AuthoredNpc npc)
        {
            if (lycanCoat != "automatic" && Array.IndexOf(LycanCoats.Ids, lycanCoat) < 0)
                throw new InvalidOperationException("Choose a valid Lycan coat.");
            if (!Enum.IsDefined(typeof(Form), startingForm) || !Enum.IsDefined(typeof(Before), beforeTalking) || !Enum.IsDefined(typeof(After), afterTalking))
                throw new InvalidOperationException("Choose valid transformation behavior.");
            if (!float.IsFinite(escapeSpeed) || escapeSpeed < 1f || escapeSpeed > 8f || escapePoints.Length > 30)
                throw new InvalidOperationException("Use up to 30 escape points and a speed of 1–8 m/s.");
            if (afterTalking == After.WolfAndRunAway && escapePoints.Length == 0)
                throw new InvalidOperationException("Add an escape destination for " + npc.displayName + ".");
            JArray points = new JArray();
            foreach (Vector3 local in escapePoints)
            {
                // Escape points are kept relative to the NPC, so moving the NPC moves its route,
                // and only the resulting world point is checked against the terrain.
                Vector3 p = npc.transform.TransformPoint(local);
                if (!float.IsFinite(p.x) || !float.IsFinite(p.y) || !float.IsFinite(p.z) || !TownTerrainBounds.Contains(npc.gameObject.scene, p))
                    throw new InvalidOperationException("Keep escape points within the town terrain.");
                // Height is dropped and x is negated: a world point (3, 0.5, 7) is saved as {x:
                // -3, z: 7}, and Read negates x back.
                points.Add(new JObject { ["x"] = -p.x, ["z"] = p.z });
            }
            if (npc.IsVampire && (startingForm == Form.Lycan || beforeTalking == Before.Lycan || afterTalking == After.Lycan))
                throw new InvalidOperationException("Lycan form requires a Lycan NPC.");
            string animal = npc.IsVampire ? "bat" : "wolf";
            return new JObject {
                ["lycanCoat"] = lycanCoat,
                ["startingForm"] = startingForm == Form.Lycan ? "lycan" : startingForm == Form.Human ? "human" : animal,
                ["beforeTalk"] = beforeTalking == Before.Wolf ? animal : beforeTalking.ToString().ToLowerInvariant(),
                ["afterTalk"] = afterTalking == After.WolfAndRunAway ? animal + "-flee" : afterTalking == After.Wolf ? animal : afterTalking.ToString().ToLowerInvariant(),
                ["escapeSpeed"] = escapeSpeed, ["escapePoints"] = points, ["combat"] = combat.Export() };
        }

        public static NpcTransformationBehavior Read(AuthoredNpc npc, JObject value)
        {
            var behavior = new NpcTransformationBehavior();
            if (value == null) return behavior;
            // Unrecognised or missing strings fall back to Wolf, Human and Wolf in turn, and both
            // the "wolf" and "bat" spellings read back as the same enum values.
            behavior.startingForm = (string)value["startingForm"] == "human" ? Form.Human : (string)value["startingForm"] == "lycan" ? Form.Lycan : Form.Wolf;
            behavior.beforeTalking = (string)value["beforeTalk"] == "lycan" ? Before.Lycan : (string)value["beforeTalk"] == "keep" ? Before.Keep : (string)value["beforeTalk"] == "wolf" || (string)value["beforeTalk"] == "bat" ? Before.Wolf : Before.Human;
            behavior.afterTalking = (string)value["afterTalk"] == "lycan" ? After.Lycan : (string)value["afterTalk"] == "keep" ? After.Keep : (string)value["afterTalk"] == "human" ? After.Human : (string)value["afterTalk"] == "starting" ? After.Starting : (string)value["afterTalk"] == "wolf-flee" || (string)value["afterTalk"] == "bat-flee" ? After.WolfAndRunAway : After.Wolf;
            string coat = (string)value["lycanCoat"];
            behavior.lycanCoat = Array.IndexOf(LycanCoats.Ids, coat) >= 0 ? coat : "automatic";
            behavior.escapeSpeed = (float?)value["escapeSpeed"] ?? 4f;
            behavior.combat = NpcCombatSettings.Read(value["combat"] as JObject);
            // Saved points have no height, so the NPC's current world y is used before converting
            // back to local space.
            behavior.escapePoints = ((value["escapePoints"] as JArray) ?? new JArray()).Select(p => npc.transform.InverseTransformPoint(new Vector3(-(float)p["x"], npc.transform.position.y, (float)p["z"]))).ToArray();
            return behavior;
        }

        public static string Animal(JObject npc, JObject clock, double now) => "lycan";

        /// <summary>
        /// Form 0 means the human body and 1 the animal or Lycan body, so any starting form other
        /// than "human", including a missing one, starts at 1.
        /// </summary>
        public static float Starting(JObject npc) => (string)npc?["transformation"]?["startingForm"] == "human" ? 0f : 1f;
        public static float SampleForm(JObject npc, JObject clock, double now)
        {
            // A combat clock that has not expired replaces the normal clock, so combat form
            // changes take precedence.
            if (clock?["combat"] is JObject combat && (double)combat["expires"] > now) clock = combat;
            float target = (float?)clock?["form"] ?? Starting(npc), from = (float?)clock?["formFrom"] ?? target;
            // A full change takes 0.85 s: with formFrom 0, form 1 and formAt 0.425 s ago, the
            // result is 0.5. A formAt in the future counts as no elapsed time.
            return Mathf.MoveTowards(from, target, (float)Math.Max(0d, now - ((double?)clock?["formAt"] ?? now)) / 0.85f);
        }
        public static Vector3 SampleEscape(JObject clock, double now, out float yaw, out bool moving)
        {
            Vector3 Point(JToken p) { return new Vector3(-(float)p["x"], 0f, (float)p["z"]); }
            // Expects clock to hold offset and an escape object whose points array has at least
            // one point; a missing value makes these casts throw.
            var escape = (JObject)clock["escape"]; var points = (JArray)escape["points"];
            double pausedTime = (double)clock["offset"];
            // While the hold is still active, time is frozen at the hold's start; once it has
            // ended, its whole span is added to the paused time so travel resumes where it
            // stopped.
            if (clock["held"]?.Type != JTokenType.Null && clock["held"] != null)
            {
                if (NpcPatrol.IsHeld(clock, now)) now = (double)clock["held"];
                else pausedTime += (double)clock["until"] - (double)clock["held"];
            }
            // Paused time beyond escape.offset is taken out of the elapsed time, and the remaining
            // seconds times speed give the metres travelled along the path.
            double travel = Math.Max(0d, now - (double)escape["started"] - ((double)pausedTime - (double)escape["offset"])); double left = travel * (double)escape["speed"];
            yaw = -(float)escape["rotation"] * Mathf.Rad2Deg; moving = false;
            for (int i = 1; i < points.Count; i++)
            {
                Vector3 from = Point(points[i - 1]), to = Point(points[i]); float length = Vector3.Distance(from, to);
                if (length < 0.00001f) continue;
                yaw = Mathf.Atan2(to.x - from.x, to.z - from.z) * Mathf.Rad2Deg;
                // With speed 4 and 1.5 s of travel, left is 6 m, so on a first segment 10 m long
                // the NPC is 60% of the way along it.
                if (left < length) { moving = travel > 0d && !NpcPatrol.IsHeld(clock, now); return Vector3.Lerp(from, to, (float)(left / length)); }
                left -= length;
            }
            // Past the last point the NPC stands there with moving false, facing along the final
            // segment that has length.
            return Point(points[points.Count - 1]);
        }
    }
}
