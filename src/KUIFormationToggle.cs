/*
 * A tap toggles hero id in the formation page, unless canAdd is false.
 */
using UnityEngine;

public class KUIFormationToggle : MonoBehaviour
{
	public int id;
	public bool canAdd = true;

	void OnClick()
	{
		if (canAdd) {
			KPageFormation.instance.ToggleHero(id);
		}

	}
}
