using System;
using UnityEngine;

namespace Veldador.Game
{
    /// <summary>
    /// Creator-authored quest props. Runs in edit mode too so the frozen corpse preview can be shown;
    /// in gameplay its visibility follows the local quest state.
    /// </summary>
    [DisallowMultipleComponent]
    [ExecuteAlways]
    [SelectionBase]
    public sealed class QuestInteractionObject : MonoBehaviour
    {
        [HideInInspector] public bool fittedPickupBox;

        [SerializeField][HideInInspector] private string objectId;
        [SerializeField]
        [Tooltip("Require this height for cave/upstairs objectives. Export and publish after changing it.")]
        public bool useAuthoredHeight;
        [SerializeField]
        [Tooltip("Hide in gameplay unless the local Keeper has an active step using this object. Edit mode remains visible.")]
        public bool showOnlyDuringActiveQuestStep;
        [SerializeField]
        [Tooltip("Show the copied NPC appearance frozen at the end of its death animation.")]
        public bool frozenDeathPose;
        [SerializeField][HideInInspector] public string corpseAppearance;
        private QuestCorpseVisual corpse;

        // Gameplay-only presentation state; created on enable and restored on disable.
        private QuestObjectPresentation presentation;

        private void OnEnable()
        {
            // In edit mode only the preview is built; quest visibility and registration are
            // gameplay-only.
            if (!Application.isPlaying) { RebuildCorpse(); return; }
            presentation = new QuestObjectPresentation(gameObject);
            // Props that only show during their step start hidden until the visibility registry
            // updates them.
            SetQuestVisible(!showOnlyDuringActiveQuestStep);
            QuestObjectVisibility.Register(this);
        }

        private void OnDisable()
        {
            QuestObjectVisibility.Unregister(this);
            // Restores full visibility so a disabled prop is not left hidden.
            presentation?.Show(true);
            presentation = null;
            corpse?.Dispose();
            corpse = null;
        }

        /// <summary>Rebuilds the frozen death-pose appearance from the saved fields.</summary>
        public void RebuildCorpse()
        {
            corpse?.Dispose();
            corpse = null;
            if (frozenDeathPose && !string.IsNullOrEmpty(corpseAppearance))
            {
                corpse = new QuestCorpseVisual();
                corpse.Create(transform, corpseAppearance);
            }
        }

        internal bool QuestVisible { get; private set; } = true;

        /// <summary>Shows or hides the quest prop, building the frozen corpse first when it becomes visible.</summary>
        internal void SetQuestVisible(bool visible)
        {
            // The corpse is built lazily on first show. The presentation is restored and then
            // recreated around the rebuild, so it captures the newly baked renderers.
            if (visible && frozenDeathPose && corpse == null)
            {
                presentation?.Show(true);
                RebuildCorpse();
                presentation = new QuestObjectPresentation(gameObject);
            }
            QuestVisible = visible;
            presentation?.Show(visible);
        }

        public string Id => objectId;
        public string displayName = "Quest object";
        /// <summary>
        /// The "N" format gives 32 hex digits with no dashes.
        /// </summary>
        public void NewIdentity() => objectId = "qobj-" + Guid.NewGuid().ToString("N");
        private void Reset() { NewIdentity(); displayName = name; }
    }
}
