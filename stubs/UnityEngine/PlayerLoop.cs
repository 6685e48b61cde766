// Stand-in for Unity's player loop (engine internals): frames, messages, coroutines, timers and the main-thread SynchronizationContext.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine.StandIn
{
    /// <summary>The engine's frame loop; the start and the tests drive it.</summary>
    public static class PlayerLoop
    {
        private sealed class Timer
        {
            public Behaviour Owner;
            public string Method;
            public float Time;
            public float Rate;
            public Action Action;
        }

        private sealed class MainThreadContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state) => posted.Enqueue(() => d(state));

            public override void Send(SendOrPostCallback d, object state)
            {
                if (IsMainThread)
                {
                    d(state);
                    return;
                }
                using var done = new ManualResetEventSlim();
                posted.Enqueue(() =>
                {
                    try
                    {
                        d(state);
                    }
                    finally
                    {
                        done.Set();
                    }
                });
                done.Wait();
            }

            public override SynchronizationContext CreateCopy() => this;
        }

        private static readonly List<GameObject> objects = new List<GameObject>();
        private static readonly List<Behaviour> behaviours = new List<Behaviour>();
        private static readonly List<Coroutine> routines = new List<Coroutine>();
        private static readonly List<Timer> timers = new List<Timer>();
        private static readonly List<(Object obj, float time)> destroyQueue = new List<(Object, float)>();
        private static readonly ConcurrentQueue<Action> posted = new ConcurrentQueue<Action>();
        private static readonly MainThreadContext context = new MainThreadContext();
        private static readonly Dictionary<(Type, string, int), MethodInfo> methods = new Dictionary<(Type, string, int), MethodInfo>();
        private static Stopwatch clock = Stopwatch.StartNew();
        private static int mainThreadId = -1;
        private static long sequence;
        private static bool inFrame;
        private static bool inEndOfFrame;

        /// <summary>Script types whose messages run first, in this order (Unity's script execution order).</summary>
        public static List<Type> ExecutionOrder { get; } = new List<Type>();

        /// <summary>Raised once a frame after Update, coroutines, LateUpdate and timers.</summary>
        public static event Action FrameUpdate;

        /// <summary>Set by Application.Quit; ends Run.</summary>
        public static bool QuitRequested { get; internal set; }

        /// <summary>Number of the current (or last) frame; 0 before the first.</summary>
        public static int FrameCount { get; private set; }

        /// <summary>Real seconds since the loop's clock started.</summary>
        public static float RealtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;

        internal static float FrameTime { get; private set; }

        internal static bool IsMainThread => Environment.CurrentManagedThreadId == mainThreadId;

        private static bool Loading => FrameCount == 0;

        /// <summary>Makes the calling thread the main thread and installs the main-thread SynchronizationContext.</summary>
        public static void Install()
        {
            mainThreadId = Environment.CurrentManagedThreadId;
            SynchronizationContext.SetSynchronizationContext(context);
        }

        /// <summary>Queues work onto the main thread; it runs at the next frame.</summary>
        public static void Post(Action action) => posted.Enqueue(action);

        /// <summary>Takes a GameObject (and its children) out of the scene as a prefab asset: no messages, not found, cloned active.</summary>
        public static void MarkAsPrefab(GameObject prefab)
        {
            prefab.prefab = true;
            Refresh(prefab);
        }

        /// <summary>Sends OnApplicationFocus to the active scripts.</summary>
        public static void SetFocus(bool hasFocus)
        {
            foreach (Behaviour b in Ordered(b => b.live))
            {
                if (b is MonoBehaviour mb && b.live)
                {
                    CallMethod(mb, "OnApplicationFocus", hasFocus);
                }
            }
        }

        /// <summary>Runs frames, about 60 a second, until Application.Quit or stop returns true; on quit the scene is torn down.</summary>
        public static void Run(Func<bool> stop = null)
        {
            Install();
            while (!QuitRequested && (stop == null || !stop()))
            {
                long start = clock.ElapsedMilliseconds;
                RunFrame();
                int rest = 16 - (int)(clock.ElapsedMilliseconds - start);
                if (rest > 0)
                {
                    Thread.Sleep(rest);
                }
            }
            if (QuitRequested)
            {
                foreach (Behaviour b in Ordered(b => b.live))
                {
                    if (b is MonoBehaviour mb && b.live)
                    {
                        CallMethod(mb, "OnApplicationQuit");
                    }
                }
                Reset();
            }
        }

        /// <summary>Destroys every object (sending OnDisable/OnDestroy) and returns the loop to before its first frame.</summary>
        public static void Reset()
        {
            foreach (GameObject go in objects.ToArray())
            {
                if (go.transform.parent == null)
                {
                    DestroyNow(go);
                }
            }
            objects.Clear();
            behaviours.Clear();
            routines.Clear();
            timers.Clear();
            destroyQueue.Clear();
            posted.Clear();
            ExecutionOrder.Clear();
            FrameCount = 0;
            FrameTime = 0f;
            QuitRequested = false;
            clock = Stopwatch.StartNew();
        }

        /// <summary>Runs one frame: Awake/OnEnable of new objects, Start (then OnApplicationFocus(true) in the first frame), Update, coroutines, posted work, LateUpdate, timers, FrameUpdate, end-of-frame coroutines, destroys.</summary>
        public static void RunFrame()
        {
            if (SynchronizationContext.Current != context || !IsMainThread)
            {
                Install();
            }
            FrameCount++;
            FrameTime = RealtimeSinceStartup;
            inFrame = true;
            try
            {
                foreach (Behaviour b in Ordered(b => !b.awoken && b.owner.activeInHierarchy))
                {
                    Refresh(b);
                }
                foreach (Behaviour b in Ordered(b => b.live && b is MonoBehaviour mb && !mb.started))
                {
                    var mb = (MonoBehaviour)b;
                    if (mb.live && !mb.started)
                    {
                        mb.started = true;
                        mb.Lifecycle("Start");
                    }
                }
                if (FrameCount == 1)
                {
                    SetFocus(true);
                }
                SendToStarted("Update");
                RunRoutines(false);
                int count = posted.Count;
                for (int i = 0; i < count && posted.TryDequeue(out Action action); i++)
                {
                    Guard(action, null);
                }
                SendToStarted("LateUpdate");
                foreach (Timer t in timers.ToArray())
                {
                    if (t.Owner.destroyed)
                    {
                        timers.Remove(t);
                    }
                    else if (FrameTime >= t.Time && timers.Contains(t))
                    {
                        if (t.Rate < 0f)
                        {
                            timers.Remove(t);
                        }
                        else
                        {
                            t.Time += Math.Max(t.Rate, 0.001f);
                        }
                        Guard(t.Action, t.Owner);
                    }
                }
                if (FrameUpdate != null)
                {
                    foreach (Action handler in FrameUpdate.GetInvocationList())
                    {
                        Guard(handler, null);
                    }
                }
                inEndOfFrame = true;
                RunRoutines(true);
                inEndOfFrame = false;
                foreach ((Object obj, float time) entry in destroyQueue.ToArray())
                {
                    if (FrameTime >= entry.time)
                    {
                        destroyQueue.Remove(entry);
                        DestroyNow(entry.obj);
                    }
                }
            }
            finally
            {
                inFrame = false;
                inEndOfFrame = false;
            }
        }

        internal static long NextSequence() => Interlocked.Increment(ref sequence);

        internal static void Register(GameObject go) => objects.Add(go);

        internal static IEnumerable<GameObject> SceneObjects() => objects.Where(go => !go.destroyed && !go.IsPrefab).ToArray();

        /// <summary>The live components of the scene's objects (the start's commands look them up).</summary>
        public static IEnumerable<Component> SceneComponents() => SceneObjects().SelectMany(go => go.components.Where(c => !c.destroyed)).ToArray();

        internal static void Added(Component c)
        {
            if (c is Behaviour b)
            {
                behaviours.Add(b);
                Refresh(b);
            }
        }

        /// <summary>Brings the behaviours of a hierarchy in line with its active state.</summary>
        internal static void Refresh(GameObject go)
        {
            foreach (Component c in go.components.ToArray())
            {
                if (c is Behaviour b)
                {
                    Refresh(b);
                }
            }
            foreach (Transform child in go.transform.children.ToArray())
            {
                Refresh(child.gameObject);
            }
        }

        /// <summary>Sends Awake, OnEnable or OnDisable as the behaviour's state requires.</summary>
        internal static void Refresh(Behaviour b)
        {
            GameObject go = b.owner;
            // While no frame has run yet, Awake and OnEnable are not sent here; the next RunFrame
            // sends them. Unity sends them from AddComponent at once on an active object.
            if (Loading || b.destroyed || go == null || go.destroyed)
            {
                return;
            }
            if (!go.activeInHierarchy)
            {
                if (b.live)
                {
                    b.live = false;
                    b.Lifecycle("OnDisable");
                }
                if (b is MonoBehaviour mb)
                {
                    StopRoutines(mb);
                }
                return;
            }
            if (!b.awoken)
            {
                b.awoken = true;
                b.Lifecycle("Awake");
            }
            bool shouldLive = b.enabled && go.activeInHierarchy && !b.destroyed;
            if (shouldLive && !b.live)
            {
                b.live = true;
                b.Lifecycle("OnEnable");
            }
            else if (!shouldLive && b.live)
            {
                b.live = false;
                b.Lifecycle("OnDisable");
            }
        }

        /// <summary>Calls a method by name with reflection (any visibility, base classes too); returns its result.</summary>
        internal static object CallMethod(MonoBehaviour mb, string name, params object[] args)
        {
            MethodInfo m = FindMethod(mb.GetType(), name, args.Length);
            if (m == null)
            {
                return null;
            }
            try
            {
                return m.Invoke(mb, BindingFlags.DoNotWrapExceptions, null, args, null);
            }
            catch (Exception e)
            {
                Debug.LogException(e, mb);
                return null;
            }
        }

        internal static MethodInfo FindMethod(Type type, string name, int argCount)
        {
            lock (methods)
            {
                if (!methods.TryGetValue((type, name, argCount), out MethodInfo found))
                {
                    for (Type t = type; t != null && found == null; t = t.BaseType)
                    {
                        found = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                            .FirstOrDefault(m => m.Name == name && m.GetParameters().Length == argCount && !m.IsGenericMethodDefinition);
                    }
                    methods[(type, name, argCount)] = found;
                }
                return found;
            }
        }

        internal static void AddTimer(Behaviour owner, string method, float time, float rate, Action action)
        {
            // Invoke and timer times are measured on the real-time clock through FrameTime, with
            // no time scale, unlike Unity, where Invoke follows scaled game time.
            timers.Add(new Timer { Owner = owner, Method = method, Time = FrameTime + Math.Max(time, 0f), Rate = rate, Action = action });
        }

        internal static void AddInvoke(MonoBehaviour mb, string method, float time, float rate)
        {
            AddTimer(mb, method, time, rate, () =>
            {
                if (FindMethod(mb.GetType(), method, 0) == null)
                {
                    Debug.LogError($"Trying to Invoke method: {mb.GetType().Name}.{method} couldn't be called.");
                    return;
                }
                CallMethod(mb, method);
            });
        }

        internal static void CancelInvokes(Behaviour owner, string method) =>
            timers.RemoveAll(t => t.Owner == owner && t.Method != null && (method == null || t.Method == method));

        internal static void CancelTimers(Behaviour owner) => timers.RemoveAll(t => t.Owner == owner);

        internal static Coroutine StartRoutine(MonoBehaviour mb, IEnumerator routine)
        {
            if (routine == null)
            {
                throw new NullReferenceException("routine is null");
            }
            if (!mb.gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the game object '{mb.name}' is inactive!", mb);
                return null;
            }
            var c = new Coroutine { Owner = mb, Routine = routine };
            routines.Add(c);
            Step(c);
            return c;
        }

        internal static void StopRoutine(Coroutine c)
        {
            if (c != null)
            {
                c.Done = true;
                routines.Remove(c);
            }
        }

        internal static void StopRoutines(MonoBehaviour mb)
        {
            foreach (Coroutine c in routines.Where(c => c.Owner == mb).ToArray())
            {
                StopRoutine(c);
            }
        }

        private static void Step(Coroutine c)
        {
            bool more;
            try
            {
                more = c.Routine.MoveNext();
            }
            catch (Exception e)
            {
                Debug.LogException(e, c.Owner);
                more = false;
            }
            if (c.Done)
            {
                return;
            }
            if (!more)
            {
                c.Done = true;
                routines.Remove(c);
                foreach (Coroutine waiting in routines.Where(r => r.WaitFor == c).ToArray())
                {
                    waiting.WaitFor = null;
                    if (!waiting.Done)
                    {
                        Step(waiting);
                    }
                }
                return;
            }
            object y = c.Routine.Current;
            c.WaitFor = null;
            c.ResumeTime = float.NegativeInfinity;
            c.EndOfFrame = false;
            c.ReadyFrame = FrameCount + 1;
            switch (y)
            {
                case WaitForSeconds w:
                    // The wait is counted in real seconds with no time scale, unlike Unity, where
                    // WaitForSeconds follows scaled game time.
                    c.ResumeTime = (inFrame ? FrameTime : RealtimeSinceStartup) + w.Seconds;
                    break;
                case WaitForEndOfFrame:
                    c.EndOfFrame = true;
                    c.ReadyFrame = inFrame && !inEndOfFrame ? FrameCount : FrameCount + 1;
                    break;
                case AsyncOperation op:
                    c.WaitFor = op;
                    break;
                case Coroutine child:
                    c.WaitFor = child.Done ? null : child;
                    break;
                case IEnumerator nested:
                    Coroutine sub = StartRoutine(c.Owner, nested);
                    c.WaitFor = sub == null || sub.Done ? null : sub;
                    break;
            }
        }

        private static void RunRoutines(bool endOfFrame)
        {
            foreach (Coroutine c in routines.ToArray())
            {
                if (c.Done || c.EndOfFrame != endOfFrame || FrameCount < c.ReadyFrame || FrameTime < c.ResumeTime
                    || (c.WaitFor is Coroutine child && !child.Done) || (c.WaitFor is AsyncOperation op && !op.isDone))
                {
                    continue;
                }
                Step(c);
            }
        }

        private static void SendToStarted(string message)
        {
            foreach (Behaviour b in Ordered(b => b.live && b is MonoBehaviour mb && mb.started))
            {
                if (b.live && FindMethod(b.GetType(), message, 0) != null)
                {
                    CallMethod((MonoBehaviour)b, message);
                }
            }
        }

        private static List<Behaviour> Ordered(Func<Behaviour, bool> filter)
        {
            return behaviours.Where(b => !b.destroyed && filter(b))
                .OrderBy(b =>
                {
                    int i = ExecutionOrder.IndexOf(b.GetType());
                    return i < 0 ? int.MaxValue : i;
                })
                .ThenBy(b => b.sequence)
                .ToList();
        }

        private static void Guard(Action action, Object context)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                Debug.LogException(e, context);
            }
        }

        internal static void QueueDestroy(Object obj, float delay)
        {
            if (obj is null)
            {
                return;
            }
            destroyQueue.Add((obj, delay > 0f ? FrameTime + delay : float.NegativeInfinity));
        }

        /// <summary>Destroys at once: OnDisable then OnDestroy down the hierarchy, then the objects read as null.</summary>
        internal static void DestroyNow(Object obj)
        {
            if (obj.destroyed)
            {
                return;
            }
            // Destroying a Transform matches none of the branches below and does nothing, and no
            // error is logged; Unity instead logs an error that the transform component cannot be
            // destroyed.
            if (obj is GameObject go)
            {
                var all = new List<GameObject>();
                Collect(go, all);
                var list = all.SelectMany(g => g.components.OfType<Behaviour>()).ToList();
                foreach (Behaviour b in list.Where(b => b.live))
                {
                    b.live = false;
                    b.Lifecycle("OnDisable");
                }
                foreach (Behaviour b in list.Where(b => b.awoken))
                {
                    b.Lifecycle("OnDestroy");
                }
                go.transform.parent?.children.Remove(go.transform);
                foreach (GameObject g in all)
                {
                    g.destroyed = true;
                    objects.Remove(g);
                    foreach (Component c in g.components)
                    {
                        Forget(c);
                    }
                }
            }
            else if (obj is Component c && c is not Transform)
            {
                if (c is Behaviour b)
                {
                    if (b.live)
                    {
                        b.live = false;
                        b.Lifecycle("OnDisable");
                    }
                    if (b.awoken)
                    {
                        b.Lifecycle("OnDestroy");
                    }
                }
                c.owner.components.Remove(c);
                Forget(c);
            }
            else if (obj is not Component)
            {
                obj.destroyed = true;
            }
        }

        private static void Forget(Component c)
        {
            c.destroyed = true;
            if (c is Behaviour b)
            {
                behaviours.Remove(b);
                CancelTimers(b);
                if (b is MonoBehaviour mb)
                {
                    StopRoutines(mb);
                }
            }
        }

        private static void Collect(GameObject go, List<GameObject> all)
        {
            all.Add(go);
            foreach (Transform child in go.transform.children)
            {
                Collect(child.gameObject, all);
            }
        }
    }
}
