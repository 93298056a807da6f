// Unity stand-in: scenes (UnityEngine.SceneManagement). The game's start builds each scene's objects in code.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    internal sealed class SceneData
    {
        static int lastHandle;
        internal readonly int handle = ++lastHandle;
        internal readonly string name;
        internal readonly List<GameObject> roots = new List<GameObject>();
        internal bool loaded = true;
        internal SceneData(string name) { this.name = name; }
    }

    public struct SceneHandle
    {
        readonly ulong raw;
        internal SceneHandle(ulong raw) { this.raw = raw; }
        public ulong GetRawData() => raw;
    }

    public struct Scene
    {
        internal readonly SceneData data;
        internal Scene(SceneData data) { this.data = data; }

        public SceneHandle handle => new SceneHandle((ulong)(data?.handle ?? 0));
        public string name => data?.name ?? "";
        /// <summary>
        /// Built from the name as Assets/Scenes/&lt;name&gt;.unity; Unity gives the scene asset's
        /// real path.
        /// </summary>
        public string path => data == null ? "" : "Assets/Scenes/" + data.name + ".unity";
        public bool isLoaded => data != null && data.loaded;
        public bool IsValid() => data != null;
        public GameObject[] GetRootGameObjects() => data?.roots.ToArray() ?? new GameObject[0];
        public void GetRootGameObjects(List<GameObject> rootGameObjects)
        {
            rootGameObjects.Clear();
            if (data != null) rootGameObjects.AddRange(data.roots);
        }
        public override bool Equals(object obj) => obj is Scene s && data == s.data;
        public override int GetHashCode() => data?.handle ?? 0;
        public static bool operator ==(Scene a, Scene b) => a.data == b.data;
        public static bool operator !=(Scene a, Scene b) => a.data != b.data;
    }

    public static class SceneManager
    {
        static readonly List<SceneData> scenes = new List<SceneData>();
        internal static readonly SceneData Persistent = new SceneData("DontDestroyOnLoad");
        static SceneData active;
        // Builds a scene's objects by name; set by the player from the game's start.
        internal static Action<string> Builder = name => { };

        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;

        internal static SceneData Active => active ?? (active = Open("Untitled"));
        static SceneData Open(string name)
        {
            var data = new SceneData(name);
            scenes.Add(data);
            return data;
        }

        internal static IEnumerable<GameObject> AllRoots() => scenes.Concat(new[] { Persistent }).SelectMany(s => s.roots.ToArray()).ToArray();
        internal static void AddRoot(GameObject go, SceneData scene) { go.sceneData = scene; scene.roots.Add(go); }
        internal static void RemoveRoot(GameObject go) => go.sceneData?.roots.Remove(go);
        internal static void Move(GameObject go, SceneData scene)
        {
            RemoveRoot(go);
            AddRoot(go, scene);
        }

        public static int sceneCount => scenes.Count;
        public static Scene GetSceneAt(int index) => new Scene(scenes[index]);
        public static Scene GetActiveScene() => new Scene(Active);
        public static Scene GetSceneByName(string name) => new Scene(scenes.FirstOrDefault(s => s.name == name));
        public static Scene GetSceneByPath(string scenePath) => new Scene(scenes.FirstOrDefault(s => new Scene(s).path == scenePath));
        public static bool SetActiveScene(Scene scene)
        {
            if (!scene.isLoaded) return false;
            active = scene.data;
            return true;
        }
        public static Scene CreateScene(string sceneName) => new Scene(Open(sceneName));
        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            if (go.transform.parent != null) throw new ArgumentException("Gameobject is not a root in a scene");
            Move(go, scene.data);
        }

        // Loads the scene the next frame: the game's start builds its objects, then Awake and OnEnable run and sceneLoaded is raised.
        // As in Unity, a scene's path ("Assets/Scenes/VeldadorTown.unity") names it as its name does.
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            sceneName = System.IO.Path.GetFileNameWithoutExtension(sceneName);
            if (!Application.CanStreamedLevelBeLoaded(sceneName)) { Debug.LogError("Scene '" + sceneName + "' couldn't be loaded because it has not been added to the build settings"); return null; }
            var operation = new AsyncOperation();
            PlayerLoop.NextFrame(() => { Load(sceneName, mode); operation.Finish(); });
            return operation;
        }

        internal static Scene Load(string sceneName, LoadSceneMode mode)
        {
            SceneData scene = new SceneData(sceneName);
            if (mode == LoadSceneMode.Single)
                foreach (SceneData old in scenes.ToArray())
                {
                    // Objects made before the first scene loads (start-up hooks) end up in it, as in Unity.
                    if (old.name == "Untitled") foreach (GameObject root in old.roots.ToArray()) Move(root, scene);
                    Unload(old);
                }
            scenes.Add(scene);
            SceneData previous = active;
            active = scene;
            Lifecycle.BeginDeferring();
            try { Builder(sceneName); }
            finally
            {
                active = mode == LoadSceneMode.Single || previous == null || !previous.loaded ? scene : previous;
                Lifecycle.EndDeferring();
            }
            sceneLoaded?.Invoke(new Scene(scene), mode);
            return new Scene(scene);
        }

        /// <summary>
        /// No check keeps the last loaded scene from being unloaded; Unity refuses that and returns
        /// null.
        /// </summary>
        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            var operation = new AsyncOperation();
            PlayerLoop.NextFrame(() => { Unload(scene.data); operation.Finish(); });
            return operation;
        }

        static void Unload(SceneData scene)
        {
            if (scene == null || !scene.loaded) return;
            foreach (GameObject root in scene.roots.ToArray()) Object.DestroyImmediate(root);
            scene.loaded = false;
            scenes.Remove(scene);
            if (active == scene) active = scenes.FirstOrDefault();
            sceneUnloaded?.Invoke(new Scene(scene));
        }
    }
}
