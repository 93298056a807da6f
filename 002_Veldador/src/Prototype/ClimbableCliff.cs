using UnityEngine;

namespace Veldador.Prototype
{
    /// <summary>
    /// Marks a Digger shelf as a touch-climb surface.
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("Veldador/World Building/Climbable Cliff")]
    public sealed class ClimbableCliff : MonoBehaviour
    {
    }
}
