/*
 * A component that gives one placed barbecue a serialized object id and placement owner, plus an
 * optional transform to use as its effect model. The id and owner are hidden in the Inspector and
 * change only through SetIdentity or NewIdentity.
 */
using System;
using UnityEngine;

namespace Veldador.Game
{
    // Stable identity for one placed barbecue. The optional effect model is the
    // original brick-grill model used for food and smoke.
    [DisallowMultipleComponent]
    [SelectionBase]
    [AddComponentMenu("Veldador/Cooking Grill")]
    public sealed class CookingGrill : MonoBehaviour
    {
        [SerializeField, HideInInspector] string objectId;
        [SerializeField, HideInInspector] string placementOwner;
        [Tooltip("Optional original brick-grill model for food and smoke. Leave empty for other models.")]
        [SerializeField] Transform effectModel;
        public string ObjectId => objectId;
        public string PlacementOwner => placementOwner;
        public Transform EffectModel => effectModel;
        public void SetEffectModel(Transform model) { effectModel = model; }
        public void SetIdentity(string id, string owner) { objectId = id; placementOwner = owner; }
        /// <summary>
        /// The id is "grill-" followed by a GUID as 32 hex digits without hyphens.
        /// </summary>
        public void NewIdentity(string owner)
        { SetIdentity("grill-" + Guid.NewGuid().ToString("N"), owner); }
        /// <summary>
        /// Unity calls Reset when the component is added or reset in the editor, which gives the
        /// grill a fresh id with an empty owner.
        /// </summary>
        void Reset() { NewIdentity(""); }
    }
}
