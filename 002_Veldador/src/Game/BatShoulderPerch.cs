using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace Veldador.Game {
    /// <summary>Lets a bat follow its keeper in flight and fold onto the keeper's shoulder while the keeper stands still.</summary>
    [DefaultExecutionOrder(200)]
    public sealed class BatShoulderPerch : MonoBehaviour {
        readonly BatFlightFollow flight = new BatFlightFollow();
        Transform keeper, shoulder, model;
        Transform[] bones;
        Quaternion[] folded;
        Quaternion flightRotation;
        Vector3 flightPosition;
        Vector3 previous;
        float still;
        float blend;
        Transform[] feet;

        public void Bind(Transform owner, GameObject bat) {
            keeper = owner;
            model = bat.transform;
            shoulder = owner.GetComponentsInChildren<Transform>()
                .FirstOrDefault(t => t.name.EndsWith("_shoulder_r"));
            // The model's own local pose is kept as the flight pose that perching blends away
            // from.
            flightRotation = model.localRotation;
            flightPosition = model.localPosition;
            previous = keeper.position;
            bones = model.GetComponentsInChildren<Transform>().Where(t => t.name.Contains("_Armature")).ToArray();
            var flying = bones.Select(t => t.localRotation).ToArray();
            // Rotate the whole shoulder/elbow/radius chain in world space.  Fold the
            // separate wing tips using their world-space up axes too.
            foreach (string suffix in new[] { "R", "L" }) {
                float side = suffix == "R" ? 1f : -1f;
                Aim("arm1." + suffix, "arm2." + suffix, new Vector3(side * .15f, 0, -1));
                Aim("arm2." + suffix, "wing1." + suffix, new Vector3(side * .05f, -.15f, 1));
                Aim("wing1." + suffix, "wing2." + suffix, new Vector3(side * .08f, 0, -1));
                FoldTip("wing2." + suffix, new Vector3(side * .04f, 0, -1));
                FoldTip("wing3." + suffix, new Vector3(side * .04f, 0, -1));
            }
            // The wings are posed once into the folded shape, stored, then put back to flight;
            // Place later blends between the two.
            folded = bones.Select(t => t.localRotation).ToArray();
            for (int i = 0; i < bones.Length; i++) bones[i].localRotation = flying[i];
            feet = bones.Where(t => t.name.StartsWith("leg2.")).ToArray();
            // Reset from the current keeper so the first step starts at the keeper.
            flight.Reset(keeper.position, keeper.forward, Mathf.Abs(keeper.lossyScale.y));
        }

        void Aim(string name, string child, Vector3 direction) {
            Transform bone = bones.FirstOrDefault(t => t.name == name + "_Armature");
            Transform next = bones.FirstOrDefault(t => t.name == child + "_Armature");
            // A rig missing either bone keeps that bone's pose instead of failing.
            if (!bone || !next) return;
            bone.rotation = Quaternion.FromToRotation(
                next.position - bone.position,
                transform.TransformDirection(direction)) * bone.rotation;
        }
        void FoldTip(string name, Vector3 direction) {
            Transform tip = bones.FirstOrDefault(t => t.name == name + "_Armature");
            if (tip) tip.rotation = Quaternion.FromToRotation(
                tip.up, transform.TransformDirection(direction)) * tip.rotation;
        }

        void LateUpdate() {
            using (GraphicsPathDiagnostics.Scope route = new GraphicsPathDiagnostics.Scope("LateUpdate/BatShoulderPerch")) Tick(Time.deltaTime);
        }

        internal void Tick(float deltaTime) {
            if (!keeper || !model) return;
            // The time step is floored at 1 ms so a zero delta cannot divide by zero.
            float speed = (keeper.position - previous).magnitude / Mathf.Max(.001f, deltaTime);
            previous = keeper.position;
            // Time spent below 0.08 units/s adds up; any faster frame resets it.
            still = speed < .08f ? still + deltaTime : 0;
            // Perching starts after 0.6 s standing still and fills at 2 per second (about 0.5 s);
            // movement lifts it off at 5 per second.
            blend = Mathf.MoveTowards(blend, still > .6f ? 1 : 0, deltaTime * (speed > .08f ? 5 : 2));
            // Flight keeps stepping while perched, so taking off starts from an up-to-date flight
            // pose.
            flight.Step(keeper.position, keeper.forward, Mathf.Abs(keeper.lossyScale.y), deltaTime);
            Place(blend);
        }

        /// <summary>Applies a chosen perch amount between flight and the shoulder.</summary>
        public void Place(float amount) {
            // The amount is clamped and stored, so a later Tick carries on from it.
            blend = Mathf.Clamp01(amount);
            transform.rotation = Quaternion.Slerp(flight.Rotation, keeper.rotation, blend);
            float keeperScale = Mathf.Abs(keeper.lossyScale.y);
            // Perch just outside the right shoulder, or at a fixed offset from the
            // keeper when the rig has no such bone.
            Vector3 perch = shoulder
                ? shoulder.position + keeper.right * .16f * keeperScale
                : keeper.position + keeper.rotation * new Vector3(.3f, 1.6f, 0) * keeperScale;
            transform.position = Vector3.Lerp(flight.Position, perch, blend);
            // The body pitches up to 75 degrees on the perch; the position is reset each call so
            // the foot shift below does not pile up.
            model.localRotation = Quaternion.Slerp(flightRotation, Quaternion.Euler(-75, 0, 0) * flightRotation, blend);
            model.localPosition = flightPosition;
            // The target mixes current bones with the folded pose, so from frame to frame the
            // bones ease in over time rather than jump.
            for (int i = 0; i < bones.Length; i++) bones[i].localRotation = Quaternion.Slerp(bones[i].localRotation, folded[i], blend);
            // Settle the feet on the perch while wings and torso stay folded.
            if (blend > 0 && feet.Length > 0) {
                Vector3 anchor = Vector3.zero;
                foreach (Transform foot in feet) anchor += foot.position;
                anchor /= feet.Length;
                // Move the model so the average foot position sits just above the perch.
                model.position += (transform.position + Vector3.up * .025f * keeperScale - anchor) * blend;
            }
        }
    }
}
