// Unity stand-in: animation clips, the Animator and legacy Animation components, and curves. They keep their settings; nothing is sampled.
namespace UnityEngine
{
    public class Motion : Object
    {
        internal Motion() { }
    }

    public sealed class AnimationClip : Motion
    {
        public float length { get; internal set; }
        // Sampling poses nothing: no bone moves.
        public void SampleAnimation(GameObject go, float time) { }
    }

    public class RuntimeAnimatorController : Object
    {
        internal RuntimeAnimatorController() { }
    }

    public class Animator : Behaviour
    {
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public bool applyRootMotion { get; set; }
    }

    public sealed class Animation : Behaviour
    {
        public bool playAutomatically { get; set; } = true;
        /// <summary>
        /// Stop does nothing here, while Unity's Animation.Stop stops every animation this
        /// component started and rewinds them.
        /// </summary>
        public void Stop() { }
    }

    public struct Keyframe
    {
        internal float time, value, inTangent, outTangent;
        public Keyframe(float time, float value) : this(time, value, 0f, 0f) { }
        internal Keyframe(float time, float value, float inTangent, float outTangent)
        {
            this.time = time;
            this.value = value;
            this.inTangent = inTangent;
            this.outTangent = outTangent;
        }
    }

    public class AnimationCurve
    {
        internal readonly Keyframe[] keys;
        public AnimationCurve(params Keyframe[] keys) { this.keys = (Keyframe[])(keys ?? new Keyframe[0]).Clone(); }

        // A straight line: both keys' tangents are the line's slope.
        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            if (timeStart == timeEnd) return new AnimationCurve(new Keyframe(timeStart, valueStart));
            float slope = (valueEnd - valueStart) / (timeEnd - timeStart);
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, slope), new Keyframe(timeEnd, valueEnd, slope, 0f));
        }
    }
}
