/*
 * Marks a scene object as the place of one quest chain step, shown by a sphere gizmo when
 * selected.
 */
using UnityEngine;

namespace Veldador.Game
{
    [DisallowMultipleComponent]
    public sealed class AuthoredQuestTarget : MonoBehaviour
    {
        public string chainId;
        public string stepId;
        [Tooltip("Optional published target ID. Chain and step are always required.")]
        public string targetId;

        /// <summary>
        /// Chain "mill" and step "2" give "mill:2".
        /// </summary>
        public string Key => chainId + ":" + stepId;

        private void OnDrawGizmosSelected()
        {
            Gizmos.color = new Color(0.39f, 0.96f, 0.67f);
            Gizmos.DrawWireSphere(transform.position, 2.903226f);
        }
    }
}
