/*
 * Cancels the hip travel baked into a lady's native jump clip, so the character's own simulated
 * motion drives the jump. The constructor records three things at takeoff: the hip position, the
 * hip facing, and the turn between the run or idle facing and the jump facing. Each Tick samples
 * the clip at a time derived from the jump state, then moves and turns the offset transform
 * against the sampled hip displacement. Tick returns false when no jump pose applies, leaving
 * offset at identity.
 */
using UnityEngine;

namespace Veldador.Game
{
    /// <summary>Bone-derived one-shot jump presentation for ladies sampled from their native jump clip.</summary>
    public sealed class LadyJumpPresentation
    {
        const string action = "Jump";
        const float takeoff = 0.56f, contact = 1.08f, landingEnd = 1.16f, Recovery = 0.07f;
        readonly LadyNativeAnimation animation;
        readonly Transform offset;
        Transform hips;
        Vector3 origin;
        Quaternion heading = Quaternion.identity;
        float landing = Recovery;
        bool airborne;
        public float SampleTime { get; private set; }

        public LadyJumpPresentation(LadyNativeAnimation animation, Transform offset)
        {
            // Without a Jump clip, hips stays null, which makes every Tick return false.
            this.animation = animation; this.offset = offset; if (!animation.Has(action)) return;
            animation.SampleAt(animation.Has("Run") ? "Run" : "Idle", 0);
            var before = HipAxis(animation.Body.transform);
            animation.SampleAt(action, takeoff);
            hips = Joint(animation.Body.transform, "Hips");
            origin = offset.InverseTransformPoint(hips.position);
            var after = HipAxis(animation.Body.transform);
            // This is the angle from the takeoff hip axis back to the run or idle hip axis, so
            // turning offset by heading lines the jump body up with the facing it leaves.
            heading = Quaternion.AngleAxis(Vector3.SignedAngle(after, before, Vector3.up), Vector3.up);
            // Clears the selection, so the next sample resets the body to its rest pose, even when
            // that sample is Jump.
            animation.Restart();
        }
        static Transform Joint(Transform root, string name)
        {
            foreach (var item in root.GetComponentsInChildren<Transform>())
                if (item.name == name || item.name.EndsWith(":" + name)) return item;
            throw new System.InvalidOperationException("Missing native jump joint " + name);
        }
        Vector3 HipAxis(Transform root) => Vector3.ProjectOnPlane(
            offset.InverseTransformDirection(Joint(root, "RightUpLeg").position - Joint(root, "LeftUpLeg").position), Vector3.up).normalized;

        public void Reset()
        {
            offset.localPosition = Vector3.zero;
            offset.localRotation = Quaternion.identity;
            airborne = false;
            landing = Recovery;
        }

        /// <summary>Displaces the presentation root to cancel the sampled hip motion of the jump clip.</summary>
        public bool Tick(bool jumping, float elapsed, bool falling, float dt)
        {
            // Cleared first, so the hip position below is measured in the unshifted frame and a
            // false return leaves no stale displacement.
            offset.localPosition = Vector3.zero; offset.localRotation = Quaternion.identity;
            if (!hips) return false;
            if (jumping)
            {
                airborne = true; landing = 0;
                // For example, elapsed 0.325 gives 0.5, which samples 0.82 between takeoff and
                // contact.
                SampleTime = Mathf.Lerp(takeoff, contact, Mathf.Clamp01(elapsed / 0.65f));
            }
            else if (airborne && !falling)
            {
                // Freeze at native ground contact for a few render frames, independently of simulation cadence.
                airborne = false; landing = 0; SampleTime = contact;
            }
            else if (airborne) SampleTime = contact - 0.05f;
            else if (landing < Recovery) { landing += dt; SampleTime = Mathf.Lerp(contact, landingEnd, Mathf.Clamp01(landing / Recovery)); }
            else return false;
            animation.SampleAt(action, SampleTime);
            var current = offset.InverseTransformPoint(hips.position) - origin;
            // Only upward hip motion is cancelled; a dip below the takeoff height stays visible.
            current.y = Mathf.Max(0, current.y);
            offset.localRotation = heading;
            // current is in offset's scaled local space, so it is multiplied by the x scale to
            // become a parent-space displacement.
            offset.localPosition = -(heading * current) * offset.localScale.x;
            return true;
        }
    }
}
