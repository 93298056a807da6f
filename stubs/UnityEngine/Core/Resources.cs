// Unity stand-in: Resources, read from the game's Resources folder. Data files are real; art is a blank
// placeholder (.asset) that names only the parts the game looks up.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;

namespace UnityEngine
{
    public sealed class ResourceRequest : AsyncOperation
    {
        internal Object loaded;
        public Object asset => loaded;
    }

    public static class Resources
    {
        static readonly string[] TextExtensions = { ".json", ".txt", ".bytes", ".csv" };
        const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        static readonly Dictionary<string, Object> cache = new Dictionary<string, Object>();
        // Set by the player: the folder that holds the game's resources.
        internal static string Root = Environment.GetEnvironmentVariable("VELDADOR_RESOURCES") ?? "Resources";
        // GameObjects made while an asset loads are assets: they belong to no scene and never wake.
        internal static bool Creating;

        public static T Load<T>(string path) where T : Object => Load(path, typeof(T)) as T;
        internal static Object Load(string path, Type type)
        {
            // Resources do not change while the player runs, so a missing one is remembered too.
            string key = path + "|" + type.FullName;
            if (cache.TryGetValue(key, out Object cached) && (cached is null || Object.Alive(cached))) return cached;
            string file = Find(path, type);
            return cache[key] = file == null ? null : Read(file, type);
        }

        public static T[] LoadAll<T>(string path) where T : Object
        {
            var found = new List<T>();
            string folder = Path.Combine(Root, path);
            IEnumerable<string> files = Directory.Exists(folder) ? Directory.GetFiles(folder, "*", SearchOption.AllDirectories) : new[] { Find(path, typeof(T)) }.Where(f => f != null);
            foreach (string file in files)
            {
                string relative = file.Substring(Root.Length).TrimStart('/', '\\');
                string asset = Path.ChangeExtension(relative, null);
                if (Load(asset, typeof(T)) is T main) found.Add(main);
                if (Path.GetExtension(file) == ".asset") found.AddRange(SubAssets<T>(file));
            }
            return found.ToArray();
        }

        public static ResourceRequest LoadAsync<T>(string path) where T : Object
        {
            var request = new ResourceRequest();
            PlayerLoop.NextFrame(() => { request.loaded = Load<T>(path); request.Finish(); });
            return request;
        }

        public static void UnloadAsset(Object assetToUnload)
        {
            // This only drops the object from the cache: the object stays alive, and a later Load
            // reads a new copy from the file. Unity refuses GameObjects and components here, which
            // this stub accepts.
            foreach (string key in cache.Where(p => p.Value == assetToUnload).Select(p => p.Key).ToArray()) cache.Remove(key);
        }

        /// <summary>
        /// Only cached resources, objects in loaded scenes and the materials of scene renderers are
        /// found here. Unity returns every loaded object, including the parts of prefab assets and
        /// objects made at run time that no scene refers to.
        /// </summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object =>
            cache.Values.OfType<T>().Concat(Object.Find<T>(true)).Concat(Object.Find<Renderer>(true).SelectMany(r => r.sharedMaterials).OfType<T>())
                .Where(Object.Alive).Distinct().ToArray();

        static string Find(string path, Type type)
        {
            string folder = Path.GetDirectoryName(Path.Combine(Root, path));
            string name = Path.GetFileName(path);
            if (!Directory.Exists(folder)) return null;
            string[] candidates = Directory.GetFiles(folder, name + ".*").Where(f => Path.GetFileNameWithoutExtension(f) == name).ToArray();
            bool text = type == typeof(TextAsset) || type == typeof(Object);
            return candidates.FirstOrDefault(f => text && TextExtensions.Contains(Path.GetExtension(f)))
                ?? candidates.FirstOrDefault(f => Path.GetExtension(f) == ".asset");
        }

        static Object Read(string file, Type type)
        {
            if (TextExtensions.Contains(Path.GetExtension(file)))
                return type.IsAssignableFrom(typeof(TextAsset)) ? new TextAsset(File.ReadAllText(file)) { name = Path.GetFileNameWithoutExtension(file) } : null;
            string text = File.ReadAllText(file).Trim();
            JObject data = text.Length == 0 ? new JObject() : JObject.Parse(text);
            Type made = data["type"] != null ? TypeNamed((string)data["type"]) : type;
            if (made == null || !type.IsAssignableFrom(made) || made == typeof(Object) || made.IsAbstract) return null;
            Object asset = Make(made, data);
            asset.name = (string)data["name"] ?? Path.GetFileNameWithoutExtension(file);
            return asset;
        }

        static IEnumerable<T> SubAssets<T>(string file) where T : Object
        {
            string text = File.ReadAllText(file).Trim();
            if (text.Length == 0) yield break;
            foreach (JObject sub in (JArray)JObject.Parse(text)["assets"] ?? new JArray())
            {
                Type made = TypeNamed((string)sub["type"]);
                if (made != null && typeof(T).IsAssignableFrom(made))
                {
                    Object asset = Make(made, sub);
                    asset.name = (string)sub["name"] ?? "";
                    yield return (T)asset;
                }
            }
        }

        // A blank object of the type, with the parts and fields the placeholder names.
        internal static Object Make(Type type, JObject data)
        {
            if (type == typeof(GameObject))
            {
                bool wasCreating = Creating;
                Creating = true;
                try { return Build(data, null); }
                finally { Creating = wasCreating; }
            }
            var asset = (Object)Activator.CreateInstance(type, true);
            Assign(asset, data["fields"] as JObject);
            return asset;
        }

        // Objects and components first; then their fields, which may name parts of this prefab ("./Armature/Hips", "." for the root).
        static GameObject Build(JObject data, Transform parent)
        {
            var fields = new List<(Component, JObject)>();
            GameObject root = Build(data, parent, fields);
            foreach ((Component component, JObject values) in fields) Assign(component, values, root.transform);
            return root;
        }

        static GameObject Build(JObject data, Transform parent, List<(Component, JObject)> fields)
        {
            var go = new GameObject((string)data["name"] ?? "");
            if (parent != null) go.transform.SetParent(parent, false);
            if (data["position"] != null) go.transform.localPosition = data["position"].ToObject<Vector3>();
            foreach (JToken component in (JArray)data["components"] ?? new JArray())
            {
                Type type = TypeNamed(component.Type == JTokenType.String ? (string)component : (string)component["type"]);
                Component added = type == typeof(Transform) ? go.transform : go.AddComponent(type);
                if (component is JObject described && described["fields"] is JObject values) fields.Add((added, values));
            }
            foreach (JObject child in (JArray)data["children"] ?? new JArray()) Build(child, go.transform, fields);
            return go;
        }

        internal static Type TypeNamed(string name) =>
            AppDomain.CurrentDomain.GetAssemblies().SelectMany(a => { try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); } })
                .FirstOrDefault(t => t.Name == name || t.FullName == name);

        static void Assign(object target, JObject fields, Transform prefab = null)
        {
            if (fields == null) return;
            foreach (JProperty field in fields.Properties())
            {
                Type type = target.GetType();
                FieldInfo info = null;
                for (Type t = type; t != null && info == null; t = t.BaseType) info = t.GetField(field.Name, Members | BindingFlags.DeclaredOnly);
                if (info != null) { info.SetValue(target, Convert(field.Value, info.FieldType, prefab)); continue; }
                PropertyInfo property = type.GetProperty(field.Name, Members);
                if (property == null) throw new MissingFieldException(type.Name, field.Name);
                property.SetValue(target, Convert(field.Value, property.PropertyType, prefab));
            }
        }

        // A string stands for another resource's path where the field holds an Object.
        static object Convert(JToken value, Type type, Transform prefab)
        {
            if (value.Type == JTokenType.Null) return null;
            if (typeof(Object).IsAssignableFrom(type) && prefab != null && ((string)value).StartsWith("."))
            {
                string path = ((string)value).TrimStart('.').TrimStart('/');
                Transform part = path.Length == 0 ? prefab : prefab.Find(path);
                return type == typeof(GameObject) ? (object)part?.gameObject : type == typeof(Transform) ? part : part?.GetComponent(type);
            }
            if (typeof(Object).IsAssignableFrom(type)) return Load((string)value, type);
            if (type.IsArray && value is JArray items)
            {
                Array array = Array.CreateInstance(type.GetElementType(), items.Count);
                for (int i = 0; i < items.Count; i++) array.SetValue(Convert(items[i], type.GetElementType(), prefab), i);
                return array;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>) && value is JArray list)
            {
                var result = (IList)Activator.CreateInstance(type);
                foreach (JToken item in list) result.Add(Convert(item, type.GetGenericArguments()[0], prefab));
                return result;
            }
            if (value is JObject nested && !type.IsPrimitive && type != typeof(string) && !(type.Namespace ?? "").StartsWith("Newtonsoft"))
            {
                object made = Activator.CreateInstance(type, true);
                Assign(made, nested, prefab);
                return made;
            }
            return value.ToObject(type);
        }
    }
}
