/*
 * Builds a hand-animated gentleman character from a Resources asset and drives its skeleton by
 * sampling clips directly. NativeGentlemanAssets holds the body prefab, the outfit prefabs and a
 * clip array that is indexed in step with ClipNames. Create validates that asset and then
 * Initialize instantiates the body and turns off its Animator and Animation components. Initialize
 * also indexes the bones by short name, measures how far each travel clip moves the hips, equips
 * the outfit and leaves the character in its idle pose. After that, Tick for the local player,
 * TickRemote for network motion or TickNpc forwards to Drive. Drive chooses a clip and sample time
 * by priority, strips root travel and cross-fades from a snapshot of the previous pose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using Veldador.Characters.VictorianGentleman;
using Veldador.Prototype;

namespace Veldador.Game {
    public sealed class NativeGentlemanAssets : ScriptableObject {
        public bool enabledForSylelixNpcs, enabledForPlayer;
        public GameObject body;
        public GameObject[] outfit;
        public AnimationClip[] clips;

        /// <summary>
        /// The order matters: clips[i] is the clip for ClipNames[i], and Create requires both
        /// arrays to have the same length.
        /// </summary>
        public static readonly string[] ClipNames = { "Walking", "Running", "Natural idle", "Original idle", "Standing jump", "Running jump", "Swim forward", "Tread water", "Gather loot", "Lantern grip idle", "Right slash", "Death" };
        /// <summary>
        /// Both flags reload the asset on each read and report false when it is absent.
        /// </summary>
        public static bool NpcsEnabled { get { var a = Load(); return a != null && a.enabledForSylelixNpcs; } }
        public static bool PlayerEnabled { get { var a = Load(); return a != null && a.enabledForPlayer; } }
        public static NativeGentlemanAssets Load() { return Resources.Load<NativeGentlemanAssets>("VictorianGentleman/Definition"); }
        public AnimationClip Clip(string name) { int i = Array.IndexOf(ClipNames, name); return clips != null && i >= 0 && i < clips.Length ? clips[i] : null; }
    }

    [DisallowMultipleComponent]
    public sealed class NativeGentleman : MonoBehaviour {
        public NativeGentlemanAssets Assets { get; private set; }
        public GameObject Body { get; private set; }
        public SkinnedMeshRenderer Skin { get; private set; }
        public string Current { get; private set; }
        public float RunWeight { get; private set; }
        /// <summary>
        /// Skeleton joints keyed by short bone name with any rig prefix removed, matched
        /// case-insensitively.
        /// </summary>
        readonly Dictionary<string, Transform> joints = new Dictionary<string, Transform>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, GameObject> items = new Dictionary<string, GameObject>(StringComparer.Ordinal);
        /// <summary>
        /// Horizontal hips displacement over one full cycle of each travel clip, subtracted in
        /// proportion to the sample time so the body stays in place.
        /// </summary>
        readonly Dictionary<string, Vector3> drift = new Dictionary<string, Vector3>(StringComparer.Ordinal);
        Transform hips;
        Transform[] bones;
        Vector3[] fromPositions;
        Quaternion[] fromRotations;
        Vector3 restHip, standOrigin;
        /// <summary>
        /// clock is the looping play time of the current clip; blend runs from 0 to 1 as the pose
        /// fades from the snapshot to the sampled clip.
        /// </summary>
        float clock, blend = 1f;
        /// <summary>
        /// Set after an outside raw sample so the next Drive snapshots that pose and blends away
        /// from it.
        /// </summary>
        bool rawSample;
        public Transform Bone(string shortName) { return joints.TryGetValue(shortName, out var v) ? v : null; }
        public AnimationClip Clip(string name) { return Assets.Clip(name); }
        public AnimationClip Clip(KeeperAction action) {
            switch (action) {
                case KeeperAction.Gather: case KeeperAction.Repair: return Clip("Gather loot");
                case KeeperAction.Attack: case KeeperAction.SpinAttack: return Clip("Right slash");
                case KeeperAction.Death: case KeeperAction.Resurrect: return Clip("Death");
                case KeeperAction.StrafeLeft: case KeeperAction.StrafeRight: return Clip("Walking");
                default: return Clip("Natural idle");
            }
        }

        public static GameObject Create(Transform parent, int layer, bool shadows, bool defaultOutfit = true) {
            var assets = NativeGentlemanAssets.Load();
            // Also rejects an asset whose clip count differs from ClipNames or that contains a
            // null clip, so later Clip lookups by name return a clip.
            if (assets == null || assets.body == null || assets.outfit == null || assets.clips == null || assets.clips.Length != NativeGentlemanAssets.ClipNames.Length || assets.clips.Any(x => x == null))
                throw new InvalidOperationException("The Victorian Gentleman definition or native clips are missing.");
            var root = new GameObject("Victorian Gentleman");
            root.transform.SetParent(parent, false);
            root.layer = layer;
            root.AddComponent<NativeGentleman>().Initialize(assets, layer, shadows, defaultOutfit);
            return root;
        }

        void Initialize(NativeGentlemanAssets assets, int layer, bool shadows, bool outfit) {
            Assets = assets;
            Body = Instantiate(assets.body, transform, false);
            // Disabling these keeps them from driving the bones that this class poses by hand.
            foreach (var an in Body.GetComponentsInChildren<Animator>(true)) an.enabled = false;
            foreach (var old in Body.GetComponentsInChildren<Animation>(true)) { old.playAutomatically = false; old.enabled = false; }
            foreach (var t in Body.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = layer;
            Skin = Body.GetComponentInChildren<SkinnedMeshRenderer>(true);
            foreach (var r in Body.GetComponentsInChildren<Renderer>(true)) r.shadowCastingMode = shadows ? ShadowCastingMode.On : ShadowCastingMode.Off;
            bones = Skin.bones; fromPositions = new Vector3[bones.Length]; fromRotations = new Quaternion[bones.Length];
            foreach (var b in bones) {
                // Strips a prefix up to the last colon or the first underscore of a mixamorig_
                // name: "mixamorig:Hips" and "mixamorig_LeftArm" become "Hips" and "LeftArm".
                // joints.Add throws if two bones reduce to the same name.
                string name = b.name, part = name.Substring(Math.Max(name.LastIndexOf(':'), name.StartsWith("mixamorig_", StringComparison.Ordinal) ? name.IndexOf('_') : -1) + 1);
                joints.Add(part, b);
            }
            hips = Bone("Hips"); restHip = hips.localPosition;
            foreach (string walk in new [] { "Walking", "Running", "Swim forward" }) {
                // Samples the first and the almost-last frame and keeps only the horizontal
                // difference in the hips position.
                var c = Clip(walk); c.SampleAnimation(Body, 0f); Vector3 start = hips.localPosition;
                c.SampleAnimation(Body, c.length - 0.00002f); Vector3 travel = hips.localPosition - start; travel.y = 0f;
                drift[walk] = travel;
            }
            // The hips height at 0.49 s, where jump sampling starts, becomes the ceiling that
            // Drive applies to the jump.
            Clip("Standing jump").SampleAnimation(Body, 0.49f); standOrigin = hips.localPosition;
            if (outfit) foreach (var prefab in Assets.outfit) {
                var item = Instantiate(prefab, Body.transform, false);
                var boots = item.GetComponent<GentlemanBoots>();
                if (boots != null) {
                    if (!boots.Equip(Skin)) throw new InvalidOperationException("Gentleman boots did not bind.");
                    items["boots"] = item; continue;
                }
                var apparel = item.GetComponent<GentlemanApparel>();
                if (apparel == null || !apparel.Equip(Skin)) throw new InvalidOperationException("Gentleman apparel did not bind: " + prefab.name);
                // Apparel is stored under these keys, which SetDefaultGearVisible and Footwear
                // look up.
                string key = apparel.EquipmentSlot == GentlemanApparel.Slot.Head ? "arms" :
                             apparel.EquipmentSlot == GentlemanApparel.Slot.Coat ? "harness" :
                             apparel.EquipmentSlot == GentlemanApparel.Slot.Hands ? "gloves" :
                             apparel.EquipmentSlot == GentlemanApparel.Slot.Waist ? "belt" : "brooch";
                items[key] = item;
            }
            // Starts the idle pose and sets rawSample, so the first Drive blends from it.
            SampleTravel("Natural idle", 0f);
        }

        public void SetDefaultGearVisible(string slot, bool visible) {
            // Does nothing for an unknown slot or when the item is already in the requested state.
            if (!items.TryGetValue(slot, out var item) || item == null || item.activeSelf == visible) return;
            var a = item.GetComponent<GentlemanApparel>(); var b = item.GetComponent<GentlemanBoots>();
            // Gear is unequipped before it is deactivated and equipped again after it is
            // activated. Coverage is then refreshed on every active apparel item, since one piece
            // showing or hiding can change what the others cover.
            if (!visible) { if (a != null) a.Unequip(); if (b != null) b.Unequip(); }
            item.SetActive(visible);
            if (visible) { if (a != null) a.Equip(Skin); if (b != null) b.Equip(Skin); }
            foreach (var live in items.Values) { if (live != null && live.activeSelf && live.TryGetComponent(out GentlemanApparel apparel)) apparel.RefreshCoverage(); }
        }

        public void TickNpc(float speed, bool running, float walkPace, float runPace, KeeperAction action, float seconds, float dt) {
            Drive(action, seconds, false, false, 0f, false, 0f, false, speed, running, 1f, walkPace, runPace, dt);
        }
        public void RemoveTravelDrift(string name, float time) {
            // Removes the share of the cycle's travel reached at time; e.g. halfway through the
            // clip removes half of the drift.
            if (drift.TryGetValue(name, out Vector3 value)) hips.localPosition -= value * (time / Clip(name).length);
        }
        public SkinnedMeshRenderer[] Footwear { get {
            return items.TryGetValue("boots", out var boots) && boots != null && boots.activeInHierarchy
                ? boots.GetComponentsInChildren<SkinnedMeshRenderer>() : Array.Empty<SkinnedMeshRenderer>(); } }

        public void SampleTravel(string name, float seconds) {
            var c = Clip(name); if (c == null) return;
            // Clamps to just under the clip length, so the last sample stays inside the final
            // cycle.
            c.SampleAnimation(Body, Mathf.Clamp(seconds, 0f, Mathf.Max(0f, c.length - 0.00001f)));
            Current = name; rawSample = true;
        }
        public void Tick(DesktopPlayer player, KeeperActions actions, float dt) {
            var action = actions != null ? actions.Current : KeeperAction.Idle;
            float speed = player != null ? player.GroundVelocity.magnitude : 0f;
            // Running needs run mode and a ground speed above 1.18 times the walk speed; e.g. with
            // a walkSpeed of 1.87 that is about 2.21.
            bool run = player != null && player.RunningMode && speed > player.walkSpeed * 1.18f;
            Drive(action, actions != null ? actions.ActionTime : 0f,
                actions != null && actions.WeaponDrawn, player != null && player.IsSwimming, player != null ? player.Velocity.magnitude : 0f,
                player != null && player.IsJumping, player != null ? player.JumpElapsed : 0f, player != null && player.IsFalling,
                speed, run, player != null && Vector3.Dot(player.GroundVelocity, transform.forward) < -0.01f ? -1 : 1,
                (player != null ? player.walkSpeed : 1.87f) * Mathf.Abs(transform.lossyScale.z),
                (player != null ? player.runSpeed : 5.28f) * Mathf.Abs(transform.lossyScale.z), dt);
        }
        public void TickRemote(RemoteKeeperMotion m, float dt) {
            var action = m.Combat.CurrentAction;
            float seconds = m.Combat.ActionTime;
            // An active pickup with no combat action plays as Gather at the pickup's own sample
            // time.
            if (action == KeeperAction.None && m.Pickup.Active) { action = KeeperAction.Gather; seconds = m.Pickup.SampleTime; }
            Drive(action, seconds, m.Combat.Fighting, m.IsSwimming, m.Velocity.magnitude, m.Airborne.NativeJump,
                m.Airborne.NativeElapsed, m.Airborne.NativeFall, m.Speed, m.Speed > 2.6f,
                Vector3.Dot(m.Velocity, transform.forward) < -0.05f ? -1 : 1,
                1.87f * Mathf.Abs(transform.lossyScale.z), 5.28f * Mathf.Abs(transform.lossyScale.z), dt);
        }
        /// <summary>
        /// Branch order sets the priority: death or resurrect, then swimming, jumping or falling,
        /// gather or repair, attack, moving, and idle last.
        /// </summary>
        void Drive(KeeperAction action, float seconds, bool fighting, bool swimming, float swimSpeed, bool jump,
                   float jumpTime, bool fall, float speed, bool run, float sign, float walkPace, float runPace, float dt) {
            string next; float? sample = null; float rate = 1f;
            // Death plays forward over 2 s and resurrect backward over 2.2 s; e.g. death at 1 s
            // samples half the clip length.
            if (action == KeeperAction.Death || action == KeeperAction.Resurrect) { next = "Death"; float length = Clip(next).length, normalised = Mathf.Clamp01(seconds / (action == KeeperAction.Death ? 2f : 2.2f)); sample = action == KeeperAction.Death ? length * normalised : length * (1f - normalised); }
            else if (swimming) next = swimSpeed > 0.1f ? "Swim forward" : "Tread water";
            else if (jump || fall) { next = "Standing jump"; sample = fall ? 0.94f : Mathf.Lerp(0.49f, 1.14f, Mathf.Clamp01(jumpTime / 0.65f)); }
            else if (action == KeeperAction.Gather || action == KeeperAction.Repair) { next = "Gather loot"; sample = action == KeeperAction.Repair ? Mathf.Repeat(seconds, Clip(next).length) : seconds; }
            else if (action == KeeperAction.Attack || action == KeeperAction.SpinAttack) { next = "Right slash"; sample = seconds; }
            else if (speed > 0.08f) { next = run && sign > 0f ? "Running" : "Walking"; rate = sign * speed / Mathf.Max(0.1f, next == "Running" ? runPace : walkPace); }
            else next = "Natural idle";
            // Snapshots the current bone pose whenever the clip changes or after a raw sample, and
            // restarts the clock and the blend.
            if (rawSample || Current != next) { for (int i = 0; i < bones.Length; i++) { fromPositions[i] = bones[i].localPosition; fromRotations[i] = bones[i].localRotation; } clock = 0f; blend = 0f; Current = next; rawSample = false; }
            // The clock steps by at most 0.05 s per frame, so a long frame cannot jump far into
            // the clip. Mathf.Repeat wraps the time into range, including the negative times of
            // reverse playback.
            var clip = Clip(next); float time = sample.HasValue ? Mathf.Clamp(sample.Value, 0f, clip.length - 0.00001f) : Mathf.Repeat(clock += Mathf.Min(dt, 0.05f) * rate, clip.length);
            clip.SampleAnimation(Body, time);
            // Suppress the clip's root travel.
            Vector3 h = hips.localPosition;
            if (drift.TryGetValue(next, out Vector3 travel)) h -= travel * (time / clip.length);
            // The jump keeps the hips at their rest x and z and never lets them rise above the
            // height stored in standOrigin.
            if (next == "Standing jump") { h.x = restHip.x; h.z = restHip.z; h.y -= Mathf.Max(0f, h.y - standOrigin.y); }
            // Blends finish in 0.11 s, or 0.055 s while jumping or falling; e.g. with dt 0.011 a
            // walk blend advances 0.1 per frame.
            hips.localPosition = h; blend = Mathf.Min(1f, blend + dt / ((jump || fall) ? 0.055f : 0.11f));
            if (blend < 1f) for (int i = 0; i < bones.Length; i++) { bones[i].localPosition = Vector3.Lerp(fromPositions[i], bones[i].localPosition, blend); bones[i].localRotation = Quaternion.Slerp(fromRotations[i], bones[i].localRotation, blend); }
            // RunWeight moves toward 1 while Running and toward 0 otherwise, at 8 per second, so a
            // full swing takes 0.125 s.
            RunWeight = Mathf.MoveTowards(RunWeight, next == "Running" ? 1 : 0, dt * 8f);
        }
    }
}
