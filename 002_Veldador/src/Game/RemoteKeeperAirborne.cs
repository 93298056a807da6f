/*
 * Replays another player's jump or fall from the airbornePose in each presence snapshot. Present
 * checks the pose and its age, starts a new playback whenever the event id changes, and sets when
 * playback must stop. Tick, run each frame, advances the elapsed time, ends playback at that limit
 * or once the snapshot goes stale, and passes the result to both animation layers. Connect chains
 * the layers so the jump wraps the ground playable and the fall wraps the jump.
 */
using Veldador.Prototype;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Playables;

namespace Veldador.Game
{
    // Drives the shared native jump and fall layers from peer presence.
    public sealed class RemoteKeeperAirborne
    {
        private readonly KeeperJumpAnimation jump = new KeeperJumpAnimation();
        private readonly KeeperFallAnimation fall = new KeeperFallAnimation();
        private string eventId;
        private string kind;
        private float elapsed, stopAt, freshUntil;
        private bool playing, completed;

        public bool Active => playing;
        public bool NativeJump => playing && kind == "jump";
        public bool NativeFall => playing && kind == "fall";
        public float NativeElapsed => elapsed;
        public float JumpWeight => jump.Weight;
        public float FallWeight => fall.Weight;

        public Playable Connect(PlayableGraph graph, Playable ground, Animator animator)
            => fall.Connect(graph, jump.Connect(graph, ground, animator), animator);

        public void Present(JObject peer, bool blocked, float now)
        {
            JObject state = peer["airbornePose"] as JObject;
            // The snapshot age in seconds; a missing age counts as 0, and 2 s or more counts as
            // too old to use.
            float age = Number(peer["presenceAgeMs"], 0f) / 1000f;
            if (blocked || state == null || age < 0f || age >= 2f)
            {
                playing = false;
                return;
            }
            string nextId = state["id"]?.Type == JTokenType.String ? (string)state["id"] : null;
            string next = state["kind"]?.Type == JTokenType.String
                ? (string)state["kind"] : null;
            float nextElapsed = Number(state["elapsed"], -1f);
            float endedAge = Number(state["endedAge"], -1f);
            bool active = state["active"]?.Type == JTokenType.Boolean
                && (bool)state["active"];
            // Malformed peer state is simply not an instruction; a log here
            // would repeat every presence frame.
            if (nextId == null || nextId.Length != 32 || (next != "jump" && next != "fall")
                || nextElapsed < 0f || nextElapsed > 120f || endedAge < 0f || endedAge > 2f
                || (!active && endedAge + age >= 2f))
            {
                playing = false;
                return;
            }
            if (nextId != eventId)
            {
                eventId = nextId;
                kind = next;
                completed = false;
                playing = true;
                // An active pose starts late by its own time plus the transit delay, capped at
                // 0.12 s for a jump and 0.4 s for a fall; 0.05 + 0.1 gives 0.15, capped to 0.12.
                elapsed = active
                    ? Mathf.Min(nextElapsed + age, kind == "jump" ? 0.12f : 0.4f)
                    : 0f;
                stopAt = kind == "jump" ? 0.65f : float.MaxValue;
            }
            if (!active && !completed)
            {
                // Treat the first non-active packet as termination, but retain
                // enough native time for the landing.
                completed = true;
                // The first inactive packet fixes the end time: a jump at 0.3 s reported at 0.5
                // stops at max(0.38, 0.5) = 0.5; a fall gets 0.25 s more.
                stopAt = kind == "jump"
                    ? Mathf.Max(elapsed + 0.08f, Mathf.Clamp(nextElapsed, 0.08f, 0.65f))
                    : elapsed + 0.25f;
            }
            // The snapshot's remaining freshness: at age 0.5 s playback may run 1.5 s more without
            // a new one.
            freshUntil = now + 2f - age;
        }

        public void Tick(float now, float dt, bool blocked)
        {
            if (blocked || now >= freshUntil) playing = false;
            if (playing)
            {
                elapsed += dt;
                if (elapsed >= stopAt) playing = false;
            }
            // Both layers are ticked on every call, each told whether it is the one playing.
            jump.Tick(playing && kind == "jump", elapsed, dt);
            fall.Tick(playing && kind == "fall", elapsed, dt);
        }
        /// <summary>
        /// Returns the fallback for missing, non-numeric or non-finite tokens.
        /// </summary>
        private static float Number(JToken token, float fallback)
        {
            if (token == null || (token.Type != JTokenType.Float &&
                    token.Type != JTokenType.Integer)) return fallback;
            float value = (float)token;
            return float.IsFinite(value) ? value : fallback;
        }
    }
}
