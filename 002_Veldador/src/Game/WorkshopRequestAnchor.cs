using UnityEngine;

namespace Veldador.Game {
    /// <summary>Marks a scene object as one of the two workshop request destinations.</summary>
    [DisallowMultipleComponent]
    public sealed class WorkshopRequestAnchor : MonoBehaviour {
        /// <summary>
        /// Exactly one of the two destinations per object, enforced by DisallowMultipleComponent.
        /// </summary>
        [Tooltip("Off: the request book. On: the completed requests cabinet. Keep this component on the moved object.")]
        public bool completedRequests;
    }
}
