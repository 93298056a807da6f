using UnityEngine;

namespace Veldador.Architecture
{
    /// <summary>
    /// Rotates a windmill's sail assembly continuously about its local Z-axis. Mount it
    /// on the wheel and set the hub as the object's pivot. A negative speed reverses the
    /// turn.
    /// </summary>
    public sealed class ArchitecturalWindmillRotor : MonoBehaviour
    {
        [Tooltip("Sail speed in degrees per second. Set to zero to stop the windmill.")]
        [Range(-12f, 12f)] public float degreesPerSecond = 4f;

        /// <summary>
        /// Scaling by deltaTime keeps the speed frame-rate independent. At 4 degrees per second,
        /// one full turn takes 90 seconds.
        /// </summary>
        void Update() => transform.Rotate(Vector3.forward, degreesPerSecond * Time.deltaTime, Space.Self);
    }
}
