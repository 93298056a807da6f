/*
 * Poses a lady's native skeleton by sampling legacy clips directly rather than through an
 * animator. Each action name maps by index to a model prefab and a clip. Choose instantiates each
 * prefab once under the owner, caches its rest pose, and shows only the body for the current
 * action. SampleAt switches body when needed and writes the clip at a given time, Tick advances
 * the stored time, and Dispose destroys every instantiated body.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Veldador.Game
{
    public sealed class LadyNativeAnimation : IDisposable
    {
        /// <summary>
        /// Per-instance record holding the rest local pose of every transform, captured once at
        /// creation.
        /// </summary>
        sealed class NativeBody
        {
            public GameObject root;
            public LadySkirtMotion skirt;
            public LadyParasolPose parasol;
            public LadyAttachmentSet attachments;
            public Transform[] bones;
            public Vector3[] positions;
            public Vector3[] scales;
            public Quaternion[] rotations;

            public void Reset()
            {
                parasol?.Restore();
                // Restores every transform, so bones the next clip doesn't key don't keep the
                // previous clip's values.
                for (int item = 0; item < bones.Length; item++)
                {
                    bones[item].localPosition = positions[item];
                    bones[item].localRotation = rotations[item];
                    bones[item].localScale = scales[item];
                }
            }
        }

        public LadyNativeAnimation(Transform owner, NativeLadyAssets source, Action<GameObject> selectedBody = null)
        { this.selectedBody = selectedBody; parent = owner; definition = source; }

        NativeBody Create(GameObject prefab)
        {
            var instance = UnityEngine.Object.Instantiate(prefab, parent, false);
            instance.name = prefab.name + " - original skeleton";
            // Animators and Animation components are disabled, so only SampleAnimation writes
            // these bones.
            foreach (var animator in instance.GetComponentsInChildren<Animator>()) animator.enabled = false;
            foreach (var animation in instance.GetComponentsInChildren<Animation>())
            {
                animation.Stop(); animation.playAutomatically = false; animation.enabled = false;
            }
            var bones = instance.GetComponentsInChildren<Transform>();
            var body = new NativeBody { root = instance, skirt = instance.GetComponent<LadySkirtMotion>(), parasol = instance.GetComponent<LadyParasolPose>(),
                attachments = instance.GetComponent<LadyAttachmentSet>(), bones = bones, positions = new Vector3[bones.Length], scales = new Vector3[bones.Length], rotations = new Quaternion[bones.Length] };
            for (int item = 0; item < bones.Length; item++)
            {
                // Every transform takes the owner's layer.
                bones[item].gameObject.layer = parent.gameObject.layer;
                body.positions[item] = bones[item].localPosition;
                body.rotations[item] = bones[item].localRotation;
                body.scales[item] = bones[item].localScale;
            }
            // Keyed by prefab, so actions whose models share a prefab share one instance.
            bodies.Add(prefab, body);
            return body;
        }

        void Choose(string action)
        {
            int found = Array.IndexOf(definition.actions, action);
            // Unknown actions fall back to Natural idle, then Idle, then the first action.
            if (found < 0) found = Array.IndexOf(definition.actions, "Natural idle");
            if (found < 0) found = Array.IndexOf(definition.actions, "Idle");
            if (found < 0) found = 0;
            // Reselecting the same action keeps the pose and elapsed time; Restart sets selected
            // to -1 to force the switch path.
            if (found == selected) return;
            if (active != null) active.root.SetActive(false);
            var model = definition.models[found];
            if (!bodies.TryGetValue(model, out active)) active = Create(model);
            // The rest pose is reapplied on every switch, including to a cached body.
            active.Reset();
            active.root.SetActive(true);
            // elapsed restarts on a switch, so a Tick into a new action samples it at dt rather
            // than at the old time plus dt.
            selected = found; elapsed = 0;
            selectedBody?.Invoke(active.root);
        }

        public void Tick(string action, float dt, float speed = 1, bool loop = true)
        {
            Choose(action);
            // elapsed is read after Choose, which may have zeroed it.
            SampleAt(action, elapsed + dt, loop);
        }

        public void SampleAt(string action, float seconds, bool loop = false)
        {
            Choose(action);
            // The unwrapped time is stored, so Time can exceed the clip length while looping.
            elapsed = seconds;
            var clip = definition.clips[selected];
            // A 2 s clip asked for 2.5 s samples 0.5 s when looping and 2 s otherwise.
            var sampled = loop ? Mathf.Repeat(seconds, clip.length) : Mathf.Clamp(seconds, 0, clip.length);
            // The parasol is restored before sampling and the skirt is sampled after, so the skirt
            // follows the new bone pose.
            active.parasol?.Restore();
            clip.SampleAnimation(active.root, sampled);
            active.skirt?.Sample();
        }

        public void Restart()
        {
            selected = -1; elapsed = 0;
        }

        public bool Has(string name) => Array.IndexOf(definition.actions, name) >= 0;
        public float Length(string name) => definition.clips[Array.IndexOf(definition.actions, name)].length;

        readonly NativeLadyAssets definition;
        readonly Transform parent;
        readonly Action<GameObject> selectedBody;
        readonly Dictionary<GameObject, NativeBody> bodies = new Dictionary<GameObject, NativeBody>();
        NativeBody active;
        int selected = -1;
        float elapsed;

        /// <summary>
        /// Reads None until an action has been selected, and again after Restart.
        /// </summary>
        public string Current => selected >= 0 ? definition.actions[selected] : "None";
        public float Time => elapsed;
        public bool AllowIdleParasol { get; set; } = true;
        public bool ParasolMayOpen { get; set; } = true;
        public bool ParasolAirborne { get; set; }
        public GameObject Body => active?.root;
        public void Dispose()
        {
            foreach (var body in bodies.Values)
            {
                if (!body.root) continue;
                // Hidden first, because Destroy in play mode is deferred to the end of the frame.
                body.root.SetActive(false);
                if (Application.isPlaying) UnityEngine.Object.Destroy(body.root);
                else UnityEngine.Object.DestroyImmediate(body.root);
            }
            bodies.Clear();
            active = null;
        }
    }
}
