// Stands in for the Unity engine: the player loop, its clock and the synchronization context that runs awaits on it.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    static class PlayerLoop
    {
        static readonly List<Behaviour> live = new List<Behaviour>();
        static readonly List<Behaviour> starting = new List<Behaviour>();
        static readonly List<(Object what, float when)> doomed = new List<(Object, float)>();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        internal static List<Behaviour> deferred;   // set while a scene is being built: Awake/OnEnable wait for the whole scene
        internal static event Action PanelUpdate;

        // A message is a method of that name taking nothing, or (focus, pause) one bool.
        static MethodInfo Find(Type type, string name, int arity)
        {
            if (messages.TryGetValue((type, name), out var m)) return m;
            for (var t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject) && m == null; t = t.BaseType)
                m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(x => x.Name == name && !x.IsGenericMethodDefinition && x.GetParameters().Length == arity && (arity == 0 || x.GetParameters()[0].ParameterType == typeof(bool)));
            return messages[(type, name)] = m;
        }
        internal static void Message(object target, string name, params object[] args)
        {
            var m = Find(target.GetType(), name, args.Length);
            if (m == null) return;
            try { if (m.Invoke(target, args.Length == 0 ? null : args) is System.Collections.IEnumerator routine && target is MonoBehaviour mb) mb.StartCoroutine(routine); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException, target as Object); }
        }
        static readonly Dictionary<Type, int> orders = new Dictionary<Type, int>();
        internal static int Order(Behaviour b)
        {
            var t = b.GetType();
            if (!orders.TryGetValue(t, out var o)) orders[t] = o = t.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;
            return o;
        }

        internal static void Activate(Behaviour b)
        {
            if (b.destroyed || !b.gameObject.activeInHierarchy) return;
            if (deferred != null) { if (!deferred.Contains(b)) deferred.Add(b); return; }
            if (!b.awoken) { b.awoken = true; if (b is MonoBehaviour) Message(b, "Awake"); if (b.destroyed || !b.gameObject.activeInHierarchy) return; }
            if (!b.enabled || b.enabledCalled) return;
            b.enabledCalled = true;
            var at = live.FindLastIndex(x => Order(x) <= Order(b));
            live.Insert(at + 1, b);
            if (!b.started && !starting.Contains(b)) starting.Add(b);
            if (b is MonoBehaviour) Message(b, "OnEnable");
        }
        internal static void Deactivate(Behaviour b)
        {
            if (deferred != null && deferred.Remove(b)) return;
            if (!b.enabledCalled) return;
            b.enabledCalled = false;
            live.Remove(b);
            if (b is MonoBehaviour) Message(b, "OnDisable");
        }
        internal static void Retire(Behaviour b, bool wasActive)
        {
            deferred?.Remove(b);
            Deactivate(b);
            starting.Remove(b);
            if (b.awoken && b is MonoBehaviour) Message(b, "OnDestroy");
        }
        // A loaded scene's objects wake in execution order, each wholly (Awake, OnEnable) before the next.
        internal static void RunDeferred(List<Behaviour> list) { foreach (var b in list.OrderBy(Order).ToList()) Activate(b); }

        internal static void Reset() { live.Clear(); starting.Clear(); doomed.Clear(); routines.Clear(); }

        // ---- coroutines: resumed after Update (null, any other value, timed and awaited waits) or at the end of the frame ----
        static readonly List<Coroutine> routines = new List<Coroutine>();
        internal static Coroutine Start(MonoBehaviour owner, System.Collections.IEnumerator routine)
        {
            var c = new Coroutine { owner = owner, resumedFrame = Time.frameCount };
            c.stack.Push(routine);
            routines.Add(c);
            Advance(c);
            return c;
        }
        internal static void Stop(MonoBehaviour owner, Coroutine c) { foreach (var r in routines.ToArray()) if (r.owner == owner && (c == null || r == c)) Finish(r); }
        internal static void Stop(MonoBehaviour owner, System.Collections.IEnumerator routine) { foreach (var r in routines.ToArray()) if (r.owner == owner && r.stack.Contains(routine)) Finish(r); }
        static void Finish(Coroutine c) { c.done = true; routines.Remove(c); }
        static void Advance(Coroutine c)
        {
            while (c.stack.Count > 0)
            {
                var top = c.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e, c.owner); Finish(c); return; }
                if (!more) { c.stack.Pop(); continue; }
                var y = top.Current;
                if (y is System.Collections.IEnumerator nested) { c.stack.Push(nested); continue; }
                c.wait = y;
                c.since = Time.time;
                return;
            }
            Finish(c);
        }
        static void Routines(bool endOfFrame)
        {
            foreach (var c in routines.ToArray())
            {
                if (c.done) continue;
                if (!c.owner || !c.owner.gameObject.activeInHierarchy) { Finish(c); continue; }
                var w = c.wait;
                if ((w is WaitForEndOfFrame) != endOfFrame) continue;
                var ready = w is WaitForSeconds s ? Time.time - c.since >= s.seconds
                    : w is AsyncOperation op ? op.isDone
                    : w is Coroutine other ? other.done
                    : true;
                if (ready && c.resumedFrame != Time.frameCount) { c.resumedFrame = Time.frameCount; Advance(c); }
            }
        }
        internal static void QueueDestroy(Object o, float delay) { if (!doomed.Any(d => ReferenceEquals(d.what, o))) doomed.Add((o, Time.time + delay)); }

        internal static void Frame(float dt)
        {
            Time.Advance(dt);
            Badlands.Stubs.UnityHost.Context.Pump();
            SceneManagement.SceneManager.RunPending();
            foreach (var b in starting.ToArray())
            {
                if (!b.isActiveAndEnabled || b.started) continue;
                starting.Remove(b); b.started = true;
                if (b is MonoBehaviour) Message(b, "Start");
            }
            // FixedUpdate never runs in this loop; Unity calls it at a fixed rate before Update.
            Each("Update");
            Routines(false);
            Badlands.Stubs.UnityHost.Context.Pump();
            Each("LateUpdate");
            PanelUpdate?.Invoke();
            Each("OnGUI");
            Routines(true);
            foreach (var d in doomed.ToArray())
                if (d.when <= Time.time) { doomed.Remove(d); if (d.what) d.what.DestroyNow(); }
        }
        static void Each(string name)
        {
            foreach (var b in live.ToArray())
                if (b.started && b.isActiveAndEnabled && b is MonoBehaviour) Message(b, name);
        }
        internal static void Broadcast(string name, params object[] args)
        {
            foreach (var b in live.ToArray()) if (b.isActiveAndEnabled && b is MonoBehaviour) Message(b, name, args);
        }
    }

    public static class Time
    {
        static readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
        public static float time { get; private set; }
        public static double timeAsDouble { get; private set; }
        public static float unscaledTime { get; private set; }
        public static double unscaledTimeAsDouble { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }
        public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;
        public static double realtimeSinceStartupAsDouble => clock.Elapsed.TotalSeconds;
        internal static void Advance(float dt)
        {
            frameCount++;
            // deltaTime is not capped here; Unity limits it to Time.maximumDeltaTime, a third of a
            // second by default.
            unscaledDeltaTime = dt; deltaTime = dt * timeScale;
            unscaledTimeAsDouble += dt; unscaledTime = (float)unscaledTimeAsDouble;
            timeAsDouble += deltaTime; time = (float)timeAsDouble;
        }
    }

    /// <summary>Runs posted continuations on the loop thread, a few each frame, as the engine's own context does.</summary>
    sealed class LoopContext : SynchronizationContext
    {
        readonly ConcurrentQueue<(SendOrPostCallback call, object state, ManualResetEventSlim done)> queue = new ConcurrentQueue<(SendOrPostCallback, object, ManualResetEventSlim)>();
        internal int thread = Thread.CurrentThread.ManagedThreadId;
        public override void Post(SendOrPostCallback d, object state) => queue.Enqueue((d, state, null));
        public override void Send(SendOrPostCallback d, object state)
        {
            if (Thread.CurrentThread.ManagedThreadId == thread) { d(state); return; }
            using (var done = new ManualResetEventSlim())
            {
                queue.Enqueue((d, state, done));
                done.Wait();
            }
        }
        public override SynchronizationContext CreateCopy() => this;
        internal void Pump()
        {
            var n = queue.Count;
            while (n-- > 0 && queue.TryDequeue(out var item))
            {
                try { item.call(item.state); }
                catch (Exception e) { Debug.LogException(e); }
                finally { item.done?.Set(); }
            }
        }
    }
}
