// Stand-in for Unity's rendering, audio, animation, physics, particles, camera, input, screen and device classes:
// plain, they keep the values set and show nothing. Animation clips are absent: each clip asked for is a blank
// clip of one second that plays out in simulated time.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    // Rendering
    public class Shader : Object
    {
        /// <summary>
        /// Any name gives a new shader in this stub, unlike Unity, where Shader.Find returns null
        /// for a shader it cannot find.
        /// </summary>
        public static Shader Find(string name) { return new Shader { name = name }; }
    }

    public class Material : Object
    {
        readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        public Material() { }
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source) { shader = source.shader; mainTexture = source.mainTexture; colors = new Dictionary<string, Color>(source.colors); name = source.name; }
        public Shader shader { get; set; }
        public Texture mainTexture { get; set; }
        public int renderQueue { get; set; } = 2000;
        public Color color { get { return GetColor("_Color"); } set { SetColor("_Color", value); } }
        public Color GetColor(string propertyName) { Color c; return colors.TryGetValue(propertyName, out c) ? c : Color.white; }
        public void SetColor(string propertyName, Color color) { colors[propertyName] = color; }
    }

    public class Texture : Object
    {
        public int width { get; set; }
        public int height { get; set; }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) { this.width = width; this.height = height; }
        /// <summary>
        /// Does nothing here; in Unity, Apply uploads the texture's changed pixels to the graphics
        /// card.
        /// </summary>
        public void Apply() { }
    }

    public class Font : Object { }

    public class Renderer : Component
    {
        Material m_Material;
        public bool enabled { get; set; } = true;
        public Material material { get { return m_Material ?? (m_Material = new Material { name = name }); } set { m_Material = value; } }
        /// <summary>
        /// This stub gives a box of zero size at the transform's position, where Unity gives the
        /// world-space box around what the renderer draws.
        /// </summary>
        public Bounds bounds { get { return new Bounds(transform.position, Vector3.zero); } }
    }

    public class LineRenderer : Renderer
    {
    }

    public class Light : Behaviour
    {
    }

    public static class Screen
    {
        /// <summary>
        /// The screen is a fixed 960 by 640 in this stub, while Unity reports the size of the
        /// actual screen or window.
        /// </summary>
        public static int width { get { return 960; } }
        public static int height { get { return 640; } }
        public static ScreenOrientation orientation { get; set; } = ScreenOrientation.LandscapeLeft;
        public static bool autorotateToLandscapeLeft { get; set; } = true;
        public static bool autorotateToLandscapeRight { get; set; } = true;
        public static bool autorotateToPortrait { get; set; }
        public static bool autorotateToPortraitUpsideDown { get; set; }
    }

    public enum ScreenOrientation { Unknown = 0, Portrait = 1, PortraitUpsideDown = 2, LandscapeLeft = 3, LandscapeRight = 4, AutoRotation = 5, Landscape = 3 }

    // An orthographic view of the screen: a world point maps to screen pixels through the camera's transform.
    public class Camera : Behaviour
    {
        Rect? m_PixelRect;
        // The camera found last, kept while it is still the main one: a battle leaves thousands of labels behind, and
        // a search of every object at each of its calls slows the frames down.
        static Camera found;
        public static Camera main
        {
            get
            {
                if (found != null && found.enabled && found.gameObject.activeInHierarchy && found.gameObject.tag == "MainCamera") return found;
                foreach (GameObject g in EngineLoop.Objects())
                    if (g.activeInHierarchy && g.tag == "MainCamera")
                        foreach (Component c in g.components) if (c is Camera && ((Camera)c).enabled && !c.destroyed) return found = (Camera)c;
                return null;
            }
        }
        public float orthographicSize { get; set; } = 1f;
        public float depth { get; set; }
        public Rect pixelRect { get { return m_PixelRect ?? new Rect(0f, 0f, Screen.width, Screen.height); } set { m_PixelRect = value; } }
        public float pixelHeight { get { return pixelRect.height; } }
        float Scale { get { return pixelHeight * 0.5f / (orthographicSize == 0f ? 1f : orthographicSize); } }
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 l = transform.InverseTransformPoint(position); Rect r = pixelRect;
            return new Vector3(r.x + r.width * 0.5f + l.x * Scale, r.y + r.height * 0.5f + l.y * Scale, l.z);
        }
        public Vector3 ScreenToWorldPoint(Vector3 position)
        {
            Rect r = pixelRect;
            return transform.TransformPoint(new Vector3((position.x - r.x - r.width * 0.5f) / Scale, (position.y - r.y - r.height * 0.5f) / Scale, position.z));
        }
        public Ray ScreenPointToRay(Vector3 position) { return new Ray(ScreenToWorldPoint(new Vector3(position.x, position.y, 0f)), transform.forward); }
    }

    public enum QualityLevel { Fastest = 0, Fast = 1, Simple = 2, Good = 3, Beautiful = 4, Fantastic = 5 }
    public static class QualitySettings { public static QualityLevel currentLevel { get; set; } = QualityLevel.Good; }

    /// <summary>
    /// This stub always returns false and draws nothing; in Unity, GUI.Button draws a button during
    /// OnGUI and returns true on the frame it is clicked.
    /// </summary>
    public static class GUI { public static bool Button(Rect position, string text) { return false; } }

    // Audio
    public class AudioClip : Object { public float length { get; set; } }

    public class AudioSource : Behaviour
    {
        double started = double.NaN;
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public void Play() { started = EngineLoop.time; }
        public void Stop() { started = double.NaN; }
        public bool isPlaying { get { return !double.IsNaN(started) && clip != null && (loop || EngineLoop.time - started < clip.length); } }
    }

    // Animation
    public enum WrapMode { Default = 0, Once = 1, Clamp = 1, Loop = 2, PingPong = 4, ClampForever = 8 }
    public enum AnimatorUpdateMode { Normal = 0, AnimatePhysics = 1, UnscaledTime = 2 }

    public class AnimationClip : Object
    {
        public float length { get; set; } = 1f;
        public WrapMode wrapMode { get; set; }
    }

    public class TrackedReference
    {
        public static implicit operator bool(TrackedReference r) { return r != null; }
    }

    public class AnimationState : TrackedReference
    {
        internal Animation owner;
        internal bool playing;
        double start;
        float stored;
        internal AnimationState() { }
        public string name { get; set; }
        public AnimationClip clip { get; internal set; }
        public bool enabled { get; set; }
        public float weight { get; set; }
        public float speed { get; set; } = 1f;
        public WrapMode wrapMode { get; set; }
        public int layer { get; set; }
        public float length { get { return clip != null ? clip.length : 1f; } }
        public float time
        {
            get { return playing ? (float)((EngineLoop.time - start) * speed) : stored; }
            set { stored = value; start = EngineLoop.time - (speed == 0f ? 0f : value / speed); }
        }
        public float normalizedTime { get { return length == 0f ? 0f : time / length; } set { time = value * length; } }
        internal void Play() { enabled = true; weight = 1f; time = 0f; playing = true; }
        internal void Stop() { stored = time; playing = false; enabled = false; time = 0f; }
        internal bool running
        {
            get
            {
                WrapMode w = wrapMode != WrapMode.Default ? wrapMode : owner.wrapMode;
                return playing && (w == WrapMode.Loop || w == WrapMode.PingPong || w == WrapMode.ClampForever || speed == 0f || time < length);
            }
        }
    }

    public class Animation : Behaviour, IEnumerable
    {
        readonly List<AnimationState> states = new List<AnimationState>();
        public AnimationClip clip { get; set; }
        public bool playAutomatically { get; set; } = true;
        public WrapMode wrapMode { get; set; }
        public AnimationState this[string name]
        {
            get
            {
                AnimationState s = states.FirstOrDefault(x => x.name == name);
                if (s == null) states.Add(s = new AnimationState { owner = this, name = name, clip = new AnimationClip { name = name } });
                return s;
            }
        }
        public bool isPlaying { get { return states.Any(s => s.running); } }
        public bool IsPlaying(string name) { AnimationState s = states.FirstOrDefault(x => x.name == name); return s != null && s.running; }
        public bool Play() { return Play(clip != null ? clip.name : states.Count > 0 ? states[0].name : "default"); }
        /// <summary>
        /// This stops every other state whatever its layer, while Unity's Play by default stops
        /// only the states on the same layer.
        /// </summary>
        public bool Play(string animation) { foreach (AnimationState s in states) if (s.name != animation) s.Stop(); this[animation].Play(); return true; }
        public void CrossFade(string animation) { Play(animation); }
        /// <summary>
        /// The fade length is ignored and the clip starts at full weight at once, where Unity
        /// blends over fadeLength seconds.
        /// </summary>
        public void CrossFade(string animation, float fadeLength) { Play(animation); }
        public void Stop() { foreach (AnimationState s in states) s.Stop(); }
        public void Stop(string name) { this[name].Stop(); }
        public void Rewind() { foreach (AnimationState s in states) s.time = 0f; }
        public void Rewind(string name) { this[name].time = 0f; }
        public void Sample() { }
        public void AddClip(AnimationClip clip, string newName) { AnimationState s = this[newName]; if (clip != null) s.clip = clip; }
        public IEnumerator GetEnumerator() { return states.ToList().GetEnumerator(); }
    }

    public class Animator : Behaviour
    {
        public float speed { get; set; } = 1f;
        public AnimatorUpdateMode updateMode { get; set; }
        public void Play(int stateNameHash) { }
    }

    // Physics
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public virtual Bounds bounds { get { return new Bounds(transform.position, Vector3.zero); } }
        // The ray against the bounds, axis by axis (a ray that starts inside hits where it starts), within maxDistance.
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            Vector3 o = ray.origin - bounds.center, d = ray.direction, e = bounds.size * 0.5f;
            float near = 0f, far = maxDistance;
            foreach (float[] a in new[] { new[] { o.x, d.x, e.x }, new[] { o.y, d.y, e.y }, new[] { o.z, d.z, e.z } })
            {
                if (a[1] == 0f) { if (Math.Abs(a[0]) > a[2]) near = float.PositiveInfinity; continue; }
                near = Math.Max(near, Math.Min((-a[2] - a[0]) / a[1], (a[2] - a[0]) / a[1]));
                far = Math.Min(far, Math.Max((-a[2] - a[0]) / a[1], (a[2] - a[0]) / a[1]));
            }
            hitInfo = enabled && near <= far ? new RaycastHit { collider = this, point = ray.origin + d * near } : new RaycastHit();
            return enabled && near <= far;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public override Bounds bounds { get { return new Bounds(transform.TransformPoint(center), Vector3.Scale(size, transform.lossyScale)); } }
    }

    public static class Physics
    {
        /// <summary>
        /// Nothing is ever hit in this stub: both calls answer empty or false, while Unity tests
        /// the ray against the colliders in the scene.
        /// </summary>
        public static RaycastHit[] RaycastAll(Ray ray) { return new RaycastHit[0]; }
        public static bool Raycast(Ray ray, out RaycastHit hitInfo) { hitInfo = new RaycastHit(); return false; }
    }

    public class ParticleSystem : Component
    {
        public bool isPlaying { get; private set; }
        public void Play() { isPlaying = true; }
        public void Stop() { isPlaying = false; }
        public void Clear() { }
        public void Simulate(float t, bool withChildren, bool restart) { }
    }

    // Input and device: no touch, no keys.
    public static class Input
    {
        /// <summary>
        /// There is no pointer here: the mouse stays at zero and no button is ever down, unlike
        /// Unity, which reads the device.
        /// </summary>
        public static Vector3 mousePosition { get { return Vector3.zero; } }
        public static bool GetMouseButton(int button) { return false; }
        public static bool GetMouseButtonDown(int button) { return false; }
    }

    public static class SystemInfo
    {
        public static string deviceModel { get { return "Stand-in Device"; } }
        public static string deviceUniqueIdentifier { get { return EngineSettings.DeviceUniqueIdentifier; } }
        public static string operatingSystem { get { return "Android OS 4.4.2 / API-19"; } }
    }

    public enum FullScreenMovieControlMode { Full = 0, Minimal = 1, CancelOnInput = 2, Hidden = 3 }
    public static class Handheld
    {
        /// <summary>
        /// This only logs the path and returns true, while Unity on a handheld plays the movie over
        /// the screen.
        /// </summary>
        public static bool PlayFullScreenMovie(string path, Color bgColor, FullScreenMovieControlMode controlMode) { Debug.Log("Handheld.PlayFullScreenMovie: " + path); return true; }
    }

    // Store plug-in bridge: calls reach nothing, answers are empty (unpaid).
    public class AndroidJavaObject : IDisposable
    {
        public AndroidJavaObject(string className, params object[] args) { }
        public void Call(string methodName, params object[] args) { AndroidPlugin.Call(methodName, args); }
        // No other app stands on this device: a package has no launch intent.
        public ReturnType Call<ReturnType>(string methodName, params object[] args) { return methodName == "getLaunchIntentForPackage" ? default(ReturnType) : Empty<ReturnType>(); }
        public void CallStatic(string methodName, params object[] args) { }
        public ReturnType CallStatic<ReturnType>(string methodName, params object[] args) { return Empty<ReturnType>(); }
        public FieldType Get<FieldType>(string fieldName) { return Empty<FieldType>(); }
        public FieldType GetStatic<FieldType>(string fieldName) { return Empty<FieldType>(); }
        public void Dispose() { }
        static T Empty<T>() { return typeof(T) == typeof(AndroidJavaObject) ? (T)(object)new AndroidJavaObject("java.lang.Object") : default(T); }
    }

    public class AndroidJavaClass : AndroidJavaObject
    {
        public AndroidJavaClass(string className) : base(className) { }
    }
}
