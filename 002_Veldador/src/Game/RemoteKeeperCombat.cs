/*
 * Drives a remote keeper's combat body poses from server peer snapshots. Present reads wildlife,
 * NPC combat and strike data to choose a facing target and confirm swings, and PresentLife records
 * the edges of death and resurrection. Tick then picks one of five poses each frame. In the
 * playable variant, Connect must run first to build the mixer whose weights Tick fades and
 * normalizes. The native variant keeps only clip lengths and reports CurrentAction and ActionTime.
 * Engagement lapses once freshUntil passes, so a stale snapshot ends the fight pose without
 * another call.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;

namespace Veldador.Game
{
    public sealed class RemoteKeeperCombat : MonoBehaviour
    {
        /// <summary>
        /// Mixer inputs match the active numbers in Tick: 0 locomotion, 1 stance, 2 attack, 3
        /// death, 4 resurrect.
        /// </summary>
        AnimationMixerPlayable mixer;
        AnimationClipPlayable stance, attack, death, resurrect;
        float stanceLength, attackLength;
        /// <summary>
        /// freshUntil is the unscaled time when the last snapshot stops counting; attackUntil is
        /// when the current attack pose ends.
        /// </summary>
        float freshUntil, attackUntil;
        bool engaged, dead, rising, native;
        /// <summary>
        /// Server strike timestamp last seen; a swing is confirmed only when a strictly larger one
        /// arrives while engaged.
        /// </summary>
        double lastStrike;
        float deathLength, riseLength, riseUntil;
        Vector3 target;
        /// <summary>
        /// Wildlife health from the previous Present, keyed by id, compared against the next sample
        /// to detect hits.
        /// </summary>
        readonly Dictionary<string, int> health = new Dictionary<string, int>();

        public KeeperAction CurrentAction { get; private set; }
        public float ActionTime { get; private set; }
        public bool Fighting { get { return !dead && !rising && engaged && Time.unscaledTime < freshUntil; } }
        // Any pickup pose is local keeper authority. Even brief hit recovery
        // must not let an older roll/search goal drag the remote body.
        public bool BlocksPickup { get { return dead || rising || Fighting; } }
        // Server identity of the visible engagement.
        public string TargetId { get; private set; }
        /// <summary>
        /// Counts confirmed swings; nothing here resets it.
        /// </summary>
        public int ConfirmedSwings { get; private set; }
        void Awake()
        {
            if (GetComponent<CombatGroundRing>() == null) gameObject.AddComponent<CombatGroundRing>();
        }

        public void InitializeNative(NativeLady lady) { InitializeNative(lady.Clip); }

        public void InitializeNative(System.Func<KeeperAction, UnityEngine.AnimationClip> clip)
        {
            // Native clips are played elsewhere; only their lengths are kept.
            native = true;
            stanceLength = clip(KeeperAction.Fight).length;
            attackLength = clip(KeeperAction.Attack).length;
            deathLength = clip(KeeperAction.Death).length;
            // No resurrect clip is requested, so the rise lasts as long as the death clip.
            riseLength = deathLength;
        }

        public Playable Connect(PlayableGraph graph, Playable locomotion, bool female)
        {
            // Input 0 carries locomotion at full weight and inputs 1 to 4 start at zero. A clip
            // that fails to load leaves its input unconnected and its playable invalid, and Tick
            // never selects that pose.
            mixer = AnimationMixerPlayable.Create(graph, 5);
            graph.Connect(locomotion, 0, mixer, 0);
            mixer.SetInputWeight(0, 1);
            string folder = "KeeperActions/" + (female ? "female/" : "male/");
            AnimationClip stanceClip = Resources.Load<AnimationClip>(folder + "Fight");
            AnimationClip attackClip = Resources.Load<AnimationClip>(folder + "Attack");
            if (stanceClip != null) { stanceLength = stanceClip.length; stance = AnimationClipPlayable.Create(graph, stanceClip); stance.SetApplyFootIK(false); graph.Connect(stance, 0, mixer, 1); }
            // The attack plays at 0.75 speed, so it really lasts attackLength / 0.75; for example,
            // a 1.5 s clip takes 2 s.
            if (attackClip != null) { attackLength = attackClip.length; attack = AnimationClipPlayable.Create(graph, attackClip); attack.SetApplyFootIK(false); attack.SetSpeed(0.75f); graph.Connect(attack, 0, mixer, 2); }
            AnimationClip deathClip = Resources.Load<AnimationClip>(folder + "Death");
            AnimationClip resurrectClip = Resources.Load<AnimationClip>(folder + "Resurrect");
            if (deathClip != null) { deathLength = deathClip.length; death = AnimationClipPlayable.Create(graph, deathClip); death.SetApplyFootIK(false); graph.Connect(death, 0, mixer, 3); }
            if (resurrectClip != null) { riseLength = resurrectClip.length; resurrect = AnimationClipPlayable.Create(graph, resurrectClip); resurrect.SetApplyFootIK(false); graph.Connect(resurrect, 0, mixer, 4); }
            return mixer;
        }
        public void Present(JObject peer)
        {
            // Samples older than the freshness window are dropped, so a health drop across a long
            // gap cannot confirm a hit.
            if (Time.unscaledTime > freshUntil) health.Clear();
            engaged = false;
            TargetId = null;
            bool confirmed = false;
            // Nearby wildlife: an attacking creature whose health dropped
            // since the last sample confirms a hit.
            var wildlifeNow = new Dictionary<string, int>();
            foreach (JToken item in peer["wildlife"] as JArray ?? new JArray())
            {
                JObject life = item as JObject;
                if (life == null || life["id"] == null || life["id"].Type != JTokenType.String) continue;
                string id = (string)life["id"]; int current = (int?)life["health"] ?? 0;
                wildlifeNow[id] = current;
                bool swing = (bool?)life["attacking"] == true;
                // For example, if the stored health was 40 and it is now 35 with attacking true, a
                // hit is confirmed. A creature with no stored sample cannot confirm one.
                if (swing && health.TryGetValue(id, out int before) && current < before) confirmed = true;
                if (current <= 0 || (string)life["mode"] == "return") continue;
                if ((bool?)life["inCombat"] != true && (bool?)life["attacking"] != true) continue;
                // Once a target is set, only an attacking creature replaces it, so the last
                // attacking creature in the list wins.
                if (engaged && (bool?)life["attacking"] != true) continue;
                if (life["x"] == null || life["z"] == null) continue;
                Vector3 wildlifeTarget = new Vector3(-(float)life["x"], 0, (float)life["z"]);
                if (!float.IsFinite(wildlifeTarget.x) || !float.IsFinite(wildlifeTarget.z)) continue;
                target = wildlifeTarget;
                TargetId = id;
                engaged = true;
            }
            // Replacing the whole map drops creatures that this snapshot no longer reports.
            health.Clear();
            foreach (var sample in wildlifeNow) health[sample.Key] = sample.Value;
            // A fresh NPC encounter summary overrides the wildlife target.
            JObject combat = peer["npcCombat"] as JObject;
            // The NPC summary is used only when the snapshot is under 4000 ms old; a missing age
            // counts as 0.
            if (combat != null && ((float?)peer["presenceAgeMs"] ?? 0) < 4000)
            {
                target = new Vector3(-(float)combat["x"], 0, (float)combat["z"]);
                TargetId = (string)combat["id"];
                engaged = true;
            }

            // A newer strike timestamp confirms a swing while engaged.
            double strike = (double?)peer["combatMotion"]?["lastStrike"] ?? 0;
            // When a strike is present, this overwrites any hit confirmed from wildlife. It also
            // stores the strike even while disengaged, so that strike cannot confirm a swing
            // later.
            if (strike > 0) { confirmed = engaged && strike > lastStrike; lastStrike = strike; }
            // The window is 4 s minus the snapshot age. With presenceAgeMs 1500 it ends 2.5 s from
            // now; at 4000 ms or more it ends now.
            freshUntil = Time.unscaledTime + Mathf.Max(0, 4 - (((float?)peer["presenceAgeMs"]) ?? 0) / 1000);
            // A live pickup pose stops the body fight unless the server
            // still reports the keeper in combat.
            JObject pickupPose = peer["pickupPose"] as JObject;
            // Confirmation has already been decided, so a swing can still be counted in the same
            // update that a pickup disengages.
            if (pickupPose != null && ((bool?)pickupPose["active"] == true || (bool?)pickupPose["confirmed"] == true) &&
                (bool?)peer["keeperInCombat"] != true)
                engaged = false;
            if (confirmed)
            {
                ConfirmedSwings++;
                ActionTime = 0;
                // Restarts both the attack window and the clip from its first frame.
                attackUntil = Time.unscaledTime + attackLength / 0.75f;
                if (attack.IsValid()) attack.SetTime(0);
            }
        }
        public void PresentLife(bool isDead, bool isRising)
        {
            // New body clips restart on each edge. Resurrection is timed from
            // its own edge, not from the death clip, so lag cannot clamp it.
            if (isDead && !dead && death.IsValid()) death.SetTime(0);
            if (isRising && !rising) { if (resurrect.IsValid()) resurrect.SetTime(0); riseUntil = Time.unscaledTime + riseLength; }
            dead = isDead; rising = isRising;
            // Clearing attackUntil keeps a pending attack from showing again after the keeper dies
            // or rises.
            if (dead || rising) { engaged = false; attackUntil = 0; }
        }
        /// <summary>
        /// The point is the last target even when not fighting; it applies only when this returns
        /// true.
        /// </summary>
        public bool TryFacing(out Vector3 point)
        {
            point = target;
            return Fighting;
        }
        public void Tick(float speed, bool airborne = false)
        {
            // The native variant only reports the current action; it has no
            // mixer to drive.
            if (!native && !mixer.IsValid()) return;
            // Attack and stance show only when the body is nearly stopped, grounded and backed by
            // a fresh snapshot.
            bool still = speed < 0.2f && !airborne && Time.unscaledTime < freshUntil;
            // Priority runs death, then resurrect until riseUntil, then attack, then stance, then
            // locomotion. The native variant treats every clip as present.
            int active = dead && (native || death.IsValid()) ? 3
                : rising && Time.unscaledTime < riseUntil && (native || resurrect.IsValid()) ? 4
                : still && Time.unscaledTime < attackUntil && (native || attack.IsValid()) ? 2
                : still && Fighting && (native || stance.IsValid()) ? 1 : 0;
            KeeperAction action = active == 1 ? KeeperAction.Fight
                : active == 2 ? KeeperAction.Attack
                : active == 3 ? KeeperAction.Death
                : active == 4 ? KeeperAction.Resurrect
                : KeeperAction.None;
            if (action != CurrentAction) { CurrentAction = action; ActionTime = 0; }
            // Attack time advances at 0.75 per second to match its playback speed.
            ActionTime += Time.deltaTime * (action == KeeperAction.Attack ? .75f : 1);
            if (native) return;
            // At 8 per second, a weight crosses from 0 to 1 in 0.125 s.
            float total = 0; const float fadeSpeed = 8;
            for (int i = 0; i < 5; i++)
            {
                float goal = active == i ? 1 : 0;
                float weight = Mathf.MoveTowards(mixer.GetInputWeight(i), goal, Time.deltaTime * fadeSpeed);
                mixer.SetInputWeight(i, weight);
                total += weight;
            }
            // Normalize the weights, keep death and rise clamped on their
            // final pose, and loop the stance.
            for (int i = 0; i < 5; i++) mixer.SetInputWeight(i, mixer.GetInputWeight(i) / Mathf.Max(.001f, total));
            if (death.IsValid() && deathLength > 0 && death.GetTime() >= deathLength) death.SetTime(deathLength - .001f);
            if (resurrect.IsValid() && riseLength > 0 && resurrect.GetTime() >= riseLength) resurrect.SetTime(riseLength - .001f);
            // The modulo carries any overshoot into the next loop instead of snapping back to
            // zero.
            if (stance.IsValid() && stanceLength > 0 && stance.GetTime() >= stanceLength)
                stance.SetTime(stance.GetTime() % stanceLength);
        }
    }
}
