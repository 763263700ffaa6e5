/*
 * Forwards this button's heroId to KPopupChangeAssist when clicked.
 */
using UnityEngine;

public class KUISelectAssistHeroButton : MonoBehaviour {
	public int heroId;

	public void OnClick()
	{
		KDebug.Log ("Select hero ID = " + heroId);
		KPopupChangeAssist.SelectButtonClickedWithHeroId(heroId);
	}
}
