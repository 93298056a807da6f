/*
 * Attaches itself to every object named town-hall-clock in each loaded scene, now and on later
 * loads. Awake finds the two hand pivots by their local Z offset and records their rest rotations.
 * LateUpdate turns the hands only when the game clock's minute changes, and OnDestroy restores the
 * rest pose.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Veldador.Game
{
    public sealed class TownTowerClock : MonoBehaviour
    {
        private Transform hour, minute;
        private Quaternion hourRest, minuteRest;
        private int previous = -1;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Install()
        {
            // Unsubscribing first keeps repeated installs from double-subscribing.
            SceneManager.sceneLoaded -= Loaded;
            SceneManager.sceneLoaded += Loaded;
            for (int i = 0; i < SceneManager.sceneCount; i++) Attach(SceneManager.GetSceneAt(i));
        }

        private static void Loaded(Scene scene, LoadSceneMode mode) => Attach(scene);

        private static void Attach(Scene scene)
        {
            if (!scene.isLoaded) return;
            foreach (var root in scene.GetRootGameObjects())
                foreach (var transform in root.GetComponentsInChildren<Transform>(true))
                    if (transform.name == "town-hall-clock" && transform.GetComponent<TownTowerClock>() == null)
                        transform.gameObject.AddComponent<TownTowerClock>();
        }

        private void Awake()
        {
            foreach (Transform child in transform)
            {
                // Pivots are children that have children and no Renderer. The hour pivot sits at z
                // 0.065 and the minute pivot at 0.075, each within 0.001.
                if (child.childCount == 0 || child.GetComponent<Renderer>() != null) continue;
                if (Mathf.Abs(child.localPosition.z - .065f) < .001f) hour = child;
                if (Mathf.Abs(child.localPosition.z - .075f) < .001f) minute = child;
            }
            // Disabling here keeps LateUpdate from ever running with a missing hand.
            if (hour == null || minute == null) { Debug.LogWarning("Town clock hand pivots were not found on " + name); enabled = false; return; }
            hourRest = hour.localRotation;
            minuteRest = minute.localRotation;
        }

        private void LateUpdate()
        {
            using (GraphicsPathDiagnostics.Scope diagnosticScope = new GraphicsPathDiagnostics.Scope("LateUpdate/TownTowerClock"))
            {
            var time = TownClock.At(TownClock.Now);
            // previous starts at -1, so the first frame always sets the hands.
            if (time.MinuteOfDay == previous) return;
            previous = time.MinuteOfDay;
            int hours = time.Hour, minutes = time.Minute;
            // The rotation is about local Z, after the rest rotation. At 15:30 the hour hand gets
            // (3 + 0.5) × 30 = 105° and the minute hand 180°.
            hour.localRotation = hourRest * Quaternion.Euler(0f, 0f, (hours % 12 + minutes / 60f) * 30f);
            minute.localRotation = minuteRest * Quaternion.Euler(0f, 0f, minutes * 6f);
            }
        }

        private void OnDestroy() { if (hour != null) hour.localRotation = hourRest; if (minute != null) minute.localRotation = minuteRest; }
    }
}
