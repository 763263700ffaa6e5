/*
 * Fetches, caches and buys from three server-side shops chosen by an int type (0, 1 or 2), and
 * reports results to callers through Unity SendMessage. The static wrappers forward to one lazily
 * created component. Its coroutines send each request through KConnectorApi, store successful
 * responses in two static dictionaries keyed by type, and then call DoCallBack. The static getters
 * only read those dictionaries, so they return data once a fetch has succeeded, and
 * CleanWithLogout empties them. OpenShopWithType runs a list-info fetch and an item-list fetch,
 * and opens the shop UI once both have answered.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using LitJson;

public class KShopTools : MonoBehaviour {
	// 商店的价格类型 (KPageShop.UpdateIconWithType)
	public enum PriceType { GOLD, SOUL, PVP_HONOR, HONOR }

	private static KShopTools _mTools = null;
	/// <summary>
	/// Adds this component to the KClient.ToolsClient object on first use; an instance is needed
	/// because StartCoroutine is an instance method.
	/// </summary>
	public static KShopTools ShareTools(){
		if(_mTools == null){
			_mTools = KClient.ToolsClient().AddComponent<KShopTools>();
		}
		return _mTools;
	}
	
	/// <summary>
	/// Item-list response per shop type, written by the list and refresh requests.
	/// </summary>
	private static Dictionary<int,JsonData> _shopsData;
	/// <summary>
	/// List info per shop type: the infoList part of a listInfo reply, or the whole reply of a
	/// refresh.
	/// </summary>
	private static Dictionary<int,JsonData> _shopsListInfos;
	private static Dictionary<int,JsonData> ShareShopsData(){
		if(_shopsData == null){
			_shopsData = new Dictionary<int, JsonData>();
		}
		return _shopsData;
	}
	private static Dictionary<int,JsonData> ShareShopsListInfos(){
		if(_shopsListInfos == null){
			_shopsListInfos = new Dictionary<int, JsonData>();
		}
		return _shopsListInfos;
	}
	/// <summary>
	/// Empties both caches but keeps the dictionaries, so reads return null or 0 until the next
	/// fetch.
	/// </summary>
	public static void CleanWithLogout(){
		if(_shopsData != null){
			_shopsData.Clear();
		}
		if(_shopsListInfos != null){
			_shopsListInfos.Clear();
		}
	}
	
	public static JsonData GetShopItemListData(int type){
		if(ShareShopsData().ContainsKey(type)){
			return ShareShopsData()[type];
		}
		return null;
	}
	
	/// <summary>
	/// Reads nextRefreshCost from the cached list info, and returns 0 when nothing is cached or the
	/// key is absent. Only type 0 consults the FreeRefreshShop VIP quota. If that quota's MaxQuota
	/// exceeds dailyTotalFreeRefreshCount, the refresh is reported as free: MaxQuota 3 against 2
	/// gives 0, while 2 against 2 returns the stored cost.
	/// </summary>
	public static int GetRefreshCost(int type){
		if(ShareShopsListInfos().ContainsKey(type)){
			if(KPersist.ContainsKey(ShareShopsListInfos()[type],"nextRefreshCost")){
				int cost = KPersist.AsInt(ShareShopsListInfos()[type]["nextRefreshCost"]);
				KQuota quota = null;
				if(type == 0){
					quota = new KQuota(KVipBenefits.Benefit.FreeRefreshShop);
				}
				
				if(quota != null){
					int mMaxResetTime = GetMaxFreeRefreshTimes(type);
					if(quota.MaxQuota > mMaxResetTime){
						return 0;
					}
				}
				
				return cost;
			}
		}
		return 0;
	}
	
	/// <summary>
	/// Adds paid and free refreshes made today; a missing key adds nothing, so 4 paid and 1 free
	/// give 5.
	/// </summary>
	public static int GetRefreshTimes(int type){
		int count = 0;
		if(ShareShopsListInfos().ContainsKey(type)){
			if(KPersist.ContainsKey(ShareShopsListInfos()[type],"todayRefreshCount")){
				count = count + KPersist.AsInt(ShareShopsListInfos()[type]["todayRefreshCount"]);
			}
			
			if(KPersist.ContainsKey(ShareShopsListInfos()[type],"todayFreeRefreshCount")){
				count = count + KPersist.AsInt(ShareShopsListInfos()[type]["todayFreeRefreshCount"]);
			}
		}
		return count;
	}
	
	public static int GetMaxFreeRefreshTimes(int type){
		if(ShareShopsListInfos().ContainsKey(type)){
			if(KPersist.ContainsKey(ShareShopsListInfos()[type],"dailyTotalFreeRefreshCount")){
				return KPersist.AsInt(ShareShopsListInfos()[type]["dailyTotalFreeRefreshCount"]);
			}
		}
		return 0;
	}
	
	/// <summary>
	/// The four static entry points forward to the shared instance; obj and func name the
	/// GameObject and the method that SendMessage calls with a Dictionary&lt;int,object&gt; holding
	/// {type: data}.
	/// </summary>
	public static void GetShopListInfo(int type,GameObject obj=null,string func=null){
		ShareTools().DoGetShopListInfo(type,obj,func);
	}
	public static void GetShopItemList(int type,GameObject obj=null,string func=null){
		ShareTools().DoGetShopItemList(type,obj,func);
	}
	
	public static void RefreshShopItemList(int type,GameObject obj=null,string func=null){
		ShareTools().DoRefreshShopItemList(type,obj,func);
	}
	
	public static void BuyShopItem(int type,string itemId,GameObject obj=null,string func=null){
		ShareTools().DoBuyShopItem(type,itemId,obj,func);
	}
	
	/// <summary>
	/// Maps the shop type to a handler route. Types other than 0, 1 and 2 give an empty string, and
	/// the three methods below use the same mapping.
	/// </summary>
	public static string GetListInfoApiString(int sType){
		if(sType == 0){
			return "logic.shopHandler.listInfo";
		} else if(sType == 1){
			return "logic.arenaShopHandler.listInfo";
		} else if(sType == 2){
			return "logic.guildShopHandler.listInfo";
		}
		return string.Empty;
	}
	
	public static string GetItemListApiString(int sType){
		if(sType == 0){
			return "logic.shopHandler.listGoods";
		} else if(sType == 1){
			return "logic.arenaShopHandler.listGoods";
		} else if(sType == 2){
			return "logic.guildShopHandler.listGoods";
		}
		return string.Empty;
	}
	
	public static string RefreshItemListApiString(int sType){
		if(sType == 0){
			return "logic.shopHandler.refreshGoods";
		} else if(sType == 1){
			return "logic.arenaShopHandler.refreshGoods";
		} else if(sType == 2){
			return "logic.guildShopHandler.refreshGoods";
		}
		return string.Empty;
	}
	
	public static string BuyItemApiString(int sType){
		if(sType == 0){
			return "logic.shopHandler.buyGoods";
		} else if(sType == 1){
			return "logic.arenaShopHandler.buyGoods";
		} else if(sType == 2){
			return "logic.guildShopHandler.buyGoods";
		}
		return string.Empty;
	}
	
	/// <summary>
	/// CheckNeedGetShopListInfo returns true, so every call goes to the server.
	/// </summary>
	private void DoGetShopListInfo(int type,GameObject obj=null,string func=null){
		if(CheckNeedGetShopListInfo(type)){
			StartCoroutine(GetShopListInfoApi(type,obj,func));
		} else {
			DoCallBack(type,ShareShopsListInfos()[type],obj,func);
		}
	}
	/// <summary>
	/// Sends no parameters. Only code 200 caches the reply and calls back; the cache keeps just
	/// infoList, while the callback receives the whole reply.
	/// </summary>
	public IEnumerator GetShopListInfoApi(int type ,GameObject obj=null,string func=null){
		Hashtable p = new Hashtable();
		KConnectorApi api = new KConnectorApi();
		
		yield return api.Request(GetListInfoApiString(type),p);
		
		KResponse<JsonData> rs = api.LastResponse();
		if(rs.code == 200){
			if(rs.data != null && KPersist.ContainsKey(rs.data,"infoList")){
				ShareShopsListInfos()[type] = rs.data["infoList"];
			}
			DoCallBack(type,rs.data,obj,func);
		}
	}
	
	/// <summary>
	/// Serves the cached list unless CheckNeedUpdateShopItemList asks for a fetch; the cached path
	/// calls back before this method returns.
	/// </summary>
	private void DoGetShopItemList(int type,GameObject obj=null,string func=null){
		if(CheckNeedUpdateShopItemList(type)){
			StartCoroutine(GetShopItemListApi(type,obj,func));
		} else {
			DoCallBack(type,ShareShopsData()[type],obj,func);
		}	
	}
	
	private IEnumerator GetShopItemListApi(int type ,GameObject obj=null,string func=null){
		Hashtable p = new Hashtable();
		KConnectorApi api = new KConnectorApi();
		
		yield return api.Request(GetItemListApiString(type),p);
		
		KResponse<JsonData> rs = api.LastResponse();
		if(rs.code == 200){
			if(rs.data != null){
				ShareShopsData()[type] = rs.data;
			}
			DoCallBack(type,rs.data,obj,func);
		}
	}
	
	private void DoRefreshShopItemList(int type ,GameObject obj=null,string func=null){
		StartCoroutine(RefreshShopItemListApi(type,obj,func));	
	}
	
	/// <summary>
	/// Stores the same reply in both caches, so later list-info reads such as GetRefreshCost look
	/// up their keys at the top level of the refresh reply; a returned soul count is copied to the
	/// player.
	/// </summary>
	private IEnumerator RefreshShopItemListApi(int type ,GameObject obj=null,string func=null){
		Hashtable p = new Hashtable();
		KConnectorApi api = new KConnectorApi();
		
		yield return api.Request(RefreshItemListApiString(type),p);
		
		KResponse<JsonData> rs = api.LastResponse();
		if(rs.code == 200){
			if(rs.data != null){
				ShareShopsData()[type] = rs.data;
				ShareShopsListInfos()[type] = rs.data;
				
				if(KPersist.ContainsKey(rs.data,"soul")){
					int soulCount = KPersist.AsInt(rs.data["soul"]);
					KPlayer.Instance().soul = soulCount;
				}
			}
			DoCallBack(type,rs.data,obj,func);
		}
	}
	
	/// <summary>
	/// Position ids of each successful purchase, appended by BuyShopItemApi; duplicates are kept.
	/// </summary>
	private static List<string> _hasBuyPosIds;
	public static List<string> GetHasBuyPosIds(){
		if(_hasBuyPosIds == null){
			_hasBuyPosIds = new List<string>();
		}
		return _hasBuyPosIds;
	}
	
	public static bool CheckIsBuy(string posId){
		if(GetHasBuyPosIds().Contains(posId)){
			return true;
		}
		return false;
	}
	
	private void DoBuyShopItem(int type ,string itemId,GameObject obj=null,string func=null){
		StartCoroutine(BuyShopItemApi(type,itemId,obj,func));	
	}
	
	/// <summary>
	/// Sends itemId as posId. On code 200 it records the id, grants any bonusList, then sets gold
	/// and soul from the reply, keeping the player's current value when a key is missing or null.
	/// The honor field goes to arenaPoint for type 1 and to honorPoint for type 2; type 0 ignores
	/// it.
	/// </summary>
	private IEnumerator BuyShopItemApi(int type ,string itemId,GameObject obj=null,string func=null){
		Hashtable p = new Hashtable();
		p["posId"] = itemId;
		KConnectorApi api = new KConnectorApi();
		
		yield return api.Request(BuyItemApiString(type),p);
		
		KResponse<JsonData> rs = api.LastResponse();
		if(rs.code == 200){
			GetHasBuyPosIds().Add(itemId);
			
			if(KPersist.ContainsKey(rs.data,"bonusList")){
				if(rs.data["bonusList"] != null){
					KBonusTools.GetBonusWithBonusListJson(rs.data["bonusList"]);
				}
			}
			
			long gold = KPlayer.Instance().gold;
			if(KPersist.ContainsKey(rs.data,"gold")){
				if(rs.data["gold"] != null){
					gold = KPersist.AsLong(rs.data["gold"]);
				}
			}
			KPlayer.Instance().gold = gold;
			
			int soul = KPlayer.Instance().soul;
			if(KPersist.ContainsKey(rs.data,"soul")){
				if(rs.data["soul"] != null){
					soul = KPersist.AsInt(rs.data["soul"]);
				}
			}
			KPlayer.Instance().soul = soul;
			
			if(type == 1){
				int honor = KPlayer.Instance().arenaPoint;
				if(KPersist.ContainsKey(rs.data,"honor")){
					if(rs.data["honor"] != null){
						honor = KPersist.AsInt(rs.data["honor"]);
					}
				}
				KPlayer.Instance().arenaPoint = honor;
			}else if(type == 2){
				int honor = KPlayer.Instance().honorPoint;
				if(KPersist.ContainsKey(rs.data,"honor")){
					if(rs.data["honor"] != null){
						honor = KPersist.AsInt(rs.data["honor"]);
					}
				}
				KPlayer.Instance().honorPoint = honor;
			}
			
			// When an expiry time is returned, it is stored first and ResetSavedTimes runs after
			// it.
			if(KPersist.ContainsKey(rs.data,"monthCardExpireTime")){
				KPlayer.Instance().monthCardExpireTime = KPersist.AsInt(rs.data["monthCardExpireTime"]);
				KPlayer.Instance().ResetSavedTimes();
			}
			
			DoCallBack(type,rs.data,obj,func);
		}
	}
	
	/// <summary>
	/// _mTemp counts the callbacks received, and _mTempNeed is the count needed before the shop
	/// opens.
	/// </summary>
	private static int _mTemp;
	private static int _mTempNeed;
	/// <summary>
	/// Resets the count to 0 of 2 and starts both requests with OpenShopWithTypeCallback as
	/// receiver. A reply other than 200 never calls back, so the count stays short and the shop
	/// does not open. Calling this again before both replies arrive resets the count.
	/// </summary>
	public static void OpenShopWithType(int sType){
		_mTemp = 0;
		_mTempNeed = 2;
		GetShopListInfo(sType,ShareTools().gameObject,"OpenShopWithTypeCallback");
		GetShopItemList(sType,ShareTools().gameObject,"OpenShopWithTypeCallback");
	}
	
	/// <summary>
	/// Only the callback that brings the count to 2 acts. It opens the shop for each type key in
	/// its payload, using the cached item list rather than the payload itself.
	/// </summary>
	private void OpenShopWithTypeCallback(object o){
		_mTemp ++;
		
		if(_mTemp != _mTempNeed){
			return;
		}
		
		if(o != null){
			Dictionary<int,object> os = (Dictionary<int,object>)o;
			foreach(KeyValuePair<int,object> pair in os){
				int type = int.Parse(pair.Key.ToString());
				KMainUI.OpenShopWithType(type,GetShopItemListData(type));
			}
		}
	}
	
	/// <summary>
	/// Skips the call when the receiver or the data is null; DontRequireReceiver makes a missing
	/// method silent.
	/// </summary>
	private void DoCallBack(int sType ,object o,GameObject obj=null,string func=null){
		if(obj != null && o != null){
			Dictionary<int,object> p = new Dictionary<int, object>();
			p[sType] = o;
			obj.SendMessage(func,p,SendMessageOptions.DontRequireReceiver);
		}
	}
	
	/// <summary>
	/// True when nothing is cached, the cached entry is null, or KAPITimeManager reports that time
	/// is up for the listGoods route.
	/// </summary>
	private bool CheckNeedUpdateShopItemList(int type){
		if(!ShareShopsData().ContainsKey(type)){
			return true;
		}
		if(ShareShopsData()[type] == null){
			return true;
		}
		if(KAPITimeManager.GetIsTimeUpWithApiKey(GetItemListApiString(type))){
			return true;
		}
		return false;
	}
	
	private bool CheckNeedGetShopListInfo(int type){
		return true;
	}
	
	public static bool CheckTimeOutToRefresh(int sType){
		if(KAPITimeManager.GetIsTimeUpWithApiKey(GetItemListApiString(sType))){
			return true;
		}
		return false;
	}
	
	/// <summary>
	/// Returns PriceType ordinals: "gold" gives 0 and "soul" gives 1, and any other string falls
	/// back to 0, which is GOLD.
	/// </summary>
	public static int GetPriceTypeWithCostType(string cType){
		if(cType == "gold"){
			return 0;
		} else if(cType == "soul"){
			return 1;
		}
		return 0;
	}
}
