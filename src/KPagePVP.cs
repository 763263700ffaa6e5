using UnityEngine;
using LitJson;

/// <summary>
/// Arena page: own rank, honor and attempts, the rival slots, and the buttons for ranking, records,
/// rewards, the arena shop, the defence formation and the 3v3 arena. The data lives in
/// KPVPTools / KPVP3Tools; the rivals come as data["rivalList"], each with its "rank".
/// </summary>
public class KPagePVP : KUIPage
{
	public static int selectPlayerId;
	public static JsonData selectPlayerData;
	public static int lastBattleId;
	public static int lastBattleWin;
	public static bool lastIsPvp3;

	public UIGrid playerGrid;
	public GameObject pfPlayerRect;
	System.Collections.Generic.List<KUIPVPPlayerRect> playerRects = new System.Collections.Generic.List<KUIPVPPlayerRect>();
	public UILabel rankLabel;
	public UILabel maxRankLabel;
	public UILabel honorLabel;
	public UILabel challengeTimesLabel;
	public UILabel refreshCostLabel;
	public GameObject pvp3Button;

	public GameObject pfRankList;
	public GameObject pfRecordList;
	public GameObject pfReward;
	public GameObject pfPopupWin;

	private bool isPvp3;

	KPVPTools Tools()
	{
		return isPvp3 ? KPVP3Tools.ShareTools() : KPVPTools.ShareTools();
	}

	public override void Init()
	{
		showHeaderBar = true;
		base.Init();
		UpdatePage();
	}

	public void UpdatePage()
	{
		KPVPTools tools = Tools();
		rankLabel.text = tools.GetSelfRank().ToString();
		maxRankLabel.text = tools.GetSelfMaxRank().ToString();
		honorLabel.text = tools.GetHonorPoint().ToString();
		challengeTimesLabel.text = tools.GetChallengeTimes().ToString() + "/" + tools.GetMaxChallengeTimes().ToString();
		refreshCostLabel.text = tools.CheckIsTimeUpForCanRefreshPlayers() ? KConfig.Txt("ui_gacha_07") : tools._refreshPlayerCost.ToString();
		pvp3Button.SetActive(KConfig.enablePvp3);

		JsonData rivals = tools.GetPVPPlayersData();
		int count = rivals != null && KPersist.ContainsKey(rivals, "rivalList") ? rivals["rivalList"].Count : 0;
		while (playerRects.Count < count)
			playerRects.Add(NGUITools.AddChild(playerGrid.gameObject, pfPlayerRect).GetComponent<KUIPVPPlayerRect>());
		for (int i = 0; i < playerRects.Count; i++)
		{
			JsonData info = null;
			if (i < count)
				info = rivals["rivalList"][i];
			playerRects[i].rectIndex = i;
			playerRects[i].UpdateWithPlayerInfo(info, info != null ? KPersist.AsInt(info["rank"]) : 0);
		}
		playerGrid.Reposition();
	}

	public void PlayerRectSelect(int index)
	{
		KUIPVPPlayerRect rect = playerRects[index];
		if (rect.GetPlayerId() == 0)
			return;
		if (KPlayer.Instance().curStamina() < Tools().GetNeedStaminaForChallenge())
		{
			KMainUI.OpenAddStamina();
			return;
		}
		selectPlayerId = rect.GetPlayerId();
		selectPlayerData = rect.playerInfo;
		Tools().PrepareChallenge(this);
	}

	public void DefenceFormationClicked()
	{
		Tools().OpenFormation(this);
	}

	/// <summary>
	/// Free once the cooldown is over; before that it costs soul.
	/// </summary>
	public void RefreshClicked()
	{
		KPVPTools tools = Tools();
		if (tools.CheckIsTimeUpForCanRefreshPlayers())
			tools.RefreshPVPPlayerListData(false, gameObject, "RefreshCallback");
		else if (KMainUI.CheckSoulIsEnough(tools._refreshPlayerCost))
			tools.RefreshPVPPlayerListData(true, gameObject, "RefreshCallback");
	}

	public void RefreshCallback(object o)
	{
		UpdatePage();
	}

	public void BuyTimesClicked()
	{
		if (KMainUI.CheckSoulIsEnough(Tools().GetBuyTimesCost()))
			Tools().BuyChallengeTimes(gameObject, "RefreshCallback");
	}

	public void RankClicked()
	{
		Tools().GetRankingListData(gameObject, "RankListCallback");
	}

	public void RankListCallback(object o)
	{
		KPopupPVPRankList pop = NGUITools.AddChild(gameObject, pfRankList).GetComponent<KPopupPVPRankList>();
		pop.ShowWithRankListInfos((JsonData)o, isPvp3);
	}

	public void RecordClicked()
	{
		Tools().GetRecordListData(gameObject, "RecordListCallback");
	}

	public void RecordListCallback(object o)
	{
		KPopupPVPRecordList pop = NGUITools.AddChild(gameObject, pfRecordList).GetComponent<KPopupPVPRecordList>();
		pop.ShowWithRecordListInfos((JsonData)o, isPvp3);
	}

	public void RewardClicked()
	{
		KPopupPVPReward pop = NGUITools.AddChild(gameObject, pfReward).GetComponent<KPopupPVPReward>();
		pop.ShowWithBonusData(KPVPTools.ShareTools().GetTodayBonus());
	}

	public void ShopClicked()
	{
		KShopTools.OpenShopWithType(1);
	}

	public void Pvp1Clicked()
	{
		isPvp3 = false;
		UpdatePage();
	}

	/// <summary>
	/// Loads the 3v3 data; KPVP3Tools answers through GetPvp3DataCallBack.
	/// </summary>
	public void Pvp3Clicked()
	{
		if (!KUnlock.CheckUnlock(KUnlock.UnlockStatus.UnlockPVP3, true))
			return;
		KPVP3Tools.ShareTools().GetSelfPVPData(KPVP3Tools.ShareTools().gameObject, "GetSelfPVPDataCallback");
	}

	public void GetPvp3DataCallBack()
	{
		isPvp3 = true;
		UpdatePage();
	}

	/// <summary>
	/// After a result popup closes: the rank and rivals may have changed.
	/// </summary>
	public void UpdateWithBattleWin()
	{
		UpdatePage();
		Tools().GetPVPPlayerListData(gameObject, "RefreshCallback");
	}

	/// <summary>
	/// With skipPvp the battle is not played: the result of KReplay.apiResult is applied and shown
	/// over the arena page at once.
	/// </summary>
	public static void ShowPVPResult()
	{
		KPagePVP page = KUIPage.navigator.Peek() as KPagePVP;
		KPlayer.Instance().UpdateWithBattleResult(null, KReplay.apiResult);
		JsonData bonus = KReplay.apiResult.data["bonusDetail"];
		KPopBattleWin pop = NGUITools.AddChild(page.gameObject, page.pfPopupWin).GetComponent<KPopBattleWin>();
		pop.SetPvp(lastBattleWin == 1, true);
		pop.labelLv.text = KPlayer.Instance().level.ToString();
		pop.labelGold.text = "+" + bonus["gold"].ToString();
		pop.labelExp.text = "+" + bonus["exp"].ToString();
		pop.labelPvpP.text = "+" + bonus["pvpHonor"].ToString();
		pop.Open();
	}

	/// <summary>
	/// A 1v1 battle is fetched and played again; a 3v3 one opens its result with a replay per
	/// round.
	/// </summary>
	public static void ReplayPVPBattle()
	{
		if (lastIsPvp3)
			KPVP3Tools.ShareTools().GetBattleDetail(lastBattleId, 1, lastBattleWin, RivalName());
		else
			KPVPTools.GetBattleReplay(lastBattleId, 1, lastBattleWin);
	}

	/// <summary>
	/// Shares the last battle with the text and channel chosen in KPopupInputToShare.
	/// </summary>
	public static void SharePVPBattle()
	{
		if (lastIsPvp3)
			KPVP3Tools.ShareTools().ShareReplay(lastBattleId, 1, lastBattleWin, RivalName(), KPopupInputToShare.lastText, KPopupInputToShare.lastChannel);
		else
			KPVPTools.ShareTools().ShareReplay(lastBattleId, 1, lastBattleWin, RivalName(), KPopupInputToShare.lastText, KPopupInputToShare.lastChannel);
	}

	static string RivalName()
	{
		return KPersist.ContainsKey(selectPlayerData, "name") ? selectPlayerData["name"].ToString() : string.Empty;
	}
}
