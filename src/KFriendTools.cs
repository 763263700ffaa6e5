/*
 * Caches the player's friend data on the client and wraps each friend-related server call in a
 * coroutine. Public static methods forward to one lazily created component, which sends the
 * request, updates the shared static caches and id lists, and reports back by SendMessage to a
 * GameObject and method name the caller supplies. The friend list, apply list, friend count and
 * index reads skip the server when a cached value exists and KAPITimeManager says that API's
 * interval has not run out; the cached value is sent instead. Local id lists track accepts,
 * deletions and handled applications between full refreshes, and CleanWithLogout returns
 * everything to the not-loaded state.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;

using LitJson;

public class KFriendTools : MonoBehaviour 
{	
	
	#region static

	/// <summary>
	/// Last friend list received, from either listFriend or the friendList field of friendIndex;
	/// null until loaded, which makes the next GetFriendList go to the server.
	/// </summary>
	private static LitJson.JsonData _friendListData;
	/// <summary>
	/// Last pending-application list from listRequest; null means not yet loaded.
	/// </summary>
	private static LitJson.JsonData _applyListData;
	/// <summary>
	/// Pending application count shown in the UI; set from the apply list size and lowered by one
	/// on each accepted or rejected application.
	/// </summary>
	private static int _mApplyCount;

	/// <summary>
	/// The single component behind every static call; created by the first ShareTools call and not
	/// cleared by CleanWithLogout.
	/// </summary>
	private static KFriendTools _mTools = null;

	/// <summary>
	/// -1 means not loaded, and the refresh checks treat any negative value as a reason to fetch;
	/// the count comes from friendCount, the other three from friendIndex.
	/// </summary>
	private static int _curFriendCount = -1;
	private static int _maxFriendCount = -1;
	private static int _helpFriendTimes = -1;
	private static int _helpGuildTimes = -1;

	/// <summary>
	/// Ids of friends from the last full list, stored as strings of the integer id; an entry
	/// without an id is stored as "0".
	/// </summary>
	private static List<string> _friendIds = new List<string>();
	/// <summary>
	/// Friends deleted since the last full list; cleared on every list refresh, and an id is taken
	/// out again when that player is accepted.
	/// </summary>
	private static List<string> _deleteFriendIds = new List<string>();
	/// <summary>
	/// Friends accepted since the last full list; counted together with _friendIds as current
	/// friends until a refresh replaces both.
	/// </summary>
	private static List<string> _acceptFriendIds = new List<string>();
	/// <summary>
	/// Applications accepted or rejected since the apply list was last fetched; cleared when that
	/// list is reloaded.
	/// </summary>
	private static List<string> _deleteApplyIds = new List<string>();
	
	/// <summary>
	/// Adds the component to the object returned by KClient.ToolsClient() on first use so
	/// coroutines have a MonoBehaviour to run on; later calls return the same instance.
	/// </summary>
	public static KFriendTools ShareTools()
	{
		if (_mTools == null)
		{
			_mTools = KClient.ToolsClient().AddComponent<KFriendTools>();
		}
		return _mTools;
	}



	/// <summary>
	/// The -1 sentinels and null lists make the next count, list, apply and index calls go to the
	/// server; the component itself is kept.
	/// </summary>
	public static void CleanWithLogout()
	{
		_curFriendCount = -1;
		_maxFriendCount = -1;
		_helpFriendTimes = -1;
		_helpGuildTimes = -1;

		_friendListData = null;
		_applyListData = null;

		if (_friendIds != null)
		{
			_friendIds.Clear();
		}
		if (_deleteFriendIds != null)
		{
			_deleteFriendIds.Clear();
		}
		if (_acceptFriendIds != null)
		{
			_acceptFriendIds.Clear();
		}
		if (_deleteApplyIds != null)
		{
			_deleteApplyIds.Clear();
		}

		_mApplyCount = 0;
	}

	/// <summary>
	/// Server-listed friends plus ones accepted since; a deleted friend has already been removed
	/// from both lists. Example: 12 listed and 2 accepted gives 14.
	/// </summary>
	public static int GetCurrentFriendCount()
	{
		return _friendIds.Count + _acceptFriendIds.Count;
	}

	/// <summary>
	/// Computed locally from the player, not from the server's maxFriendCount: level clamped to
	/// 10..50, plus two per VIP level. Examples: level 5, VIP 0 gives 10; level 35, VIP 3 gives 41;
	/// level 70, VIP 2 gives 54.
	/// </summary>
	public static int GetMaxFriendCount()
	{
		int lvLimit = KPlayer.Instance().level;
		int vip = KPlayer.Instance().vipLv;

		return Mathf.Min(Mathf.Max(lvLimit,10),50) + vip * 2;
	}

	public static int GetHelpFriendTimes()
	{
		return _helpFriendTimes;
	}

	public static int GetHelpGuildTimes()
	{
		return _helpGuildTimes;
	}

	public static JsonData GetFriendListData()
	{
		return _friendListData;
	}

	public static JsonData GetFriendApplyData()
	{
		return _applyListData;
	}

	/// <summary>
	/// These getters return the cached lists themselves, not copies, so any change a caller makes
	/// alters the shared state.
	/// </summary>
	public static List<string> GetFriendIds()
	{
		return _friendIds;
	}

	public static List<string> GetDeleteFriendIds()
	{
		return _deleteFriendIds;
	}

	public static List<string> GetAcceptFriendIds()
	{
		return _acceptFriendIds;
	}

	public static List<string> GetDeleteApplyIds()
	{
		return _deleteApplyIds;
	}

	/// <summary>
	/// The forwarding methods only reach the shared instance; any result arrives later, when the
	/// started coroutine finishes.
	/// </summary>
	public static void AddFriendRequest(int type, string friendId)
	{
		ShareTools().DoAddFriendRequest(type, friendId);
	}

	public static void DeleteFriendRequest(string friendId)
	{
		ShareTools().DoDeleteFriendRequest(friendId);
	}

	public static void AcceptFriendRequest(string friendId)
	{
		ShareTools().DoAcceptFriendRequest(friendId);
	}

	public static void RejectFriendRequest(string friendId)
	{
		ShareTools().DoRejectFriendRequest(friendId);
	}

	/// <summary>
	/// obj and func name the SendMessage receiver; with obj null the data is still fetched and
	/// cached, but nothing is notified.
	/// </summary>
	public static void GetFriendCount(GameObject obj = null, string func = null)
	{
		ShareTools().DoGetFriendCount(obj, func);
	}

	/// <summary>
	/// immediately skips the freshness check and always requests the list.
	/// </summary>
	public static void GetFriendList(GameObject obj = null, string func = null, bool immediately = false)
	{
		ShareTools().DoGetFriendList(obj, func, immediately);
	}

	public static void GetFriendApply(GameObject obj = null, string func = null, bool immediately = false)
	{
		ShareTools().DoGetFriendApply(obj, func, immediately);
	}

	public static void GetFriendIndex(GameObject obj = null, string func = null)
	{
		ShareTools().DoGetFriendIndex(obj, func);
	}

	/// <summary>
	/// Resolves the player id, current hero and guild from a nested playerInfo object or from
	/// top-level fields. Whenever playerInfo exists, only its fields are read, so a top-level value
	/// is ignored even if playerInfo lacks that key. With no id found, no request is made and the
	/// callback never fires.
	/// </summary>
	public static void GetFriendDetial(JsonData fData, GameObject obj = null, string func = null)
	{
		string playerId = string.Empty;
		int heroId = 0;
		int guildId = 0;
        
        KDebug.Log("!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!");
        KDebug.Log(fData.ToJson());
        if(KPersist.ContainsKey(fData,"playerInfo"))
        {
            if(KPersist.ContainsKey(fData["playerInfo"],"id"))
            {
                playerId = fData["playerInfo"]["id"].ToString();
            }
	    }
	    else if(KPersist.ContainsKey(fData,"playerId"))
	    {
	        playerId = fData["playerId"].ToString();
	    }
	    else if (KPersist.ContainsKey(fData,"id"))
	    {
	        playerId = fData["id"].ToString();
	    }
                
        if(KPersist.ContainsKey(fData,"playerInfo"))
        {
            if(KPersist.ContainsKey(fData["playerInfo"],"curAHero"))
            {
                heroId = KPersist.AsInt(fData["playerInfo"]["curAHero"]);
            }
	    }
	    else if(KPersist.ContainsKey(fData,"curAHero"))
	    {
	        heroId = KPersist.AsInt(fData["curAHero"]);
	    }
                
        if(KPersist.ContainsKey(fData,"playerInfo"))
        {
            if(KPersist.ContainsKey(fData["playerInfo"],"guildId"))
            {
                guildId = KPersist.AsInt(fData["playerInfo"]["guildId"]);
            }
	    }
	    else if(KPersist.ContainsKey(fData,"guildId"))
	    {
	        guildId = KPersist.AsInt(fData["guildId"]);
	    }

		if (playerId != string.Empty)
		{
			GetFriendDetial(playerId, heroId, guildId, obj, func);
		}
	}

	public static void GetFriendDetial(string playerId, int heroId = 0, int guildId = 0, GameObject obj = null, string func = null)
	{
		ShareTools().DoGetFriendDetial(playerId, heroId, guildId, obj, func);
	}

	/// <summary>
	/// Loads index data, or uses the cache, and then opens the friend page through
	/// GetFriendIndexCallback on this component, so the page opens only after the index step
	/// reports back.
	/// </summary>
	public static void OpenPageFriend()
	{
		KFriendTools.GetFriendIndex(ShareTools().gameObject, "GetFriendIndexCallback");
	}

	/// <summary>
	/// Checks in order: a candidate stored in KPageFormation, the friend feature unlocked, room
	/// under GetMaxFriendCount, a resolvable id, and the player not already a friend; the first
	/// failing check returns false.
	/// </summary>
	public static bool CheckCanAddFriend()
	{
		if (KPageFormation.needAddFriendData == null)
		{
			return false;
		}
		
		if(!KUnlock.CheckUnlock(KUnlock.UnlockStatus.UnlockFriend,false))
		{
			return false;
		}
		
		if (KFriendTools.GetCurrentFriendCount() >= KFriendTools.GetMaxFriendCount())
		{
			return false;
		}

		string friendId = null;

		// Same lookup as GetFriendDetial: playerInfo.id, else playerId, else id; a playerInfo
		// without id leaves friendId null.
		if(KPersist.ContainsKey(KPageFormation.needAddFriendData,"playerInfo"))
	    {
	        if(KPersist.ContainsKey(KPageFormation.needAddFriendData["playerInfo"],"id"))
	        {
	            friendId = KPageFormation.needAddFriendData["playerInfo"]["id"].ToString();
	        }
	    }
	    else if(KPersist.ContainsKey(KPageFormation.needAddFriendData,"playerId"))
	    {
	        friendId = KPageFormation.needAddFriendData["playerId"].ToString();
	    }
	    else if (KPersist.ContainsKey(KPageFormation.needAddFriendData,"id"))
	    {
	        friendId = KPageFormation.needAddFriendData["id"].ToString();
	    }

		if (friendId == null)
		{
			return false;
		}

		if (CheckHasFriendWithId(friendId))
		{
			return false;
		}

		return true;
	}

	/// <summary>
	/// Accepted friends count as friends; deleted ones were removed from both lists, so they return
	/// false.
	/// </summary>
	public static bool CheckHasFriendWithId(string friendId)
	{
		if (friendId == null)
		{
			return false;
		}
	
		if (_acceptFriendIds.Contains(friendId) || _friendIds.Contains(friendId))
		{
			return true;
		}

		return false;
	}

	/// <summary>
	/// Opens the detail popup for the KPageFormation candidate with type 1, fetching details and
	/// blocking the hero detail view; no close callback is set.
	/// </summary>
	public static void PopupToAddFriend(GameObject addCallbackObj, string func)
	{
		string friendId = null;

		if(KPersist.ContainsKey(KPageFormation.needAddFriendData,"playerInfo"))
	    {
	        if(KPersist.ContainsKey(KPageFormation.needAddFriendData["playerInfo"],"id"))
	        {
	            friendId = KPageFormation.needAddFriendData["playerInfo"]["id"].ToString();
	        }
	    }
	    else if(KPersist.ContainsKey(KPageFormation.needAddFriendData,"playerId"))
	    {
	        friendId = KPageFormation.needAddFriendData["playerId"].ToString();
	    }
	    else if (KPersist.ContainsKey(KPageFormation.needAddFriendData,"id"))
	    {
	        friendId = KPageFormation.needAddFriendData["id"].ToString();
	    }

		if (friendId == null)
		{
			return;
		}

		// aType is 1 after a pvp battle and 2 for every other battle type.
		int aType = 2;
		if (KPageFormation.battleType == KPageFormation.BattleType.pvp)
		{
			aType = 1;
		}
		else
		{
			aType = 2;
		}

		PopupFriendDetialWithData(KPageFormation.needAddFriendData, 1, aType, addCallbackObj, func, null, null, true, false);
	}

	public static void PopupFriendDetialWithData(JsonData fData, int type, int aType = 3,
                                                 GameObject cbObjAdd = null, string cbFuncAdd = null,GameObject cbObjClose = null, string cbFuncClose = null,
	                                             bool needGetDetail = true, bool canOpenHeroDetail = true)
	{
		ShareTools().DoPopupFriendDetialWithData(fData, type, aType, cbObjAdd, cbFuncAdd,cbObjClose, cbFuncClose, needGetDetail, canOpenHeroDetail);
	}

	public static int GetApplyCount()
	{
		return _mApplyCount;
	}

	/// <summary>
	/// Stores the count, then pushes it to the header and the friend list page when either is
	/// present under the UI root.
	/// </summary>
	public static void SetApplyCount(int c)
	{
		_mApplyCount = c;

		KUIHeader uh = KMainUI.UIRoot().GetComponentInChildren<KUIHeader>();
		if (uh != null)
		{
			uh.UpdateApplyCount();
		}

		KPageFriendList pfl = KMainUI.UIRoot().GetComponentInChildren<KPageFriendList>();
		if (pfl != null)
		{
			pfl.UpdateApplyCount();
		}
	}

	/// <summary>
	/// Looks a player up by invite code and shows the popup from the returned data.
	/// </summary>
	public static void SearchFriend(string friendInviteId,bool canOpenHeroDetail = true)
	{
		ShareTools().DoSearchFriend(friendInviteId,canOpenHeroDetail);
	}

	#endregion

	#region AddFriend

	private void DoAddFriendRequest(int type, string friendId)
	{
		StartCoroutine(AddFriendRequestApi(type, friendId));
	}

	/// <summary>
	/// Only a 200 response shows a message; no cached list is changed by sending a request.
	/// </summary>
	private IEnumerator AddFriendRequestApi(int type, string friendId)
	{
		Hashtable p = new Hashtable();
		p["receiver"] = friendId;
		p["type"] = type;
		
		KConnectorApi api = new KConnectorApi();
		
		yield return api.Request("logic.friendHandler.sendRequest",p);
		
		KResponse<JsonData> rs = api.LastResponse();
		if (rs.code == 200)
		{
			KMainUI.CreateFloatMsg(KConfig.Txt("ui_friend_24"));
		}
	}

	#endregion

	#region DeleteFriend
	
	private void DoDeleteFriendRequest(string friendId)
	{
		StartCoroutine(DeleteFriendRequestApi(friendId));
	}
	
	/// <summary>
	/// The server takes a list under "friend", so the single id is wrapped in a one-element list.
	/// </summary>
	private IEnumerator DeleteFriendRequestApi(string friendId)
	{
		Hashtable p = new Hashtable();
		List<string> fIds = new List<string>();
		fIds.Add(friendId);
		p["friend"] = fIds;

		KConnectorApi api = new KConnectorApi();
		
		yield return api.Request("logic.friendHandler.deleteFriend",p);
		
		KResponse<JsonData> rs = api.LastResponse();
		// On success the id is marked deleted and dropped from both friend lists, lowering
		// GetCurrentFriendCount at once, and then an open friend page is refreshed.
		if (rs.code == 200)
		{
			_deleteFriendIds.Add(friendId);
			if (_friendIds.Contains(friendId))
			{
				_friendIds.Remove(friendId);
			}
			if (_acceptFriendIds.Contains(friendId))
			{
				_acceptFriendIds.Remove(friendId);
			}
			UpdatePageFriendList();
			KMainUI.CreateFloatMsg(KConfig.Txt("ui_friend_21"));
		}
	}
	
	#endregion

	#region AcceptFriend
	
	private void DoAcceptFriendRequest(string friendId)
	{
		StartCoroutine(AcceptFriendRequestAPI(friendId));
	}
	
	/// <summary>
	/// Success moves the applicant into _acceptFriendIds and out of _deleteFriendIds, so a friend
	/// deleted and then accepted again counts once more; the application is marked handled and the
	/// pending count drops by one.
	/// </summary>
	private IEnumerator AcceptFriendRequestAPI(string friendId)
	{
		Hashtable p = new Hashtable();
		p["sender"] = friendId;
		
		KConnectorApi api = new KConnectorApi();
		
		yield return api.Request("logic.friendHandler.acceptRequest",p);
		
		KResponse<JsonData> rs = api.LastResponse();
		if (rs.code == 200)
		{
			_acceptFriendIds.Add(friendId);
			if (_deleteFriendIds.Contains(friendId))
			{
				_deleteFriendIds.Remove(friendId);
			}
			_deleteApplyIds.Add(friendId);
			SetApplyCount(GetApplyCount() - 1);
			UpdatePageFriendList();
			KMainUI.CreateFloatMsg(KConfig.Txt("ui_friend_22"));
		}
		else if (rs.code == 10000)
		{
			KMainUI.CreateFloatMsg(KConfig.Txt("ui_friend_30"));
		}
        else if (rs.code == 10003)
        {
            KMainUI.CreateFloatMsg(KConfig.Txt("ui_friend_32"));
        }
        else if (rs.code == 10002)
        {
            KMainUI.CreateFloatMsg(KConfig.Txt("ui_friend_31"));
        } 
	}

	#endregion

	#region RejectFriend

	private void DoRejectFriendRequest(string friendId)
	{
		StartCoroutine(RejectFriendRequestAPI(friendId));
	}
	
	/// <summary>
	/// Reject changes only application state: it is marked handled and the pending count drops by
	/// one, while the friend lists stay as they are.
	/// </summary>
	private IEnumerator RejectFriendRequestAPI(string friendId)
	{
		Hashtable p = new Hashtable();
		p["sender"] = friendId;

		KConnectorApi api = new KConnectorApi();
		
		yield return api.Request("logic.friendHandler.rejectRequest",p);
		
		KResponse<JsonData> rs = api.LastResponse();
		if (rs.code == 200)
		{
			_deleteApplyIds.Add(friendId);
			SetApplyCount(GetApplyCount() - 1);
			UpdatePageFriendList();
			KMainUI.CreateFloatMsg(KConfig.Txt("ui_friend_23"));
		}
	}

	#endregion

	#region GetFriendCount

	/// <summary>
	/// A fresh cached count is sent without a request; the -1 sentinel is reported as 0.
	/// </summary>
	private void DoGetFriendCount(GameObject obj, string func)
	{
		if (CheckNeedUpdateFriendCount())
		{
			StartCoroutine(GetFriendCountApi(obj, func));
		}
		else
		{
			if (obj != null)
			{
				obj.SendMessage(func, (_curFriendCount > 0 ? _curFriendCount : 0), SendMessageOptions.DontRequireReceiver);
			}
		}
	}
	
	/// <summary>
	/// The callback fires even when the request fails, carrying the previous count, or 0 if none
	/// was ever loaded.
	/// </summary>
	private IEnumerator GetFriendCountApi(GameObject obj, string func)
	{
		KConnectorApi api = new KConnectorApi();
		
		yield return api.Request("logic.friendHandler.friendCount",null);
		
		KResponse<JsonData> rs = api.LastResponse();
		if (rs.code == 200)
		{
			if (KPersist.ContainsKey(rs.data,"count")) 
			{
				_curFriendCount = KPersist.AsInt(rs.data["count"]);
			}
		}
		
		if (obj != null)
		{
			obj.SendMessage(func, (_curFriendCount > 0 ? _curFriendCount : 0), SendMessageOptions.DontRequireReceiver);
		}
	}

	/// <summary>
	/// Refetch when never loaded (-1) or when KAPITimeManager reports that the friendCount interval
	/// has run out.
	/// </summary>
	private bool CheckNeedUpdateFriendCount()
	{
		if (_curFriendCount < 0)
		{
			return true;
		}
		
		if (KAPITimeManager.GetIsTimeUpWithApiKey("logic.friendHandler.friendCount"))
		{
			return true;
		}
		
		return false;
	}

	#endregion

	#region GetFriendList
	
	private void DoGetFriendList(GameObject obj, string func , bool immediately = false)
	{
		if (immediately || CheckNeedUpdateFriendList())
		{
			StartCoroutine(GetFriendListApi(obj, func));
		}
		else
		{
			if (obj != null)
			{
				obj.SendMessage(func, _friendListData, SendMessageOptions.DontRequireReceiver);
			}
		}
	}
	
	private IEnumerator GetFriendListApi(GameObject obj, string func)
	{
		Hashtable p = new Hashtable();

		KConnectorApi api = new KConnectorApi();
		
		yield return api.Request("logic.friendHandler.listFriend",p);
		
		KResponse<JsonData> rs = api.LastResponse();
        // The forced-upgrade flag is stored and acted on before the response code is checked.
        KConfig.forceUpgrade = rs.forceUpgrade;
        if (rs.forceUpgrade)
        {
            KMainUI.OpenPopUpdateApp();
        }
		if (rs.code == 200)
		{
			// A successful list replaces the cache and clears all three friend-id lists, so local
			// accepts and deletes are dropped in favour of the server list; _friendIds is then
			// rebuilt from each entry's id.
			_friendListData = rs.data;

			_deleteFriendIds.Clear();
			_acceptFriendIds.Clear();
			_friendIds.Clear();

			if (_friendListData.IsArray)
			{
				for (int i = 0; i < _friendListData.Count; i++)
				{
					JsonData fd = _friendListData[i];
					int fid = 0;
					if (KPersist.ContainsKey(fd,"id")) 
					{
						fid = KPersist.AsInt(fd["id"]);
					}

					// 将所有的好友放进集合里
					_friendIds.Add(fid.ToString());
				}
			}
		}

		// Runs even on failure, passing the old list or null.
		if (obj != null)
		{
			obj.SendMessage(func, _friendListData, SendMessageOptions.DontRequireReceiver);
		}
	}
	
	private bool CheckNeedUpdateFriendList()
	{
		if (_friendListData == null)
		{
			return true;
		}

		if (KAPITimeManager.GetIsTimeUpWithApiKey("logic.friendHandler.listFriend"))
		{
			return true;
		}
		
		return false;
	}
	
	#endregion

	#region GetFriendApply

	private void DoGetFriendApply(GameObject obj, string func, bool immediately = false)
	{
		if (immediately || CheckNeedUpdateFriendApply())
		{
			StartCoroutine(GetFriendApplyApi(obj, func));
		}
		else
		{
			if (obj != null)
			{
				obj.SendMessage(func, _applyListData, SendMessageOptions.DontRequireReceiver);
			}
		}
	}
	
	private IEnumerator GetFriendApplyApi(GameObject obj, string func)
	{
		Hashtable p = new Hashtable();

		KConnectorApi api = new KConnectorApi();
		
		yield return api.Request("logic.friendHandler.listRequest",p);
		
		KResponse<JsonData> rs = api.LastResponse();
        KConfig.forceUpgrade = rs.forceUpgrade;
        if (rs.forceUpgrade)
        {
            KMainUI.OpenPopUpdateApp();
        }
		// Reloading clears the handled-application ids and resets the pending count to the array
		// size, or to 0 when the data is not an array.
		if (rs.code == 200)
		{
			_applyListData = rs.data;

			_deleteApplyIds.Clear();

			SetApplyCount(_applyListData.IsArray ? _applyListData.Count : 0);
		}

		if (obj != null)
		{
			obj.SendMessage(func, _applyListData, SendMessageOptions.DontRequireReceiver);
		}
	}
	
	private bool CheckNeedUpdateFriendApply()
	{
		if (_applyListData == null)
		{
			return true;
		}
		
		if (KAPITimeManager.GetIsTimeUpWithApiKey("logic.friendHandler.listRequest"))
		{
			return true;
		}
		
		return false;
	}

	#endregion

	#region GetFriendIndex

	/// <summary>
	/// Unlike the other reads, the callback argument is obj itself rather than data; receivers read
	/// the cached statics.
	/// </summary>
	private void DoGetFriendIndex(GameObject obj, string func)
	{
		if (CheckNeedUpdateFriendIndex())
		{
			StartCoroutine(GetFriendIndexApi(obj, func));
		}
		else
		{
			if (obj != null)
			{
				obj.SendMessage(func, obj, SendMessageOptions.DontRequireReceiver);
			}
		}
	}
	
	private IEnumerator GetFriendIndexApi(GameObject obj, string func)
	{
		Hashtable p = new Hashtable();

		// With loadFriend set to 1, a friendList in the reply rebuilds the friend cache exactly as
		// GetFriendListApi does.
		p["loadFriend"] = 1;

		KConnectorApi api = new KConnectorApi();
		
		yield return api.Request("logic.friendHandler.friendIndex",p);
		
		KResponse<JsonData> rs = api.LastResponse();
		if (rs.code == 200)
		{
			// Each value is updated only when its key is present; a missing key keeps the old
			// value, possibly -1, which makes the next call fetch again.
			if (KPersist.ContainsKey(rs.data,"helpFriendTimes")) 
			{
				_helpFriendTimes = KPersist.AsInt(rs.data["helpFriendTimes"]);
			}

			if (KPersist.ContainsKey(rs.data,"helpGuildTimes")) 
			{
				_helpGuildTimes = KPersist.AsInt(rs.data["helpGuildTimes"]);
			}

			if (KPersist.ContainsKey(rs.data,"maxFriendCount")) 
			{
				_maxFriendCount = KPersist.AsInt(rs.data["maxFriendCount"]);
			}

			if (KPersist.ContainsKey(rs.data,"friendList")) 
			{
				_friendListData = rs.data["friendList"];
			
				_deleteFriendIds.Clear();
				_acceptFriendIds.Clear();
				_friendIds.Clear();
			
				if (_friendListData.IsArray)
				{
					for (int i = 0; i < _friendListData.Count; i++)
					{
						JsonData fd = _friendListData[i];
						int fid = 0;
						if (KPersist.ContainsKey(fd,"id")) 
						{
							fid = KPersist.AsInt(fd["id"]);
						}

                        _friendIds.Add(fid.ToString());
					}
				}
			}
		}

		if (obj != null)
		{
			obj.SendMessage(func, obj, SendMessageOptions.DontRequireReceiver);
		}
	}
	
	/// <summary>
	/// Any of the three index values still below zero forces a fetch.
	/// </summary>
	private bool CheckNeedUpdateFriendIndex()
	{
		if (_helpFriendTimes < 0 || _helpGuildTimes < 0  || _maxFriendCount < 0)
		{
			return true;
		}
		
		if (KAPITimeManager.GetIsTimeUpWithApiKey("logic.friendHandler.friendIndex"))
		{
			return true;
		}
		
		return false;
	}
	
	#endregion

	#region GetFriendDetail
	
	private void DoGetFriendDetial(string playerId, int heroId = 0, int guildId = 0, GameObject obj = null, string func = null)
	{
		StartCoroutine(GetFriendDetialApi(playerId, heroId, guildId, obj, func));
	}
	
	/// <summary>
	/// heroId and guildId are sent only when nonzero; the callback fires only on success, so a
	/// failure never reaches the caller.
	/// </summary>
	private IEnumerator GetFriendDetialApi(string playerId, int heroId = 0, int guildId = 0, GameObject obj = null, string func = null)
	{
		Hashtable p = new Hashtable();
		
		p["playerId"] = playerId;
		
		if (heroId != 0)
		{
			p["heroId"] = heroId;
		}
		
		if (guildId != 0)
		{
			p["guildId"] = guildId;
		}
		
		KConnectorApi api = new KConnectorApi();
		
		yield return api.Request("logic.friendHandler.viewFriend",p);
		
		KResponse<JsonData> rs = api.LastResponse();
		if (rs.code == 200)
		{
			if (obj != null)
			{
				obj.SendMessage(func, rs.data, SendMessageOptions.DontRequireReceiver);
			}
		}
	}
	
	#endregion

	#region pop friend detial by data

	private void DoPopupFriendDetialWithData(JsonData fData, int type, int aType = 3,
                                            GameObject cbObjAdd = null, string cbFuncAdd = null, GameObject cbObjClose = null, string cbFuncClose = null,
	                                        bool needGetDetail = true, bool canOpenHeroDetail = true)
	{
		StartCoroutine(PopupFriendDetialWithDataCoroutine(fData, type, aType, cbObjAdd, cbFuncAdd,cbObjClose, cbFuncClose, needGetDetail, canOpenHeroDetail));
	}
	
	private IEnumerator PopupFriendDetialWithDataCoroutine(JsonData fData, int type, 
                                                           int aType = 3, 
                                                           GameObject cbObjAdd = null, string cbFuncAdd = null,
	                                                       GameObject cbObjClose = null, string cbFuncClose = null,
	                                                       bool needGetDetail = true,bool canOpenHeroDetail = true)
	{
		// Without a detail fetch, the popup uses fData's popUpInfo as its detail data, or null
		// when that key is absent.
		if (!needGetDetail)
		{
			JsonData dData = null;
			if (KPersist.ContainsKey(fData, "popUpInfo"))
			{
				dData = fData["popUpInfo"];
			}
			
			KPopupFriendDetail fd = NGUITools.AddChild(KMainUI.UIRoot().gameObject, KPrefabSet.Instance().pfFriendDetial).GetComponent<KPopupFriendDetail>();
			fd.ShowWithFriendData(fData, type, dData, aType);
			fd.addCallbackObject = cbObjAdd;
			fd.addCallbackMethod = cbFuncAdd;
			fd.closeCallbackObject = cbObjClose;
			fd.closeCallbackMethod = cbFuncClose;
			fd.canOpenHeroDetail = canOpenHeroDetail;

			yield break;
		}


		
		// Same id, hero and guild lookup as the static GetFriendDetial, including the rule that
		// playerInfo alone is read whenever it exists.
		string playerId = string.Empty;
		int heroId = 0;
		int guildId = 0;
        
        KDebug.Log("!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!");
        KDebug.Log(fData.ToJson());
        if(KPersist.ContainsKey(fData,"playerInfo"))
        {
            if(KPersist.ContainsKey(fData["playerInfo"],"id"))
            {
                playerId = fData["playerInfo"]["id"].ToString();
            }
	    }
	    else if(KPersist.ContainsKey(fData,"playerId"))
	    {
	        playerId = fData["playerId"].ToString();
	    }
	    else if (KPersist.ContainsKey(fData,"id"))
	    {
	        playerId = fData["id"].ToString();
	    }
                
        if(KPersist.ContainsKey(fData,"playerInfo"))
        {
            if(KPersist.ContainsKey(fData["playerInfo"],"curAHero"))
            {
                heroId = KPersist.AsInt(fData["playerInfo"]["curAHero"]);
            }
	    }
	    else if(KPersist.ContainsKey(fData,"curAHero"))
	    {
	        heroId = KPersist.AsInt(fData["curAHero"]);
	    }
                
        if(KPersist.ContainsKey(fData,"playerInfo"))
        {
            if(KPersist.ContainsKey(fData["playerInfo"],"guildId"))
            {
                guildId = KPersist.AsInt(fData["playerInfo"]["guildId"]);
            }
	    }
	    else if(KPersist.ContainsKey(fData,"guildId"))
	    {
	        guildId = KPersist.AsInt(fData["guildId"]);
	    }

		if (playerId != string.Empty)
		{
			Hashtable p = new Hashtable();
			
			p["playerId"] = playerId;

			// Unlike GetFriendDetialApi, heroId is sent even when it is 0.
			p["heroId"] = heroId;
			
			if (guildId != 0)
			{
				p["guildId"] = guildId;
			}

			KConnectorApi api = new KConnectorApi();
			
			yield return api.Request("logic.friendHandler.viewFriend",p);
			
			KResponse<JsonData> rs = api.LastResponse();
			if (rs.code == 200)
			{
				KPopupFriendDetail fd = NGUITools.AddChild(KMainUI.UIRoot().gameObject, KPrefabSet.Instance().pfFriendDetial).GetComponent<KPopupFriendDetail>();
				fd.ShowWithFriendData(fData, type, rs.data, aType);
				fd.addCallbackObject = cbObjAdd;
				fd.addCallbackMethod = cbFuncAdd;
				fd.closeCallbackObject = cbObjClose;
				fd.closeCallbackMethod = cbFuncClose;
				fd.canOpenHeroDetail = canOpenHeroDetail;

				yield break;
			}
		}

		// Reached when no id was found or viewFriend failed; the popup still opens from fData
		// alone, with null detail data.
		KPopupFriendDetail fd2 = NGUITools.AddChild(KMainUI.UIRoot().gameObject, KPrefabSet.Instance().pfFriendDetial).GetComponent<KPopupFriendDetail>();
		fd2.ShowWithFriendData(fData, type, null, aType);
		fd2.addCallbackObject = cbObjAdd;
		fd2.addCallbackMethod = cbFuncAdd;
		fd2.closeCallbackObject = cbObjClose;
		fd2.closeCallbackMethod = cbFuncClose;
		fd2.canOpenHeroDetail = canOpenHeroDetail;
	}

	#endregion

	#region callback
	
	/// <summary>
	/// Receives the SendMessage set up by OpenPageFriend; the argument is ignored.
	/// </summary>
	private void GetFriendIndexCallback(object o)
	{
		KMainUI.OpenFriend();
	}

	private void OpenPageFriendCallback(object o)
	{
		KMainUI.OpenFriend();
	}

	#endregion

	#region utils

	/// <summary>
	/// Refreshes the friend page only if one exists under the UI root; called after each successful
	/// delete, accept and reject.
	/// </summary>
	private void UpdatePageFriendList()
	{
		KPageFriendList pfl = KMainUI.UIRoot().GetComponentInChildren<KPageFriendList>();
		if (pfl != null)
		{
			pfl.UpdateListWithModify();
		}
	}
	
	#endregion

	#region SearchFriend

	private void DoSearchFriend(string friendInviteId,bool canOpenHeroDetail = true)
	{
		StartCoroutine(SearchFriendApi(friendInviteId,canOpenHeroDetail));
	}
	
	/// <summary>
	/// A match reuses the popup path with needGetDetail false, so the popup's detail data is the
	/// reply's popUpInfo; code 4000 shows ui_friend_19 in a message popup, and any other failure
	/// shows nothing.
	/// </summary>
	private IEnumerator SearchFriendApi(string friendInviteId, bool canOpenHeroDetail = true)
	{
		Hashtable p = new Hashtable();
		p["inviteCode"] = friendInviteId;
		
		KConnectorApi api = new KConnectorApi();
		
		yield return api.Request("logic.friendHandler.searchByCode",p);
		
		KResponse<JsonData> rs = api.LastResponse();
		if (rs.code == 200)
		{
			// Shown with type 1, aType 3 and no add or close callbacks.
			PopupFriendDetialWithData(rs.data, 1, 3,null,null,null,null,false,canOpenHeroDetail);
		}
		else if(rs.code == 4000)
		{
            KPopupMessage.Create(string.Empty, KConfig.Txt("ui_friend_19"));
		}
	}

	#endregion



}
