// Stand-in for NGUI's UICamera: the statics that describe the touch under way. No input is read; the touch
// is the one the player's click stands for.
using UnityEngine;

public class UICamera : MonoBehaviour
{
    public class MouseOrTouch
    {
        public Vector2 pos;
        public Vector2 totalDelta;
    }

    public delegate void BoolDelegate(GameObject go, bool state);

    public static Camera currentCamera;
    public static MouseOrTouch currentTouch = new MouseOrTouch();
    public static RaycastHit lastHit;
    public static Vector3 lastWorldPosition;
    public static BoolDelegate onPress;

    void Awake() { currentCamera = GetComponent<Camera>(); }
}
