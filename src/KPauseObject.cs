/*
 * Plays the named clip on this object's Animation when the object starts, and advances it by real
 * time instead of scaled game time, so the clip still moves while Time.timeScale is zero. Play is
 * a coroutine that sets the clip's normalized time by hand and samples it each frame until a
 * non-looping clip reaches its length.
 */
using System.Collections;

public class KPauseObject : UnityEngine.MonoBehaviour {
    public string animationClipName;

    private void Start () {
        StartCoroutine(Play(animation, animationClipName, false, null));
    }

    private void Update () {
    }

    /// <summary>
    /// With useTimeScale true it only calls Animation.Play and ends, so Unity advances the clip
    /// with scaled time and onComplete is not called on that path.
    /// </summary>
    private static System.Collections.IEnumerator Play (UnityEngine.Animation animation, string clipName, bool useTimeScale, System.Action onComplete) {
        if (!useTimeScale) {
            UnityEngine.AnimationState _currState = animation[clipName];
            bool isPlaying = true;
            float _startTime = 0.0f;
            float _progressTime = 0.0f;
            float _timeAtLastFrame = 0.0f;
            float _timeAtCurrentFrame = 0.0f;
            float deltaTime = 0.0f;
            animation.Play(clipName);
            _timeAtLastFrame = UnityEngine.Time.realtimeSinceStartup;
            while (isPlaying) {
                _timeAtCurrentFrame = UnityEngine.Time.realtimeSinceStartup;
                deltaTime = _timeAtCurrentFrame - _timeAtLastFrame;
                _timeAtLastFrame = _timeAtCurrentFrame;
                _progressTime += deltaTime;
                // Example: a 2 s clip after 0.5 s of real time gets normalized time 0.25, and
                // Sample applies that pose at once; a looping clip resets progress to zero, so its
                // loop does not end.
                _currState.normalizedTime = _progressTime / _currState.length;
                animation.Sample();
                if (_progressTime >= _currState.length) {
                    if (_currState.wrapMode != UnityEngine.WrapMode.Loop) {
                        isPlaying = false;
                    } else {
                        _progressTime = 0.0f;
                    }
                }
                yield return new UnityEngine.WaitForEndOfFrame();
            }
            yield return null;
            if (onComplete != null) {
                onComplete();
            }
        } else {
            animation.Play(clipName);
        }
    }
}
