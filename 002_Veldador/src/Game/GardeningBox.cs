/*
 * Unity component that stores a serialized object id and placement owner, both set only through
 * SetIdentity.
 */
using System;
using UnityEngine;

namespace Veldador.Game
{
    [DisallowMultipleComponent, SelectionBase]
    [AddComponentMenu("Veldador/Gardening Box")]
    public sealed class GardeningBox : MonoBehaviour
    {
        [SerializeField, HideInInspector] string objectId;
        [SerializeField, HideInInspector] string placementOwner;
        public string ObjectId => objectId;
        public string PlacementOwner => placementOwner;
        public void SetIdentity(string id, string owner)
        {
            objectId = id;
            placementOwner = owner;
        }
        /// <summary>
        /// Ids have the form "planter-" followed by a 32-hex-digit GUID.
        /// </summary>
        public void NewIdentity(string owner) => SetIdentity("planter-" + Guid.NewGuid().ToString("N"), owner);
        /// <summary>
        /// Unity calls Reset when the component is added or reset, which gives it a fresh id and an
        /// empty owner.
        /// </summary>
        void Reset() => NewIdentity("");
    }
}
