// Unity stand-in: the player's runtime services (Application, Time, Debug, PlayerPrefs, JsonUtility, SystemInfo).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum RuntimePlatform { WindowsPlayer = 2 }
    public enum LogType { Error, Warning = 2, Log, Exception }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        public static event Func<bool> wantsToQuit;
        internal static bool QuitRequested;
        internal static int ExitCode;
        // Scenes in the build, set by the player from the game's start.
        internal static string[] Scenes = new string[0];

        public static bool isPlaying => true;
        public static bool isEditor => false;
        public static bool isFocused { get; internal set; } = true;
        /// <summary>
        /// Always WindowsPlayer; Unity reports the platform actually running.
        /// </summary>
        public static RuntimePlatform platform => RuntimePlatform.WindowsPlayer;
        public static string version { get; internal set; } = "1.0.0";
        public static bool runInBackground { get; set; }
        public static int targetFrameRate { get; set; } = -1;
        public static string persistentDataPath { get; internal set; } =
            Environment.GetEnvironmentVariable("VELDADOR_DATA") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "unity3d", "Veldador", "Veldador");

        public static bool CanStreamedLevelBeLoaded(string levelName) => Scenes.Contains(levelName);
        /// <summary>
        /// Only prints the address to standard output; Unity opens it with the system's default
        /// handler, such as a browser.
        /// </summary>
        public static void OpenURL(string url) => Console.WriteLine("OpenURL " + url);

        public static void Quit() => Quit(0);
        public static void Quit(int exitcode)
        {
            if (wantsToQuit != null && wantsToQuit.GetInvocationList().Cast<Func<bool>>().Any(asked => !asked())) return;
            PlayerLoop.Quit();
            PlayerPrefs.Save();
            ExitCode = exitcode;
            QuitRequested = true;
        }

        internal static void Log(string condition, string stackTrace, LogType type) => logMessageReceived?.Invoke(condition, stackTrace, type);
    }

    public static class Time
    {
        /// <summary>
        /// Started when this class is first used, so realtimeSinceStartup counts from then, not
        /// from process start as in Unity.
        /// </summary>
        static readonly Stopwatch clock = Stopwatch.StartNew();
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static int frameCount { get; private set; }
        public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;
        public static double realtimeSinceStartupAsDouble => clock.Elapsed.TotalSeconds;

        internal static void Advance(float seconds)
        {
            unscaledDeltaTime = deltaTime = Math.Min(seconds, 1f / 3f);
            time += deltaTime;
            unscaledTime += unscaledDeltaTime;
            frameCount++;
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Write(message, LogType.Log);
        public static void LogWarning(object message) => Write(message, LogType.Warning);
        public static void LogError(object message) => Write(message, LogType.Error);
        public static void LogException(Exception exception) => Write(exception, LogType.Exception);
        public static void LogWarning(object message, Object context) => Write(message, LogType.Warning);
        public static void LogError(object message, Object context) => Write(message, LogType.Error);

        // Errors and exceptions go to standard error, everything else to standard output.
        static void Write(object message, LogType type)
        {
            string text = message is Exception e ? e.GetType().Name + ": " + e.Message : message?.ToString() ?? "Null";
            // Only exceptions pass a stack trace to logMessageReceived here; Unity passes one for
            // other messages too, as its stack-trace settings allow.
            string trace = message is Exception ex ? ex.StackTrace ?? "" : "";
            if (type == LogType.Error || type == LogType.Exception) Console.Error.WriteLine(type + ": " + (message is Exception all ? all.ToString() : text));
            else Console.WriteLine(type + ": " + text);
            Application.Log(text, trace, type);
        }
    }

    /// <summary>
    /// Values sit in a JSON file under persistentDataPath, written only by Save or Quit; Unity on
    /// Windows keeps them in the registry.
    /// </summary>
    public static class PlayerPrefs
    {
        static Dictionary<string, object> values;
        static string File => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");
        static Dictionary<string, object> Values
        {
            get
            {
                if (values != null) return values;
                values = System.IO.File.Exists(File) ? JsonConvert.DeserializeObject<Dictionary<string, object>>(System.IO.File.ReadAllText(File)) : new Dictionary<string, object>();
                return values;
            }
        }
        public static bool HasKey(string key) => Values.ContainsKey(key);
        public static void DeleteKey(string key) => Values.Remove(key);
        public static void SetInt(string key, int value) => Values[key] = (long)value;
        public static void SetFloat(string key, float value) => Values[key] = (double)value;
        public static void SetString(string key, string value) => Values[key] = value;
        public static int GetInt(string key, int defaultValue = 0) => Values.TryGetValue(key, out object v) && v is long l ? (int)l : defaultValue;
        public static float GetFloat(string key, float defaultValue = 0f) => Values.TryGetValue(key, out object v) && v is double d ? (float)d : defaultValue;
        public static string GetString(string key, string defaultValue = "") => Values.TryGetValue(key, out object v) && v is string s ? s : defaultValue;
        public static void Save()
        {
            if (values == null) return;
            Directory.CreateDirectory(Application.persistentDataPath);
            System.IO.File.WriteAllText(File, JsonConvert.SerializeObject(values, Formatting.Indented));
        }
    }

    // JsonUtility writes and reads public fields and [SerializeField] fields, not properties.
    public static class JsonUtility
    {
        sealed class Fields : DefaultContractResolver
        {
            /// <summary>
            /// Unlike Unity, fields of a custom class type are written even when that class lacks
            /// [Serializable].
            /// </summary>
            protected override List<MemberInfo> GetSerializableMembers(Type objectType) =>
                objectType.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .Where(f => (f.IsPublic || f.IsDefined(typeof(SerializeField))) && !f.IsNotSerialized && !f.IsInitOnly).Cast<MemberInfo>().ToList();
            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                JsonProperty property = base.CreateProperty(member, memberSerialization);
                property.Readable = property.Writable = true;
                return property;
            }
        }
        static readonly JsonSerializerSettings settings = new JsonSerializerSettings { ContractResolver = new Fields() };
        public static string ToJson(object obj) => JsonConvert.SerializeObject(obj, settings);
        public static T FromJson<T>(string json) => JsonConvert.DeserializeObject<T>(json, settings);
        public static void FromJsonOverwrite(string json, object objectToOverwrite) => JsonConvert.PopulateObject(json, objectToOverwrite, settings);
    }

    public static class SystemInfo
    {
        /// <summary>
        /// Apart from the operating system and processor count, these are fixed values; Unity
        /// reports the real hardware.
        /// </summary>
        public static string operatingSystem => Environment.OSVersion.ToString();
        public static string processorType => "Stand-in processor";
        public static int processorCount => Environment.ProcessorCount;
        public static int systemMemorySize => 24576;
        public static string graphicsDeviceName => "Stand-in graphics";
        public static string graphicsDeviceVersion => "Stand-in";
        public static int graphicsMemorySize => 4096;
        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Direct3D11;
        public static bool usesReversedZBuffer => true;
    }
}
namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Direct3D11 = 2 }
}
