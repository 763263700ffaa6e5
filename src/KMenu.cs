/*
 * Button handlers for a test menu. Three of them load fixed scenes by name. The battle handlers
 * find the battle and time controllers through objects tagged UICore and Leader, then start a
 * battle or move the camera forward.
 */
using UnityEngine;

public class KMenu : MonoBehaviour
{

    private KBattleController bc;
    private KCharacterController player;
    private KTimeController TimeController;

    void Start()
    {

    }

    void Update()
    {

    }

    public void startQuest()
    {
        Application.LoadLevel("Battle");
    }

    public void exit()
    {
        Application.LoadLevel("NguiTest");
    }

    public void character()
    {
        Application.LoadLevel("Character");
    }
    public void Skill1()
    {
        if (bc == null)
        {
            return;
        }

        if (!bc.isBattleStart())
        {
            return;
        }
    }

    public void showQuest()
    {
    }

    public void startBattle()
    {
        // The lookups run on every press and need objects tagged UICore and Leader in the scene.
        bc = GameObject.FindWithTag("UICore").GetComponent<KBattleController>();
        player = GameObject.FindWithTag("Leader").GetComponent<KCharacterController>();
        TimeController = GameObject.FindWithTag("UICore").GetComponent<KTimeController>();

        // The battle and its timer start together, and only when the battle is ready and not yet
        // started, so repeated presses do not restart them.
        if (bc.battleReady && !bc.isBattleStart())
        {
            bc.startBattle();
            TimeController.StartCount();
        }

		// Assigned on every press, even when the battle did not start.
		bc.testBegin_Id=106;
    }

    public void moveForward()
    {
        bc = GameObject.FindWithTag("UICore").GetComponent<KBattleController>();
		
		bc.cameraMoveForward();
		bc.battleView.buttonGo.SetActive(false);

    }
}
