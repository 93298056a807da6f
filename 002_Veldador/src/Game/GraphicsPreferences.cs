/*
 * Keeps the applied graphics options and two HUD toggles in PlayerPrefs, reading each one only on
 * first use and caching it in a static field. Save copies and validates the options, writes them
 * as JSON and raises Changed so listeners can reapply them; Current hands out a copy, so edits
 * stay local until saved.
 */
using System;
using UnityEngine;

namespace Veldador.Game
{
    public static class GraphicsPreferences
    {
        private const string Key = "veldador.graphics.v1";
        private const string FpsKey = "veldador.hud.showFps"; private static bool? fpsVisible;
        private const string CoordinatesKey = "veldador.hud.showCoordinates"; private static bool? coordinatesVisible;
        private static GraphicsOptions current;
        public static bool ShowFps
        {
            // The first read fetches the stored int and caches it, with a missing key meaning off;
            // later reads use only the cache.
            get { return (fpsVisible ?? (fpsVisible = PlayerPrefs.GetInt(FpsKey, 0) != 0)).Value; }
            set
            {
                // Unchanged values return early, which avoids a PlayerPrefs write and save on
                // every repeated assignment.
                if (ShowFps == value) { return; }
                fpsVisible = value; PlayerPrefs.SetInt(FpsKey, value ? 1 : 0); PlayerPrefs.Save();
            }
        }
        public static bool ShowCoordinates
        {
            get { return (coordinatesVisible ?? (coordinatesVisible = PlayerPrefs.GetInt(CoordinatesKey, 0) != 0)).Value; }
            set
            {
                if (ShowCoordinates == value) { return; }
                coordinatesVisible = value; PlayerPrefs.SetInt(CoordinatesKey, value ? 1 : 0); PlayerPrefs.Save();
            }
        }
        public static GraphicsOptions Current { get { return (current ?? (current = Load())).Copy(); } }
        /// <summary>
        /// Reads the cached value directly, without the copy that Current makes.
        /// </summary>
        public static float ViewDistance { get { return (current ?? (current = Load())).viewDistance; } }
        public static event Action Changed;
        public static GraphicsOptions Preset(string name)
        {
            if (name == "Low") { return new GraphicsOptions { preset=name, renderScale=.65f, viewDistance=80f, vegetation=.20f, lod=.55f, frameLimit=30, shadows=0, textures=1, effects=false }; }
            // textures keeps its default of 0, the full-detail mipmap level.
            if (name == "Balanced") { return new GraphicsOptions { preset=name, renderScale=.85f, viewDistance=100f, vegetation=.6f, lod=1f, frameLimit=60, shadows=1, effects=false }; }
            return new GraphicsOptions();
        }
        /// <summary>
        /// Falls back to the High defaults when the stored JSON throws ArgumentException or yields
        /// null, and then validates either result.
        /// </summary>
        private static GraphicsOptions Load() { GraphicsOptions o=null; try { o=JsonUtility.FromJson<GraphicsOptions>(PlayerPrefs.GetString(Key,"")); } catch(ArgumentException){} if(o==null){o=Preset("High");} o.Validate(); return o; }
        public static void Save(GraphicsOptions options) { current=options.Copy(); current.Validate(); PlayerPrefs.SetString(Key,JsonUtility.ToJson(current)); PlayerPrefs.Save(); Changed?.Invoke(); }
        /// <summary>
        /// Runs before the first scene loads, so each play session reloads options from PlayerPrefs
        /// and starts with no leftover Changed subscribers.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)] private static void ResetStatics() { current=null; Changed=null; }
    }
}
