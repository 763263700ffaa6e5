// Stand-in for the iTween plug-in (MoveTo along a path, Hash) and iTweenPath (paths drawn in the editor).
using System.Collections;
using UnityEngine;

public class iTween : MonoBehaviour
{
    public enum EaseType { linear }

    private Hashtable mArgs;
    private Vector3[] mPath;
    private float mTime, mElapsed;

    public static Hashtable Hash(params object[] args)
    {
        Hashtable h = new Hashtable();
        for (int i = 0; i + 1 < args.Length; i += 2) h[args[i]] = args[i + 1];
        return h;
    }

    // Moves target from where it stands through args "path" (straight, evenly paced) in "time" seconds or at
    // "speed" units a second, after "delay"; sends "onstart" and "oncomplete" (to their "...target",
    // with their "...params") as iTween does. Keys are read in any case.
    public static void MoveTo(GameObject target, Hashtable args)
    {
        iTween tween = target.AddComponent<iTween>();
        tween.mArgs = new Hashtable();
        foreach (DictionaryEntry e in args) tween.mArgs[((string)e.Key).ToLowerInvariant()] = e.Value;
    }

    void Update()
    {
        mElapsed += Time.deltaTime;
        float delay = mArgs.Contains("delay") ? System.Convert.ToSingle(mArgs["delay"]) : 0f;
        if (mElapsed < delay) return;
        if (mPath == null)
        {
            Vector3[] nodes = (Vector3[])mArgs["path"];
            mPath = new Vector3[nodes.Length + 1];
            mPath[0] = transform.position;
            nodes.CopyTo(mPath, 1);
            mTime = mArgs.Contains("time") ? System.Convert.ToSingle(mArgs["time"])
                : mArgs.Contains("speed") ? Length() / System.Convert.ToSingle(mArgs["speed"]) : 1f;
            Send("onstart");
        }
        float f = mTime > 0f ? System.Math.Min((mElapsed - delay) / mTime, 1f) : 1f;
        transform.position = PointAt(f * Length());
        if (f >= 1f)
        {
            Destroy(this);
            Send("oncomplete");
        }
    }

    private float Length()
    {
        float d = 0f;
        for (int i = 0; i < mPath.Length - 1; ++i) d += Vector3.Distance(mPath[i], mPath[i + 1]);
        return d;
    }

    private Vector3 PointAt(float distance)
    {
        for (int i = 0; i < mPath.Length - 1; ++i)
        {
            float seg = Vector3.Distance(mPath[i], mPath[i + 1]);
            if (distance <= seg && seg > 0f) return mPath[i] + (mPath[i + 1] - mPath[i]) * (distance / seg);
            distance -= seg;
        }
        return mPath[mPath.Length - 1];
    }

    private void Send(string callback)
    {
        if (!mArgs.Contains(callback)) return;
        GameObject to = mArgs.Contains(callback + "target") ? (GameObject)mArgs[callback + "target"] : gameObject;
        to.SendMessage((string)mArgs[callback], mArgs[callback + "params"], SendMessageOptions.DontRequireReceiver);
    }
}

public class iTweenPath : MonoBehaviour
{
    // The paths drawn in the editor are absent: a blank path of three nodes stands for any name.
    public static Vector3[] GetPath(string requestedName) { return new Vector3[3]; }
}
