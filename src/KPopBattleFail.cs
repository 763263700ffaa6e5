/*
 * Battle-defeat popup whose button handler leaves the battle through the battle controller.
 */
using UnityEngine;

public class KPopBattleFail : KUIPopup
{
	public UnityEngine.Transform heroFaceRoot;
	public UnityEngine.Transform skillRoot;
	public UnityEngine.Transform crystalRoot;
	public UnityEngine.Transform fragmentRoot;


	public void LoadMainUI()
	{
		KBattleController.instance.Quit();
	}
}
