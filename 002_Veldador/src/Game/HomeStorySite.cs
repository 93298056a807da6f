/*
 * Holds scene-placed transforms for the home story's roles and makes sure a HomeStoryReveal sits
 * on the same object.
 */
using UnityEngine;
namespace Veldador.Game
{
    /// <summary>Named local coordinates for the bundled home story.</summary>
    [DisallowMultipleComponent]
    public sealed class HomeStorySite : MonoBehaviour
    {
        public Transform entrance;
        public Transform room;
        public Transform window;
        public Transform music;
        public Transform notes;
        public Transform reveal;
        public Transform departure;

        void Start()
        {
            // HomeStoryReveal's Awake reads this component, so it is added here if absent.
            if (GetComponent<HomeStoryReveal>() == null) gameObject.AddComponent<HomeStoryReveal>();
        }

        /// <summary>Resolve a role to its local coordinate.</summary>
        public Transform Point(string role) => role switch
        {
            "entrance" => entrance,
            "window" => window,
            "music" => music,
            "notes" => notes,
            "reveal" => reveal,
            _ => room
        };
    }
}
