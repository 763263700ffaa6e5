// Stand-in for NGUI's EventDelegate: a callback, or a target's method found by name (private too) and run
// by reflection with its parameters' values; a method returning IEnumerator is started as a coroutine.
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

/// <summary>
/// EventDelegate.Add puts a callback in the list even when it is already there, and a null list
/// throws; NGUI's Add returns the existing entry for a callback already in the list.
/// </summary>
[System.Serializable]
public class EventDelegate
{
    [System.Serializable]
    public class Parameter
    {
        public object value;

        public Parameter() { }

        public Parameter(object val) { value = val; }
    }

    public delegate void Callback();

    [SerializeField] private MonoBehaviour mTarget;
    [SerializeField] private string mMethodName;
    private Callback mCallback;
    [SerializeField] private Parameter[] mParameters;

    public EventDelegate() { }

    public EventDelegate(Callback call) { mCallback = call; }

    public EventDelegate(MonoBehaviour target, string methodName) { mTarget = target; mMethodName = methodName; }

    public MonoBehaviour target { get { return mTarget; } set { mTarget = value; mParameters = null; } }

    public Parameter[] parameters
    {
        get
        {
            if (mParameters == null)
            {
                MethodInfo m = GetMethod();
                mParameters = new Parameter[m == null ? 0 : m.GetParameters().Length];
                for (int i = 0; i < mParameters.Length; ++i) mParameters[i] = new Parameter();
            }
            return mParameters;
        }
    }

    private MethodInfo GetMethod()
    {
        if (mTarget == null || string.IsNullOrEmpty(mMethodName)) return null;
        for (System.Type t = mTarget.GetType(); t != null; t = t.BaseType)
        {
            foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                if (m.Name == mMethodName) return m;
        }
        return null;
    }

    public bool Execute()
    {
        if (mCallback != null) { mCallback(); return true; }
        MethodInfo m = GetMethod();
        if (m == null) return false;
        object[] args = new object[m.GetParameters().Length];
        for (int i = 0; i < args.Length && i < parameters.Length; ++i) args[i] = parameters[i].value;
        object r = m.Invoke(mTarget, BindingFlags.DoNotWrapExceptions, null, args, null);
        if (r is IEnumerator) mTarget.StartCoroutine((IEnumerator)r);
        return true;
    }

    public static void Execute(List<EventDelegate> list)
    {
        if (list == null) return;
        for (int i = 0; i < list.Count; ++i) if (list[i] != null) list[i].Execute();
    }

    public static EventDelegate Add(List<EventDelegate> list, Callback callback)
    {
        EventDelegate del = new EventDelegate(callback);
        list.Add(del);
        return del;
    }
}
