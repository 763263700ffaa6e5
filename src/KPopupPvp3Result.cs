using UnityEngine;
using LitJson;

/// <summary>
/// Result of a 3v3 arena challenge, right after it (OpenWithData) or from a battle record or a
/// chat line (OpenFromLog): the rival, win or loss, a replay per round and sharing to chat.
/// </summary>
public class KPopupPvp3Result : KUIPopup
{
	public UILabel rivalNameLabel;
	public UISprite resultSprite;
	public UILabel rankLabel;

	int battleId;
	int isAttack = 1;
	int winFlag;
	string p2Name = string.Empty;

	public void OpenWithData(JsonData data, JsonData p2Info)
	{
		battleId = KPagePVP.lastBattleId;
		winFlag = KPagePVP.lastBattleWin;
		if (p2Info != null && KPersist.ContainsKey(p2Info, "name"))
			p2Name = p2Info["name"].ToString();
		rankLabel.gameObject.SetActive(KPersist.ContainsKey(data, "rankNow"));
		if (KPersist.ContainsKey(data, "rankNow"))
			rankLabel.text = data["rankNow"].ToString();
		ShowResult();
	}

	public void OpenFromLog(JsonData rsData, int battleId, int isAttack, int winFlag, string p2Name)
	{
		this.battleId = battleId;
		this.isAttack = isAttack;
		this.winFlag = winFlag;
		this.p2Name = p2Name;
		rankLabel.gameObject.SetActive(false);
		ShowResult();
	}

	void ShowResult()
	{
		rivalNameLabel.text = p2Name;
		resultSprite.spriteName = winFlag == 1 ? "UI_Success" : "UI_Failure";
		Open();
	}

	/// <summary>
	/// Wired per round button with the round number 1 to 3.
	/// </summary>
	public void ReplayRoundClicked(int round)
	{
		KPVP3Tools.ShareTools().DoGetBattleReplay(battleId, isAttack, winFlag, round);
	}

	public void ShareButtonClicked()
	{
		KChatTools.LoginChatWithOutOpenRoom(gameObject, "PopupShareInput");
	}

	public void PopupShareInput()
	{
		KPopupInputToShare.CreateAndPopupToInputShare(gameObject, "ShareReplay");
	}

	public void ShareReplay()
	{
		KPVP3Tools.ShareTools().ShareReplay(battleId, isAttack, winFlag, p2Name, KPopupInputToShare.lastText, KPopupInputToShare.lastChannel);
	}

	/// <summary>
	/// The arena page underneath shows the new rank and rivals.
	/// </summary>
	public override void Close()
	{
		base.Close();
		if (KUIPage.navigator.Count > 0 && KUIPage.navigator.Peek() is KPagePVP)
			(KUIPage.navigator.Peek() as KPagePVP).UpdateWithBattleWin();
	}
}
