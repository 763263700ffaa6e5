/*
 * Forwards a click to the config page's blood-position handler in the MainUI scene, or to the
 * pause page's handler in Battle, passing this item's index.
 */
using UnityEngine;

public class KBloodPositionItem : MonoBehaviour
{
	public int index;
	public KPageConfig pageConifg;
	public KPagePause pagePause;
	void OnClick()
	{
		if (Application.loadedLevelName == "MainUI")
		{
			pageConifg.OnChangeBloodPosition(index);
		}
		else if (Application.loadedLevelName == "Battle")
		{
			pagePause.OnChangeBloodPosition(index);
		}
	}
}
