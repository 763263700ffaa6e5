/*
 * Fills the level-up popup from the player singleton after a level gain. The caller passes the old
 * level and old stamina maximum to UpdateData, which sends one tracking event for each threshold
 * from 5 to 12 that was crossed. It then derives a stamina gain from the per-level table in
 * KConfig.playerData and builds the message from localized templates. Start keeps the button
 * disabled for one second unless a battle scene reports its buttons already active.
 */
using LitJson;

public class KPopupPLvUp : KUIPopup
{
	public UILabel lbLvBefore;
	public UILabel lbLv;
    public UILabel lbStamina;
    public UILabel lbStaminaBefore;
	public UILabel lbMsg;

	public UIButton btn;

	void Start()
	{
		if( UnityEngine.Application.loadedLevelName == "Battle" )
		{
			if(KBattleController.getInstance() != null && KBattleController.getInstance().isButtonActive)
			{
				EnableButton();
			}
			else
			{
				this.btn.isEnabled = false;
				// Invoke finds the method by its name string, so EnableButton must keep this name.
				Invoke("EnableButton",1f);
			}
		}
		else
		{
			this.btn.isEnabled = false;
			Invoke("EnableButton",1f);
		}
	}

	public void EnableButton()
	{
		this.btn.isEnabled = true;
	}

	public void UpdateData( int lvBefore, int staMaxB )
	{
		// Each check fires once when the gain passes that level, so a jump from 4 to 7 sends the
		// three events for 5, 6 and 7.
		if(lvBefore < 5 && KPlayer.GetInstance().level >= 5)
		{
			KPartytrack.sendEvent(41722);
		}
		if(lvBefore < 6 && KPlayer.GetInstance().level >= 6)
		{
			KPartytrack.sendEvent(41724);
		}
		if(lvBefore < 7 && KPlayer.GetInstance().level >= 7)
		{
			KPartytrack.sendEvent(41726);
		}
		if(lvBefore < 8 && KPlayer.GetInstance().level >= 8)
		{
			KPartytrack.sendEvent(41728);
		}
		if(lvBefore < 9 && KPlayer.GetInstance().level >= 9)
		{
			KPartytrack.sendEvent(41730);
		}
		if(lvBefore < 10 && KPlayer.GetInstance().level >= 10)
		{
			KPartytrack.sendEvent(41732);
		}
		if(lvBefore < 11 && KPlayer.GetInstance().level >= 11)
		{
			KPartytrack.sendEvent(41735);
		}
		if(lvBefore < 12 && KPlayer.GetInstance().level >= 12)
		{
			KPartytrack.sendEvent(41736);
		}
		int staMaxA = KPlayer.GetInstance().curStamina();
		int gainSta = 0;

		// Each level found in the table overwrites gainSta, so the highest one below the new level
		// wins: going from level 3 to 5 with current stamina 40 and playerData["4"] stamina 30
		// gives gainSta 10.
		for(int i = lvBefore ; i < KPlayer.GetInstance().level ; i++)
		{
			//previous level's info
			if(KPersist.ContainsKey(KConfig.playerData, i.ToString()))
			{
				gainSta = staMaxA - KPersist.AsInt( KConfig.playerData[i.ToString()]["stamina"]);
			}
		}

		gainSta = gainSta >= 0 ? gainSta : 0;
		lbLvBefore.text = lvBefore.ToString();
		lbLv.text = KPlayer.GetInstance().level.ToString();
		lbStaminaBefore.text = gainSta.ToString() + "/" + staMaxB.ToString();
	
		lbStamina.text = KPlayer.GetInstance().curStamina().ToString() + "/" + KPlayer.GetInstance().staminaMax.ToString();

		// The hero level cap comes from the new level's playerData entry; the chapter and friend
		// lines below are added only when their values are above zero.
		lbMsg.text = KConfig.Txt("ui_player_11").Replace("{0}",KPersist.AsInt( KConfig.playerData[KPlayer.GetInstance().level.ToString()]["heroLvMax"]).ToString());

		int chapIndex = KQuestMap.GetUnlockChapIndexWithPlayerLv(KPlayer.GetInstance().level);
		
		if(chapIndex > 0)
		{
			lbMsg.text += "\n"; 
			lbMsg.text += KConfig.Txt("ui_player_12").Replace("{0}",chapIndex.ToString()); 
		}
		
		int friendCount = KFriendTools.GetMaxFriendCount ();
		if(friendCount > 0)
		{
			lbMsg.text += "\n"; 
			lbMsg.text += KConfig.Txt("ui_player_13").Replace("{0}", friendCount.ToString()); 
		}
	}
}
