// Unity stand-in: Shader, Material and MaterialPropertyBlock. Properties, keywords and tags are kept; nothing is shaded.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    [Flags] public enum MaterialGlobalIlluminationFlags { None = 0, EmissiveIsBlack = 4 }

    public sealed class Shader : Object
    {
        // The shaders built into the player: the names the game's code finds with Shader.Find.
        static readonly string[] BuiltIn =
        {
            "Universal Render Pipeline/Lit", "Universal Render Pipeline/Unlit", "Standard",
            "Shader Graphs/glTF-pbrMetallicRoughness", "Veldador/Josiah Morph",
        };
        static readonly Dictionary<string, Shader> builtIn = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        static readonly Dictionary<int, Vector4> globalVectors = new Dictionary<int, Vector4>();

        internal Shader() { }

        /// <summary>
        /// Always true here, while Unity reports whether the shader can run on the current hardware
        /// and render pipeline.
        /// </summary>
        public bool isSupported => true;

        // A built-in shader, or one already loaded from Resources, by its name; else null.
        public static Shader Find(string name)
        {
            if (name == null) return null;
            if (Array.IndexOf(BuiltIn, name) >= 0)
            {
                if (!builtIn.TryGetValue(name, out Shader shader) || !Alive(shader)) builtIn[name] = shader = new Shader { name = name };
                return shader;
            }
            return Resources.FindObjectsOfTypeAll<Shader>().FirstOrDefault(s => s.name == name);
        }

        public static int PropertyToID(string name)
        {
            if (name == null) throw new ArgumentNullException(nameof(name));
            if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1;
            return id;
        }

        /// <summary>
        /// The value is only kept in this dictionary, and no material here reads it back; in Unity
        /// it becomes a global value that every shader can read.
        /// </summary>
        public static void SetGlobalVector(int nameID, Vector4 value) => globalVectors[nameID] = value;
    }

    // Property values by id; lists rather than a dictionary so Instantiate's field copy duplicates them.
    [Serializable]
    internal sealed class PropertySheet
    {
        List<int> ids = new List<int>();
        List<object> values = new List<object>();

        internal int Count => ids.Count;
        internal bool Has(int id) => ids.Contains(id);
        internal bool TryGet<T>(int id, out T value)
        {
            int at = ids.IndexOf(id);
            if (at >= 0 && values[at] is T found) { value = found; return true; }
            value = default;
            return false;
        }
        internal void Set(int id, object value)
        {
            int at = ids.IndexOf(id);
            if (at >= 0) values[at] = value;
            else { ids.Add(id); values.Add(value); }
        }
        internal void Clear() { ids.Clear(); values.Clear(); }
        internal void CopyFrom(PropertySheet other)
        {
            ids = new List<int>(other.ids);
            values = new List<object>(other.values);
        }

        internal float Float(int id) => TryGet(id, out float f) ? f : 0f;
        // Colours and vectors are one kind of value, as on the GPU.
        internal Color Color(int id) => TryGet(id, out Color c) ? c : TryGet(id, out Vector4 v) ? new Color(v.x, v.y, v.z, v.w) : UnityEngine.Color.white;
        internal Vector4 Vector(int id) => TryGet(id, out Vector4 v) ? v : TryGet(id, out Color c) ? new Vector4(c.r, c.g, c.b, c.a) : Vector4.zero;
        internal Texture Texture(int id) => TryGet(id, out Texture t) ? t : null;
    }

    public class Material : Object
    {
        Shader m_Shader;
        PropertySheet properties = new PropertySheet();
        List<string> keywords = new List<string>();
        List<string> tags = new List<string>();
        List<string> disabledPasses = new List<string>();
        int m_RenderQueue = -1;
        // The renderer whose .material made this copy.
        internal Renderer instancedBy;

        internal Material() { }
        public Material(Shader shader) { m_Shader = shader; }
        public Material(Material source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            name = source.name;
            m_Shader = source.m_Shader;
            CopyPropertiesFromMaterial(source);
            m_RenderQueue = source.m_RenderQueue;
            tags = new List<string>(source.tags);
            disabledPasses = new List<string>(source.disabledPasses);
            globalIlluminationFlags = source.globalIlluminationFlags;
        }

        public Shader shader { get => m_Shader; set => m_Shader = value; }
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; } = MaterialGlobalIlluminationFlags.EmissiveIsBlack;

        // -1 means the shader's own queue, which is Geometry for every stand-in shader.
        public int renderQueue { get => m_RenderQueue >= 0 ? m_RenderQueue : (int)Rendering.RenderQueue.Geometry; set => m_RenderQueue = value; }

        // URP shaders name their main colour and texture _BaseColor and _BaseMap; others _Color and _MainTex.
        bool Universal => m_Shader != null && m_Shader.name.StartsWith("Universal Render Pipeline/", StringComparison.Ordinal);
        string MainColor => Universal ? "_BaseColor" : "_Color";
        string MainTexture => Universal ? "_BaseMap" : "_MainTex";

        public Color color { get => GetColor(MainColor); set => SetColor(MainColor, value); }
        public Texture mainTexture { get => GetTexture(MainTexture); set => SetTexture(MainTexture, value); }
        public Vector2 mainTextureScale { get => GetTextureScale(MainTexture); set => SetTextureScale(MainTexture, value); }
        public Vector2 mainTextureOffset { get => GetTextureOffset(MainTexture); set => SetTextureOffset(MainTexture, value); }

        // A property exists once it is set; a shader declares every property it is asked for, since
        // stand-in shaders carry no property list. Unset values read as Unity's usual defaults:
        // colours white, floats 0, textures null, scale (1,1), offset (0,0).
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        public bool HasProperty(int nameID) => properties.Has(nameID) || m_Shader != null;

        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => properties.Set(nameID, value);
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int nameID) => properties.Float(nameID);
        public void SetInt(string name, int value) => SetFloat(name, value);
        public void SetColor(string name, Color value) => properties.Set(Shader.PropertyToID(name), value);
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => properties.Color(nameID);
        public void SetVector(string name, Vector4 value) => properties.Set(Shader.PropertyToID(name), value);
        public void SetTexture(string name, Texture value) => properties.Set(Shader.PropertyToID(name), value);
        public Texture GetTexture(string name) => properties.Texture(Shader.PropertyToID(name));

        // Scale and offset live in the texture's _ST vector (xy scale, zw offset), as in shaders.
        Vector4 ST(string name) => properties.TryGet(Shader.PropertyToID(name + "_ST"), out Vector4 st) ? st : new Vector4(1f, 1f, 0f, 0f);
        public Vector2 GetTextureScale(string name) { Vector4 st = ST(name); return new Vector2(st.x, st.y); }
        public Vector2 GetTextureOffset(string name) { Vector4 st = ST(name); return new Vector2(st.z, st.w); }
        public void SetTextureScale(string name, Vector2 value) { Vector4 st = ST(name); properties.Set(Shader.PropertyToID(name + "_ST"), new Vector4(value.x, value.y, st.z, st.w)); }
        public void SetTextureOffset(string name, Vector2 value) { Vector4 st = ST(name); properties.Set(Shader.PropertyToID(name + "_ST"), new Vector4(st.x, st.y, value.x, value.y)); }

        public string[] shaderKeywords { get => keywords.ToArray(); set => keywords = new List<string>((value ?? new string[0]).Distinct()); }
        public void EnableKeyword(string keyword) { if (!keywords.Contains(keyword)) keywords.Add(keyword); }
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);

        public void SetOverrideTag(string tag, string val)
        {
            int at = tags.FindIndex(t => t.StartsWith(tag + "=", StringComparison.Ordinal));
            if (at >= 0) tags.RemoveAt(at);
            if (!string.IsNullOrEmpty(val)) tags.Add(tag + "=" + val);
        }

        public void SetShaderPassEnabled(string passName, bool enabled)
        {
            disabledPasses.Remove(passName);
            if (!enabled) disabledPasses.Add(passName);
        }

        public void CopyPropertiesFromMaterial(Material mat)
        {
            if (mat == null) throw new ArgumentNullException(nameof(mat));
            properties.CopyFrom(mat.properties);
            keywords = new List<string>(mat.keywords);
        }
    }

    public sealed class MaterialPropertyBlock
    {
        internal PropertySheet properties = new PropertySheet();

        public bool isEmpty => properties.Count == 0;
        public void Clear() => properties.Clear();
        public void SetFloat(string name, float value) => properties.Set(Shader.PropertyToID(name), value);
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => properties.Set(nameID, value);
        public void SetVector(string name, Vector4 value) => properties.Set(Shader.PropertyToID(name), value);
        public void SetTexture(string name, Texture value) => properties.Set(Shader.PropertyToID(name), value);
        public bool HasColor(string name) => properties.TryGet(Shader.PropertyToID(name), out Color _) || properties.TryGet(Shader.PropertyToID(name), out Vector4 _);
        public Color GetColor(string name) => properties.Color(Shader.PropertyToID(name));
        public Texture GetTexture(string name) => properties.Texture(Shader.PropertyToID(name));
    }
}
