// Unity stand-in: the MonoBehaviour life cycle (Awake, OnEnable, Start, OnDisable, OnDestroy) and script messages.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags] public enum HideFlags { None = 0, DontSaveInEditor = 4, DontSaveInBuild = 16, DontSave = 52, HideAndDontSave = 61 }
    public enum FindObjectsInactive { Exclude, Include }
    /// <summary>
    /// Unity also has InstanceID here, which sorts the results; this stub defines only None.
    /// </summary>
    public enum FindObjectsSortMode { None }
    public enum Space { World, Self }
    /// <summary>
    /// Capsule, which Unity numbers 1, is not defined in this stub, so CreatePrimitive cannot make
    /// one; the other members keep Unity's numbers, which is why Cylinder is set to 2.
    /// </summary>
    public enum PrimitiveType { Sphere, Cylinder = 2, Cube, Plane, Quad }

    internal static class Lifecycle
    {
        const BindingFlags Any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        // While a scene is being built, Awake and OnEnable wait until all its objects exist, as when Unity loads a scene.
        static List<Component> deferred;

        internal static MethodInfo Method(Type type, string name)
        {
            if (methods.TryGetValue((type, name), out MethodInfo found)) return found;
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && found == null; t = t.BaseType)
                found = t.GetMethods(Any | BindingFlags.DeclaredOnly).FirstOrDefault(m => m.Name == name);
            return methods[(type, name)] = found;
        }

        // Calls one message on one behaviour; an exception is logged and the frame goes on.
        internal static object Call(MonoBehaviour behaviour, string message, params object[] arguments)
        {
            MethodInfo method = Method(behaviour.GetType(), message);
            if (method == null) return null;
            try { return method.Invoke(behaviour, method.GetParameters().Length == 0 ? null : arguments); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); return null; }
        }

        internal static void Send(GameObject target, string message, params object[] arguments)
        {
            foreach (MonoBehaviour behaviour in target.components.OfType<MonoBehaviour>().ToArray())
                if (Object.Alive(behaviour) && behaviour.isActiveAndEnabled) Call(behaviour, message, arguments);
        }

        static int deferDepth;
        internal static void BeginDeferring() { if (deferDepth++ == 0) deferred = new List<Component>(); }
        internal static void EndDeferring()
        {
            if (--deferDepth > 0) return;
            // As at a scene load, Awake and OnEnable follow [DefaultExecutionOrder], then the order the objects were made in.
            List<Component> pending = deferred.OrderBy(c => c.GetType().GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0).ToList();
            deferred = null;
            foreach (Component c in pending) if (Object.Alive(c) && c.gameObject.activeInHierarchy) Wake(c);
        }

        internal static void Added(Component component)
        {
            if (deferred != null) deferred.Add(component);
            else if (component.gameObject.activeInHierarchy) Wake(component);
        }

        static void Wake(Component component)
        {
            if (!(component is MonoBehaviour behaviour) || !Object.Alive(behaviour)) return;
            if (!behaviour.awoken)
            {
                behaviour.awoken = true;
                PlayerLoop.Register(behaviour);
                Call(behaviour, "Awake");
            }
            if (Object.Alive(behaviour) && behaviour.enabled && !behaviour.onEnableCalled && behaviour.gameObject.activeInHierarchy)
            {
                behaviour.onEnableCalled = true;
                Call(behaviour, "OnEnable");
            }
        }

        static void Sleep(MonoBehaviour behaviour)
        {
            if (!behaviour.onEnableCalled) return;
            behaviour.onEnableCalled = false;
            Call(behaviour, "OnDisable");
        }

        internal static void ActiveChanged(GameObject go, bool nowActive)
        {
            foreach (Transform t in go.transform.SelfAndDescendants().ToArray())
            {
                if (t != go.transform && !t.gameObject.activeSelf) continue;
                foreach (Component c in t.gameObject.components.ToArray())
                {
                    if (deferred != null && nowActive) { if (!deferred.Contains(c)) deferred.Add(c); continue; }
                    if (nowActive) Wake(c);
                    else if (c is MonoBehaviour behaviour)
                    {
                        Sleep(behaviour);
                        behaviour.StopAllCoroutines();
                    }
                }
            }
        }

        internal static void EnabledChanged(Behaviour behaviour)
        {
            if (!(behaviour is MonoBehaviour mono)) return;
            if (mono.enabled) Wake(mono);
            else Sleep(mono);
        }

        internal static void Destroyed(Component component)
        {
            if (!(component is MonoBehaviour behaviour)) return;
            Sleep(behaviour);
            behaviour.StopAllCoroutines();
            if (behaviour.awoken) Call(behaviour, "OnDestroy");
        }
    }
}
