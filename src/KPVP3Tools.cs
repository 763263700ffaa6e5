/*
 * Specialises the arena helper for the 3v3 mode. It swaps in the 3v3 server endpoints through the
 * virtual API-name hooks and keeps its own component on a persistent GameObject. It replaces the
 * challenge, result, replay and share paths. A challenge starts when the formation popup opened by
 * PrepareChallenge confirms, which invokes DoChallengePlayer by name. That call reads the selected
 * rival from KPagePVP, posts startArena3v3, updates the inherited quota and rank state, and opens
 * the 3v3 result popup. Battle details and per-round replays are fetched separately and go to the
 * result popup or to the inherited StartReplay.
 */
using UnityEngine;
using LitJson;
using System.Collections;

public class KPVP3Tools : KPVPTools
{
	/// <summary>
	/// Separate from the base class's private instance, so the 1v1 and 3v3 helpers hold independent
	/// copies of the inherited rank, quota and list state.
	/// </summary>
	private static KPVP3Tools _mTools;
	/// <summary>
	/// Host object for the component. It survives scene loads and is kept after CleanWithLogout, so
	/// a later ShareTools adds a fresh component to the same object.
	/// </summary>
	private static GameObject _pvp3ToolsGo = null;

	//3v3 api names
	protected override string ListInfoApi() { return "logic.arenaHandler.listInfo3v3"; }
	protected override string ListRivalApi() { return "logic.arenaHandler.listRival3v3"; }
	protected override string ListTopApi() { return "logic.arenaHandler.listTop3v3"; }
	protected override string ListBattleApi() { return "logic.arenaHandler.listBattle3v3"; }
	protected override string BuyChallengeTimesApiName() { return "logic.arenaHandler.buyChallengeTimes3v3"; }

	/// <summary>
	/// Hides the base ShareTools, so callers must use KPVP3Tools.ShareTools to reach the 3v3
	/// instance. The GameObject and the component are each created lazily and only when missing.
	/// </summary>
	public static KPVP3Tools ShareTools()
	{
		if (_pvp3ToolsGo == null)
		{
			_pvp3ToolsGo = new GameObject("__pvp3_tools__");
			DontDestroyOnLoad(_pvp3ToolsGo);
		}
		if (_mTools == null)
		{
			_mTools = _pvp3ToolsGo.AddComponent<KPVP3Tools>();
		}
		return _mTools;
	}

	/// <summary>
	/// Reached by name through the EventDelegate built in PrepareChallenge, so it runs only after
	/// the formation popup confirms; renaming it breaks that link.
	/// </summary>
	private void DoChallengePlayer()
	{
		KDebug.Log("Pvp3 : challenge player " + KPagePVP.selectPlayerId);
		StartCoroutine(ChallengePlayerWithIdApi(KPagePVP.selectPlayerId));
	}

	/// <summary>
	/// Unlike the base challenge, it sends no formation id and always asks the server to skip the
	/// process. It ends in the 3v3 result popup rather than a SendMessage callback. On a non-200
	/// reply nothing is updated or shown.
	/// </summary>
	private IEnumerator ChallengePlayerWithIdApi(int playerId)
	{
		Hashtable param = new Hashtable();
		param["rivalId"] = playerId;
		param["skipProcess"] = 1;
		KConnectorApi api = new KConnectorApi();
		yield return api.Request("logic.arenaHandler.startArena3v3", param);
		KResponse<JsonData> response = api.LastResponse();
		if (response.code == 200)
		{
			KReplay.apiResult = response;
			//Record battle id (for share)
			int battleId = 0;
			if (KPersist.ContainsKey(response.data, "battleId") && KPersist.AsInt(response.data["battleId"]) >= 0)
			{
				battleId = KPersist.AsInt(response.data["battleId"]);
			}
			KPagePVP.lastBattleId = battleId;

			//Update today's challenge times left.
			if (KPersist.ContainsKey(response.data, "challengeTimes") && KPersist.AsInt(response.data["challengeTimes"]) >= 0)
			{
				_mChallengeTimes.SetQuota(KPersist.AsInt(response.data["challengeTimes"]), response.serverTime);
				//Update top view
				KMainUI.Instance().uiHeader.UpdatePVPCount();
			}

			if (KPersist.ContainsKey(response.data, "rankNow") && KPersist.AsInt(response.data["rankNow"]) >= 0)
			{
				_mSelfRank = KPersist.AsInt(response.data["rankNow"]);
				// Smaller rank numbers are better, so the best rank only moves down; e.g. best 120
				// and now 95 gives best 95.
				if (_mSelfRank < _mSelfMaxRank)
				{
					_mSelfMaxRank = _mSelfRank;
				}
			}

			int isWin = 0;
			if (KPersist.ContainsKey(response.data, "win"))
			{
				isWin = KPersist.AsInt(response.data["win"]);
				// Set whenever the reply carries a win key, whatever its value, so the next
				// rival-list request goes to the server.
				_mNeedRefreshAfterWin = true;
			}
			_lastBattleIsWin = isWin == 1;
			KPagePVP.lastBattleWin = isWin;
			KPagePVP.lastIsPvp3 = true;

			// Event status 2 counts every battle; status 1 counts only wins.
			if (KPlayer.Instance().HasEvent())
			{
				if (KPlayer.Instance().eventStatus == 2)
				{
					KPlayer.Instance().eventCount += 1;
				}
				else if (KPlayer.Instance().eventStatus == 1)
				{
					if (_lastBattleIsWin)
					{
						KPlayer.Instance().eventCount += 1;
					}
				}
			}

			if (isWin == 0)
			{
				// A lost or unreported result drops the rival stored by PrepareChallenge.
				KPageFormation.needAddFriendData = null;
			}

			JsonData p2Info = null;
			if (KPersist.ContainsKey(response.data, "p2Info"))
			{
				p2Info = response.data["p2Info"];
			}
			KPopupPvp3Result pop = NGUITools.AddChild(KMainUI.UIRoot().gameObject, KPrefabSet.Instance().pfPopupPvp3Result).GetComponent<KPopupPvp3Result>();
			pop.OpenWithData(response.data, p2Info);
		}
		else
		{
			yield break;
		}
	}

	/// <summary>
	/// Opens the same result popup as a live challenge, but from a stored battle;
	/// GetBattleDetailApi feeds it the battleDetail3v3 reply.
	/// </summary>
	public void OpenChallengeResultFromLog(JsonData rsData, int battleId, int isAttack, int winFlag, string p2Name)
	{
		KPopupPvp3Result pop = NGUITools.AddChild(KMainUI.UIRoot().gameObject, KPrefabSet.Instance().pfPopupPvp3Result).GetComponent<KPopupPvp3Result>();
		pop.OpenFromLog(rsData, battleId, isAttack, winFlag, p2Name);
	}

	/// <summary>
	/// Only the component is destroyed; the host GameObject stays for reuse by the next ShareTools.
	/// </summary>
	public static void CleanWithLogout()
	{
		if (_mTools != null)
		{
			Destroy(_mTools);
		}
		_mTools = null;
	}

	public override void OpenFormation(KUIPage page)
	{
		OpenFormationWithCallback(page, false, null);
	}

	/// <summary>
	/// The popup is parented to the page and set up for 3v3. When a callback is given, it becomes
	/// the popup's confirm handler.
	/// </summary>
	public void OpenFormationWithCallback(KUIPage page, bool withCancel, EventDelegate callback, string confirmText = null)
	{
		KPopupMultiFormations pop = NGUITools.AddChild(page.gameObject, KPrefabSet.Instance().pfPopupMultiFormations).GetComponent<KPopupMultiFormations>();
		pop.InitAsPvp3();
		pop.Open(withCancel, confirmText);
		pop.onConfirm = callback;
	}

	public override void PrepareChallenge(KUIPage page)
	{
		KPageFormation.battleType = KPageFormation.BattleType.pvp;
		KPageFormation.needAddFriendData = KPagePVP.selectPlayerData;
		// The confirm text and the DoChallengePlayer delegate make this formation popup the start
		// of a challenge.
		OpenFormationWithCallback(page, true, new EventDelegate(this, "DoChallengePlayer"), KConfig.Txt("ui_form_8"));
	}

	/// <summary>
	/// Called by name when self data arrives. The rival list is fetched only when the player holds
	/// a rank in this mode; either way the flow ends in OpenPagePVPCallback.
	/// </summary>
	protected override void GetSelfPVPDataCallback(object o)
	{
		if (_inRanking)
		{
			GetPVPPlayerListData(gameObject, "OpenPagePVPCallback");
			return;
		}
		OpenPagePVPCallback(o);
	}

	/// <summary>
	/// Only refreshes a KPagePVP already on top of the navigator. If none is there the call does
	/// nothing, unlike the base, which opens the page.
	/// </summary>
	protected override void OpenPagePVPCallback(object o)
	{
		if ((KUIPage.navigator.Count > 0) && (KUIPage.navigator.Peek() is KPagePVP))
		{
			//loaded already, tell it to update.
			var page = KUIPage.navigator.Peek() as KPagePVP;
			page.GetPvp3DataCallBack();
			return;
		}
	}
	//----------------Battle detail-----------------
	public void GetBattleDetail(int battleId, int isAttack, int winFlag, string p2Name)
	{
		StartCoroutine(GetBattleDetailApi(battleId, isAttack, winFlag, p2Name));
	}

	/// <summary>
	/// On a non-200 reply only the chat room's pending-replay flag is cleared; no popup opens.
	/// </summary>
	private IEnumerator GetBattleDetailApi(int battleId, int isAttack, int winFlag, string p2Name)
	{
		Hashtable param = new Hashtable();
		param["battleId"] = battleId;
		KConnectorApi api = new KConnectorApi();
		yield return api.Request("logic.arenaHandler.battleDetail3v3", param);
		KResponse<JsonData> response = api.LastResponse();
		if (response.code == 200)
		{
			OpenChallengeResultFromLog(response.data, battleId, isAttack, winFlag, p2Name);
		}
		else
		{
			KPageChatRoom.isGoToPvpReplay = false;
		}
	}
	//---------------- replay-----------------
	private IEnumerator GetBattleReplayApi(int bId, int isAttack, int winFlag, int round)
	{
		// Fetches one round of a 3v3 battle. The reply goes through the inherited StartReplay, so
		// it must hold battles keyed by the battle id.
		Hashtable param = new Hashtable();
		param["battleId"] = bId;
		param["round"] = round;
		KConnectorApi api = new KConnectorApi();
		yield return api.Request("logic.arenaHandler.battleLog3v3", param);
		KResponse<JsonData> response = api.LastResponse();
		if (response.code == 200)
		{
			StartReplay(bId, isAttack, winFlag, response.data);
		}
		else
		{
			KPageChatRoom.isGoToPvpReplay = false ;
		}
	}
	/// <summary>
	/// Not an override: the base replay entry takes no round, so this method is the one that passes
	/// a round, sent to the server as given.
	/// </summary>
	public void DoGetBattleReplay(int bId, int isAttack, int winFlag, int round)
    {
		StartCoroutine(GetBattleReplayApi(bId, isAttack, winFlag, round));
	}
	//---------------- replay share-----------------

	protected override string ShareTextPrefix()
	{
		// Distinguishes 3v3 share messages from the base prefix *#BR.
		return "*#BRT";
	}


    /// <summary>
    /// Hides the base ShareReplay. Appends battle id, attack flag and win flag with no separators,
    /// then a bracketed body; e.g. battle 512, isAttack 1, winFlag 0 starts *#BRT51210[ and ends
    /// with ].
    /// </summary>
    public void ShareReplay(int battleId, int isAttack, int winFlag, string tName, string content, string channel = "world")
    {
        string mReplayMsg = "";
        mReplayMsg += ShareTextPrefix();
        mReplayMsg += battleId;
        mReplayMsg += isAttack;
        mReplayMsg += winFlag;
        mReplayMsg += "[";

        mReplayMsg += KConfig.Txt("ui_pvp_41") + " ";
        string selfName = KPlayer.Instance().name;
        string targetName = tName;
        // The winner tag goes on the player when winFlag is 1, otherwise on the rival.
        if (winFlag == 1)
        {
            selfName += "(";
            selfName += KConfig.Txt("36_wn");
            selfName += ")";
        }
        else
        {
            targetName += "(";
            targetName += KConfig.Txt("36_wn");
            targetName += ")";
        }
        // When defending (isAttack 0) the rival is listed first, so the attacker always leads.
        if (isAttack == 0)
        {
			mReplayMsg += "[EDC06D]" + targetName + " VS " + selfName + "[-]";
        }
        else
        {
			mReplayMsg += "[EDC06D]" + selfName + " VS " + targetName + "[-]";
		}

		// One link per round 1 to 3. The url value is the round number, and the label is ui_pvp_46
		// with {0} replaced by it.
		for (int round = 1; round <= 3; round++)
        {
			mReplayMsg += "  [u][EDC06D][url=" + round + "]" + KConfig.Txt("ui_pvp_46").Replace("{0}", "" + round) + "[/url][-][/u]";
		}
       
        if (content != null)
        {
            mReplayMsg += " ";
            mReplayMsg += content;
        }

        mReplayMsg += "]";

        // The send result goes by SendMessage to the 3v3 host object, under the name
        // ShareReplayCallback.
        KChatTools.SendOneMessageToChat(mReplayMsg, channel, ShareTools().gameObject, "ShareReplayCallback");
    }
}
