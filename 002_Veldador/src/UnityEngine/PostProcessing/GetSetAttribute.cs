/*
 * Property attribute that tags a field with a name and a writable dirty flag.
 */
namespace UnityEngine.PostProcessing
{
    sealed public class GetSetAttribute : PropertyAttribute
    {
        public readonly string name;
        public bool dirty;

        public GetSetAttribute(string name)
        {
            this.name = name;
        }
    }
}
