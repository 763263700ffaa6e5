/*
 * When clicked, stores this stage number on the main UI controller found by tag in Start, saves
 * the config and starts the battle.
 */
using UnityEngine;

public class KUIStage : MonoBehaviour {

	KMainUIController MainUIController;

	public int myStageNumber;

	void Start () 
	{
		MainUIController = GameObject.FindWithTag("MainUIController").GetComponent<KMainUIController>();
	}

	void Update () 
	{
	}

	void OnClick()
	{
		MainUIController.stageNumberChosen = myStageNumber;
		MainUIController.SaveConfig();
		MainUIController.StartBattle();
	}
}
