// Stand-in for the Unity player: starts the game-server stand-in, points the engine stand-in at it, loads Title
// and runs frames, reading one command a line from standard input between frames (see README.md).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Player
{
    public class Player : IDisposable
    {
        /// <summary>Real milliseconds each frame sleeps, so that replies over loopback arrive within a frame or two.</summary>
        public static int FrameSleep = 2;
        /// <summary>Simulated seconds run after each command.</summary>
        public static float Settle = 2f;

        const string PurchaseRoute = "logic.purchaseHandler.purchase";

        public readonly Server.GameServer Server;
        int routesShown;

        public Player(string scene = "Title")
        {
            Server = new Server.GameServer();
            EngineLoop.Reset();
            // The service host, the production and test hosts that KPageTitle.ChangeServerAndRestart switches to, and the
            // developer tools' skill config server (KSimulatorController) and asset-bundle host (KAssetBundle).
            foreach (string host in new[] { new Uri(KConfig.serviceURL).Host, "game.example", "test.example", "k3.config.example", "assets.example" })
                EngineSettings.HostMap[host] = global::Server.GameServer.Host + ":" + Server.HttpPort;
            Scenes.Register();
            Application.LoadLevel(scene);
            Wait(Settle);
        }

        public static void Main(string[] args)
        {
            using (Player p = new Player(args.Length > 0 ? args[0] : "Title"))
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    if (line.Trim() == "quit") break;
                    Console.WriteLine(p.Run(line));
                }
            }
            Environment.Exit(0);
        }

        public void Wait(float seconds)
        {
            for (float t = 0; t < seconds; t += EngineLoop.FrameTime)
            {
                AwaitReplies();
                EngineLoop.Step();
                if (FrameSleep > 0) System.Threading.Thread.Sleep(FrameSleep);
            }
        }

        static readonly FieldInfo pending = typeof(KClient).GetField("mRequests", BindingFlags.Instance | BindingFlags.NonPublic);
        readonly HashSet<KRequest> unanswered = new HashSet<KRequest>();

        // A reply over loopback comes within a frame: the next frame waits for the requests still unanswered (a
        // ten seconds at most for each), so that simulated time does not run on while the machine is busy and runs repeat.
        void AwaitReplies()
        {
            for (DateTime end = DateTime.Now.AddSeconds(10); ; System.Threading.Thread.Sleep(1))
            {
                List<KRequest> open = new List<KRequest>();
                foreach (KClient c in EngineLoop.Roots().SelectMany(g => g.GetComponents<Component>()).OfType<KClient>())
                {
                    List<KRequest> list = (List<KRequest>)pending.GetValue(c);
                    lock (((ICollection)list).SyncRoot) open.AddRange(list.Where(r => !unanswered.Contains(r)));
                }
                if (open.Count == 0) return;
                if (DateTime.Now > end) { unanswered.UnionWith(open); return; }
            }
        }

        /// <summary>Runs one command, then frames for Settle seconds; gives what the command prints.</summary>
        public string Run(string line)
        {
            string[] w = line.Trim().Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
            string result = "";
            if (w.Length == 0) return result;
            try
            {
                switch (w[0])
                {
                    case "screen": result = Screen(); break;
                    case "click": Touch(Find(w.Length > 2 ? w[1] + " " + w[2] : w[1])); break;
                    case "press": Press(Find(w.Length > 2 ? w[1] + " " + w[2] : w[1])); break;
                    case "call": result = Call(w[1], w[2].Split(' ')[0], w[2].Contains(' ') ? w[2].Substring(w[2].IndexOf(' ') + 1) : null); break;
                    case "type": Type(Find(w[1]), w.Length > 2 ? w[2] : ""); break;
                    case "wait": Wait(float.Parse(w[1], System.Globalization.CultureInfo.InvariantCulture)); return result;
                    case "settle": Settle = float.Parse(w[1], System.Globalization.CultureInfo.InvariantCulture); return result;
                    // The purchase route checks a store receipt: nothing the Player is told makes it pay.
                    case "reply": if (w[1] == PurchaseRoute) return "reply: not " + PurchaseRoute; Server.SetReply(w[1], w[2]); return result;
                    case "code": if (w[1] == PurchaseRoute) return "code: not " + PurchaseRoute; Server.SetCode(w[1], int.Parse(w[2])); return result;
                    case "inspect": result = Inspect(w[1]); break;
                    case "load": Application.LoadLevel(w[1]); break;
                    case "set": if (w[1] != "KConfig.enableGuildBattle") return "set: only KConfig.enableGuildBattle"; KConfig.enableGuildBattle = bool.Parse(w[2]); return result;
                    case "routes": lock (Server.Requests) { result = string.Join("\n", Server.Requests.Skip(routesShown).Select(r => "route " + r.Route + " " + r.Json)); routesShown = Server.Requests.Count; } return result;
                    default: return "unknown command: " + w[0];
                }
            }
            catch (Exception e)
            {
                result = "error: " + (e is TargetInvocationException ? e.InnerException : e).Message;
                Console.Error.WriteLine(e is TargetInvocationException ? e.InnerException : e);
            }
            Wait(Settle);
            return result;
        }

        // A holder (see the engine stand-in's placeholders) is left out of paths and screens: its child stands for it.
        static bool Holder(GameObject g)
        {
            return g.transform.childCount == 1 && g.transform.GetChild(0).name == g.name && g.GetComponents<Component>().Length == 1;
        }

        static IEnumerable<GameObject> Active(GameObject g)
        {
            if (!g.activeSelf) yield break;
            if (!Holder(g)) yield return g;
            foreach (Transform c in g.transform)
                foreach (GameObject x in Active(c.gameObject)) yield return x;
        }

        static IEnumerable<GameObject> ActiveObjects()
        {
            return EngineLoop.Roots().SelectMany(Active);
        }

        static string PathOf(GameObject g)
        {
            Transform p = g.transform.parent;
            if (p != null && Holder(p.gameObject)) p = p.parent;
            return p == null ? g.name : PathOf(p.gameObject) + "/" + g.name;
        }

        /// <summary>The active object whose path is PATH, or ends with /PATH, or else the button labelled PATH.
        /// A user waits for it: frames run while it is not there yet, for 30 simulated seconds at most.</summary>
        public GameObject Find(string path)
        {
            for (float t = 0; ; t += EngineLoop.FrameTime)
            {
                GameObject g = ActiveObjects().FirstOrDefault(o => PathOf(o) == path)
                    ?? ActiveObjects().FirstOrDefault(o => PathOf(o).EndsWith("/" + path))
                    ?? ActiveObjects().FirstOrDefault(o => IsButton(o) && o.GetComponentsInChildren<UILabel>().Any(l => l.text == path));
                if (g != null) return g;
                if (t > 30) throw new ArgumentException("no active object " + path);
                Wait(EngineLoop.FrameTime);
            }
        }

        /// <summary>The active objects, one a line, indented by depth, with their labels' texts, inputs' values, textures and
        /// buttons (a UIButton, or a script that handles a touch's OnClick).</summary>
        public string Screen()
        {
            List<string> lines = new List<string> { "scene " + Application.loadedLevelName };
            foreach (GameObject g in ActiveObjects())
            {
                string line = new string(' ', 2 * (PathOf(g).Split('/').Length - 1)) + g.name;
                Component[] cs = g.GetComponents<Component>();
                UILabel label = cs.OfType<UILabel>().FirstOrDefault();
                if (label != null && !string.IsNullOrEmpty(label.text)) line += " \"" + label.text.Replace("\n", "\\n") + "\"";
                UIInput input = cs.OfType<UIInput>().FirstOrDefault();
                if (input != null) line += " input=\"" + input.value + "\"";
                UITexture texture = cs.OfType<UITexture>().FirstOrDefault();
                if (texture != null && texture.mainTexture != null) line += " texture=\"" + texture.mainTexture.name + "\"";
                UIToggle toggle = cs.OfType<UIToggle>().FirstOrDefault();
                if (toggle != null) line += toggle.value ? " [on]" : " [off]";
                if (IsButton(g))
                    line += " [button]";
                lines.Add(line);
            }
            return string.Join("\n", lines);
        }

        // An input's value, or the text of a label that an input writes into (a script that reads the label).
        static void Type(GameObject g, string text)
        {
            UIInput input = g.GetComponents<Component>().OfType<UIInput>().FirstOrDefault();
            if (input != null) input.value = text;
            else g.GetComponents<Component>().OfType<UILabel>().First().text = text;
        }

        // A UIButton, or a script that handles a touch's OnClick.
        static bool IsButton(GameObject g)
        {
            Component[] cs = g.GetComponents<Component>();
            UIButton button = cs.OfType<UIButton>().FirstOrDefault();
            return button != null ? button.isEnabled : cs.Any(b => b is MonoBehaviour && b.GetType().GetMethod("OnClick", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic) != null);
        }

        /// <summary>A touch on G at its point on the screen (NGUI's current touch, through the UI camera). The tutorial's touch
        /// blocker lies above G's UI: where its layer is under that point, it takes the touch (but for one on the blocker itself).</summary>
        public void Touch(GameObject g)
        {
            Camera camera = UICamera.currentCamera;
            if (camera != null) UICamera.currentTouch.pos = camera.WorldToScreenPoint(g.transform.position);
            KForbidTouchLayer layer = ActiveObjects().SelectMany(o => o.GetComponents<KTutorialController>()).Select(t => t.clickLayer).FirstOrDefault();
            RaycastHit hit;
            bool blocked = camera != null && layer != null && layer.gameObject.activeInHierarchy && layer.transform.root == g.transform.root
                && !Within(g.transform, layer.transform.parent) && layer.GetComponent<BoxCollider>().Raycast(camera.ScreenPointToRay(UICamera.currentTouch.pos), out hit, 100f);
            (blocked ? layer.gameObject : g).SendMessage("OnClick", SendMessageOptions.DontRequireReceiver);
        }

        static bool Within(Transform t, Transform parent)
        {
            return t != null && (t == parent || Within(t.parent, parent));
        }

        /// <summary>A touch held for one frame: OnPress(true) and UICamera.onPress, a frame, then the release and OnClick,
        /// as NGUI sends them (a press-and-hold control counts the frames it is held).</summary>
        public void Press(GameObject g)
        {
            g.SendMessage("OnPress", true, SendMessageOptions.DontRequireReceiver);
            if (UICamera.onPress != null) UICamera.onPress(g, true);
            EngineLoop.Step();
            g.SendMessage("OnPress", false, SendMessageOptions.DontRequireReceiver);
            if (UICamera.onPress != null) UICamera.onPress(g, false);
            g.SendMessage("OnClick", SendMessageOptions.DontRequireReceiver);
        }

        /// <summary>Runs METHOD on the active TYPE component (waited for as Find waits), as a button wired to it would; with ARG, a METHOD(ARG) of
        /// one parameter (a string, a number), as a native plug-in's message or a button wired with a value would. A static METHOD needs no active component.</summary>
        public string Call(string type, string method, string arg = null)
        {
            Func<MonoBehaviour> active = () => ActiveObjects().SelectMany(g => g.GetComponents<Component>()).OfType<MonoBehaviour>()
                .FirstOrDefault(b => b != null && b.GetType().Name == type);
            Type st = typeof(KPageTitle).Assembly.GetType(type);
            bool isStatic = st != null && st.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).Any(x => x.Name == method);
            MonoBehaviour target = active();
            for (float w = 0; target == null && !isStatic && w <= 30; w += EngineLoop.FrameTime)
            {
                Wait(EngineLoop.FrameTime);
                target = active();
            }
            Type t = target != null ? target.GetType() : st;
            // ARG is one value, or one value a parameter where METHOD takes several ("call TYPE METHOD 1 2.5").
            string[] args = arg == null ? new string[0] : arg.Split(' ');
            MethodInfo m = t == null ? null : t.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                .Where(x => x.Name == method).OrderBy(x => x.GetParameters().Length == args.Length ? 0 : 1)
                .FirstOrDefault(x => x.GetParameters().Length == args.Length || arg != null && x.GetParameters().Length == 1);
            if (m != null && m.GetParameters().Length != args.Length) args = new[] { arg };
            if (m == null || target == null && !m.IsStatic) throw new ArgumentException(m == null ? type + " has no method " + method + (arg == null ? "()" : "(ARG)") : "no active " + type);
            object r = m.Invoke(m.IsStatic ? null : target, args.Select((a, i) => Convert.ChangeType(a, m.GetParameters()[i].ParameterType, System.Globalization.CultureInfo.InvariantCulture)).ToArray());
            if (r is IEnumerator) target.StartCoroutine((IEnumerator)r);
            // A value METHOD returns (a tool's result) is shown as JSON.
            if (r == null || r is IEnumerator) return "";
            try { return LitJson.JsonMapper.ToJson(r); } catch (Exception) { return r.ToString(); }
        }

        /// <summary>The public data fields (numbers, strings, data objects) of the active TYPE component, as Unity's inspector
        /// shows them to a developer.</summary>
        public string Inspect(string type)
        {
            MonoBehaviour target = ActiveObjects().SelectMany(g => g.GetComponents<Component>()).OfType<MonoBehaviour>().First(b => b != null && b.GetType().Name == type);
            List<string> lines = new List<string>();
            foreach (FieldInfo f in target.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public).Where(f => !typeof(UnityEngine.Object).IsAssignableFrom(f.FieldType)))
                try { lines.Add(type + "." + f.Name + " = " + LitJson.JsonMapper.ToJson(f.GetValue(target))); } catch (Exception) { }
            return string.Join("\n", lines);
        }

        public void Dispose()
        {
            Server.Dispose();
        }
    }
}
