namespace Veldador.Game
{
    /// <summary>Shared cadence rule for Animator clips. A zero interval produces
    /// the per-frame path; a positive interval gives one bounded clip revision
    /// per window. A pose transition is never suppressed.</summary>
    public sealed class WildlifeAnimationSchedule
    {
        float accumulated;
        public float Interval { get; set; }

        public bool Due(float deltaTime, bool changedPose, out float blendTime)
        {
            accumulated += deltaTime;
            blendTime = accumulated;
            // The small tolerance stops float drift from delaying a due revision by one frame.
            if (!changedPose && Interval > 0f && accumulated + 1e-06f < Interval) return false;
            // Blend time is the whole elapsed window, so a revision covers every skipped frame.
            accumulated = 0f;
            return true;
        }
    }
}
