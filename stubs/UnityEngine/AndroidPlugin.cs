// Stand-in for the game's Android plug-in: the Java activity (UnityPlayer.currentActivity) that AndroidJavaObject
// reaches. It answers as UnitySendMessage does, on a later frame, to the object that StartIabAndGcm names. No store
// stands here: every AndroidPurchase is answered unpaid, with PurchaseError; nothing is ever bought. Its openUrl opens
// the page as Application.OpenURL does.
using System.Collections.Generic;

namespace UnityEngine
{
    class AndroidPlugin : MonoBehaviour
    {
        static string receiver;
        static readonly List<string[]> answers = new List<string[]>();

        internal static void Call(string method, object[] args)
        {
            if (method == "StartIabAndGcm") receiver = (string)args[0];
            else if (method == "AndroidPurchase") Answer("PurchaseError", "unpaid: no store");
            else if (method == "openUrl") Application.OpenURL((string)args[0]);
        }

        static void Answer(string method, string message)
        {
            if (answers.Count == 0 && GameObject.Find("AndroidPlugin") == null)
            {
                GameObject g = new GameObject("AndroidPlugin");
                DontDestroyOnLoad(g);
                g.AddComponent<AndroidPlugin>();
            }
            answers.Add(new[] { method, message });
        }

        void Update()
        {
            GameObject r = receiver == null ? null : GameObject.Find(receiver);
            if (r == null) return;
            foreach (string[] a in answers.ToArray()) r.SendMessage(a[0], a[1], SendMessageOptions.DontRequireReceiver);
            answers.Clear();
        }
    }
}
