// Unity stand-in: the GPU-driven rendering assembly's marker component, which keeps an object out of the GPU resident drawer.
namespace UnityEngine.Rendering
{
    public class DisallowGPUDrivenRendering : MonoBehaviour { }
}
