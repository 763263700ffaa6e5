/// <summary>
/// Starts this object's AudioSource once when the component starts, if the matching KLocalConfig
/// setting is on: seOn for SoundEffect, bgmOn for soundMusic. A source that is already playing is
/// left alone, and an object without an AudioSource is skipped.
/// </summary>
public class KUISoundEffect : UnityEngine.MonoBehaviour {
    public SoundType soundType;

    public enum SoundType {
        SoundEffect,
        soundMusic
    }
    // Use this for initialization
    void Start () {
        switch (soundType) {
            case SoundType.SoundEffect:
                if (gameObject.GetComponent<UnityEngine.AudioSource>()!=null && KLocalConfig.Instance().seOn) {
                    if (!gameObject.GetComponent<UnityEngine.AudioSource>().audio.isPlaying) {
                        gameObject.GetComponent<UnityEngine.AudioSource>().Play();
                    }
                }
                break;
            case SoundType.soundMusic:
                if (gameObject.GetComponent<UnityEngine.AudioSource>()!=null && KLocalConfig.Instance().bgmOn) {
                    if (!gameObject.GetComponent<UnityEngine.AudioSource>().audio.isPlaying) {
                        gameObject.GetComponent<UnityEngine.AudioSource>().Play();
                    }
                }
                break;
        }
    }

    // Update is called once per frame
    void Update () {

    }
}
