// Stand-in for the game's servers: the gate, world (connector/logic) and chat servers on loopback
// TCP ports, speaking KClient's frames with the game's own KPersist/KRequest and the native
// stand-in, and the HTTP service lookup. Each route answers the reply kept for it in replies/*.json
// (code 200 unless SetCode says otherwise); it computes no game rules.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using LitJson;

namespace Server
{
    /// <summary>
    /// In a reply a string "$req" stands for the request's parameters, "$req.KEY" for one of them,
    /// and "$host", "$gatePort", "$worldPort", "$chatPort", "$httpPort", "$webHost", "$osType",
    /// "$serverTime" for the stand-in's own values, "$dataFiles" for the names (paths) of the files in
    /// DataPath and its folders (the game's data tables and the blank stand-ins of its asset bundles, served over HTTP encoded with KPersist.Serialize as the
    /// resource update downloads them). The entry "onChat" is the push sent to the chat
    /// clients that joined (chat.chatHandler.join / autoJoin) on each chat.chatHandler.send; the
    /// entry "http:service" answers the HTTP service lookup, an entry "http:/PATH" an HTTP request whose path starts
    /// with /PATH, the longest such, and /banner/FILE a blank image (SetCode on an "http:" entry gives its HTTP status; a form posted to it, data=JSON,
    /// becomes its answer). connector.entryHandler.login answers
    /// 2009 for an account with no player until connector.entryHandler.createPlayer makes one.
    /// </summary>
    public class GameServer : IDisposable
    {
        public const string Host = "127.0.0.1";
        const int UnknownRouteCode = 500;

        [DllImport("native", EntryPoint = "giv")]
        static extern void giv(byte[] i, int n, int k);

        public class Received
        {
            public string Route;
            public string Json;
            public bool Compressed;
        }

        class Connection
        {
            public TcpClient Tcp;
            public NetworkStream Stream;
        }

        readonly Dictionary<string, int> routeIds;
        readonly Dictionary<int, string> routeNames = new Dictionary<int, string>();
        readonly Dictionary<string, JsonData> replies = new Dictionary<string, JsonData>();
        // The purchase route checks a store receipt: here no receipt is ever paid, so it is refused with the code the
        // client takes for a receipt that grants nothing (23004). Only a test's own SetCode can say otherwise.
        readonly Dictionary<string, int> codes = new Dictionary<string, int> { { "logic.purchaseHandler.purchase", 23004 } };
        readonly List<Connection> connections = new List<Connection>();
        readonly List<Connection> joined = new List<Connection>();
        readonly List<TcpListener> listeners = new List<TcpListener>();
        readonly HttpListener http = new HttpListener();
        readonly HashSet<string> players = new HashSet<string>();
        int guideStep;

        /// <summary>Every request received, in order.</summary>
        public readonly List<Received> Requests = new List<Received>();

        public int GatePort { get; private set; }
        public int WorldPort { get; private set; }
        public int ChatPort { get; private set; }
        public int HttpPort { get; private set; }

        /// <summary>The data/ folder of the repository: found by walking up from the base directory.</summary>
        public string DataPath { get; set; }

        /// <summary>A port of 0 takes any free port.</summary>
        public GameServer(int gatePort = 0, int worldPort = 0, int chatPort = 0, int httpPort = 0)
        {
            string dir = Path.GetDirectoryName(typeof(GameServer).Assembly.Location);
            routeIds = JsonMapper.ToObject<Dictionary<string, int>>(File.ReadAllText(Path.Combine(dir, "routes.json")));
            foreach (KeyValuePair<string, int> r in routeIds)
                routeNames[r.Value] = r.Key;
            foreach (string file in Directory.GetFiles(Path.Combine(dir, "replies"), "*.json").OrderBy(f => f, StringComparer.Ordinal))
            {
                JsonData all = JsonMapper.ToObject(File.ReadAllText(file));
                foreach (string k in all.Keys)
                    replies[k] = all[k];
            }
            foreach (string start in new[] { Directory.GetCurrentDirectory(), AppContext.BaseDirectory })
                for (string d = start; d != null && DataPath == null; d = Path.GetDirectoryName(d))
                    if (Directory.Exists(Path.Combine(d, "data")) && Directory.Exists(Path.Combine(d, "stubs")))
                        DataPath = Path.Combine(d, "data");

            GatePort = Listen(gatePort);
            WorldPort = Listen(worldPort);
            ChatPort = Listen(chatPort);
            if (httpPort == 0)
            {
                TcpListener l = new TcpListener(IPAddress.Loopback, 0);
                l.Start();
                httpPort = ((IPEndPoint)l.LocalEndpoint).Port;
                l.Stop();
            }
            HttpPort = httpPort;
            http.Prefixes.Add("http://" + Host + ":" + HttpPort + "/");
            http.Start();
            new Thread(ServeHttp) { IsBackground = true }.Start();
        }

        /// <summary>Replaces the reply data of a route (JSON text).</summary>
        public void SetReply(string route, string json)
        {
            lock (replies) replies[route] = JsonMapper.ToObject(json);
        }

        public void SetCode(string route, int code)
        {
            lock (replies) codes[route] = code;
        }

        public void Dispose()
        {
            foreach (TcpListener l in listeners)
                l.Stop();
            http.Close();
            lock (connections)
                foreach (Connection c in connections)
                    c.Tcp.Close();
        }

        int Listen(int port)
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, port);
            l.Start();
            listeners.Add(l);
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        TcpClient t = l.AcceptTcpClient();
                        new Thread(() => Serve(t)) { IsBackground = true }.Start();
                    }
                }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
            return ((IPEndPoint)l.LocalEndpoint).Port;
        }

        void Serve(TcpClient tcp)
        {
            Connection c = new Connection { Tcp = tcp, Stream = tcp.GetStream() };
            lock (connections) connections.Add(c);
            try
            {
                while (true)
                {
                    byte[] h = ReadExact(c.Stream, 8);
                    if (h == null || h[0] != 4)
                        break;
                    int length = h[1] | (h[2] << 8) | (h[3] << 16);
                    int id = h[4] | (h[5] << 8);
                    int route = h[6] | (h[7] << 8);
                    byte[] body = ReadExact(c.Stream, length - 4);
                    if (body == null)
                        break;
                    string json = null;
                    if (body.Length > 1)
                    {
                        // Decoded as the client decodes a push: body[0] is the compress flag.
                        KRequest q = new KRequest(route, null);
                        q.UnserializePacket(id + route, body);
                        json = q.RawResponse;
                    }
                    Handle(c, id, route, json, body[0] != 0);
                }
            }
            catch (Exception e)
            {
                if (!(e is IOException || e is ObjectDisposedException))
                    Console.Error.WriteLine(e);
            }
            finally
            {
                lock (connections) connections.Remove(c);
                lock (joined) joined.Remove(c);
                tcp.Close();
            }
        }

        void Handle(Connection c, int id, int route, string json, bool compressed)
        {
            string name;
            routeNames.TryGetValue(route, out name);
            lock (Requests) Requests.Add(new Received { Route = name, Json = json, Compressed = compressed });
            JsonData req = json == null ? null : JsonMapper.ToObject(json);

            JsonData data;
            int code;
            lock (replies)
            {
                if (name == null || !replies.TryGetValue(name, out data))
                    data = JsonMapper.ToObject("{}");
                string account = req != null && req.ContainsKey("accountId") ? req["accountId"].ToJson() : "";
                if (name == "connector.entryHandler.createPlayer")
                    players.Add(account);
                if (!codes.TryGetValue(name ?? "", out code))
                    code = name == null ? UnknownRouteCode : name == "connector.entryHandler.login" && !players.Contains(account) ? 2009 : 200;
                data = Fill(data, req);
                // The record of the finished tutorials: the flags last sent (the player's guideStep), with the bit of each
                // step reported set (step N is bit N-1; step 0 has none).
                if (name == "logic.playerHandler.getPlayer")
                    guideStep = (int)data["playerInfo"]["guideStep"];
                else if (name == "logic.guideHandler.setCurrent")
                {
                    data["guideStep"] = guideStep |= (1 << (int)req["step"]) >> 1;
                    // A step's report grants that step's bonus of data/guide.json (step 2: the heroes of the tutorial's
                    // draws), each hero's id its template id.
                    JsonData guide = JsonMapper.ToObject(File.ReadAllText(Path.Combine(DataPath, "guide.json")));
                    string step = req["step"].ToString();
                    if (guide.ContainsKey(step))
                    {
                        data["bonusList"] = guide[step]["bonus"];
                        foreach (JsonData h in data["bonusList"]["heroes"])
                            h["id"] = h["heroId"];
                    }
                }
            }
            Send(c, id, route, code, data);

            if (name == "chat.chatHandler.join" || name == "chat.chatHandler.autoJoin")
            {
                lock (joined) if (!joined.Contains(c)) joined.Add(c);
            }
            else if (name == "chat.chatHandler.send")
            {
                JsonData push;
                lock (replies) push = Fill(replies["onChat"], req);
                List<Connection> to;
                lock (joined) to = new List<Connection>(joined);
                foreach (Connection j in to)
                    Send(j, 0, routeIds["onChat"], 3000, push);
            }
        }

        /// <summary>
        /// Writes one frame: 04, length (u24 LE), id, route (u16 LE), compress flag, payload encrypted
        /// with the IV of id + route, compressed when the JSON is longer than 480 characters.
        /// </summary>
        void Send(Connection c, int id, int route, int code, JsonData data)
        {
            JsonData env = new JsonData();
            env["code"] = code;
            env["appVersion"] = 11;
            // A reply kept for a route may ask for the app's upgrade (forceUpgrade), as the server does for an old version.
            env["forceUpgrade"] = data.IsObject && data.ContainsKey("forceUpgrade") && (bool)data["forceUpgrade"];
            env["resVersion"] = 0;
            env["data"] = data;
            env["serverTime"] = Now();
            env["timezoneOffset"] = 0;
            string json = env.ToJson();
            bool compressed = json.Length > 480;
            byte[] p = KPersist.Serialize(json, compressed, null, () =>
            {
                byte[] iv = new byte[16];
                giv(iv, id + route, 1509088093);
                return iv;
            });
            int n = p.Length + 5;
            byte[] f = new byte[9 + p.Length];
            f[0] = 4;
            f[1] = (byte)n;
            f[2] = (byte)(n >> 8);
            f[3] = (byte)(n >> 16);
            f[4] = (byte)id;
            f[5] = (byte)(id >> 8);
            f[6] = (byte)route;
            f[7] = (byte)(route >> 8);
            f[8] = compressed ? (byte)1 : (byte)0;
            Array.Copy(p, 0, f, 9, p.Length);
            try
            {
                lock (c) c.Stream.Write(f, 0, f.Length);
            }
            catch (Exception) { }
        }

        void ServeHttp()
        {
            while (true)
            {
                HttpListenerContext x;
                try
                {
                    x = http.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                byte[] b = new byte[0];
                string file = DataPath == null ? "" : Path.Combine(DataPath, Uri.UnescapeDataString(x.Request.Url.AbsolutePath).TrimStart('/').Replace("..", ""));
                string page;
                lock (replies)
                    page = x.Request.QueryString["appVersion"] != null ? "http:service"
                        : replies.Keys.Where(k => k.StartsWith("http:/") && x.Request.Url.AbsolutePath.StartsWith(k.Substring(5))).OrderByDescending(k => k.Length).FirstOrDefault();
                if (page != null)
                {
                    int status;
                    lock (replies)
                    {
                        if (!codes.TryGetValue(page, out status)) status = 200;
                        // A form posted to a page (data=JSON) is its answer from then on, as a settings server keeps what it is sent.
                        if (x.Request.HttpMethod == "POST")
                            replies[page] = JsonMapper.ToObject(System.Web.HttpUtility.ParseQueryString(new StreamReader(x.Request.InputStream).ReadToEnd())["data"]);
                        b = Encoding.UTF8.GetBytes(Fill(replies[page], null).ToJson());
                    }
                    x.Response.StatusCode = status;
                }
                else if (File.Exists(file))
                {
                    b = KPersist.Serialize(File.ReadAllText(file));
                }
                else if (x.Request.Url.AbsolutePath.StartsWith("/banner/"))
                {
                    b = BlankImage;
                }
                else
                {
                    x.Response.StatusCode = 404;
                }
                try
                {
                    x.Response.OutputStream.Write(b, 0, b.Length);
                    x.Response.Close();
                }
                catch (Exception) { }
            }
        }

        // What the banner host (KConfig.bannerURL) answers for every banner: a blank 1x1 PNG.
        static readonly byte[] BlankImage = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg==");

        JsonData Fill(JsonData t, JsonData req)
        {
            if (t == null)
                return null;
            if (t.IsString)
            {
                string s = (string)t;
                if (s == "$req")
                    return req;
                if (s.StartsWith("$req."))
                    return req != null && req.ContainsKey(s.Substring(5)) ? req[s.Substring(5)] : null;
                JsonData v = s.StartsWith("$") ? Var(s.Substring(1)) : null;
                return v ?? t;
            }
            JsonData o = new JsonData();
            if (t.IsArray)
            {
                o.SetJsonType(JsonType.Array);
                foreach (JsonData e in t)
                    o.Add(Fill(e, req));
                return o;
            }
            if (t.IsObject)
            {
                o.SetJsonType(JsonType.Object);
                foreach (string k in t.Keys)
                    o[k] = Fill(t[k], req);
                return o;
            }
            return t;
        }

        JsonData Var(string name)
        {
            switch (name)
            {
                case "host": return Host;
                case "gatePort": return GatePort;
                case "worldPort": return WorldPort;
                case "chatPort": return ChatPort;
                case "httpPort": return HttpPort;
                case "webHost": return "http://" + Host + ":" + HttpPort + "/";
                case "osType": return KApi.OsType;
                case "serverTime": return Now();
                case "dataFiles":
                    JsonData files = new JsonData();
                    files.SetJsonType(JsonType.Array);
                    string[] names = Directory.GetFiles(DataPath, "*", SearchOption.AllDirectories);
                    Array.Sort(names, StringComparer.Ordinal);
                    foreach (string f in names)
                        files.Add(Path.GetRelativePath(DataPath, f).Replace('\\', '/'));
                    return files;
            }
            return null;
        }

        static int Now()
        {
            return (int)DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }

        static byte[] ReadExact(Stream s, int count)
        {
            byte[] b = new byte[count];
            for (int o = 0; o < count; )
            {
                int n = s.Read(b, o, count - o);
                if (n == 0)
                    return null;
                o += n;
            }
            return b;
        }
    }
}
