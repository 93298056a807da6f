// Unity stand-in: Instantiate as a deep copy of an object, or of a GameObject with its hierarchy and components.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    internal static class Cloning
    {
        const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        internal static Object Clone(Object original, Transform parent, bool worldPositionStays)
        {
            if (!Object.Alive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null)
            {
                var copy = (Object)Activator.CreateInstance(original.GetType(), true);
                // Every instance field is copied here, serialized or not, while Unity's
                // Instantiate of a ScriptableObject or other non-GameObject asset copies only
                // serialized fields and leaves the rest at their defaults.
                CopyFields(original, copy, new Dictionary<object, object> { [original] = copy });
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var map = new Dictionary<object, object>();
            GameObject clone;
            Lifecycle.BeginDeferring();
            try
            {
                clone = Structure(source, map);
                clone.name = source.name + "(Clone)";
                foreach (KeyValuePair<object, object> pair in map.ToArray())
                    if (pair.Key is Component from && !(from is Transform)) Fill(from, (Component)pair.Value, map);
                // A root clone keeps the original's world pose; a parented one its local pose, or its world pose when asked.
                if (parent != null) clone.transform.SetParent(parent, false);
                if (parent == null || worldPositionStays) clone.transform.SetPositionAndRotation(source.transform.position, source.transform.rotation);
            }
            finally { Lifecycle.EndDeferring(); }
            return original is Component c ? (Object)map[c] : clone;
        }

        // Same objects, components and transforms; fields are filled once every object exists.
        static GameObject Structure(GameObject source, Dictionary<object, object> map)
        {
            var go = new GameObject(source.name) { layer = source.layer, tag = source.tag, hideFlags = source.hideFlags };
            go.SetActive(source.activeSelf);
            map[source] = go;
            map[source.transform] = go.transform;
            go.transform.localPosition = source.transform.localPosition;
            go.transform.localRotation = source.transform.localRotation;
            go.transform.localScale = source.transform.localScale;
            foreach (Component c in source.components.Skip(1))
            {
                var made = (Component)Activator.CreateInstance(c.GetType(), true);
                made.owner = go;
                go.components.Add(made);
                map[c] = made;
                Lifecycle.Added(made);
            }
            foreach (Transform child in source.transform.Children)
                Structure(child.gameObject, map).transform.SetParent(go.transform, false);
            return go;
        }

        // Engine components copy all their state; scripts copy their serialized fields, as Unity does.
        static void Fill(Component from, Component to, Dictionary<object, object> map)
        {
            bool engine = from.GetType().Assembly == typeof(Object).Assembly;
            if (from is Behaviour b) ((Behaviour)to).enabled = b.enabled;
            for (Type t = from.GetType(); t != typeof(Component) && t != typeof(Behaviour) && t != typeof(MonoBehaviour); t = t.BaseType)
                foreach (FieldInfo field in t.GetFields(Fields))
                    if (!field.IsInitOnly && (engine || Serialized(field))) field.SetValue(to, Copy(field.GetValue(from), map));
        }

        static bool Serialized(FieldInfo field) =>
            !field.IsNotSerialized && !field.IsStatic && (field.IsPublic || field.IsDefined(typeof(SerializeField))) && !typeof(Delegate).IsAssignableFrom(field.FieldType);

        // Objects inside the copied hierarchy are remapped, other Objects stay shared; arrays, lists and serializable data are copied.
        static object Copy(object value, Dictionary<object, object> map)
        {
            if (value == null || value is string || value.GetType().IsPrimitive || value.GetType().IsEnum) return value;
            if (map.TryGetValue(value, out object mapped)) return mapped;
            if (value is Object) return value;
            Type type = value.GetType();
            if (value is Array array)
            {
                var copy = (Array)array.Clone();
                for (int i = 0; i < copy.Length; i++) copy.SetValue(Copy(array.GetValue(i), map), i);
                return copy;
            }
            if (value is IList list && type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var copy = (IList)Activator.CreateInstance(type);
                foreach (object item in list) copy.Add(Copy(item, map));
                return copy;
            }
            // A public field holding a non-serializable class keeps the same reference in the
            // clone, while Unity does not serialize such a field, so its clone holds the field's
            // initial value.
            if (type.IsValueType || !type.IsSerializable) return value;
            object clone = System.Runtime.Serialization.FormatterServices.GetUninitializedObject(type);
            // A plain serializable object reached through two fields stays one shared object in
            // the clone, while Unity's default serialization gives each field its own copy.
            map[value] = clone;
            CopyFields(value, clone, map);
            return clone;
        }

        // Every field below Object's own, deep-copied as above.
        static void CopyFields(object from, object to, Dictionary<object, object> map)
        {
            for (Type t = from.GetType(); t != null && t != typeof(Object); t = t.BaseType)
                foreach (FieldInfo field in t.GetFields(Fields))
                    if (!field.IsInitOnly) field.SetValue(to, Copy(field.GetValue(from), map));
        }
    }
}
