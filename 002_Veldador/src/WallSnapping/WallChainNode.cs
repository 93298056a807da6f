using System.Collections.Generic;
using UnityEngine;

namespace Veldador.WallSnapping
{
    /// A wall-chain link: records which joints of this wall are joined to which
    /// joints of other walls.
    [DisallowMultipleComponent]
    [AddComponentMenu("")]
    public sealed class WallChainNode : MonoBehaviour
    {
        [System.Serializable]
        public sealed class Link
        {
            public GameObject other;
            /// <summary>
            /// Index of the joint on this wall. otherJoint is the joint on the other wall.
            /// </summary>
            public int joint;
            public int otherJoint;

            public Link(GameObject other, int joint, int otherJoint)
            {
                this.other = other;
                this.joint = joint;
                this.otherJoint = otherJoint;
            }
        }

        [HideInInspector] public bool anchor;
        /// <summary>
        /// Each Link is one joined pair of joints.
        /// </summary>
        [HideInInspector] public List<Link> links = new List<Link>();
        [HideInInspector] public Vector3 gateWestOffset, gateEastOffset;
    }
}
