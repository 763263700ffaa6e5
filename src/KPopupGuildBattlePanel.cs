/*
 * Shows the win or lose panel after a guild battle replay, with guild names and player names plus
 * levels, and lets the player either replay the next battle or quit. On a loss, both panels are
 * mirrored to swap sides. When the next replay is disabled, the next-battle button is hidden and
 * quit is centred. On the last battle, the buttons are locked while PopGuildBattleResult opens the
 * overall result popup after 0.4 s, and EnablePopButtons unlocks them at 0.5 s. StartReplay loads
 * the next battle's data from whichever guild battle matches the replay schedule, then either
 * quits to the main UI or loads the battle scene.
 */
using System.Collections;
using UnityEngine;
using LitJson;

public class KPopupGuildBattlePanel : KUIPopup
{
	//★★★★★★★★★★★★★★★★★★★★★★★★★//
	
	#region KECK API
	// Public
	public GameObject successPanel;
	public GameObject failurePanel;
	public GameObject nextBattleBtn;
	public GameObject quitBtn;
	public UILabel winGuildLabel;
	public UILabel loseGuildLabel;
	public UILabel winPlayerLabel;
	public UILabel losePlayerLabel;
	public GameObject pfGuildResult;
	#endregion
	
	//★★★★★★★★★★★★★★★★★★★★★★★★★//

	// Public
	public void InitPopContent(bool _win, string _winGuildName, string _loseGuildName, string _winPlayerName, string _losePlayerName, int _winPlayerLv, int _losePlayerLv, bool _isLast)
	{
		if (!_win)
		{
			successPanel.transform.localPosition = new Vector3(-successPanel.transform.localPosition.x, successPanel.transform.localPosition.y, successPanel.transform.localPosition.z);
			failurePanel.transform.localPosition = new Vector3(-failurePanel.transform.localPosition.x, failurePanel.transform.localPosition.y, failurePanel.transform.localPosition.z);
		}

		winGuildLabel.text = _winGuildName;
		loseGuildLabel.text = _loseGuildName;
		winPlayerLabel.text = _winPlayerName + "(" + _winPlayerLv.ToString() + ")";
		losePlayerLabel.text = _losePlayerName + "(" + _losePlayerLv.ToString() + ")";

		if (!KReplay.playNextBattle)
		{
			nextBattleBtn.gameObject.SetActive(false);
			quitBtn.transform.localPosition = new Vector3(0f, quitBtn.transform.localPosition.y, 0f);
		}

		if (_isLast)
		{
			nextBattleBtn.GetComponent<UIButton>().isEnabled = false;
			quitBtn.GetComponent<UIButton>().isEnabled = false;
			// Invoke looks methods up by name, so renaming these two methods would silently stop
			// them from running.
			Invoke("EnablePopButtons", 0.5f);
			Invoke("PopGuildBattleResult", 0.4f);
		}
	}

	// Public
	public void ReplayNextGuildBattle()
	{
		StartCoroutine(StartReplay());
	}

	public IEnumerator LoadGuildBattleData()
	{
		if (KPlayer.Instance().guild.guildBattle != null && KGuildBattle.replaySceduleId == KPlayer.Instance().guild.guildBattle.scheduleId)
		{
			// The current guild battle is checked before the previous one, and whichever has a
			// schedule id equal to the replay id supplies the next battle process.
			yield return StartCoroutine(KPlayer.Instance().guild.guildBattle.GetNextBattleProcess(this, KGuildBattle.PlayReplay, true));
		}
		else if (KPlayer.Instance().guild.lastGuildBattle != null && KGuildBattle.replaySceduleId == KPlayer.Instance().guild.lastGuildBattle.scheduleId)
		{
			yield return StartCoroutine(KPlayer.Instance().guild.lastGuildBattle.GetNextBattleProcess(this, KGuildBattle.PlayReplay, true));
		}
	}

	// Public
	public IEnumerator StartReplay()
	{
		yield return StartCoroutine(LoadGuildBattleData());

		// With no battle log loaded there is nothing left to replay, so control returns to the
		// main UI.
		if (KReplay.battleLog == null)
		{
			LoadMainUI();
		}
		else
		{
			// 加载battle界面
			KGlobal.loadName = "battle";
			Application.LoadLevel("loading");
		}
	}

	// Public
	public void LoadMainUI()
	{
		KBattleController.getInstance().Quit();
	}

	public void EnablePopButtons()
	{
		nextBattleBtn.GetComponent<UIButton>().isEnabled = true;
		quitBtn.GetComponent<UIButton>().isEnabled = true;
	}

	private void PopGuildBattleResult()
	{
		KGuildBattle guildBattleData = null;
		// Only the current battle calls SavePlayerLive(true); the previous battle is used as it
		// is.
		if (KPlayer.Instance().guild.guildBattle != null && KPlayer.Instance().guild.guildBattle.scheduleId == KGuildBattle.replaySceduleId)
		{
			guildBattleData = KPlayer.Instance().guild.guildBattle;
			guildBattleData.SavePlayerLive(true);
		}
		else if (KPlayer.Instance().guild.lastGuildBattle != null && KPlayer.Instance().guild.lastGuildBattle.scheduleId == KGuildBattle.replaySceduleId)
		{
			guildBattleData = KPlayer.Instance().guild.lastGuildBattle;
		}

		if (guildBattleData != null)
		{
			// Counts as a win for guild 1 when there is no live data or guild 1 is the winner.
			bool isMyGuildWin = (guildBattleData.liveData == null || guildBattleData.liveWinnerGuildId == guildBattleData.liveGuildId1);
			KPopupGuildBattleResult pop = NGUITools.AddChild(KMainUI.UIRoot().gameObject, pfGuildResult).GetComponent<KPopupGuildBattleResult>();
			// The area argument is enterAreaId when the joined and entered areas differ or the
			// live round is the final match round; otherwise it is 0.
			pop.InitWithBattle(guildBattleData, guildBattleData.liveGuildInfo, isMyGuildWin ? guildBattleData.liveGuildId1 : guildBattleData.liveGuildId2, (guildBattleData.joinedAreaId != guildBattleData.enterAreaId) || (guildBattleData.liveRound == guildBattleData.liveFinalMatchRoundId) ? guildBattleData.enterAreaId : 0, null);
			pop.Open();
		}
	}
}
