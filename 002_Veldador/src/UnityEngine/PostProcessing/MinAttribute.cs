/*
 * Property attribute that records a minimum float value for the field it tags.
 */
namespace UnityEngine.PostProcessing
{
    sealed public class MinAttribute : PropertyAttribute
    {
        public readonly float min;

        public MinAttribute(float min)
        {
            this.min = min;
        }
    }
}
