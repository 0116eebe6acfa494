// Stand-in for Unity's engine: Application, Time and Screen (which the host advances and sets),
// PlayerPrefs (kept in a JSON file under persistentDataPath) and Debug (to the console).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace UnityEngine
{
    public enum RuntimePlatform { OSXPlayer = 1, WindowsPlayer = 2, Android = 11, LinuxPlayer = 13 }
    public enum FullScreenMode { FullScreenWindow, Windowed }
    public enum SystemLanguage { English = 10, French = 14, German = 15, Italian = 21, Japanese = 22, Korean = 23, Portuguese = 28, Russian = 30, Spanish = 34, ChineseSimplified = 40, ChineseTraditional = 41, Unknown = 43 }

    public static class Application
    {
        internal static string dataPathOverride;
        internal static bool quitRequested;
        internal static int exitCode;
        const string CompanyName = "ValraVik", ProductName = "Rallefen Land";
        public static event Action quitting;
        internal static void RaiseQuitting() => quitting?.Invoke();

        // Under the user's config folder, as Unity's player keeps it; the host or tests may choose another.
        public static string persistentDataPath
        {
            get
            {
                var path = dataPathOverride ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), CompanyName, ProductName);
                Directory.CreateDirectory(path);
                return path;
            }
        }
        public static string version => Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "1.0.0";
        public static RuntimePlatform platform =>
            OperatingSystem.IsWindows() ? RuntimePlatform.WindowsPlayer : OperatingSystem.IsMacOS() ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;
        public static SystemLanguage systemLanguage => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName switch
        {
            "en" or "iv" => SystemLanguage.English, "es" => SystemLanguage.Spanish, "ja" => SystemLanguage.Japanese, "ru" => SystemLanguage.Russian,
            "fr" => SystemLanguage.French, "de" => SystemLanguage.German, "it" => SystemLanguage.Italian, "pt" => SystemLanguage.Portuguese, "ko" => SystemLanguage.Korean,
            "zh" => CultureInfo.CurrentUICulture.Name is "zh-TW" or "zh-HK" or "zh-MO" or "zh-Hant" ? SystemLanguage.ChineseTraditional : SystemLanguage.ChineseSimplified,
            _ => SystemLanguage.Unknown,
        };
        public static bool isEditor => false;
        public static bool isPlaying => true;
        public static bool isFocused { get; internal set; } = true;
        public static bool runInBackground { get; set; }
        public static int targetFrameRate { get; set; } = -1;
        public static bool CanStreamedLevelBeLoaded(string levelName) => SceneManagement.SceneManager.table.ContainsKey(levelName);
        public static void OpenURL(string url) { }
        public static void Quit() => Quit(0);
        // The player stops at the end of the frame: the host reads the request and the code.
        public static void Quit(int exitCode)
        {
            if (quitRequested) return;
            quitRequested = true;
            Application.exitCode = exitCode;
        }
    }

    public static class Time
    {
        static readonly Stopwatch clock = Stopwatch.StartNew();
        static double scaled, unscaled;
        public static float time => (float)scaled;
        internal static double timeAsDouble => scaled;
        public static float deltaTime { get; private set; }
        public static float unscaledTime => (float)unscaled;
        public static double unscaledTimeAsDouble => unscaled;
        public static float unscaledDeltaTime { get; private set; }
        public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;
        internal static double realtimeSinceStartupAsDouble => clock.Elapsed.TotalSeconds;
        public static int frameCount { get; private set; }
        // When set, every frame lasts exactly 1/captureFramerate seconds of game time.
        public static int captureFramerate { get; set; }
        internal static void Advance(float dt)
        {
            if (captureFramerate > 0) dt = 1f / captureFramerate;
            frameCount++;
            unscaledDeltaTime = dt; deltaTime = dt;
            unscaled += dt; scaled += deltaTime;
        }
        internal static void Reset() { scaled = unscaled = 0; deltaTime = unscaledDeltaTime = 0; frameCount = 0; captureFramerate = 0; }
    }

    public static class Screen
    {
        public static int width { get; internal set; } = 1920;
        public static int height { get; internal set; } = 1080;
        public static bool fullScreen { get; set; }
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.Windowed;
    }

    public static class PlayerPrefs
    {
        static Dictionary<string, JValue> values;
        static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");
        static Dictionary<string, JValue> Values
        {
            get
            {
                if (values != null) return values;
                values = new(StringComparer.Ordinal);
                try
                {
                    if (File.Exists(FilePath))
                        foreach (var p in JObject.Parse(File.ReadAllText(FilePath)).Properties())
                            if (p.Value is JValue v) values[p.Name] = v;
                }
                catch (Exception e) when (e is IOException or JsonException) { Debug.LogWarning("PlayerPrefs: " + e.Message); }
                return values;
            }
        }
        internal static void Reload() => values = null;
        public static int GetInt(string key, int defaultValue = 0) => Values.TryGetValue(key, out var v) && v.Type == JTokenType.Integer ? (int)v : defaultValue;
        public static float GetFloat(string key, float defaultValue = 0) => Values.TryGetValue(key, out var v) && v.Type == JTokenType.Float ? (float)v : defaultValue;
        public static string GetString(string key, string defaultValue = "") => Values.TryGetValue(key, out var v) && v.Type == JTokenType.String ? (string)v : defaultValue;
        public static void SetInt(string key, int value) => Values[key] = new JValue(value);
        public static void SetFloat(string key, float value) => Values[key] = new JValue((double)value);
        public static void SetString(string key, string value) => Values[key] = new JValue(value);
        public static void Save()
        {
            var o = new JObject();
            foreach (var p in Values) o[p.Key] = p.Value;
            File.WriteAllText(FilePath, o.ToString());
        }
    }

    public static class Debug
    {
        public static bool isDebugBuild => false;
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.Error.WriteLine("Warning: " + message);
        public static void LogWarning(object message, Object context) => LogWarning(message);
        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
    }
}
