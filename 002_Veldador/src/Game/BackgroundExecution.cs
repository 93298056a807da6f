/*
 * Stores in PlayerPrefs whether the game keeps running unfocused, defaulting to on. It applies the
 * setting before the first scene loads and again whenever SetEnabled changes it.
 */
using UnityEngine;

namespace Veldador.Game
{
    public static class BackgroundExecution
    {
        private const string Key = "veldador.runInBackground.v1";

        public static bool Enabled => PlayerPrefs.GetInt(Key, 1) != 0;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void ApplySaved()
        {
            Application.runInBackground = Enabled;
        }

        public static void SetEnabled(bool enabled)
        {
            PlayerPrefs.SetInt(Key, enabled ? 1 : 0);
            PlayerPrefs.Save();
            ApplySaved();
        }
    }
}
