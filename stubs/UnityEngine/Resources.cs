// Stand-in for Unity's asset loading: Resources (TextAssets from the Resources folder, blank placeholders for the
// absent art and prefabs), AssetBundle, AsyncOperation and WWW (http:// through HttpClient with the host map of
// EngineSettings, file:// from disk).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace UnityEngine
{
    public class AsyncOperation : YieldInstruction
    {
        volatile bool done;
        public bool isDone { get { return done; } }
        /// <summary>
        /// Progress here is only 0 or 1; Unity reports values in between while the operation runs.
        /// </summary>
        public float progress { get { return done ? 1f : 0f; } }
        internal void Complete() { done = true; }
    }

    public class AssetBundleCreateRequest : AsyncOperation { public AssetBundle assetBundle { get; internal set; } }
    public class AssetBundleRequest : AsyncOperation { public Object asset { get; internal set; } }

    public class TextAsset : Object
    {
        byte[] m_Bytes = new byte[0];
        public TextAsset() { }
        internal TextAsset(byte[] data) { m_Bytes = data; }
        public byte[] bytes { get { return m_Bytes; } }
        public string text { get { return WWW.Decode(m_Bytes); } }
        public override string ToString() { return text; }
    }

    public static class Resources
    {
        internal static readonly Dictionary<string, Object> cache = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);
        static readonly string[] textExtensions = { ".txt", ".json", ".bytes", ".xml", ".csv", ".html", ".htm", ".yaml", ".fnt" };

        public static Object Load(string path) { return Load(path, typeof(Object)); }
        public static T Load<T>(string path) where T : Object { return Load(path, typeof(T)) as T; }
        public static Object Load(string path, Type systemTypeInstance)
        {
            string key = path + "|" + systemTypeInstance.FullName;
            Object o;
            if (cache.TryGetValue(key, out o) && o) return o;
            string file = null, dir = EngineSettings.ResourcesPath;
            if (dir != null && (systemTypeInstance == typeof(Object) || systemTypeInstance == typeof(TextAsset)))
                file = textExtensions.Select(e => Path.Combine(dir, path + e)).FirstOrDefault(File.Exists);
            // A missing asset gives a blank placeholder of the asked type here (null only for
            // TextAsset), where Unity's Resources.Load returns null.
            o = file != null ? new TextAsset(File.ReadAllBytes(file)) { name = Path.GetFileNameWithoutExtension(file) } : Blank(systemTypeInstance, Path.GetFileName(path));
            if (o != null) cache[key] = o;
            return o;
        }
        /// <summary>
        /// Completes at once and unloads nothing; Unity frees unused assets in the background.
        /// </summary>
        public static AsyncOperation UnloadUnusedAssets() { AsyncOperation op = new AsyncOperation(); op.Complete(); return op; }

        // A blank asset of the asked type: a placeholder prefab for GameObjects and components, an empty texture,
        // clip, material...; null for a missing TextAsset (there is no blank data).
        internal static Object Blank(Type type, string name)
        {
            if (type == typeof(TextAsset)) return null;
            if (type == typeof(Object) || type == typeof(GameObject)) return GameObject.Placeholder(name);
            if (type == typeof(Transform)) return GameObject.Placeholder(name).transform;
            if (typeof(Component).IsAssignableFrom(type)) return GameObject.Placeholder(name).GetComponent(type);
            if (type == typeof(Texture)) type = typeof(Texture2D);
            if (type.IsAbstract || !typeof(Object).IsAssignableFrom(type)) return null;
            if (type != typeof(Texture2D) && type.GetConstructor(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, Type.EmptyTypes, null) == null) return null;
            Object o = type == typeof(Texture2D) ? new Texture2D(2, 2) : (Object)Activator.CreateInstance(type, true);
            o.name = name;
            return o;
        }
    }

    // A bundle's assets are absent: each asset asked for is a blank of the asked type.
    public class AssetBundle : Object
    {
        readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();
        /// <summary>
        /// The bytes are ignored and an empty bundle comes back already complete; Unity builds the
        /// bundle from the given data.
        /// </summary>
        public static AssetBundleCreateRequest CreateFromMemory(byte[] binary) { AssetBundleCreateRequest r = new AssetBundleCreateRequest { assetBundle = new AssetBundle() }; r.Complete(); return r; }
        public static AssetBundle CreateFromMemoryImmediate(byte[] binary) { return new AssetBundle(); }
        public Object Load(string name) { return Load(name, typeof(Object)); }
        public Object Load(string name, Type type)
        {
            string key = name + "|" + type.FullName;
            Object o;
            // Any name yields an asset, a blank made on first ask; Unity's AssetBundle.Load
            // returns null for a name not in the bundle.
            if (!assets.TryGetValue(key, out o) || !o) assets[key] = o = Resources.Blank(type, name);
            return o;
        }
        public Object[] LoadAll() { return assets.Values.Where(o => o).ToArray(); }
        public AssetBundleRequest LoadAsync(string name, Type type) { AssetBundleRequest r = new AssetBundleRequest { asset = Load(name, type) }; r.Complete(); return r; }
        public void Unload(bool unloadAllLoadedObjects) { if (unloadAllLoadedObjects) foreach (Object o in assets.Values) if (o) Destroy(o); }
    }

    public class WWW : IDisposable
    {
        static readonly HttpClient http = new HttpClient();
        volatile bool done;
        readonly Task task;
        byte[] m_Bytes = new byte[0];
        string m_Error;
        Texture2D m_Texture;
        AssetBundle m_Bundle;

        public WWW(string url) : this(url, null, null) { }
        public WWW(string url, byte[] postData) : this(url, postData, null) { }
        public WWW(string url, byte[] postData, Dictionary<string, string> headers)
        {
            this.url = url;
            task = Task.Run(() => Fetch(postData, headers));
        }

        public string url { get; private set; }
        // A request to this machine ends within a frame: the first look at isDone waits for it, so runs repeat.
        public bool isDone { get { if (!done) task.Wait(TimeSpan.FromSeconds(30)); return done; } }
        public float progress { get { return done ? 1f : 0f; } }
        public string error { get { return done ? m_Error : null; } }
        public byte[] bytes { get { return done ? m_Bytes : new byte[0]; } }
        public int bytesDownloaded { get { return done ? m_Bytes.Length : 0; } }
        public string text { get { return done ? Decode(m_Bytes) : ""; } }
        public Dictionary<string, string> responseHeaders { get; private set; } = new Dictionary<string, string>();
        /// <summary>
        /// Always a blank 2x2 texture named after the URL, whatever was downloaded; Unity decodes
        /// the downloaded image into it.
        /// </summary>
        public Texture2D texture { get { return m_Texture ?? (m_Texture = new Texture2D(2, 2) { name = url }); } }
        public AssetBundle assetBundle { get { return done && m_Error == null ? m_Bundle ?? (m_Bundle = new AssetBundle()) : null; } }
        public void Dispose() { }

        public static string EscapeURL(string s) { return System.Web.HttpUtility.UrlEncode(s, Encoding.UTF8); }

        internal static string Decode(byte[] b)
        {
            int skip = b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF ? 3 : 0;
            return Encoding.UTF8.GetString(b, skip, b.Length - skip);
        }

        // A host of EngineSettings.HostMap is sent to the mapped address, with the same path and query.
        internal static Uri Map(Uri u)
        {
            string to;
            if (!EngineSettings.HostMap.TryGetValue(u.Authority, out to) && !EngineSettings.HostMap.TryGetValue(u.Host, out to)) return u;
            return new Uri((to.Contains("://") ? to : "http://" + to).TrimEnd('/') + u.PathAndQuery);
        }

        async Task Fetch(byte[] postData, Dictionary<string, string> headers)
        {
            try
            {
                Uri u;
                if (!Uri.TryCreate(url, UriKind.Absolute, out u)) m_Error = "Malformed URL";
                else if (u.IsFile)
                {
                    if (File.Exists(u.LocalPath)) m_Bytes = File.ReadAllBytes(u.LocalPath);
                    else m_Error = "Couldn't open file " + u.LocalPath;
                }
                else
                {
                    HttpRequestMessage req = new HttpRequestMessage(postData == null ? HttpMethod.Get : HttpMethod.Post, Map(u));
                    if (postData != null)
                    {
                        req.Content = new ByteArrayContent(postData);
                        req.Content.Headers.TryAddWithoutValidation("Content-Type", "application/x-www-form-urlencoded");
                    }
                    if (headers != null) foreach (var h in headers) if (!req.Headers.TryAddWithoutValidation(h.Key, h.Value) && req.Content != null) { req.Content.Headers.Remove(h.Key); req.Content.Headers.TryAddWithoutValidation(h.Key, h.Value); }
                    using (HttpResponseMessage res = await http.SendAsync(req))
                    {
                        m_Bytes = await res.Content.ReadAsByteArrayAsync();
                        Dictionary<string, string> rh = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        foreach (var h in res.Headers.Concat(res.Content.Headers)) rh[h.Key.ToUpperInvariant()] = string.Join(", ", h.Value);
                        responseHeaders = rh;
                        if (!res.IsSuccessStatusCode) m_Error = (int)res.StatusCode + " " + res.ReasonPhrase;
                    }
                }
            }
            catch (Exception e) { m_Error = e.InnerException != null ? e.InnerException.Message : e.Message; }
            done = true;
        }
    }
}
