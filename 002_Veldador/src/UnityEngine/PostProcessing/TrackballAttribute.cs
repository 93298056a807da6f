/*
 * Two property attributes: one carries a method name for a trackball field, the other carries no
 * data and marks a trackball group.
 */
namespace UnityEngine.PostProcessing
{
    sealed public class TrackballAttribute : PropertyAttribute
    {
        public readonly string method;

        public TrackballAttribute(string method)
        {
            this.method = method;
        }
    }

    public sealed class TrackballGroupAttribute : PropertyAttribute
    {
        public TrackballGroupAttribute()
        {
        }
    }
}
