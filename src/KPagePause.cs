/*
 * Pause popup for a battle. It resumes or quits the fight and lets the player choose where hero
 * status bars sit. The choice is saved to local config, and the bars are repositioned on resume
 * only if the choice changed.
 */
using UnityEngine;
using LitJson;

public class KPagePause : KUIPopup
{
    /// <summary>
    /// Set once the bar position is changed, so CancelFreezeScreen knows the bars need moving.
    /// </summary>
    private bool dirty;
    public UIToggle[] togBloodPosition;

    void Start()
    {
    }

    void Update()
    {
    }

    public void CancelFreezeScreen()
    {
        KBattleController.getInstance().cancelFreezeScreen();
        if (dirty)
        {
            KBattleController.getInstance().battleView.repositionHeroStatusBar();
        }
    }
    public void Quit()
    {
        if (KPageFormation.battleType == KPageFormation.BattleType.discovery && KGuildDiscoveryTools.challengeNodeId != null)
        {
            KGuildDiscoveryTools.ReleaseNodeLock(KGuildDiscoveryTools.challengeNodeId, null, null);
        }
        KBattleController.getInstance().Quit();
        this.gameObject.active = false;
    }

    public void changeBloodPositionText(int index) {
		// The index must be a valid slot in togBloodPosition.
		togBloodPosition [index].value = true;
	}
	public void OnChangeBloodPosition(int index){
		dirty = true;
		KLocalConfig.Instance().statusBarPosition = index;
		changeBloodPositionText(index);
	}
	public void initValue(){
		// Syncs the toggles with the saved position when the popup is shown.
		changeBloodPositionText(KLocalConfig.Instance().statusBarPosition);
	}
}
