/*
 * Drives a test character by sampling animation clips directly rather than through an Animator.
 * BuildOutfit creates the rig under the motor's visual, finds the hip bone, measures the swim
 * clip's drift and equips the outfit pieces onto the rig's body. Each LateUpdate picks a clip from
 * the motor's state, or the one chosen in the on-screen panel. It then advances a clock scaled by
 * ground speed, samples the pose and corrects the hip. The panel also resets the motor and swaps
 * the waist belt between two variants.
 */
using System;
using Veldador.Prototype;
using UnityEngine;

namespace Veldador.Characters.VictorianGentleman
{
    // A throw-away movement/animation harness in its own tiny scene.
    [DefaultExecutionOrder(150)]
    public sealed class GentlemanTestPlayer : MonoBehaviour
    {
        public DesktopPlayer motor;
        public Camera followCamera;
        public GameObject actorAsset, wideBelt;
        public GameObject[] outfit;
        public AnimationClip[] clips;

        GameObject actor;
        Transform hip;
        Vector3 hipRest;
        Vector3 swimDrift;
        GentlemanApparel activeBelt;
        SkinnedMeshRenderer body;
        float time;
        int previous = -1, selected = -1;
        bool takeoffRunning;
        float takeoffHipY;
        Vector3 cameraVelocity;

        /// <summary>
        /// These indices address both Labels and clips, and BuildOutfit requires clips to have
        /// exactly as many entries as Labels.
        /// </summary>
        public const int Walking = 0, Running = 1, Idle = 2, OriginalIdle = 3, StandJump = 4,
            RunJump = 5, Swim = 6, Tread = 7, Gather = 8, Lantern = 9, Slash = 10, Death = 11;
        public string Current => previous < 0 ? "Starting" : Labels[previous];

        static readonly string[] Labels = {
            "Walk", "Run", "Natural idle", "Original idle", "Standing jump", "Running jump", "Swim forward",
            "Tread water", "Gather loot", "Lantern grip", "Right slash", "Death"
        };

        /// <summary>
        /// Looping clips wrap their time, while every other clip holds its last frame.
        /// </summary>
        static bool Loops(int index) => index is Walking or Running or Idle or OriginalIdle or Swim or Tread or Lantern;

        public void BuildOutfit()
        {
            if (actor) return;
            if (!motor || !motor.visual || !actorAsset || clips == null || clips.Length != Labels.Length)
                throw new InvalidOperationException("The isolated Gentleman test scene is incomplete.");
            actor = Instantiate(actorAsset, motor.visual, false);
            actor.name = "Victorian Gentleman - Test Rig";
            // Disabled so that only SampleAnimation sets the pose.
            foreach (var animator in actor.GetComponentsInChildren<Animator>(true)) animator.enabled = false;
            foreach (var animation in actor.GetComponentsInChildren<Animation>(true)) animation.enabled = false;

            body = actor.GetComponentInChildren<SkinnedMeshRenderer>(true);
            // Takes the first body bone whose name ends in 'Hips'.
            foreach (var bone in body.bones) if (bone && bone.name.EndsWith("Hips", StringComparison.Ordinal)) { hip = bone; break; }
            if (!hip) throw new InvalidOperationException("No Gentleman hip found.");
            hipRest = hip.localPosition;

            // Measure the swim clip's net hip travel over one cycle so it can be removed later.
            clips[Swim].SampleAnimation(actor, 0f);
            var begin = hip.localPosition;
            clips[Swim].SampleAnimation(actor, clips[Swim].length);
            // Remove only net XZ travel.
            swimDrift = hip.localPosition - begin; swimDrift.y = 0;
            // Leaves the rig in the idle clip's first frame before garments bind to its bones.
            clips[Idle].SampleAnimation(actor, 0f);
            foreach (var source in outfit)
            {
                var instance = Instantiate(source, actor.transform, false);
                // An outfit piece may carry boots, a garment or both, and any failed equip aborts
                // the build.
                if (instance.TryGetComponent<GentlemanBoots>(out var boot) && !boot.Equip(body))
                    throw new InvalidOperationException("Cannot equip the approved boots.");
                if (instance.TryGetComponent<GentlemanApparel>(out var garment))
                {
                    if (!garment.Equip(body)) throw new InvalidOperationException("Cannot equip " + source.name);
                    if (garment.EquipmentSlot == GentlemanApparel.Slot.Waist) activeBelt = garment;
                }
            }
        }

        void Start() => BuildOutfit();

        /// <summary>
        /// Checks swimming first, then airborne, then idle, then run or walk. For example, swimming
        /// at 0.05 gives Tread, and grounded at exactly 0.08 gives Idle.
        /// </summary>
        public static int MotorClip(bool swimming, float waterSpeed, bool jumping, bool falling,
            bool runningAtTakeoff, float groundSpeed, bool runMode)
        {
            if (swimming) return waterSpeed > 0.1f ? Swim : Tread;
            if (jumping || falling) return runningAtTakeoff ? RunJump : StandJump;
            if (groundSpeed <= 0.08f) return Idle;
            return runMode ? Running : Walking;
        }

        void LateUpdate()
        {
            if (!actor || !hip) return;

            // Once an air clip is selected, its takeoff speed owns the jump flavor instead of
            // the grounded animation's current step cycle.
            if (motor.IsJumping && previous != StandJump && previous != RunJump)
            {
                // Captured only on the frame a jump begins from a non-jump clip. A running takeoff
                // needs run mode and a ground speed above 2, since the squared speed must exceed
                // 4.
                takeoffRunning = motor.RunningMode && motor.GroundVelocity.sqrMagnitude > 4;
                takeoffHipY = hip.localPosition.y;
            }
            int next = selected >= 0 ? selected : MotorClip(motor.IsSwimming, motor.Velocity.magnitude,
                motor.IsJumping, motor.IsFalling, takeoffRunning, motor.GroundVelocity.magnitude, motor.RunningMode);
            // Switching clips restarts the clock.
            if (next != previous) { time = 0; previous = next; }
            var clip = clips[next];
            if (!clip) return;
            // Walk and Run play faster with ground speed. For example, speed 3 with walkSpeed 1.5
            // plays Walk at double rate, and the 0.1 floor stops a zero speed setting from
            // dividing by zero.
            float speedRatio = next == Running ? (motor.GroundVelocity.magnitude / Mathf.Max(0.1f, motor.runSpeed))
                : next == Walking ? (motor.GroundVelocity.magnitude / Mathf.Max(0.1f, motor.walkSpeed)) : 1f;
            // Clips chosen in the panel always play at normal rate.
            time += Time.deltaTime * (selected >= 0 ? 1 : speedRatio);
            float sample = Loops(next) ? Mathf.Repeat(time, clip.length) : Mathf.Min(time, clip.length);
            // Game jumps map the elapsed jump time onto the clip; falling holds a fixed landing pose.
            if (selected < 0 && (next == StandJump || next == RunJump))
                sample = motor.IsJumping ? clip.length * (0.10f + 0.72f * Mathf.Clamp01(motor.JumpElapsed / 0.65f))
                    : clip.length * 0.63f;
            clip.SampleAnimation(actor, sample);
            if (selected < 0)
            {
                var p = hip.localPosition;
                // Drift is subtracted in proportion to cycle progress, so at the cycle's end the
                // hip is back at its start position instead of creeping forward.
                if (next == Swim) p -= swimDrift * (sample / clip.length);
                if (next == StandJump || next == RunJump)
                {
                    // Jump clips keep the hip at its rest XZ and at the takeoff height. A recorded
                    // height of exactly zero falls back to the rest height.
                    p.x = hipRest.x;
                    p.y = takeoffHipY == 0 ? hipRest.y : takeoffHipY;
                    p.z = hipRest.z;
                }
                hip.localPosition = p;
            }

            if (followCamera)
            {
                // The camera eases toward a fixed offset from the motor with a 0.15 smoothing time
                // and aims one unit above it.
                var target = motor.transform.position + new Vector3(2.7f, 2f, 4.4f);
                followCamera.transform.position = Vector3.SmoothDamp(followCamera.transform.position, target, ref cameraVelocity, 0.15f);
                followCamera.transform.LookAt(motor.transform.position + Vector3.up);
            }
        }

        void SwapBelt()
        {
            if (!activeBelt || !body || !wideBelt) return;
            // Instantiated copies keep the source name as a prefix, which shows which belt variant
            // is worn.
            bool fitted = activeBelt.name.StartsWith(wideBelt.name, StringComparison.Ordinal);
            var replacement = fitted ? Array.Find(outfit, x => x.name == "Gentleman Belt") : wideBelt;
            if (!replacement) return;
            var previous = activeBelt;
            // Unequipped first because Equip refuses a garment whose slot on the same body is
            // still held by another.
            previous.Unequip();
            var instance = Instantiate(replacement, actor.transform, false).GetComponent<GentlemanApparel>();
            if (instance.Equip(body))
            {
                activeBelt = instance;
                Destroy(previous.gameObject);
            }
            else { Destroy(instance.gameObject); previous.Equip(body); }
        }

        void OnGUI()
        {
            GUILayout.BeginArea(new Rect(16, 16, 245, 440), GUI.skin.box);
            GUILayout.Label("Victorian Gentleman • isolated test");
            GUILayout.Label("Current: " + Current);
            if (GUILayout.Button("Use game movement controls")) { selected = -1; time = 0; }
            if (GUILayout.Button("Reset to start")) { motor.ResetToSpawn(); selected = -1; time = 0; }
            if (GUILayout.Button("Swap waist belt")) SwapBelt();
            GUILayout.Label("Sample original clips in place:");
            // Choosing a clip resets the motor to spawn and restarts the clock. The clip stays
            // selected until game controls are chosen again.
            for (int i = 0; i < Labels.Length; i++) if (GUILayout.Button(Labels[i])) { selected = i; time = 0; motor.ResetToSpawn(); }
            GUILayout.EndArea();
        }
    }
}
