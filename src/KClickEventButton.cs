/*
 * On click, calls the named method on the target object through SendMessage, but only when both
 * fields are set.
 */
using UnityEngine;

public class KClickEventButton : MonoBehaviour {

    public GameObject clickCallObj;
    public string clickCallFunc;

    public void OnClick()
    {
        if (clickCallObj != null && clickCallFunc != null)
        {
            clickCallObj.SendMessage(clickCallFunc, null, SendMessageOptions.DontRequireReceiver);
        }
    }

}
