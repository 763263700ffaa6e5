/*
 * Opens the link under the click point in this object's UILabel, if there is one.
 */
using UnityEngine;

public class KUINewsContent : MonoBehaviour
{
	private UILabel uiLabel;

	private void Start ()
	{
        uiLabel = base.gameObject.GetComponent<UILabel>();
	}

    private void OnClick()
    {
        // The point of the last UI raycast hit selects which URL in the text was clicked.
        string url = uiLabel.GetUrlAtPosition(UICamera.lastHit.point);
        if (!string.IsNullOrEmpty(url))
        {
            KDebug.Log(url);
            Application.OpenURL(url);
        }
    }
}
