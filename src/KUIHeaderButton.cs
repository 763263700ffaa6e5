/*
 * Clicking asks the player, in a popup, whether to add stamina.
 */
using UnityEngine;

public class KUIHeaderButton : MonoBehaviour {

	void OnClick ()
	{
		KPopupMessage.Create ("Stamina", "Add Stamina?", true, null, 
		                      null , null);
	}
}
