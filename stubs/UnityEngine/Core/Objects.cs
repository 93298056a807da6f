// Unity stand-in: the object model (Object, GameObject, Component, Behaviour, MonoBehaviour, ScriptableObject).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine.SceneManagement;

[assembly: InternalsVisibleTo("Veldador-Unity")]
[assembly: InternalsVisibleTo("Veldador.Tests")]

namespace UnityEngine
{
    public class Object
    {
        static int lastId;
        internal int instanceId = ++lastId;
        internal bool destroyed;
        string objectName = "";

        public virtual string name { get => objectName; set => objectName = value ?? ""; }
        public HideFlags hideFlags { get; set; }
        public int GetEntityId() => instanceId;
        public override string ToString() => name + " (" + GetType().FullName + ")";
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !Alive(this);
        public override int GetHashCode() => instanceId;

        // A destroyed object compares equal to null, as in Unity.
        internal static bool Alive(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
        public static bool operator ==(Object a, Object b) => !Alive(a) || !Alive(b) ? !Alive(a) && !Alive(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => Alive(o);

        // Destroy takes effect at the end of the frame; DestroyImmediate at once.
        public static void Destroy(Object target) { if (Alive(target)) PlayerLoop.QueueDestroy(target); }
        public static void DestroyImmediate(Object target) { if (Alive(target)) target.DestroyNow(); }
        internal virtual void DestroyNow() => destroyed = true;

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go == null) return;
            // Here an object that is not a root carries its whole root hierarchy into the
            // persistent scene. Unity accepts only root objects, or components on them, and logs a
            // warning for any other object.
            go = go.transform.root.gameObject;
            SceneManager.Move(go, SceneManager.Persistent);
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Cloning.Clone(original, null, false);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Cloning.Clone(original, parent, worldPositionStays);

        public static T[] FindObjectsByType<T>() where T : Object => Find<T>(false).ToArray();
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => Find<T>(false).ToArray();
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive) where T : Object => Find<T>(findObjectsInactive == FindObjectsInactive.Include).ToArray();
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object => Find<T>(findObjectsInactive == FindObjectsInactive.Include).ToArray();
        public static T FindAnyObjectByType<T>() where T : Object => Find<T>(false).FirstOrDefault();

        // Objects in loaded scenes, the persistent scene included.
        internal static IEnumerable<T> Find<T>(bool includeInactive) where T : Object
        {
            foreach (GameObject root in SceneManager.AllRoots())
            {
                foreach (Transform t in root.transform.SelfAndDescendants())
                {
                    if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                    if (t.gameObject is T go) yield return go;
                    foreach (Component c in t.gameObject.components.ToArray())
                        // A disabled component on an active object is found, as in Unity; only inactive objects are left out.
                        if (c is T found && Alive(c)) yield return found;
                }
            }
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal SceneData sceneData;
        internal bool asset;
        bool active = true;

        public GameObject(string name)
        {
            this.name = name;
            asset = Resources.Creating;
            Add(new Transform());
            if (!asset) SceneManager.AddRoot(this, SceneManager.Active);
        }

        public Transform transform => (Transform)components[0];
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => active;
        public bool activeInHierarchy => active && !destroyed && (transform.parent == null ? !asset : transform.parent.gameObject.activeInHierarchy);
        public Scene scene => new Scene(transform.root.gameObject.sceneData);

        public void SetActive(bool value)
        {
            if (active == value) return;
            bool before = activeInHierarchy;
            active = value;
            if (before != activeInHierarchy) Lifecycle.ActiveChanged(this, !before);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            var component = (Component)Activator.CreateInstance(componentType, true);
            Add(component);
            foreach (RequireComponent require in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (Type needed in require.types)
                    if (needed != null && GetComponent(needed) == null) AddComponent(needed);
            Lifecycle.Added(component);
            return component;
        }
        void Add(Component component)
        {
            component.owner = this;
            components.Add(component);
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        internal Component GetComponent(Type type) => components.FirstOrDefault(c => type.IsInstanceOfType(c) && Alive(c));
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        internal T[] GetComponents<T>() => components.Where(c => c is T && Alive(c)).Cast<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) =>
            transform.SelfAndDescendants(includeInactive).SelectMany(t => t.gameObject.GetComponents<T>()).ToArray();
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) { result.Clear(); result.AddRange(GetComponentsInChildren<T>(includeInactive)); }
        internal T[] GetComponentsInParent<T>(bool includeInactive)
        {
            var found = new List<T>();
            for (Transform t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy) found.AddRange(t.gameObject.GetComponents<T>());
            return found.ToArray();
        }
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        internal T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        public static GameObject CreatePrimitive(PrimitiveType type) => Primitives.Create(type);

        internal override void DestroyNow()
        {
            if (destroyed) return;
            foreach (Transform child in transform.Children.ToArray()) child.gameObject.DestroyNow();
            if (activeInHierarchy) Lifecycle.ActiveChanged(this, false);
            foreach (Component c in Enumerable.Reverse(components.ToArray())) Lifecycle.Destroyed(c);
            transform.Detach();
            SceneManager.RemoveRoot(this);
            foreach (Component c in components) c.destroyed = true;
            destroyed = true;
        }
    }

    public class Component : Object
    {
        internal GameObject owner;

        public GameObject gameObject => owner;
        public Transform transform => owner?.transform;
        public string tag { get => owner.tag; set => owner.tag = value; }
        public override string name { get => owner?.name ?? ""; set { if (owner != null) owner.name = value; } }
        public T GetComponent<T>() => owner.GetComponent<T>();
        public Component GetComponent(Type type) => owner.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => owner.TryGetComponent(out component);
        public T[] GetComponents<T>() => owner.GetComponents<T>();
        public T GetComponentInChildren<T>() => owner.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => owner.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => owner.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => owner.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) => owner.GetComponentsInChildren(includeInactive, result);
        public T[] GetComponentsInParent<T>() => owner.GetComponentsInParent<T>(false);
        public T GetComponentInParent<T>() => owner.GetComponentInParent<T>(false);

        internal override void DestroyNow()
        {
            if (destroyed) return;
            // Destroying a Transform here destroys its whole GameObject. Unity does not allow a
            // Transform to be destroyed and logs an error instead.
            if (this is Transform) { owner.DestroyNow(); return; }
            Lifecycle.Destroyed(this);
            owner.components.Remove(this);
            destroyed = true;
        }
    }

    public class Behaviour : Component
    {
        bool isEnabled = true;
        public bool enabled
        {
            get => isEnabled;
            set
            {
                if (isEnabled == value) return;
                isEnabled = value;
                if (gameObject != null && gameObject.activeInHierarchy) Lifecycle.EnabledChanged(this);
            }
        }
        public bool isActiveAndEnabled => isEnabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal bool awoken, started, onEnableCalled;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (!gameObject.activeInHierarchy) throw new InvalidOperationException("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
            var coroutine = new Coroutine(this, routine);
            coroutines.Add(coroutine);
            coroutine.Step();
            return coroutine;
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.Stop(); }
        public void StopAllCoroutines() { foreach (Coroutine c in coroutines.ToArray()) c.Stop(); }
    }

    /// <summary>
    /// Unity sends Awake, OnEnable, OnDisable and OnDestroy to ScriptableObjects, and makes them
    /// through ScriptableObject.CreateInstance. This stub defines neither, so objects of this kind
    /// are made without any of those messages.
    /// </summary>
    public class ScriptableObject : Object { }

    public class TextAsset : Object
    {
        readonly string contents;
        internal TextAsset() : this("") { }
        internal TextAsset(string text) { contents = text; }
        /// <summary>
        /// ToString is not overridden here, so it gives the name and type. Unity's
        /// TextAsset.ToString returns the text itself.
        /// </summary>
        public string text => contents;
    }
}
