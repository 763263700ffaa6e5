/*
 * A click goes back one page through KUIPage.Back.
 */
using UnityEngine;

public class KUIBackButton : MonoBehaviour
{
	private void OnClick()
	{
		KUIPage.Back ();
	}
}
