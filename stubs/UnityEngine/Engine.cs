// Stands in for the Unity engine: application, screen, logging, resources, player prefs, settings and IMGUI.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace UnityEngine
{
    public enum RuntimePlatform { OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, IPhonePlayer = 8, Android = 11, LinuxPlayer = 13, LinuxEditor = 16, WebGLPlayer = 17, WSAPlayerX86 = 18, PS4 = 25, XboxOne = 27, tvOS = 31, Switch = 32, PS5 = 44 }
    public enum SystemLanguage { Afrikaans, Arabic, Basque, Belarusian, Bulgarian, Catalan, Chinese, Czech, Danish, Dutch, English, Estonian, Faroese, Finnish, French, German, Greek, Hebrew, Hungarian = 18, Icelandic, Indonesian, Italian, Japanese, Korean, Latvian, Lithuanian, Norwegian, Polish, Portuguese, Romanian, Russian, SerboCroatian, Slovak, Slovenian, Spanish, Swedish, Thai, Turkish, Ukrainian, Vietnamese, ChineseSimplified, ChineseTraditional, Hindi, Unknown }
    public enum LogType { Error, Assert, Warning, Log, Exception }
    public enum FullScreenMode { ExclusiveFullScreen, FullScreenWindow, MaximizedWindow, Windowed }

    public static class Debug
    {
        static void Write(LogType type, object message, Object context)
        {
            var line = $"[{type}] {message}";
            Console.Error.WriteLine(line);
            // Errors, exceptions and failed asserts are also collected in UnityHost.Errors,
            // besides going to standard error, which Unity's logger does not do.
            if (type == LogType.Error || type == LogType.Exception || type == LogType.Assert) lock (Badlands.Stubs.UnityHost.Errors) Badlands.Stubs.UnityHost.Errors.Add(message?.ToString());
        }
        public static void Log(object m) => Write(LogType.Log, m, null);
        public static void Log(object m, Object context) => Write(LogType.Log, m, context);
        public static void LogWarning(object m) => Write(LogType.Warning, m, null);
        public static void LogWarning(object m, Object context) => Write(LogType.Warning, m, context);
        public static void LogError(object m) => Write(LogType.Error, m, null);
        public static void LogError(object m, Object context) => Write(LogType.Error, m, context);
        public static void LogException(Exception e) => Write(LogType.Exception, e, null);
        public static void LogException(Exception e, Object context) => Write(LogType.Exception, e, context);
        public static void Assert(bool c) { if (!c) Write(LogType.Assert, "Assertion failed", null); }
        public static void Assert(bool c, object m) { if (!c) Write(LogType.Assert, m, null); }
    }

    public static class Application
    {
        public static RuntimePlatform platform =>
            RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? RuntimePlatform.WindowsPlayer :
            RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;
        public static bool isEditor => false;
        public static bool isPlaying => true;
        public static bool isFocused { get; internal set; } = true;
        public static int targetFrameRate { get; set; } = -1;
        // Both folders exist once asked for, as the engine makes them.
        public static string persistentDataPath => Directory.CreateDirectory(Badlands.Stubs.UnityHost.DataFolder).FullName;
        public static string temporaryCachePath => Directory.CreateDirectory(Path.Combine(Badlands.Stubs.UnityHost.DataFolder, "Temp")).FullName;
        public static string dataPath => AppContext.BaseDirectory;
        public static string version { get; set; } = "1.0.0";
        public static string unityVersion => "6000.0.0f1";
        public static string productName { get; set; } = "Badlands";
        public static string companyName { get; set; } = "Badlands";
        public static string identifier { get; set; } = "com.badlands.client";
        public static SystemLanguage systemLanguage { get; set; } = SystemLanguage.English;
        public static event Action<string> deepLinkActivated;
        public static event Action<bool> focusChanged;
        public static event Action quitting;
        public static event Func<bool> wantsToQuit;
        public static event Action lowMemory;
        /// <summary>
        /// Records the URL in UnityHost.OpenedUrls instead of opening it as Unity does.
        /// </summary>
        public static void OpenURL(string url) => Badlands.Stubs.UnityHost.OpenedUrls.Add(url);
        public static void Quit() => Quit(0);
        public static void Quit(int exitCode)
        {
            // Quit here records the exit code and runs the OnApplicationQuit and quitting
            // callbacks, but the process keeps running, unlike Unity, which shuts the player down;
            // a second call after a code is set does nothing.
            if (Badlands.Stubs.UnityHost.ExitCode != null) return;
            if (wantsToQuit != null && wantsToQuit.GetInvocationList().Cast<Func<bool>>().Any(f => !f())) return;
            Badlands.Stubs.UnityHost.ExitCode = exitCode;
            PlayerLoop.Broadcast("OnApplicationQuit");
            quitting?.Invoke();
        }
        internal static void Focus(bool on)
        {
            isFocused = on; focusChanged?.Invoke(on);
            PlayerLoop.Broadcast("OnApplicationFocus", on);
            PlayerLoop.Broadcast("OnApplicationPause", !on);
        }
        internal static void LowMemory() => lowMemory?.Invoke();
    }

    public struct Resolution
    {
        public int width, height;
        public RefreshRate refreshRateRatio;
        public override string ToString() => $"{width} x {height}";
    }
    public struct RefreshRate { public uint numerator, denominator; public double value => denominator == 0 ? 0 : (double)numerator / denominator; }

    public static class Screen
    {
        public static int width { get; internal set; } = 1920;
        public static int height { get; internal set; } = 1080;
        public static float dpi { get; internal set; } = 96f;
        /// <summary>
        /// Always the whole screen, with no cutouts, where Unity reports a device's notches and
        /// rounded corners.
        /// </summary>
        public static Rect safeArea => new Rect(0, 0, width, height);
        public static Rect[] cutouts => new Rect[0];
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.Windowed;
        public static Resolution currentResolution => new Resolution { width = width, height = height, refreshRateRatio = new RefreshRate { numerator = 60, denominator = 1 } };
        public static Resolution[] resolutions => new[] { currentResolution };
        /// <summary>
        /// Takes effect at once, while Unity applies a resolution change when the current frame
        /// ends.
        /// </summary>
        public static void SetResolution(int w, int h, FullScreenMode mode) { width = w; height = h; fullScreenMode = mode; }
        public static void SetResolution(int w, int h, bool full) => SetResolution(w, h, full ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed);
    }

    public static class SystemInfo
    {
        // The machine's own kind of device; what it draws is blank (render textures read back as blank pixels).
        public static Rendering.GraphicsDeviceType graphicsDeviceType =>
            Application.platform == RuntimePlatform.WindowsPlayer ? Rendering.GraphicsDeviceType.Direct3D11 :
            Application.platform == RuntimePlatform.OSXPlayer ? Rendering.GraphicsDeviceType.Metal : Rendering.GraphicsDeviceType.Vulkan;
        /// <summary>
        /// The machine name stands in for Unity's device identifier, and the memory size and
        /// texture support below are fixed values.
        /// </summary>
        public static string deviceUniqueIdentifier => Environment.MachineName;
        public static int systemMemorySize => 8192;
        public static bool SupportsTextureFormat(TextureFormat f) => true;
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
        public static int antiAliasing { get; set; }
        public static int GetQualityLevel() => 0;
        public static string[] names => new[] { "Default" };
        static readonly Dictionary<string, TextureMipmapLimitSettings> limits = new Dictionary<string, TextureMipmapLimitSettings>();
        /// <summary>
        /// Stored but never applied to any texture, unlike Unity.
        /// </summary>
        public static void SetTextureMipmapLimitSettings(string group, TextureMipmapLimitSettings s) => limits[group] = s;
    }
    public enum TextureMipmapLimitBiasMode { OffsetGlobalLimit, OverrideGlobalLimit }
    public struct TextureMipmapLimitSettings { public TextureMipmapLimitBiasMode limitBiasMode; public int limitBias; }
    public static class TextureMipmapLimitGroups
    {
        internal static readonly HashSet<string> groups = new HashSet<string>();
        public static bool HasGroup(string name) => groups.Contains(name);
    }

    public static class PlayerPrefs
    {
        static Dictionary<string, string> values;
        static string FilePath => Path.Combine(Badlands.Stubs.UnityHost.DataFolder, "playerprefs.txt");
        static Dictionary<string, string> Values
        {
            get
            {
                if (values != null) return values;
                values = new Dictionary<string, string>();
                if (File.Exists(FilePath))
                    foreach (var line in File.ReadAllLines(FilePath)) { var i = line.IndexOf('\t'); if (i > 0) values[Uri.UnescapeDataString(line.Substring(0, i))] = Uri.UnescapeDataString(line.Substring(i + 1)); }
                return values;
            }
        }
        public static void DeleteKey(string k) => Values.Remove(k);
        public static int GetInt(string k, int d = 0) => Values.TryGetValue(k, out var v) && int.TryParse(v, out var i) ? i : d;
        public static float GetFloat(string k, float d = 0) => Values.TryGetValue(k, out var v) && float.TryParse(v, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var f) ? f : d;
        public static string GetString(string k, string d = "") => Values.TryGetValue(k, out var v) ? v : d;
        public static void SetInt(string k, int v) => Values[k] = v.ToString(System.Globalization.CultureInfo.InvariantCulture);
        public static void SetFloat(string k, float v) => Values[k] = v.ToString(System.Globalization.CultureInfo.InvariantCulture);
        /// <summary>
        /// Only this call writes the file; Unity also saves prefs on quit, which Quit in this stub
        /// does not do.
        /// </summary>
        public static void Save()
        {
            Directory.CreateDirectory(Badlands.Stubs.UnityHost.DataFolder);
            File.WriteAllLines(FilePath, Values.Select(p => Uri.EscapeDataString(p.Key) + "\t" + Uri.EscapeDataString(p.Value)));
        }
    }

    public class TextAsset : Object
    {
        readonly byte[] data;
        public TextAsset() : this("") { }
        public TextAsset(string text) { data = Encoding.UTF8.GetBytes(text ?? ""); }
        internal TextAsset(byte[] bytes) { data = bytes; }
        public string text => Encoding.UTF8.GetString(data).TrimStart('\uFEFF');
        public byte[] bytes => data;
        public override string ToString() => text;
    }

    public class AsyncOperation : YieldInstruction
    {
        Action<AsyncOperation> done;
        public bool isDone { get; internal set; }
        public float progress { get; internal set; }
        public int priority { get; set; }
        public bool allowSceneActivation { get; set; } = true;
        public event Action<AsyncOperation> completed
        {
            add { if (isDone) value(this); else done += value; }
            remove => done -= value;
        }
        internal void Finish() { isDone = true; progress = 1; var d = done; done = null; d?.Invoke(this); }
    }
    public class YieldInstruction { }
    public class ResourceRequest : AsyncOperation { public Object asset { get; internal set; } }

    /// <summary>Reads the parts' Resources folders that the host names: text as TextAsset, .uxml as VisualTreeAsset, art as blank textures.</summary>
    public static class Resources
    {
        static readonly Dictionary<(string, Type), Object> cache = new Dictionary<(string, Type), Object>();
        static readonly string[] TextExtensions = { ".txt", ".json", ".bytes", ".xml", ".csv", ".md", ".yaml", ".yml", ".html", ".htm" };

        public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));
        public static Object Load(string path) => Load(path, typeof(Object));
        public static Object Load(string path, Type type)
        {
            if (cache.TryGetValue((path, type), out var hit) && hit) return hit;
            if (Badlands.Stubs.UnityHost.Assets.TryGetValue(path, out var given) && type.IsInstanceOfType(given)) return given;
            foreach (var file in Candidates(path))
            {
                var o = FromFile(file, type);
                if (o != null) { o.name = Path.GetFileName(path); return cache[(path, type)] = o; }
            }
            // Fonts ship as binaries the project does not hold: a missing one is a placeholder with fixed metrics.
            if (type == typeof(Font)) return cache[(path, type)] = new Font(Path.GetFileName(path));
            return null;
        }
        static IEnumerable<string> Candidates(string path)
        {
            foreach (var folder in Badlands.Stubs.UnityHost.ResourceFolders)
            {
                var full = Path.Combine(folder, path.Replace('/', Path.DirectorySeparatorChar));
                var dir = Path.GetDirectoryName(full);
                if (!Directory.Exists(dir)) continue;
                var stem = Path.GetFileName(full);
                foreach (var f in Directory.GetFiles(dir).OrderBy(f => f, StringComparer.Ordinal))
                    if (!f.EndsWith(".meta") && string.Equals(Path.GetFileNameWithoutExtension(f), stem, StringComparison.Ordinal)) yield return f;
            }
        }
        static Object FromFile(string file, Type type)
        {
            var ext = Path.GetExtension(file).ToLowerInvariant();
            Object o = null;
            if (ext == ".uxml") o = UIElements.VisualTreeAsset.FromFile(file);
            else if (ext == ".uss") o = new UIElements.StyleSheet();
            else if (TextExtensions.Contains(ext)) o = new TextAsset(File.ReadAllBytes(file));
            else if (ext == ".ttf" || ext == ".otf") o = new Font(Path.GetFileNameWithoutExtension(file));
            else if (ext == ".svg") o = new UIElements.VectorImage();
            else if (ext == ".png" || ext == ".jpg" || ext == ".jpeg" || ext == ".tga" || ext == ".psd")
            {
                var t = new Texture2D(2, 2);
                // An image that cannot be decoded still loads, as the blank 2x2 texture, where
                // Unity would hold real pixels.
                try { t.LoadImage(File.ReadAllBytes(file)); } catch (Exception) { }
                o = type == typeof(Sprite) ? Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(0.5f, 0.5f)) : (Object)t;
            }
            else if (ext == ".wav" || ext == ".ogg" || ext == ".mp3") o = AudioClip.Create(Path.GetFileNameWithoutExtension(file), 1, 1, 44100, false);
            return o != null && type.IsInstanceOfType(o) ? o : null;
        }
        public static T[] LoadAll<T>(string path) where T : Object => LoadAll(path, typeof(T)).Cast<T>().ToArray();
        public static Object[] LoadAll(string path) => LoadAll(path, typeof(Object));
        public static Object[] LoadAll(string path, Type type)
        {
            var found = new List<Object>();
            var seen = new HashSet<string>();
            foreach (var pair in Badlands.Stubs.UnityHost.Assets)
                if ((path == "" || pair.Key.StartsWith(path.TrimEnd('/') + "/") || pair.Key == path) && type.IsInstanceOfType(pair.Value) && seen.Add(pair.Key)) found.Add(pair.Value);
            foreach (var folder in Badlands.Stubs.UnityHost.ResourceFolders)
            {
                var dir = Path.Combine(folder, path.Replace('/', Path.DirectorySeparatorChar));
                if (!Directory.Exists(dir)) continue;
                foreach (var f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
                {
                    if (f.EndsWith(".meta")) continue;
                    var rel = Path.GetRelativePath(folder, f).Replace(Path.DirectorySeparatorChar, '/');
                    rel = rel.Substring(0, rel.Length - Path.GetExtension(rel).Length);
                    if (!seen.Add(rel)) continue;
                    var o = FromFile(f, type);
                    if (o != null) { o.name = Path.GetFileNameWithoutExtension(f); found.Add(o); }
                }
            }
            return found.ToArray();
        }
        public static ResourceRequest LoadAsync<T>(string path) where T : Object => LoadAsync(path, typeof(T));
        public static ResourceRequest LoadAsync(string path) => LoadAsync(path, typeof(Object));
        public static ResourceRequest LoadAsync(string path, Type type)
        {
            // The request finishes before it is returned, so isDone is already true and completed
            // handlers run at once; Unity finishes it on a later frame.
            var r = new ResourceRequest { asset = Load(path, type) };
            r.Finish();
            return r;
        }
        /// <summary>
        /// Does nothing here; Unity frees the asset's memory.
        /// </summary>
        public static void UnloadAsset(Object o) { }
        public static AsyncOperation UnloadUnusedAssets() { var op = new AsyncOperation(); op.Finish(); return op; }
    }

    // IMGUI: draws nothing; OnGUI runs once a frame with a Repaint event.
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8 }
    public class Event
    {
        public static Event current { get; internal set; } = new Event();
        public EventType type { get; set; } = EventType.Repaint;
        public Vector2 mousePosition { get; set; }
        public Vector2 delta { get; set; }
        public int button { get; set; }
        public int clickCount { get; set; }
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public bool shift { get; set; }
    }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public class GUIStyleState { public Color textColor { get; set; } = Color.white; public Texture2D background { get; set; } }
    public class GUIStyle
    {
        public GUIStyle() { }
        /// <summary>
        /// Copies only alignment, font style and font size, while Unity's copy constructor copies
        /// the whole style, including font and state colors.
        /// </summary>
        public GUIStyle(GUIStyle other) { if (other != null) { alignment = other.alignment; fontStyle = other.fontStyle; fontSize = other.fontSize; } }
        public TextAnchor alignment { get; set; }
        public FontStyle fontStyle { get; set; }
        public int fontSize { get; set; }
        public Font font { get; set; }
        public GUIStyleState normal { get; set; } = new GUIStyleState();
    }
    public class GUISkin : Object { public GUIStyle label { get; } = new GUIStyle(); public GUIStyle box { get; } = new GUIStyle(); public GUIStyle button { get; } = new GUIStyle(); }
    public static class GUI
    {
        public static Color color { get; set; } = Color.white;
        public static GUISkin skin { get; } = new GUISkin();
        public static int depth { get; set; }
        public static void Label(Rect r, string text) { }
        public static void Label(Rect r, string text, GUIStyle s) { }
        public static void Box(Rect r, string text) { }
        public static void DrawTexture(Rect r, Texture t) { }
        public static void DrawTexture(Rect r, Texture t, ScaleMode m) { }
    }
    /// <summary>
    /// A plain string, not the system clipboard Unity reads and writes.
    /// </summary>
    public static class GUIUtility { public static string systemCopyBuffer { get; set; } = ""; }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
}
