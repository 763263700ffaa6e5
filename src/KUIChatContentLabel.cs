/*
 * On a click, reads the link text under the last touch position on this label. If that text parses
 * as an integer, it asks chatRect, when set, to replay that battle round.
 */
using UnityEngine;

public class KUIChatContentLabel : MonoBehaviour
{

	public KChatListRect chatRect;

	private void OnClick()
	{
		UILabel label = this.GetComponent<UILabel>();
		string urlToOpen = label.GetUrlAtPosition(UICamera.lastWorldPosition);

		int argreplay = 1;

		if (int.TryParse(urlToOpen, out argreplay))
		{
			Debug.Log("Replay battle round " + urlToOpen);

			if (chatRect != null)
			{
				chatRect.AskReplayPvp3Battle(argreplay);
			}
		}
        
	}
}
