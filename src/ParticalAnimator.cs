/// <summary>
/// Advances this object's ParticleSystem each frame by the real time since the last frame, so the
/// particles keep moving even when Time.timeScale is zero.
/// </summary>
public class ParticalAnimator : UnityEngine.MonoBehaviour {
    private double lastTime;
    private UnityEngine.ParticleSystem particle;

    private void Awake ()
    {
        particle = GetComponent<UnityEngine.ParticleSystem>();
    }

    void Start () {
        lastTime = UnityEngine.Time.realtimeSinceStartup;
    }

    void Update () {
        float delta = UnityEngine.Time.realtimeSinceStartup - (float)lastTime;
        particle.Simulate(delta, true, false);
        lastTime = UnityEngine.Time.realtimeSinceStartup;
    }
}
