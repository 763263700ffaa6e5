// Stand-in for the Unity player's main loop (EngineLoop and EngineSettings are stand-in only), and for Time,
// Application (scenes by name, paths, log callback) and Debug (standard output).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>Stand-in only: the player's frame loop, with simulated time (a fixed step per frame).</summary>
    public static class EngineLoop
    {
        /// <summary>Simulated seconds per frame.</summary>
        public static float FrameTime = 1f / 30f;

        static readonly List<GameObject> objects = new List<GameObject>();
        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly List<KeyValuePair<Object, double>> destroyQueue = new List<KeyValuePair<Object, double>>();
        static readonly Dictionary<string, KeyValuePair<string, Action>> scenes = new Dictionary<string, KeyValuePair<string, Action>>(StringComparer.OrdinalIgnoreCase);
        static readonly List<KeyValuePair<string, AsyncOperation>> pendingLoads = new List<KeyValuePair<string, AsyncOperation>>();
        internal static int defer;
        internal static int frameCount;
        internal static double time, realtime;
        internal static float deltaTime, timeScale = 1f;
        internal static bool stepping, inEndOfFrame;
        internal static string loadedLevelName = "";
        internal static int mainThread = -1;

        /// <summary>Registers the builder of a scene: it creates the scene's root objects (Awake runs after it returns).</summary>
        public static void RegisterScene(string name, Action build) { MainThread(); scenes[name] = new KeyValuePair<string, Action>(name, build); }
        static void MainThread() { if (mainThread == -1) mainThread = Environment.CurrentManagedThreadId; }

        /// <summary>The scene's root objects (active or not), in the order they were made.</summary>
        public static List<GameObject> Roots() { return objects.Where(g => g.transform.parent == null && g.inScene).ToList(); }
        internal static IEnumerable<GameObject> Objects() { return objects.Where(g => g.inScene).ToList(); }

        /// <summary>Runs one frame: Start, FixedUpdate, Update, Invoke, coroutines, LateUpdate, end of frame, Destroy, scene loads.</summary>
        public static void Step()
        {
            MainThread();
            stepping = true;
            try
            {
                // What a command between frames destroyed (a touch runs inside a frame) is gone before the next frame.
                DestroyDue();
                frameCount++;
                // Real time advances by the same fixed step as game time, so realtimeSinceStartup
                // here counts frames rather than reading a wall clock as Unity does.
                realtime += FrameTime;
                // Each frame's delta is FrameTime scaled by timeScale, never a measured duration
                // as in Unity: at 1/30 s and a timeScale of 0.5, deltaTime is 1/60 s.
                deltaTime = FrameTime * timeScale;
                time += deltaTime;
                RunStarts();
                // FixedUpdate runs exactly once per frame here, while Unity runs it as many times
                // as whole fixed steps fit in the elapsed time, possibly none.
                Phase("FixedUpdate");
                Coroutines.Resume(Coroutine.Wait.Fixed);
                RunStarts();
                Phase("Update");
                Invokes.Run();
                Coroutines.Resume(Coroutine.Wait.Frame, Coroutine.Wait.Seconds, Coroutine.Wait.Poll);
                Phase("LateUpdate");
                inEndOfFrame = true;
                Coroutines.Resume(Coroutine.Wait.EndOfFrame);
                inEndOfFrame = false;
                DestroyDue();
                while (pendingLoads.Count > 0)
                {
                    var l = pendingLoads[0]; pendingLoads.RemoveAt(0);
                    Load(l.Key);
                    if (l.Value != null) l.Value.Complete();
                }
            }
            finally { stepping = false; inEndOfFrame = false; }
        }

        /// <summary>Runs n frames.</summary>
        static void DestroyDue()
        {
            var due = destroyQueue.Where(d => d.Value <= time + 1e-5).ToList();
            destroyQueue.RemoveAll(d => d.Value <= time + 1e-5);
            foreach (var d in due) DestroyNow(d.Key);
        }
        public static void Step(int frames) { for (int i = 0; i < frames; i++) Step(); }

        /// <summary>Destroys every object, forgets the loaded scene, time and cached resources
        /// (registered scenes and settings stay), so that a test can start over.</summary>
        public static void Reset()
        {
            foreach (GameObject g in objects.Where(g => g.transform.parent == null).ToList()) DestroyNow(g);
            objects.Clear(); behaviours.Clear(); destroyQueue.Clear(); pendingLoads.Clear();
            Coroutines.running.Clear(); Invokes.Clear();
            frameCount = 0; time = realtime = 0; deltaTime = 0f; timeScale = 1f; defer = 0;
            loadedLevelName = "";
            Resources.cache.Clear();
            Random.rng = new System.Random(0);
            Application.lastOpenedURL = null;
            Application.logCallback = null;
        }

        internal static void Register(GameObject g) { objects.Add(g); }
        internal static void Register(MonoBehaviour b) { behaviours.Add(b); }
        internal static List<MonoBehaviour> Behaviours() { return behaviours; }

        // Awake/OnEnable/OnDisable as the object's state asks (also stops the coroutines of inactive objects).
        internal static void Sync(GameObject g)
        {
            if (defer > 0 || g == null) return;
            foreach (Component c in g.components.ToArray()) Sync(c as MonoBehaviour);
            foreach (Transform t in g.transform.children.ToArray()) Sync(t.go);
        }

        internal static void Sync(MonoBehaviour b)
        {
            if (defer > 0 || b == null || b.inAwake) return;
            GameObject g = b.go;
            if (g.live && !b.awoken)
            {
                b.awoken = b.inAwake = true;
                try { CallNamed(b, "Awake"); }
                finally { b.inAwake = false; }
            }
            bool on = g.live && !b.destroyed && b.enabled;
            if (on && !b.enabledState) { b.enabledState = true; CallNamed(b, "OnEnable"); }
            else if (!on && b.enabledState) { b.enabledState = false; CallNamed(b, "OnDisable"); }
            if (!g.live) Coroutines.StopAll(b);
        }

        // Builds with Awake held back until the whole build is done, as when Unity loads a scene or instantiates.
        internal static void Deferred(Action build, GameObject root)
        {
            defer++;
            try { build(); }
            finally { defer--; }
            if (defer > 0) return;
            if (root != null) Sync(root);
            else foreach (GameObject r in Roots()) Sync(r);
        }

        static void RunStarts()
        {
            for (int pass = 0; pass < 10; pass++)
            {
                bool any = false;
                foreach (MonoBehaviour b in behaviours.ToArray())
                    if (!b.started && b.enabledState && !b.destroyed && b.go.live)
                    {
                        b.started = true; any = true;
                        CallNamed(b, "Start");
                    }
                if (!any) return;
            }
        }

        static void Phase(string name)
        {
            foreach (MonoBehaviour b in behaviours.ToArray())
                if (b.started && b.enabledState && !b.destroyed && b.go.live) CallNamed(b, name);
        }

        internal static void CallNamed(MonoBehaviour b, string name)
        {
            MethodInfo m = Reflect.NoArgs(b.GetType(), name);
            if (m == null) return;
            object r = Call(b, m, null);
            if (r is IEnumerator) b.StartCoroutine((IEnumerator)r);
        }

        internal static object Call(object target, MethodInfo m, object[] args)
        {
            try { return m.Invoke(target, args); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); return null; }
        }

        internal static void QueueDestroy(Object obj, float t) { destroyQueue.Add(new KeyValuePair<Object, double>(obj, time + t)); }

        internal static void DestroyNow(Object o)
        {
            if (o.destroyed) return;
            GameObject g = o as GameObject;
            if (g != null)
            {
                List<GameObject> all = new List<GameObject>();
                Collect(g, all);
                foreach (GameObject x in all)
                    foreach (MonoBehaviour b in x.components.OfType<MonoBehaviour>().ToArray())
                        if (b.enabledState) { b.enabledState = false; CallNamed(b, "OnDisable"); }
                foreach (GameObject x in all)
                    foreach (MonoBehaviour b in x.components.OfType<MonoBehaviour>().ToArray())
                        if (b.awoken && !b.destroyed) CallNamed(b, "OnDestroy");
                foreach (GameObject x in all)
                {
                    foreach (Component c in x.components) Forget(c);
                    x.destroyed = true;
                    objects.RemoveRef(x);
                }
                Transform p = g.transform.parent;
                if (p != null) p.children.RemoveRef(g.transform);
                return;
            }
            Component comp = o as Component;
            if (comp is Transform) { Debug.LogError("Destroying the transform component is not allowed."); return; }
            if (comp != null && (object)comp.go != null)
            {
                MonoBehaviour b = comp as MonoBehaviour;
                if (b != null && b.enabledState) { b.enabledState = false; CallNamed(b, "OnDisable"); }
                if (b != null && b.awoken) CallNamed(b, "OnDestroy");
                Forget(comp);
                comp.go.components.RemoveRef(comp);
                return;
            }
            o.destroyed = true;
        }

        static void Collect(GameObject g, List<GameObject> all)
        {
            all.Add(g);
            foreach (Transform t in g.transform.children.ToArray()) Collect(t.go, all);
        }

        static void Forget(Component c)
        {
            c.destroyed = true;
            MonoBehaviour b = c as MonoBehaviour;
            if (b == null) return;
            Coroutines.StopAll(b);
            Invokes.Cancel(b, null);
            behaviours.RemoveRef(b);
        }

        // Scenes
        internal static bool Request(string name, AsyncOperation op)
        {
            KeyValuePair<string, Action> s;
            if (!scenes.TryGetValue(name, out s))
            {
                Debug.LogError("Level '" + name + "' (-1) couldn't be loaded because it has not been added to the build settings.");
                return false;
            }
            if (stepping || op != null) pendingLoads.Add(new KeyValuePair<string, AsyncOperation>(s.Key, op));
            else Load(s.Key);
            return true;
        }

        static void Load(string name)
        {
            foreach (GameObject r in Roots()) if (!r.keep) DestroyNow(r);
            KeyValuePair<string, Action> s = scenes[name];
            loadedLevelName = s.Key;
                        Deferred(s.Value, null);
        }
    }

    /// <summary>Stand-in only: the settings of the engine stand-in.</summary>
    public static class EngineSettings
    {
        static string persistent, cache, resources;
        static bool resourcesSought;
        /// <summary>Application.persistentDataPath (default ./persistent under the working directory).</summary>
        public static string PersistentDataPath { get { return persistent ?? (persistent = Path.GetFullPath("persistent")); } set { persistent = value; } }
        /// <summary>Application.temporaryCachePath (default ./persistent/cache).</summary>
        public static string TemporaryCachePath { get { return cache ?? Path.Combine(PersistentDataPath, "cache"); } set { cache = value; } }
        /// <summary>The folder that Resources.Load reads (default: the nearest Resources folder above the working or base directory).</summary>
        public static string ResourcesPath
        {
            get
            {
                if (resources == null && !resourcesSought) { resourcesSought = true; resources = Seek(Directory.GetCurrentDirectory()) ?? Seek(AppContext.BaseDirectory); }
                return resources;
            }
            set { resources = value; }
        }
        /// <summary>Host name (e.g. "api.example.com") to the address WWW sends its requests to instead (e.g. "127.0.0.1:8080").</summary>
        public static readonly Dictionary<string, string> HostMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>SystemInfo.deviceUniqueIdentifier.</summary>
        public static string DeviceUniqueIdentifier = "0123456789abcdef0123456789abcdef01234567";
        /// <summary>Game script types that only a scene file holds (a scene's controller), never a prefab: a placeholder's field of such a type stays null.</summary>
        public static readonly HashSet<Type> SceneOnly = new HashSet<Type>();

        static string Seek(string dir)
        {
            for (DirectoryInfo d = new DirectoryInfo(dir); d != null; d = d.Parent)
                if (Directory.Exists(Path.Combine(d.FullName, "Resources"))) return Path.Combine(d.FullName, "Resources");
            return null;
        }
    }

    public static class Time
    {
        /// <summary>
        /// Game time here is the sum of the simulated frame steps, so it moves only when Step runs,
        /// not with the passing of real time as in Unity.
        /// </summary>
        public static float time { get { return (float)EngineLoop.time; } }
        public static float deltaTime { get { return EngineLoop.deltaTime; } }
        public static float timeScale { get { return EngineLoop.timeScale; } set { EngineLoop.timeScale = value; } }
        public static float realtimeSinceStartup { get { return (float)EngineLoop.realtime; } }
        public static int frameCount { get { return EngineLoop.frameCount; } }
    }

    public enum RuntimePlatform { OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, OSXWebPlayer = 3, WindowsWebPlayer = 5, WindowsEditor = 7, IPhonePlayer = 8, Android = 11, LinuxPlayer = 13 }
    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        internal static LogCallback logCallback;
        /// <summary>Stand-in only: the last URL given to OpenURL.</summary>
        public static string lastOpenedURL;

        public static void LoadLevel(string name) { EngineLoop.Request(name, null); }
        public static AsyncOperation LoadLevelAsync(string levelName)
        {
            AsyncOperation op = new AsyncOperation();
            if (!EngineLoop.Request(levelName, op)) op.Complete();
            return op;
        }
        public static string loadedLevelName { get { return EngineLoop.loadedLevelName; } }
        /// <summary>
        /// This only records the address and logs it, while Unity opens the page in the device's
        /// browser.
        /// </summary>
        public static void OpenURL(string url) { lastOpenedURL = url; Debug.Log("Application.OpenURL: " + url); }
        public static void RegisterLogCallback(LogCallback handler) { logCallback = handler; }
        public static string persistentDataPath { get { return Folder(EngineSettings.PersistentDataPath); } }
        public static string temporaryCachePath { get { return Folder(EngineSettings.TemporaryCachePath); } }
        /// <summary>
        /// This is always Android in this stub, whatever host runs it.
        /// </summary>
        public static RuntimePlatform platform { get { return RuntimePlatform.Android; } }
        static string Folder(string path) { Directory.CreateDirectory(path); return path; }
    }

    public static class Debug
    {
        /// <summary>
        /// This is always false here, while Unity returns true in the editor and in development
        /// builds.
        /// </summary>
        public static bool isDebugBuild { get { return false; } }
        public static void Log(object message) { Write(message, LogType.Log); }
        /// <summary>
        /// The context object is ignored here, while the Unity editor uses it to mark the object
        /// the message belongs to.
        /// </summary>
        public static void Log(object message, Object context) { Write(message, LogType.Log); }
        public static void LogWarning(object message) { Write(message, LogType.Warning); }
        public static void LogWarning(object message, Object context) { Write(message, LogType.Warning); }
        public static void LogError(object message) { Write(message, LogType.Error); }
        public static void LogError(object message, Object context) { Write(message, LogType.Error); }
        public static void LogException(Exception exception)
        {
            Console.WriteLine(exception);
            Callback(exception.GetType().Name + ": " + exception.Message, exception.StackTrace ?? "", LogType.Exception);
        }
        static void Write(object message, LogType type)
        {
            string s = message == null ? "Null" : message.ToString();
            Console.WriteLine(type == LogType.Log ? s : type + ": " + s);
            Callback(s, "", type);
        }
        // Unity calls the log callback on the main thread only.
        static void Callback(string condition, string stackTrace, LogType type)
        {
            Application.LogCallback cb = Application.logCallback;
            if (cb != null && (EngineLoop.mainThread == -1 || Environment.CurrentManagedThreadId == EngineLoop.mainThread)) cb(condition, stackTrace, type);
        }
    }
}
