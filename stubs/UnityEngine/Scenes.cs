// Stands in for the Unity engine: scenes, built by the host's registered builders.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }
    public enum UnloadSceneOptions { None, UnloadAllEmbeddedSceneObjects }
    public struct LoadSceneParameters { public LoadSceneMode loadSceneMode; public LoadSceneParameters(LoadSceneMode m) { loadSceneMode = m; } }

    public readonly struct SceneHandle : IEquatable<SceneHandle>
    {
        readonly int value;
        internal SceneHandle(int v) { value = v; }
        public ulong GetRawData() => (ulong)value;
        public bool Equals(SceneHandle o) => value == o.value;
        public override bool Equals(object o) => o is SceneHandle h && h.value == value;
        public override int GetHashCode() => value;
        public static bool operator ==(SceneHandle a, SceneHandle b) => a.value == b.value;
        public static bool operator !=(SceneHandle a, SceneHandle b) => a.value != b.value;
        public static implicit operator int(SceneHandle h) => h.value;
    }

    public struct Scene : IEquatable<Scene>
    {
        internal int id;
        internal Scene(int id) { this.id = id; }
        public SceneHandle handle => new SceneHandle(id);
        public string name => SceneManager.Names.TryGetValue(id, out var n) ? n : "";
        /// <summary>
        /// The path is just the scene's name here, whereas Unity returns the asset path of the
        /// scene file.
        /// </summary>
        public string path => name;
        public bool isLoaded => SceneManager.Ready.Contains(id) || id == SceneManager.DontDestroyScene.id;
        public bool IsValid() => id != 0;
        public GameObject[] GetRootGameObjects() { var me = this; return GameObject.All.Where(g => !g.destroyed && g.transform.parent == null && g.sceneOf == me).ToArray(); }
        public void GetRootGameObjects(List<GameObject> into) { into.Clear(); into.AddRange(GetRootGameObjects()); }
        public bool Equals(Scene o) => id == o.id;
        public override bool Equals(object o) => o is Scene s && s.id == id;
        public override int GetHashCode() => id;
        public static bool operator ==(Scene a, Scene b) => a.id == b.id;
        public static bool operator !=(Scene a, Scene b) => a.id != b.id;
    }

    public static class SceneManager
    {
        internal static readonly Dictionary<string, Action> Builders = new Dictionary<string, Action>();
        internal static readonly List<string> BuildOrder = new List<string>();
        internal static readonly Dictionary<int, string> Names = new Dictionary<int, string>();
        internal static readonly List<Scene> Loaded = new List<Scene>();     // every scene in the manager, loading ones too
        internal static readonly HashSet<int> Ready = new HashSet<int>();
        internal static readonly Scene DontDestroyScene = Make("DontDestroyOnLoad");
        static readonly List<(string name, LoadSceneMode mode, AsyncOperation op, Scene scene)> pending = new List<(string, LoadSceneMode, AsyncOperation, Scene)>();
        static int lastId = 0;
        static Scene active;
        static Scene building;
        static Scene Make(string name) { var s = new Scene(++lastId); Names[s.id] = name; return s; }
        // Where new objects land: the scene being built, else the active one (made on first use).
        internal static Scene Receiving
        {
            get
            {
                if (building.IsValid()) return building;
                if (!active.IsValid()) { active = Make("Untitled"); Loaded.Add(active); Ready.Add(active.id); }
                return active;
            }
        }
        internal static int BuildIndex(string name) => BuildOrder.IndexOf(name);

        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;
        public static event Action<Scene, Scene> activeSceneChanged;
        public static int sceneCount => Loaded.Count;
        public static Scene GetActiveScene() => Receiving;
        public static bool SetActiveScene(Scene s)
        {
            if (!s.isLoaded || s == DontDestroyScene) return false;
            var was = active; active = s; if (was != s) activeSceneChanged?.Invoke(was, s); return true;
        }
        public static Scene GetSceneAt(int i) => Loaded[i];
        public static Scene GetSceneByName(string name) => Loaded.FirstOrDefault(s => s.name == name);

        public static void LoadScene(string name) => LoadScene(name, LoadSceneMode.Single);
        public static void LoadScene(int index) => LoadScene(BuildOrder[index], LoadSceneMode.Single);
        public static void LoadScene(string name, LoadSceneMode mode) { Check(name); pending.Add((name, mode, null, Begin(name))); }
        // The scene joins the manager's list at once, not yet loaded, as the engine's does.
        static Scene Begin(string name) { var s = Make(name); Loaded.Add(s); return s; }
        // The first scene is active while start-up methods run, so what they make lands in it.
        internal static Scene Prepare(string name) { Check(name); var s = Begin(name); Ready.Add(s.id); active = s; return s; }
        public static AsyncOperation LoadSceneAsync(string name) => LoadSceneAsync(name, LoadSceneMode.Single);
        public static AsyncOperation LoadSceneAsync(int index) => LoadSceneAsync(BuildOrder[index], LoadSceneMode.Single);
        public static AsyncOperation LoadSceneAsync(string name, LoadSceneParameters p) => LoadSceneAsync(name, p.loadSceneMode);
        public static AsyncOperation LoadSceneAsync(string name, LoadSceneMode mode)
        {
            if (!Builders.ContainsKey(name)) { Debug.LogError($"Scene '{name}' couldn't be loaded because it has not been added to the build settings"); return null; }
            var op = new AsyncOperation { progress = 0.1f };
            pending.Add((name, mode, op, Begin(name)));
            return op;
        }
        /// <summary>
        /// An unknown name throws here, both for the synchronous loads and for Prepare. Unity's
        /// LoadScene only logs an error, as LoadSceneAsync does here.
        /// </summary>
        static void Check(string name) { if (!Builders.ContainsKey(name)) throw new ArgumentException($"Scene '{name}' couldn't be loaded because it has not been added to the build settings"); }

        public static AsyncOperation UnloadSceneAsync(string name) => UnloadSceneAsync(GetSceneByName(name));
        /// <summary>
        /// The options argument is ignored, and the unload finishes before this returns, so the
        /// operation is already done. In Unity the unload runs over later frames, and unloading the
        /// last loaded scene is refused.
        /// </summary>
        public static AsyncOperation UnloadSceneAsync(Scene s, UnloadSceneOptions o = UnloadSceneOptions.None)
        {
            if (!s.isLoaded || s == DontDestroyScene) return null;
            var op = new AsyncOperation();
            Unload(s);
            op.Finish();
            return op;
        }
        static void Unload(Scene s)
        {
            foreach (var g in s.GetRootGameObjects()) g.DestroyNow();
            Loaded.Remove(s); Ready.Remove(s.id);
            if (active == s) active = Loaded.FirstOrDefault(x => x.isLoaded);
            sceneUnloaded?.Invoke(s);
        }

        // Loads waiting since the last frame run at the start of the next, as the engine does.
        internal static void RunPending()
        {
            foreach (var p in pending.ToArray())
            {
                if (p.op != null && !p.op.allowSceneActivation) { p.op.progress = 0.9f; continue; }
                pending.Remove(p);
                LoadNow(p.name, p.mode, p.scene);
                p.op?.Finish();
            }
        }

        internal static Scene LoadNow(string name, LoadSceneMode mode, Scene scene = default)
        {
            if (!scene.IsValid()) scene = Begin(name);
            if (mode == LoadSceneMode.Single)
            {
                foreach (var s in Loaded.ToArray())
                {
                    if (s == scene || !s.isLoaded) continue;
                    foreach (var g in s.GetRootGameObjects()) if ((g.hideFlags & HideFlags.DontSave) == 0) g.DestroyNow(); else g.MoveToScene(DontDestroyScene);
                    Loaded.Remove(s); Ready.Remove(s.id); sceneUnloaded?.Invoke(s);
                }
            }
            Ready.Add(scene.id);
            var deferred = new List<Behaviour>();
            var outer = PlayerLoop.deferred; var outerBuilding = building;
            PlayerLoop.deferred = deferred; building = scene;
            try { Builders[name](); }
            finally { PlayerLoop.deferred = outer; building = outerBuilding; }
            if (mode == LoadSceneMode.Single || !active.IsValid() || !Loaded.Contains(active)) SetActiveSceneQuiet(scene);
            PlayerLoop.RunDeferred(deferred);
            sceneLoaded?.Invoke(scene, mode);
            return scene;
        }
        internal static void Reset() { Builders.Clear(); BuildOrder.Clear(); Loaded.Clear(); Ready.Clear(); pending.Clear(); active = default; building = default; }
        static void SetActiveSceneQuiet(Scene s) { var was = active; active = s; activeSceneChanged?.Invoke(was, s); }
    }
}
