// Stand-in for NGUI's tweens (UITweener, TweenAlpha, TweenPosition, TweenScale): linear from `from` to `to`
// over `duration` after `delay`, driven by Update; style Once stops at the end and runs onFinished.
using System.Collections.Generic;
using UnityEngine;

public abstract class UITweener : MonoBehaviour
{
    public enum Style { Once, Loop, PingPong }

    public Style style = Style.Once;
    public float delay = 0f;
    public float duration = 1f;
    public bool ignoreTimeScale = true;
    public List<EventDelegate> onFinished = new List<EventDelegate>();

    private bool mStarted;
    private float mStartTime, mLast, mFactor, mDirection = 1f;

    private float now { get { return ignoreTimeScale ? RealTime.time : Time.time; } }

    protected void Update()
    {
        float t = now;
        if (!mStarted) { mStarted = true; mStartTime = t + delay; mLast = t; }
        if (t < mStartTime) return;
        mFactor += (duration > 0f ? (t - System.Math.Max(mLast, mStartTime)) / duration : 1f) * mDirection;
        mLast = t;
        if (style == Style.Loop && mFactor > 1f) mFactor -= (float)System.Math.Floor(mFactor);
        if (style == Style.PingPong && (mFactor > 1f || mFactor < 0f)) { mFactor = mFactor > 1f ? 2f - mFactor : -mFactor; mDirection = -mDirection; }
        mFactor = System.Math.Clamp(mFactor, 0f, 1f);
        OnUpdate(mFactor);
        if (style == Style.Once && (duration == 0f || (mFactor == 1f && mDirection > 0f) || (mFactor == 0f && mDirection < 0f)))
        {
            enabled = false;
            EventDelegate.Execute(onFinished);
        }
    }

    protected abstract void OnUpdate(float factor);

    /// <summary>
    /// TweenAlpha and TweenScale keep this empty version, so their from stays as set; NGUI's
    /// versions set from to the current alpha or scale.
    /// </summary>
    public virtual void SetStartToCurrentValue() { }

    public void Play() { Play(true); }

    public void PlayForward() { Play(true); }

    public void PlayReverse() { Play(false); }

    public void Play(bool forward)
    {
        mDirection = forward ? 1f : -1f;
        if (!enabled) mLast = now;
        enabled = true;
        Update();
    }

    public void ResetToBeginning()
    {
        mStarted = false;
        mFactor = mDirection < 0f ? 1f : 0f;
        OnUpdate(mFactor);
    }
}

public class TweenAlpha : UITweener
{
    public float from = 1f;
    public float to = 1f;

    protected override void OnUpdate(float factor)
    {
        UIRect rect = GetComponent<UIRect>();
        if (rect != null) rect.alpha = from + (to - from) * factor;
    }
}

public class TweenPosition : UITweener
{
    public Vector3 from;
    public Vector3 to;
    public bool worldSpace = false;

    public Vector3 value
    {
        get { return worldSpace ? transform.position : transform.localPosition; }
        set { if (worldSpace) transform.position = value; else transform.localPosition = value; }
    }

    protected override void OnUpdate(float factor) { value = from + (to - from) * factor; }

    public override void SetStartToCurrentValue() { from = value; }
}

public class TweenScale : UITweener
{
    public Vector3 from = Vector3.one;
    public Vector3 to = Vector3.one;

    protected override void OnUpdate(float factor) { transform.localScale = from + (to - from) * factor; }
}
