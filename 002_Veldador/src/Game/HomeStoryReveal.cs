/*
 * Stages the keepsake story's founder and bat companion at a reveal point near the player, and
 * plays a mist transition between them when the quest advances. Update reads GameFlow.Current
 * every frame. It rebuilds everything when the account, town or slot changes, hides everything
 * when the session isn't ready or the player is 24 or more units away, and otherwise calls Sync at
 * most every 0.2 s. The static Confirmed hook starts the Transform coroutine, which sets playing
 * so Update and Sync stand back until it ends. The live instance sits in a static field so that
 * Busy, OwnsNearbyBat and Confirmed can reach it, and a ManorAshfangReveal added in Awake is shown
 * and hidden alongside.
 */
using System.Collections;
using Veldador.Prototype;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Veldador.Game
{
    public sealed class HomeStoryReveal : MonoBehaviour
    {
        /// <summary>
        /// Set by each Awake; OnDestroy clears it only if it still points at the destroyed
        /// instance.
        /// </summary>
        static HomeStoryReveal current;
        HomeStorySite site;
        GameFlow flow;
        GameObject founder, bat;
        ManorAshfangReveal ashfang;
        ParticleSystem mist;
        string identity;
        bool playing;
        /// <summary>
        /// Unscaled time before which Update skips Sync.
        /// </summary>
        float nextCheck;

        /// <summary>
        /// Uses ManorRevealLocation.Point when the quest catalog counts as the manor variant, else
        /// the site's reveal transform; it is null with no site, and without quests it falls to the
        /// site.
        /// </summary>
        Transform Point => flow?.session?.Quests is { } q && HomeStoryState.Manor(q) ? ManorRevealLocation.Point : site?.reveal;
        /// <summary>
        /// True while a Transform coroutine runs or while the ashfang reveal reports itself busy.
        /// </summary>
        public static bool Busy => current != null && (current.playing || (current.ashfang != null && current.ashfang.Busy));
        public static bool OwnsNearbyBat => current != null && current.ShouldOwnBat();

        void Awake()
        {
            site = GetComponent<HomeStorySite>();
            current = this;
            // Added once per object; Clear empties it but never removes the component.
            ashfang = gameObject.AddComponent<ManorAshfangReveal>();
        }

        /// <summary>
        /// Checks flow for null first, so later checks that read flow.session rely on Ready or Near
        /// having passed.
        /// </summary>
        bool Ready => flow != null && flow.Entered && !flow.Practice && flow.session.Ready && !flow.session.Blocked;
        bool Near => Point != null && flow != null && Vector3.Distance(flow.player.transform.position, Point.position) < 24f;
        bool ShouldOwnBat()
        {
            // Past step-2 the bat is always owned. Before that, during the gift wait, it is owned
            // only if it hasn't departed, is the active companion and its stage is at least 4:
            // stage 3 gives false, and a missing stage compares as null, which is false. Otherwise
            // it is owned only while a transition plays.
            if (!Ready || !Near) return false;
            if (HomeStoryState.Revealed(flow.session.Quests)) return true;
            if (HomeStoryState.AwaitingGift(flow.session.Quests) &&
                !((bool?)flow.session.State?["batDeparted"]).GetValueOrDefault() &&
                (string)flow.session.State?["activeCompanion"] == "bat" &&
                (int?)flow.session.State?["bat"]?["stage"] >= 4) return true;
            return playing;
        }

        void Update()
        {
            flow = GameFlow.Current;
            // Key is "account:town:slot", or null when not ready, so losing readiness also counts
            // as a change and triggers Clear.
            string id = Ready ? flow.session.Account?["id"]?.Value<string>() + ":" + flow.session.SelectedTownId + ":" + flow.session.SelectedSlot : null;
            if (id != identity)
            {
                Clear();
                identity = id;
            }
            if (!Ready || !Near)
            {
                // Resetting playing here matters because a stopped coroutine never reaches its own
                // reset, and Update would otherwise skip Sync forever.
                if (playing) { StopAllCoroutines(); playing = false; }
                Hide();
                return;
            }
            // Throttle: after a check at 10.0 s unscaled, the next runs at 10.2 s or later.
            if (playing || Time.unscaledTime < nextCheck) return;
            nextCheck = Time.unscaledTime + .2f;
            Sync();
        }

        void Sync()
        {
            if (!ShouldOwnBat()) { Hide(); return; }
            // Passes false here, while Confirmed passes true right after the ashfang-arrives step
            // is confirmed.
            if (HomeStoryState.Ashfang(flow.session.Quests)) ashfang.Show(Point, false);
            else ashfang.Hide();
            // After departure neither actor shows, and no actors are created.
            if (HomeStoryState.Departed(flow.session.Quests))
            {
                if (founder != null) founder.SetActive(false);
                if (bat != null) bat.SetActive(false);
                return;
            }
            EnsureActors();
            // Guards against FounderPresentation.Create yielding nothing.
            if (founder == null) return;
            // The founder shows once step-2 is done, otherwise the bat, hovering 1.25 units above
            // the point.
            bool showFounder = HomeStoryState.Revealed(flow.session.Quests);
            founder.SetActive(showFounder); bat.SetActive(!showFounder);
            founder.transform.SetPositionAndRotation(Point.position, Point.rotation);
            bat.transform.position = Point.position + Vector3.up * 1.25f;
        }

        void EnsureActors()
        {
            if (founder != null) return;
            founder = FounderPresentation.Create();
            bat = new GameObject("Pip — story companion");
            var body = KeeperModels.Load();
            var moth = KeeperCompanionPreview.Create(bat.transform, body, "bat", "Pip", 2);
            moth.transform.parent.localPosition = Vector3.zero;
            // Both start hidden; Sync or Transform decides which is shown.
            founder.SetActive(false); bat.SetActive(false);
        }

        public static void Confirmed(NpcQuestEntries.Entry entry, string command)
        {
            var current = HomeStoryReveal.current;
            // Reacts only to "advance" on the keepsake chain while nearby and with no transition
            // already playing.
            if (current == null || !current.Ready || !current.Near || current.playing || command != "advance" ||
                (string)entry.Chain["id"] != HomeStoryState.Quest) return;
            var step = (string)entry.Step["id"];
            if (step == "ashfang-arrives" && HomeStoryState.Ashfang(current.flow.session.Quests))
            {
                current.ashfang.Show(current.Point, true);
                return;
            }
            // A departure plays for the step-7 and ending steps; otherwise only step-2 after the
            // reveal plays the bat-to-founder change.
            bool leaving = HomeStoryState.Departed(current.flow.session.Quests) && (step == "step-7" || step == "ending-leave" || step == "ending-lycan");
            if (!leaving && !(step == "step-2" && HomeStoryState.Revealed(current.flow.session.Quests))) return;
            current.EnsureActors();
            if (current.founder != null) current.StartCoroutine(current.Transform(leaving));
        }

        /// <summary>
        /// Shows the actor from before the change, plays mist for 1.2 s, swaps, then holds for 2.4
        /// s. When leaving, the bat glides 3 units up toward a point 6 units ahead (manor) or the
        /// site's departure; at 1.2 s of that phase it is halfway. Unscaled time keeps the
        /// transition running if timeScale is zero.
        /// </summary>
        IEnumerator Transform(bool leaving)
        {
            playing = true;
            founder.transform.SetPositionAndRotation(Point.position, Point.rotation); bat.transform.position = Point.position + Vector3.up * 1.25f;
            founder.SetActive(leaving); bat.SetActive(!leaving);
            CreateMist(); mist.Play();
            float begin = Time.unscaledTime;
            while (Time.unscaledTime - begin < 1.2f) yield return null;
            founder.SetActive(!leaving); bat.SetActive(leaving);
            begin = Time.unscaledTime;
            while (Time.unscaledTime - begin < 2.4f)
            {
                if (leaving) bat.transform.position = Vector3.Lerp(Point.position + Vector3.up * 1.25f,
                    (HomeStoryState.Manor(flow.session.Quests) ? Point.position + Point.forward * 6f : site.departure.position)
                    + Vector3.up * 3f, (Time.unscaledTime - begin) / 2.4f);
                yield return null;
            }
            playing = false;
            // Final visibility comes from Sync, e.g. both hidden once departed.
            Sync();
        }

        void CreateMist()
        {
            if (mist == null)
            {
                var go = new GameObject("Founder mist");
                go.transform.SetParent(transform, false);
                mist = go.AddComponent<ParticleSystem>();
                // Stopped and cleared at once so the new system doesn't emit until Transform calls
                // Play.
                mist.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                var main = mist.main; main.loop = false; main.duration = 1.5f; main.startLifetime = 1.8f;
                main.startSpeed = .35f; main.startSize = .65f; main.startColor = new Color(.12f, .10f, .16f, .65f);
                // World space and unscaled time keep the 1.5 s burst in place and running
                // regardless of timeScale.
                main.maxParticles = 60; main.simulationSpace = ParticleSystemSimulationSpace.World; main.useUnscaledTime = true;
                var shape = mist.shape; shape.shapeType = ParticleSystemShapeType.Sphere; shape.radius = .6f;
                var emission = mist.emission; emission.rateOverTime = 30;
                // The material is optional; without it the renderer keeps its default.
                if (Resources.Load<Material>("HomeStory/Mist") is { } material) go.GetComponent<ParticleSystemRenderer>().sharedMaterial = material;
            }
            mist.transform.position = Point.position + Vector3.up;
        }

        /// <summary>
        /// Deactivates but keeps objects for reuse, unlike Clear, which destroys them.
        /// </summary>
        void Hide()
        {
            if (ashfang != null) ashfang.Hide();
            if (founder != null) founder.SetActive(false);
            if (bat != null) bat.SetActive(false);
            if (mist != null) mist.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        }

        void Clear()
        {
            StopAllCoroutines(); playing = false;
            if (ashfang != null) ashfang.Clear();
            if (founder != null) Destroy(founder);
            if (bat != null) Destroy(bat);
            if (mist != null) Destroy(mist.gameObject);
            founder = bat = null; mist = null;
        }
        /// <summary>
        /// Resetting identity makes the next Update after re-enable compare against null.
        /// </summary>
        void OnDisable() { Clear(); identity = null; }
        void OnDestroy() { Clear(); if (current == this) current = null; }
    }
}
