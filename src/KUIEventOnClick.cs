/*
 * Forwards both the NGUI OnClick and Unity's OnMouseDown to the method named callbackFunc on
 * callbackObj, passing obj. Nothing is sent if either one is unset, and a missing receiver is
 * ignored.
 */
using UnityEngine;

public class KUIEventOnClick : MonoBehaviour {
    public GameObject callbackObj;
    public string callbackFunc;
    public object obj;

    public void OnClick() {
        KDebug.Log("KUIEventOnClick   OnClick");
        if (callbackObj != null && callbackFunc != null) {
            callbackObj.SendMessage(callbackFunc, obj, SendMessageOptions.DontRequireReceiver);
        }
    }

    void OnMouseDown() {
        KDebug.Log("KUIEventOnClick   OnMouseDown");
        if (callbackObj != null && callbackFunc != null) {
            callbackObj.SendMessage(callbackFunc, obj, SendMessageOptions.DontRequireReceiver);
        }
    }

}
