/*
 * Sends this object's NavMeshAgent toward the destination transform's position whenever the
 * component is enabled.
 */
using UnityEngine;
using UnityEngine.AI;

namespace Digger {
    public class NavTest : MonoBehaviour {
        public Transform destination;
        private void OnEnable() {
            GetComponent<NavMeshAgent>().destination = destination.position;
        }
    }
}
