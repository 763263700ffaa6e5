/*
 * Client helper for the arena mode. It calls arenaHandler endpoints in Unity coroutines and caches
 * rival lists, the player's own arena info, ranks and daily quotas on the component. Results reach
 * callers by SendMessage, using a GameObject and a method name. The list, info and purchase
 * endpoint names come from virtual hooks, so the 3v3 subclass reuses the fetch and parse code
 * against its own endpoints. The self-info reply feeds most of the state, including the 3v3 rank,
 * bonus and switch. Opening the page chains self info, then the rival list, then the page itself
 * through named callbacks.
 */
using UnityEngine;
using LitJson;
using System.Collections;
using System.Collections.Generic;

public class KPVPTools : MonoBehaviour
{
	protected JsonData _mPVPPlayerListData;
	protected JsonData _mSelfPVPData;
	/// <summary>
	/// True only when the last self-info reply had a rank key.
	/// </summary>
	protected bool _inRanking;

	/// <summary>
	/// Smaller numbers are better ranks; 99999 is the value until a rank is received.
	/// </summary>
	protected int _mSelfRank = 99999;
	/// <summary>
	/// Best rank so far. Challenge results only lower it; the maxRank key from self info replaces
	/// it.
	/// </summary>
	protected int _mSelfMaxRank = -1;

	/// <summary>
	/// Challenge and purchase replies call SetQuota on these without a null check, so self info or
	/// GetChallengeTimes/GetBuyTimes must have created them first.
	/// </summary>
	protected KQuota _mChallengeTimes;
	protected int _mMaxChallengeTimes;
	protected KQuota _mBuyTimes;
	protected int _mMaxBuyTime = -1;

	protected JsonData _mTodayPVPBonus;

	/// <summary>
	/// Raised by any challenge reply with a win key and cleared by the next
	/// CheckNeedUpdatePVPPlayerList that sees it.
	/// </summary>
	protected bool _mNeedRefreshAfterWin;
	public bool _lastBattleIsWin;
	public string _lastBattleProcess = string.Empty;
	public int _refreshPlayerCost;
	/// <summary>
	/// Server time of the last rival fetch that carried cdTime, plus that cooldown in seconds.
	/// Together they drive CheckIsTimeUpForCanRefreshPlayers.
	/// </summary>
	public int _lastRefreshPlayerTime;
	public int _nextRefreshNeedTime;
	/// <summary>
	/// Rank reported at the last rival fetch; 0 means none yet, which forces a fetch.
	/// </summary>
	public int _lastRefreshRank;

	protected int _mChallengeNeedStamina;

	/// <summary>
	/// Used until a self-info reply sends rewardRankMax.
	/// </summary>
	protected int _mRewardRankMax = 50000;

	//Tweaks between PVP and PVP3
	virtual protected string ListInfoApi() { return "logic.arenaHandler.listInfo"; }
	virtual protected string ListRivalApi() { return "logic.arenaHandler.listRival"; }
	virtual protected string ListTopApi() { return "logic.arenaHandler.listTop"; }
	virtual protected string ListBattleApi() { return "logic.arenaHandler.listBattle"; }
	virtual protected string BuyChallengeTimesApiName() { return "logic.arenaHandler.buyChallengeTimes"; }

	/// <summary>
	/// This is the 1v1 instance; the 3v3 subclass keeps its own static instance.
	/// </summary>
	private static KPVPTools _mTools = null;
	/// <summary>
	/// Added lazily to the KClient tools object. After CleanWithLogout, the next call adds a new
	/// component with default state.
	/// </summary>
	public static KPVPTools ShareTools()
	{
		if (_mTools == null)
		{
			_mTools = KClient.ToolsClient().AddComponent<KPVPTools>();
		}
		return _mTools;
	}

	public static void CleanWithLogout()
	{
		if (_mTools != null)
		{
			Destroy(_mTools);
		}
		_mTools = null;
	}

	public void GetPVPPlayerListData(GameObject obj = null, string func = null)
	{
		DoGetPVPPlayerListData(obj, func);
	}
	public void RefreshPVPPlayerListData(bool useSoul, GameObject obj = null, string func = null)
	{
		DoRefreshPVPPlayerListData(useSoul, obj, func);
	}
	public void GetSelfPVPData(GameObject obj = null, string func = null)
	{
		DoGetSelfPVPData(obj, func);
	}
	public void GetRankingListData(GameObject obj = null, string func = null)
	{
		DoGetRankingListData(obj, func);
	}
	public void GetRecordListData(GameObject obj = null, string func = null)
	{
		DoGetRecordListData(obj, func);
	}
	/// <summary>
	/// Static entry that always goes to the 1v1 instance.
	/// </summary>
	public static void ChallengePlayerWithId(int playerId, int fId, bool skip, GameObject obj = null, string func = null)
	{
		ShareTools().DoChallengePlayerWithId(playerId, fId, skip, obj, func);
	}
	public void BuyChallengeTimes(GameObject obj = null, string func = null)
	{
		DoBuyChallengeTimes(obj, func);
	}

	public JsonData GetPVPPlayersData()
	{
		return _mPVPPlayerListData;
	}
	public int GetSelfRank()
	{
		return _mSelfRank;
	}

	public void SetSelfRank(int r)
	{
		_mSelfRank = r;
	}

	public int GetSelfMaxRank()
	{
		return _mSelfMaxRank;
	}

	public void SetSelfMaxRank(int r)
	{
		_mSelfMaxRank = r;
	}

	/// <summary>
	/// With no quota yet, one is created at 0, so callers see 0 until the server reports.
	/// </summary>
	public int GetChallengeTimes()
	{
		if (_mChallengeTimes == null)
		{
			_mChallengeTimes = new KQuota(KVipBenefits.Benefit.FreeChallengeArena);
			_mChallengeTimes.SetQuota(0, KUtil.NowServerTimestamp());
		}
		return _mChallengeTimes.Quota();
	}
	public int GetMaxChallengeTimes()
	{
		return _mMaxChallengeTimes;
	}
	public int GetMaxRewardRank()
	{
		return _mRewardRankMax;
	}

	/// <summary>
	/// Price of the next purchase is floor((bought+1)^1.45) * 50. E.g. 0 bought costs 50, 1 bought
	/// costs floor(2.73)*50 = 100, and 3 bought costs floor(7.46)*50 = 350.
	/// </summary>
	public int GetBuyTimesCost()
	{
		return Mathf.FloorToInt(Mathf.Pow(GetBuyTimes()+1, 1.45f)) * 50;
	}
	public int GetBuyTimes()
	{
		if (_mBuyTimes == null)
		{
			_mBuyTimes = new KQuota(KVipBenefits.Benefit.BuyArenaTimes);
			_mBuyTimes.SetQuota(0, KUtil.NowServerTimestamp());
		}
		return _mBuyTimes.Quota();
	}
	/// <summary>
	/// Also caches MaxQuota in _mMaxBuyTime, which stays -1 until this is called.
	/// </summary>
	public int GetMaxBuyTimes()
	{
		if (_mBuyTimes == null)
		{
			_mBuyTimes = new KQuota(KVipBenefits.Benefit.BuyArenaTimes);
			_mBuyTimes.SetQuota(0, KUtil.NowServerTimestamp());
		}
		_mMaxBuyTime = _mBuyTimes.MaxQuota;
		return _mMaxBuyTime;
	}
	public int GetHonorPoint()
	{
		return KPlayer.Instance().arenaPoint;
	}

	public JsonData GetTodayBonus()
	{
		return _mTodayPVPBonus;
	}

	/// <summary>
	/// A locked feature stops this before any request. Otherwise the named callbacks run on the
	/// tools object: self info, GetSelfPVPDataCallback, the rival list, then OpenPagePVPCallback.
	/// </summary>
	public static void OpenPagePVP()
	{
		if (!KUnlock.CheckUnlock(KUnlock.UnlockStatus.UnlockPVP, true))
		{
			return;
		}
		//Always get latest info from server.
		ShareTools().GetSelfPVPData(ShareTools().gameObject, "GetSelfPVPDataCallback");
	}

	/// <summary>
	/// True once the cooldown has passed; e.g. a fetch at 1000 with cdTime 300 allows a refresh
	/// from server time 1300 on.
	/// </summary>
	public bool CheckIsTimeUpForCanRefreshPlayers()
	{
		int nowSecond = KUtil.NowServerTimestamp();
		if (_lastRefreshPlayerTime + _nextRefreshNeedTime <= nowSecond)
			return true;
		else
			return false;
	}

	public int GetNeedStaminaForChallenge()
	{
		return _mChallengeNeedStamina;
	}

	/// <summary>
	/// Routes to the 1v1 instance and its single-battle log endpoint.
	/// </summary>
	public static void GetBattleReplay(int bId, int isAttack, int winFlag)
	{
		ShareTools().DoGetBattleReplay(bId, isAttack, winFlag);
	}

	/// <summary>
	/// Serves the cached list unless CheckNeedUpdatePVPPlayerList asks for a fetch. That check
	/// clears the after-battle flag as a side effect.
	/// </summary>
	private void DoGetPVPPlayerListData(GameObject obj = null, string func = null)
	{
		if (CheckNeedUpdatePVPPlayerList())
		{
			StartCoroutine(GetPVPPlayerListDataApi(true, false, obj, func));
		}
		else
		{
			DoCallBack(_mPVPPlayerListData, obj, func);
		}
	}
	private void DoRefreshPVPPlayerListData(bool useSoul, GameObject obj = null, string func = null)
	{
		StartCoroutine(GetPVPPlayerListDataApi(false, useSoul, obj, func));
	}

	/// <summary>
	/// isSys marks the automatic fetch, which sends no useSoul; a player refresh sends useSoul as 1
	/// or 0. Every key is optional. On a non-200 reply the cached list is returned instead, which
	/// sends nothing if none is cached.
	/// </summary>
	private IEnumerator GetPVPPlayerListDataApi(bool isSys, bool useSoul, GameObject obj = null, string func = null)
	{
		Hashtable param = new Hashtable();
		if (!isSys) param["useSoul"] = useSoul ? 1 : 0;
		KConnectorApi api = new KConnectorApi();
		yield return api.Request(ListRivalApi(), param);
		KResponse<JsonData> response = api.LastResponse();
		if (response.code == 200)
		{
			if (response.data != null)
			{
				_mPVPPlayerListData = response.data;
			}
			if (KPersist.ContainsKey(response.data, "cdTime"))
			{
				_lastRefreshPlayerTime = response.serverTime;
				_nextRefreshNeedTime = KPersist.AsInt(response.data["cdTime"]);
			}
			
			if (KPersist.ContainsKey(response.data, "clearCdTimePrice"))
			{
				_refreshPlayerCost = KPersist.AsInt(response.data["clearCdTimePrice"]);
			}

			if (KPersist.ContainsKey(response.data, "soul"))
			{
				int tempSoul = KPersist.AsInt(response.data["soul"]);
				KPlayer.Instance().soul = (tempSoul);
			}
			if (KPersist.ContainsKey(response.data, "refreshRank"))
            {
				_lastRefreshRank = KPersist.AsInt(response.data["refreshRank"]);
            }

			DoCallBack(response.data, obj, func);
		}
		else
		{
			DoCallBack(_mPVPPlayerListData, obj, func);
		}
	}
	private void DoGetSelfPVPData(GameObject obj = null, string func = null)
	{
		if (CheckNeedUpdateSelfPVPData())
		{
			StartCoroutine(GetSelfPVPDataApi(obj, func));
		}
		else
		{
			DoCallBack(_mSelfPVPData, obj, func);
		}
	}
	
	/// <summary>
	/// A non-200 reply leaves all cached state as it was and calls nobody back.
	/// </summary>
	virtual protected IEnumerator GetSelfPVPDataApi(GameObject obj = null, string func = null)
	{
		Hashtable param = new Hashtable();
		KConnectorApi api = new KConnectorApi();
		yield return api.Request(ListInfoApi(), param);
		KResponse<JsonData> response = api.LastResponse();
		if (response.code == 200)
		{
			if (response.data != null)
			{
				_mSelfPVPData = response.data;

				// A missing rank key marks the player as unranked in this mode.
				if (KPersist.ContainsKey(response.data, "rank"))
				{
					_mSelfRank = KPersist.AsInt(response.data["rank"]);
					_inRanking = true;
				}
				else
				{
					_inRanking = false;
				}

				//Web server insist 3v3's key is rank3v3.
                if (KPersist.ContainsKey(response.data, "rank3v3"))
                {
                    // The 3v3 rank arrives in this reply too and is written into the 3v3 instance,
                    // which is created if needed.
                    KPVP3Tools.ShareTools()._mSelfRank = KPersist.AsInt(response.data["rank3v3"]);
                }


                if (KPersist.ContainsKey(response.data, "maxRank"))
				{
					_mSelfMaxRank = KPersist.AsInt(response.data["maxRank"]);
				}

				// Honor stays unchanged unless pvpHonor is present.
				int pvpPoint = KPlayer.Instance().arenaPoint;
				if (KPersist.ContainsKey(response.data, "pvpHonor"))
				{
					pvpPoint = KPersist.AsInt(response.data["pvpHonor"]);
				}
				KPlayer.Instance().arenaPoint = (pvpPoint);

				if (KPersist.ContainsKey(response.data, "challengeTimes"))
				{
					// The quota is rebuilt rather than updated, stamped with this reply's server
					// time.
					_mChallengeTimes = new KQuota(KVipBenefits.Benefit.FreeChallengeArena);
					_mChallengeTimes.SetQuota(KPersist.AsInt(response.data["challengeTimes"]), response.serverTime);
					KMainUI.Instance().uiHeader.UpdatePVPCount();
				}
				if (KPersist.ContainsKey(response.data, "challengeTimesMax"))
				{
					_mMaxChallengeTimes = KPersist.AsInt(response.data["challengeTimesMax"]);
				}
				if (KPersist.ContainsKey(response.data, "bonusList"))
				{
					_mTodayPVPBonus = response.data["bonusList"];
				}
                if (KPersist.ContainsKey(response.data, "bonusList3v3"))
                {
                    KPVP3Tools.ShareTools()._mTodayPVPBonus = response.data["bonusList3v3"];
                }
				if (KPersist.ContainsKey(response.data, "buyTimes"))
				{
					_mBuyTimes = new KQuota(KVipBenefits.Benefit.BuyArenaTimes);
					_mBuyTimes.SetQuota(KPersist.AsInt(response.data["buyTimes"]), response.serverTime);
				}
				if (KPersist.ContainsKey(response.data, "needStamina"))
				{
					_mChallengeNeedStamina = KPersist.AsInt(response.data["needStamina"]);
				}
				if (KPersist.ContainsKey(response.data, "rewardRankMax"))
				{
					_mRewardRankMax = KPersist.AsInt(response.data["rewardRankMax"]);
				}

				//Turn off/on pvp3
				if (KPersist.ContainsKey(response.data, "open3v3"))
				{
					// The reply can switch the 3v3 mode on or off globally.
					KConfig.enablePvp3 = KPersist.AsBool(response.data["open3v3"]);
				}

			}

			// The callback gets the whole reply, not just the parsed fields.
			DoCallBack(response.data, obj, func);
		}
	}
	public void DoGetRankingListData(GameObject obj = null, string func = null)
	{
		StartCoroutine(GetRankingListDataApi(obj, func));
	}
	/// <summary>
	/// Always the first page of 50 entries; failures call nobody back.
	/// </summary>
	private IEnumerator GetRankingListDataApi(GameObject obj = null, string func = null)
	{
		Hashtable param = new Hashtable();
		param["pageNo"] = 1;
		param["pageSize"] = 50;
		KConnectorApi api = new KConnectorApi();
		yield return api.Request(ListTopApi(), param);
		KResponse<JsonData> response = api.LastResponse();
		if (response.code == 200)
		{
			DoCallBack(response.data, obj, func);
		}
	}
	private void DoGetRecordListData(GameObject obj = null, string func = null)
	{
		StartCoroutine(GetRecordListDataApi(obj, func));
	}
	/// <summary>
	/// First page of 20 battle records; failures call nobody back.
	/// </summary>
	private IEnumerator GetRecordListDataApi(GameObject obj = null, string func = null)
	{
		Hashtable param = new Hashtable();
		param["pageNo"] = 1;
		param["pageSize"] = 20;
		KConnectorApi api = new KConnectorApi();
		yield return api.Request(ListBattleApi(), param);
		KResponse<JsonData> response = api.LastResponse();
		if (response.code == 200)
		{
			DoCallBack(response.data, obj, func);
		}
	}

	private void DoChallengePlayerWithId(int playerId, int fId, bool skip, GameObject obj = null, string func = null)
	{
		StartCoroutine(ChallengePlayerWithIdApi(playerId, fId, skip, obj, func));
	}
	/// <summary>
	/// A failed challenge calls back with the string failed instead of JSON, so receivers must
	/// check the type before reading it.
	/// </summary>
	private IEnumerator ChallengePlayerWithIdApi(int playerId, int fId, bool skip, GameObject obj = null, string func = null)
	{
		Hashtable param = new Hashtable();
		param["rivalId"] = playerId;

		param["formationId"] = fId;

		param["skipProcess"] = skip ? 1 : 0;

		KConnectorApi api = new KConnectorApi();
		yield return api.Request("logic.arenaHandler.startArena", param);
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
				if (_mSelfRank < _mSelfMaxRank)
				{
					_mSelfMaxRank = _mSelfRank;
				}
			}

			// The process text is stored in _lastBattleProcess, which StartReplay also overwrites.
			string processString = null;
			if (KPersist.ContainsKey(response.data, "process"))
			{
				processString = response.data["process"].ToString();
				_lastBattleProcess = response.data["process"].ToString();
			}
			int isWin = 0;
			if (KPersist.ContainsKey(response.data, "win"))
			{
				isWin = KPersist.AsInt(response.data["win"]);
				_mNeedRefreshAfterWin = true;
			}
			_lastBattleIsWin = isWin == 1;
			KPagePVP.lastBattleWin = isWin;
			// Tells KPagePVP the last result came from the 1v1 mode.
			KPagePVP.lastIsPvp3 = false;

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
				KPageFormation.needAddFriendData = null;
			}

			JsonData p2Info = null;
			if (KPersist.ContainsKey(response.data, "p2Info"))
			{
				p2Info = response.data["p2Info"];
				UpatePlayerInfo(p2Info);
			}
			DoCallBack(response.data, obj, func);
		}
		else
		{
			DoCallBack("failed", obj, func);
		}
	}
	private void DoBuyChallengeTimes(GameObject obj = null, string func = null)
	{
		StartCoroutine(BuyChallengeTimesApi(obj, func));
	}
	/// <summary>
	/// Updates the quotas and soul in place from the reply; a non-200 reply calls nobody back.
	/// </summary>
	private IEnumerator BuyChallengeTimesApi(GameObject obj = null, string func = null)
	{
		Hashtable param = new Hashtable();
		KConnectorApi api = new KConnectorApi();
		yield return api.Request(BuyChallengeTimesApiName(), param);
		KResponse<JsonData> response = api.LastResponse();
		if (response.code == 200)
		{
			if (KPersist.ContainsKey(response.data, "challengeTimes") && KPersist.AsInt(response.data["challengeTimes"]) >= 0)
			{
				_mChallengeTimes.SetQuota(KPersist.AsInt(response.data["challengeTimes"]), response.serverTime);
				KMainUI.Instance().uiHeader.UpdatePVPCount();
			}
			if (KPersist.ContainsKey(response.data, "buyTimes"))
			{
				_mBuyTimes.SetQuota(KPersist.AsInt(response.data["buyTimes"]), response.serverTime);
			}
			if (KPersist.ContainsKey(response.data, "soul") && KPersist.AsInt(response.data["soul"]) >= 0)
			{
				KPlayer.Instance().soul = KPersist.AsInt(response.data["soul"]);
			}
			DoCallBack(response.data, obj, func);
		}
	}
	/// <summary>
	/// Nothing is sent when either the target or the payload is null, so a missing cache or failed
	/// fetch ends silently. DontRequireReceiver also means a misspelled method name is not
	/// reported.
	/// </summary>
	protected void DoCallBack(object o, GameObject obj = null, string func = null)
	{
		if (obj != null && o != null)
		{
			obj.SendMessage(func, o, SendMessageOptions.DontRequireReceiver);
		}
	}
	/// <summary>
	/// Default chain: fetch the rival list, then OpenPagePVPCallback.
	/// </summary>
	virtual protected void GetSelfPVPDataCallback(object o)
	{
		GetPVPPlayerListData(gameObject, "OpenPagePVPCallback");
	}
	virtual protected void OpenPagePVPCallback(object o)
	{
		KMainUI.OpenPVP();
	}

	/// <summary>
	/// Order matters: an empty cache returns before the after-battle flag is read, and the flag is
	/// cleared only when it triggers the fetch. E.g. rank 120 after a refresh that reported 150
	/// forces a fetch.
	/// </summary>
	private bool CheckNeedUpdatePVPPlayerList()
	{
		//No data
		if (_mPVPPlayerListData == null)
			return true;
		//Just fought. Likely to change ranking
		if (_mNeedRefreshAfterWin == true)
        {
			_mNeedRefreshAfterWin = false;
			return true;
        }
		//Never refreshed, or rank has changed since last refresh.
		if (_lastRefreshRank == 0 || (_lastRefreshRank != _mSelfRank))
		{
			return true;
		}
		return false;
	}

	/// <summary>
	/// The expiry key is the literal 1v1 endpoint name, not ListInfoApi(), so both instances follow
	/// the same timer.
	/// </summary>
	private bool CheckNeedUpdateSelfPVPData()
	{
		//No data
		if (_mSelfPVPData == null)
			return true;

		//Time's up
		if (KAPITimeManager.GetIsTimeUpWithApiKey("logic.arenaHandler.listInfo"))
		{
			return true;
		}
		return false;
	}

	//更新玩家信息
	private void UpatePlayerInfo(JsonData pInfo)
	{
	}

	//---------------- replay-----------------
	private void DoGetBattleReplay(int bId, int isAttack, int winFlag)
	{
		StartCoroutine(GetBattleReplayApi(bId, isAttack, winFlag));
	}
	private IEnumerator GetBattleReplayApi(int bId, int isAttack, int winFlag)
	{
		Hashtable param = new Hashtable();
		// The endpoint takes a list of ids; only the requested one is sent.
		List<int> battlesId = new List<int>();
		param["battlesId"] = battlesId;
		battlesId.Add(bId);

		KConnectorApi api = new KConnectorApi();
		yield return api.Request("logic.arenaHandler.battleLog", param);
		KResponse<JsonData> response = api.LastResponse();
		if (response.code == 200)
		{
			StartReplay(bId, isAttack, winFlag, response.data);
		}
		else
		{
			KPageChatRoom.isGoToPvpReplay = false;
		}
	}

	//3v3 inherit this.
	protected void StartReplay(int battleId, int isAttack, int winFlag, JsonData data)
	{
		// Expects battles keyed by the battle id as text, e.g. battle 512 under battles["512"]; a
		// missing map or entry only clears the chat room's pending-replay flag. On success the
		// process is parsed into KReplay.battleLog, apiResult is cleared and the battle scene
		// loads.
		if (KPersist.ContainsKey(data, "battles"))
		{
			if (KPersist.ContainsKey(data["battles"], battleId + "")
				&& data["battles"][battleId + ""] != null)
			{
				string BattleProcess = data["battles"][battleId + ""].ToString();
				_lastBattleProcess = BattleProcess;
				KPageFormation.battleType = KPageFormation.BattleType.pvp;
				KReplay.battleLog = JsonMapper.ToObject(_lastBattleProcess);
				KReplay.apiResult = null;

				// isAttack 0 marks the player as the one challenged; winFlag 1 marks a win.
				KReplay.beChallenged = isAttack == 0;
				KReplay.replayType = 1;
				KReplay.isWinPvp = winFlag == 1;
				KMainUI.LoadBattle();
			}
			else
			{
				KPageChatRoom.isGoToPvpReplay = false;
			}
		}
		else
		{
			KPageChatRoom.isGoToPvpReplay = false;
		}
	}

	//---------------- replay share-----------------

	virtual protected string ShareTextPrefix()
	{
		return "*#BR";
	}

	/// <summary>
	/// Same layout as the 3v3 version but without round links. E.g. battle 77, isAttack 0, winFlag
	/// 1 starts *#BR7701[, then the title, the underlined names with the winner tag, any content,
	/// and ].
	/// </summary>
	public void ShareReplay(int battleId, int isAttack, int winFlag, string tName, string content, string channel = "world")
    {
		string mReplayMsg = "";
		mReplayMsg += ShareTextPrefix();
		mReplayMsg += battleId;
		mReplayMsg += isAttack;
		mReplayMsg += winFlag;
		mReplayMsg += "[";

		mReplayMsg += KConfig.Txt("ui_pvp_01") + " ";
		string selfName = KPlayer.Instance().name;
		string targetName = tName;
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
		if (isAttack == 0)
		{
			mReplayMsg += "[u][EDC06D]" + targetName + " VS " + selfName + "[-][/u]";
		}
		else
		{
			mReplayMsg += "[u][EDC06D]" + selfName + " VS " + targetName + "[-][/u]";
		}

		if (content != null)
		{
			mReplayMsg += " ";
			mReplayMsg += content;
		}

		mReplayMsg += "]";

		KChatTools.SendOneMessageToChat(mReplayMsg, channel, ShareTools().gameObject, "ShareReplayCallback");
	}

	/// <summary>
	/// Reached by name through SendMessage after the chat send.
	/// </summary>
	private void ShareReplayCallback()
	{
		KMainUI.CreateFloatMsg(KConfig.Txt("ui_pvp_40"));
	}

	public void ResetSavedTimes()
	{
		//No info, or no times
		if (_mChallengeTimes == null || _mMaxChallengeTimes == 0)
		{
			return;
		}

		//Add 3 times
		_mChallengeTimes.SetQuota(_mChallengeTimes.Quota() + 3, KUtil.NowServerTimestamp());
		KMainUI.Instance().uiHeader.UpdatePVPCount();
	}

    /// <summary>
    /// The 3v3 subclass overrides this and PrepareChallenge to open a formation popup instead of
    /// the formation page.
    /// </summary>
    virtual public void OpenFormation(KUIPage page)
	{
		KPageFormation.battleType = KPageFormation.BattleType.pvp;
		KMainUI.OpenFormation(200);
	}

	virtual public void PrepareChallenge(KUIPage page)
	{
		KPageFormation.battleType = KPageFormation.BattleType.pvp;
		// Stores the chosen rival for the formation step; a lost challenge clears it again.
		KPageFormation.needAddFriendData = KPagePVP.selectPlayerData;
		KMainUI.OpenFormation(101);
	}

	public bool IsInRanking()
	{
		return _inRanking;
	}
}
