/*
 * Keeps the game flow, player and camera rig alive across a town reload by moving them into a
 * temporary scene and back into the reloaded town. Only one transfer may be active, tracked by the
 * static current; Detach must come first. While ReloadTown loads the town, SuppressReloadedFlow
 * disables any other GameFlow handed to it, and ReloadTown destroys that duplicate before moving
 * the kept roots back, activating the town and unloading the temporary scene.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Veldador.Game
{
    internal sealed class DungeonSceneTransfer
    {
        private static DungeonSceneTransfer current;
        private readonly List<GameObject> roots = new List<GameObject>();
        private GameFlow owner, replacement;
        private Scene transit;
        private string townPath;
        private bool returning;

        public bool Detached { get { return current == this; } }

        public void Detach(GameFlow flow, Scene town)
        {
            if (current != null) throw new System.InvalidOperationException("A world transition is already active.");
            owner = flow; townPath = town.path; transit = SceneManager.CreateScene("Veldador live Keeper session"); current = this;
            foreach (var root in new[] { flow.transform, flow.player.transform, flow.cameraRig.transform })
                if (!roots.Contains(root.gameObject))
                {
                    // Unparented first, keeping world pose, because only root objects can move
                    // between scenes.
                    root.SetParent(null, true); SceneManager.MoveGameObjectToScene(root.gameObject, transit); roots.Add(root.gameObject);
                }
            foreach (var root in roots.ToArray())
            {
                // Ring visuals sitting at scene root would be lost with the town, so they are
                // carried too; parented visuals are skipped.
                foreach (var ring in root.GetComponentsInChildren<CombatGroundRing>(true)) KeepVisual(ring.SceneVisual);
                foreach (var ring in root.GetComponentsInChildren<WildlifeSelectionRing>(true)) KeepVisual(ring.SceneVisual);
            }
        }

        private void KeepVisual(GameObject visual)
        {
            if (visual == null || roots.Contains(visual) || visual.transform.parent != null) return;
            SceneManager.MoveGameObjectToScene(visual, transit); roots.Add(visual);
        }

        public static bool SuppressReloadedFlow(GameFlow candidate)
        {
            // Returns false when no return is in progress and for the original flow, leaving both
            // untouched.
            if (current == null || !current.returning || candidate == current.owner) return false;
            current.replacement = candidate; candidate.gameObject.SetActive(false);
            if (candidate.player != null) candidate.player.gameObject.SetActive(false);
            if (candidate.cameraRig != null) candidate.cameraRig.gameObject.SetActive(false);
            return true;
        }

        public IEnumerator ReloadTown()
        {
            if (!Detached) yield break;
            returning = true;
            var town = SceneManager.GetSceneByPath(townPath);
            if (!town.isLoaded) yield return SceneManager.LoadSceneAsync(townPath, LoadSceneMode.Additive);
            town = SceneManager.GetSceneByPath(townPath);
            if (!town.isLoaded) throw new System.InvalidOperationException("Town reload did not finish.");
            if (replacement != null)
            {
                if (replacement.player != null) Object.Destroy(replacement.player.gameObject);
                if (replacement.cameraRig != null) Object.Destroy(replacement.cameraRig.gameObject);
                Object.Destroy(replacement.gameObject);
                replacement = null;
            }
            foreach (var root in roots) if (root != null) SceneManager.MoveGameObjectToScene(root, town);
            // current and returning are cleared before the transit scene unloads, so a new Detach
            // is allowed from here on.
            roots.Clear(); SceneManager.SetActiveScene(town); current = null; returning = false;
            if (transit.isLoaded) yield return SceneManager.UnloadSceneAsync(transit);
        }

        public void Forget()
        {
            if (current == this) current = null;
            roots.Clear();
        }
    }
}
