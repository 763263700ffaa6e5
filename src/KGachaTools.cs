/*
 * Wraps the gacha server calls and keeps their results in static state for the rest of the game.
 * Static entry points get a shared MonoBehaviour through ShareTools and start a coroutine on it.
 * Each coroutine sends one request, copies prices, free-draw counters, banners, order values and
 * daily quotas out of the JSON into static fields, then hands the raw data back by SendMessage to
 * a caller-given GameObject and method name. Info and event-info responses are cached and fetched
 * again only when missing or when KAPITimeManager reports their interval has passed.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using LitJson;

public class KGachaTools : MonoBehaviour {
	public static int priceGold1;
	public static int maxFreeGoldCount;
	public static int usedFreeGoldCount;
	public static int freeGoldCount;
	/// <summary>
	/// Cooldown and last-use time of the free gold draw, compared against the estimated server time
	/// in GetFreeGachaCount.
	/// </summary>
	public static int freeGoldCD;
	public static int lastFreeGoldTime;
	public static int freeGoldCountResetTime;

	public static int priceGold11;

	public static int priceSoul1;
	public static int freeSoulCount;
	public static int freeSoulCD;
	public static int lastFreeSoulTime;

	public static int priceSoul11;

	/// <summary>
	/// refreshServerTime is the server time and refreshTime the local time taken at the same info
	/// refresh, so local elapsed time can be added to the server clock later.
	/// </summary>
	public static int refreshServerTime;
	public static int refreshTime;

	public static string nGoldBanner;
	public static string nSoulBanner;
	public static string tutSoulBanner;

	public static int nGoldOrder;
	public static int nSoulOrder;

	/// <summary>
	/// Daily draw quotas; they stay null until a listInfo response carries dailyLimitInfo.
	/// </summary>
	public static KQuota nGoldLeftDoCount;
	public static KQuota nSoulLeftDoCount;

	private static KGachaTools _mTools = null;
	/// <summary>
	/// Lazily adds one KGachaTools component to the tools client object; the static API needs this
	/// instance because coroutines and SendMessage callbacks require a live MonoBehaviour.
	/// </summary>
	public static KGachaTools ShareTools() {
		if (_mTools == null) {
			_mTools = KClient.ToolsClient().AddComponent<KGachaTools>();
		}

		return _mTools;
	}


	/// <summary>
	/// Nulling both cached responses makes CheckNeedUpdateGachaInfo and
	/// CheckNeedUpdateGachaEventInfo return true, so the next requests go to the server instead of
	/// replaying the old account's data.
	/// </summary>
	public static void CleanWithLogout() {
		_mGachaInfoData = null;
		_mGachaEventInfoData = null;

		nGoldLeftDoCount = null;
		nSoulLeftDoCount = null;

		priceGold1 = 0;
		maxFreeGoldCount = 0;
		usedFreeGoldCount = 0;
		freeGoldCount = 0;
		freeGoldCD = 0;
		lastFreeGoldTime = 0;
		freeGoldCountResetTime = 0;

		priceGold11 = 0;

		priceSoul1 = 0;
		freeSoulCount = 0;
		freeSoulCD = 0;
		lastFreeSoulTime = 0;

		priceSoul11 = 0;
		refreshServerTime = 0;

		refreshTime = 0;
	}

	public static void GetGachaInfo (GameObject obj = null, string func = null) {
		KGachaTools.ShareTools().DoGetGachaInfo(obj, func);
	}
	public static void GetGachaEventInfo (GameObject obj = null, string func = null) {
		KGachaTools.ShareTools().DoGetGachaEventInfo(obj, func);
	}
	public static void GachaWithType (int type
		, int count
		, bool isFree = false
		, GameObject obj = null
		, string func = null) {
		// During tutorial step 2 no request is sent; a fixed JSON list is trimmed to a single
		// entry and returned as if it came from the server.
		if (KTutorialController.currentStep == 2) {
			string str = KTutorialController.GetFakeJson(2);
			if (type == 1) {
				// Type 1 cuts from the first comma up to the first ']', keeping the first entry:
				// "[a,b]" becomes "[a]". Other types cut from after '[' through the first comma,
				// keeping the second: "[a,b]" becomes "[b]".
				int commaIndex = str.IndexOf(',');
				str = str.Remove(commaIndex, str.IndexOf(']')-commaIndex);
			} else {
				int tokenIndex = str.IndexOf('[') + 1;
				str = str.Remove(tokenIndex, str.IndexOf(',')-tokenIndex+1);
			}


			// fakeBonus wraps the trimmed list in one more array while realBonus is the list
			// itself; the callback fires at once, with no balance change.
			JsonData data = KPersist.ToObject("{\"fakeBonus\":[" + str + "],\"realBonus\":" + str + "}");
			KGachaTools.ShareTools().DoCallBack(data, obj, func);
		} else if (isFree || CheckGoldIsEnough(type, count)) {
			KGachaTools.ShareTools().DoGachaWithType(type, count, isFree, obj, func);
		} else {
		}
	}
	public static void GachaWithEventId (string eId
		, int count
		, GameObject obj = null
		, string func = null) {
		KGachaTools.ShareTools().DoEventGachaWithId(eId, count, obj, func);
	}

	/// <summary>
	/// Step counter for the OpenPageGachaCallback chain, reset so each page opening restarts at
	/// step one.
	/// </summary>
	private static int _mTempCount = 0;
	public static void OpenPageGacha() {
		_mTempCount = 0;
		KGachaTools.ShareTools().OpenPageGachaCallback(null);
	}

	/// <summary>
	/// Picks the single or multi price from the cached info; any count other than 1 uses the multi
	/// price. The UI check runs against whatever price was last loaded, 0 before any info arrives.
	/// </summary>
	public static bool CheckGoldIsEnough(int type, int count) {
		int priceNeed = 1;
		int priceHold = 0;

		// 1 player gold
		if (type == 1) {
			if (count == 1) {
				priceNeed = KGachaTools.priceGold1;
			} else {
				priceNeed = KGachaTools.priceGold11;
			}
			return KMainUI.CheckGoldIsEnough(priceNeed);
		} else if (type == 2) {
			if (count == 1) {
				priceNeed = KGachaTools.priceSoul1;
			} else {
				priceNeed = KGachaTools.priceSoul11;
			}
			return KMainUI.CheckSoulIsEnough(priceNeed);
		}

		// Reached only for types other than 1 and 2, where 0 >= 1 always yields false.
		return priceHold >= priceNeed;

	}

	private static JsonData _mGachaInfoData;
	public static JsonData GetGachaInfoData() {
		return _mGachaInfoData;
	}
	private static JsonData _mGachaEventInfoData;
	public static JsonData GetGachaEventInfoData() {
		return _mGachaEventInfoData;
	}

	/// <summary>
	/// Counts free draws available now, at most 2: one for gold, one for soul. Without cached info
	/// it starts a fetch whose callback refreshes the header and returns 0 for now.
	/// </summary>
	public static int GetFreeGachaCount() {
		if (_mGachaInfoData == null) {
			GetGachaInfo (ShareTools().gameObject, "UpdateFreeGachaCount");
			return 0;
		}
		int ret = 0;
		int nowT = KUtil.NowTimestamp();
		if (freeGoldCount > 0) {
			// Estimated server time minus the last free draw. With refreshServerTime 1000,
			// refreshTime 500 and now 800, server time is 1300; with lastFreeGoldTime 1000 and
			// freeGoldCD 200 the gap 300 reaches the cooldown, so gold counts.
			int calT = nowT - refreshTime + refreshServerTime - lastFreeGoldTime;
			if (calT >= freeGoldCD ) {
				ret ++;
			}
		}

		int calST = nowT - refreshTime + refreshServerTime - lastFreeSoulTime;
		if (calST >= freeSoulCD ) {
			ret ++;
		}

		return ret;
	}

	/// <summary>
	/// Cached data is replayed straight to the caller when still fresh; otherwise the request
	/// coroutine calls back once the response arrives.
	/// </summary>
	private void DoGetGachaInfo(GameObject obj = null, string func = null) {
		if (CheckNeedUpdateGachaInfo()) {
			StartCoroutine (GetGachaInfoApi(obj, func));
		} else {
			DoCallBack(_mGachaInfoData, obj, func);
		}
	}
	IEnumerator GetGachaInfoApi(GameObject obj = null, string func = null) {
		
		Hashtable p = new Hashtable ();
		
		KConnectorApi api = new KConnectorApi();
		yield return api.Request("gacha.gachaHandler.listInfo", p);
		KResponse<JsonData> rs = api.LastResponse ();
		// The force-upgrade flag is applied whatever the response code, before the success check.
		KConfig.forceUpgrade = rs.forceUpgrade;
		if (rs.forceUpgrade) {
			KMainUI.OpenPopUpdateApp();
		}

		// On any other code nothing is cached and no callback fires, so waiting callers such as
		// the page-open chain stop there.
		if (rs.code == 200) {

			_mGachaInfoData = rs.data;
			if (KPersist.ContainsKey(rs.data,"infoList")) {
				// basic gold gacha
				if (KPersist.ContainsKey(rs.data["infoList"],"gold1")) {
					if (KPersist.ContainsKey(rs.data["infoList"]["gold1"],"consumption")
						&& KPersist.ContainsKey(rs.data["infoList"]["gold1"]["consumption"],"gold")
					    ) {
						priceGold1 = KPersist.AsInt(rs.data["infoList"]["gold1"]["consumption"]["gold"]);
					}

					if (KPersist.ContainsKey(rs.data["infoList"]["gold1"],"freeGachaInfo")) {
						if (KPersist.ContainsKey(rs.data["infoList"]["gold1"]["freeGachaInfo"],"dailyResetTime")) {
							freeGoldCountResetTime = KPersist.AsInt(rs.data["infoList"]["gold1"]["freeGachaInfo"]["dailyResetTime"]);
						}
						if (KPersist.ContainsKey(rs.data["infoList"]["gold1"]["freeGachaInfo"],"dailyFreeCount")) {
							maxFreeGoldCount = KPersist.AsInt(rs.data["infoList"]["gold1"]["freeGachaInfo"]["dailyFreeCount"]);
						}
						if (KPersist.ContainsKey(rs.data["infoList"]["gold1"]["freeGachaInfo"],"coolDownTime")) {
							freeGoldCD = KPersist.AsInt(rs.data["infoList"]["gold1"]["freeGachaInfo"]["coolDownTime"]);
						}
						if (KPersist.ContainsKey(rs.data["infoList"]["gold1"]["freeGachaInfo"],"remainFreeGachaCount")) {
							freeGoldCount = KPersist.AsInt(rs.data["infoList"]["gold1"]["freeGachaInfo"]["remainFreeGachaCount"]);
						}
						if (KPersist.ContainsKey(rs.data["infoList"]["gold1"]["freeGachaInfo"],"lastFreeGachaTime")) {
							lastFreeGoldTime = KPersist.AsInt(rs.data["infoList"]["gold1"]["freeGachaInfo"]["lastFreeGachaTime"]);
						}
						if (KPersist.ContainsKey(rs.data["infoList"]["gold1"]["freeGachaInfo"],"usedDailyFreeGachaCount")) {
							usedFreeGoldCount = KPersist.AsInt(rs.data["infoList"]["gold1"]["freeGachaInfo"]["usedDailyFreeGachaCount"]);
						}
					}
				}

				// multi gold gacha
				if (KPersist.ContainsKey(rs.data["infoList"],"gold11")
				    && KPersist.ContainsKey(rs.data["infoList"]["gold11"],"consumption")
				    && KPersist.ContainsKey(rs.data["infoList"]["gold11"]["consumption"],"gold")
				    ) {
					priceGold11 = KPersist.AsInt(rs.data["infoList"]["gold11"]["consumption"]["gold"]);
				}

				// basic soul gacha
				if (KPersist.ContainsKey(rs.data["infoList"],"soul1")) {
					if (KPersist.ContainsKey(rs.data["infoList"]["soul1"],"consumption")
					    && KPersist.ContainsKey(rs.data["infoList"]["soul1"]["consumption"],"soul")
					    ) {
						priceSoul1 = KPersist.AsInt(rs.data["infoList"]["soul1"]["consumption"]["soul"]);
					}

					if (KPersist.ContainsKey(rs.data["infoList"]["soul1"],"freeGachaInfo")) {
						if (KPersist.ContainsKey(rs.data["infoList"]["soul1"]["freeGachaInfo"],"coolDownTime")) {
							freeSoulCD = KPersist.AsInt(rs.data["infoList"]["soul1"]["freeGachaInfo"]["coolDownTime"]);
						}
						if (KPersist.ContainsKey(rs.data["infoList"]["soul1"]["freeGachaInfo"],"remainFreeGachaCount")) {
							freeSoulCount = KPersist.AsInt(rs.data["infoList"]["soul1"]["freeGachaInfo"]["remainFreeGachaCount"]);
						}
						if (KPersist.ContainsKey(rs.data["infoList"]["soul1"]["freeGachaInfo"],"lastFreeGachaTime")) {
							lastFreeSoulTime = KPersist.AsInt(rs.data["infoList"]["soul1"]["freeGachaInfo"]["lastFreeGachaTime"]);
						}
					}
				}

				// multi soul gacha
				if (KPersist.ContainsKey(rs.data["infoList"],"soul11")
				    && KPersist.ContainsKey(rs.data["infoList"]["soul11"],"consumption")
				    && KPersist.ContainsKey(rs.data["infoList"]["soul11"]["consumption"],"soul")
				    ) {
					priceSoul11 = KPersist.AsInt(rs.data["infoList"]["soul11"]["consumption"]["soul"]);
				}

				// The clock pair is refreshed only when infoList is present, keeping it consistent
				// with the free-draw times read just above.
				refreshServerTime = rs.serverTime;
				refreshTime = KUtil.NowTimestamp();
			}

			if (KPersist.ContainsKey(rs.data,"bannerInfo")) {
				// nGoldBanner
				if (KPersist.ContainsKey(rs.data["bannerInfo"],"gold")) {
					nGoldBanner = rs.data["bannerInfo"]["gold"].ToString();
				}

				// nSoulBanner
				if (KPersist.ContainsKey(rs.data["bannerInfo"],"soul")) {
					nSoulBanner = rs.data["bannerInfo"]["soul"].ToString();
				}

				if (KPersist.ContainsKey(rs.data["bannerInfo"],"tutorialSoul")) {
					tutSoulBanner = rs.data["bannerInfo"]["tutorialSoul"].ToString();
				}
			}

			if (KPersist.ContainsKey(rs.data,"orderInfo")) {
				// nGoldOrder
				if (KPersist.ContainsKey(rs.data["orderInfo"],"gold")) {
					nGoldOrder = KPersist.AsInt(rs.data["orderInfo"]["gold"]);
				}
				
				// nSoulOrder
				if (KPersist.ContainsKey(rs.data["orderInfo"],"soul")) {
					nSoulOrder = KPersist.AsInt(rs.data["orderInfo"]["soul"]);
				}
			}
			// dailyLimitInfo

			if (KPersist.ContainsKey(rs.data,"dailyLimitInfo")) {
				// gold
				if (KPersist.ContainsKey(rs.data["dailyLimitInfo"],"gold")) {
					// A missing remaining or total count reaches KQuota as -1.
					int left = -1;
					int max = -1;
					if (KPersist.ContainsKey(rs.data["dailyLimitInfo"]["gold"],"remainDailyDoCount")) {
						left = KPersist.AsInt(rs.data["dailyLimitInfo"]["gold"]["remainDailyDoCount"]);
					}
					if (KPersist.ContainsKey(rs.data["dailyLimitInfo"]["gold"],"totalDailyLimitCount")) {
						max = KPersist.AsInt(rs.data["dailyLimitInfo"]["gold"]["totalDailyLimitCount"]);
					}
					// A fresh KQuota replaces the previous one on every refresh, so counts set by
					// earlier draws are overwritten by the server's values.
					nGoldLeftDoCount = new KQuota(max);
					nGoldLeftDoCount.SetQuota(left, KUtil.NowServerTimestamp());
				}
				// soul
				if (KPersist.ContainsKey(rs.data["dailyLimitInfo"],"soul")) {
					int left = -1;
					int max = -1;
					if (KPersist.ContainsKey(rs.data["dailyLimitInfo"]["soul"],"remainDailyDoCount")) {
						left = KPersist.AsInt(rs.data["dailyLimitInfo"]["soul"]["remainDailyDoCount"]);
					}
					if (KPersist.ContainsKey(rs.data["dailyLimitInfo"]["soul"],"totalDailyLimitCount")) {
						max = KPersist.AsInt(rs.data["dailyLimitInfo"]["soul"]["totalDailyLimitCount"]);
					}
					nSoulLeftDoCount = new KQuota(max);
					nSoulLeftDoCount.SetQuota(left, KUtil.NowServerTimestamp());
				}
			}



			DoCallBack(rs.data, obj, func);
		}
	}
	private bool CheckNeedUpdateGachaInfo() {
		if (_mGachaInfoData == null) {
			return true;
		}
		
		// Cached data counts as stale once the time manager's interval for this API key has run
		// out.
		if (KAPITimeManager.GetIsTimeUpWithApiKey("gacha.gachaHandler.listInfo")) {
			return true;
		}
		
		return false;
	}

	// Event
	private void DoGetGachaEventInfo(GameObject obj = null, string func = null) {
		if (CheckNeedUpdateGachaEventInfo()) {
			StartCoroutine (GetGachaEventInfoApi(obj, func));
		} else {
			DoCallBack(_mGachaEventInfoData, obj, func);
		}
	}
	/// <summary>
	/// Same flow as the info request but with no field parsing; only the raw data is cached and
	/// returned.
	/// </summary>
	IEnumerator GetGachaEventInfoApi(GameObject obj = null, string func = null) {
		
		Hashtable p = new Hashtable ();
		
		KConnectorApi api = new KConnectorApi();
		yield return api.Request("gacha.gachaHandler.listEventInfo", p);
		KResponse<JsonData> rs = api.LastResponse ();
		
		if (rs.code == 200) {
			_mGachaEventInfoData = rs.data;
			DoCallBack(rs.data, obj, func);
		}
	}
	private bool CheckNeedUpdateGachaEventInfo() {
		if (_mGachaEventInfoData == null) {
			return true;
		}
		
		if (KAPITimeManager.GetIsTimeUpWithApiKey("gacha.gachaHandler.listEventInfo")) {
			return true;
		}
		
		return false;
	}

	private void DoGachaWithType(int type
	    , int count
	    , bool isFree = false
	    , GameObject obj = null
	    , string func = null) {
		StartCoroutine (GachaWithTypeApi(type
		                                 , count
		                                 , isFree
		                                 , obj
		                                 , func));
	}
	IEnumerator GachaWithTypeApi(int type
	                   , int count
	                   , bool isFree = false
	   							 , GameObject obj = null
	                   			 , string func = null) {
		Hashtable p = new Hashtable ();
		p ["type"] = type;
		// Only single or multi is sent, not the count: count 11 sends 1, count 1 sends 0.
		p ["isMulti"] = (count>1)?1:0;
		
		KConnectorApi api = new KConnectorApi();
		yield return api.Request("gacha.gachaHandler.doGacha", p);
		KResponse<JsonData> rs = api.LastResponse ();
		
		if (rs.code == 200) {

			// Exchange bonus and real bonus are both granted through the bonus tools when present.
			if (KPersist.ContainsKey(rs.data,"exchangeBonus")) {
				JsonData bonus = rs.data["exchangeBonus"];
				KBonusTools.GetBonusWithBonusListJson(bonus);
			}

			if (KPersist.ContainsKey(rs.data,"realBonus")) {
				JsonData bonus = rs.data["realBonus"];
				KBonusTools.GetBonusWithBonusListJson(bonus);
			}

			// Balances are replaced with the server's totals rather than reduced locally by the
			// price.
			if (KPersist.ContainsKey(rs.data,"soul")) {
				int soulCount = KPersist.AsInt(rs.data["soul"]);
				KPlayer.Instance().soul = soulCount;
			}

			if (KPersist.ContainsKey(rs.data,"gold")) {
				long goldCount = KPersist.AsLong(rs.data["gold"]);
				KPlayer.Instance().gold = goldCount;
			}


			// The server's remaining count goes into the quota matching the draw type; other types
			// change no quota.
			if (KPersist.ContainsKey(rs.data,"remainDailyDoCount")) {
				int left = KPersist.AsInt(rs.data["remainDailyDoCount"]);
				if (type == 1) {
					// These quotas are created only when dailyLimitInfo arrived; if not, the
					// update is skipped.
					if (nGoldLeftDoCount != null) {
						nGoldLeftDoCount.SetQuota(left, KUtil.NowServerTimestamp());
					}
				} else if (type == 2) {
					if (nSoulLeftDoCount != null) {
						nSoulLeftDoCount.SetQuota(left, KUtil.NowServerTimestamp());
					}
				}
			}

			// Free counters are updated locally so GetFreeGachaCount reflects the spent draw and
			// restarted cooldown without another info fetch.
			if (isFree) {
				if (type == 1) {
					freeGoldCount --;
					usedFreeGoldCount ++;
					lastFreeGoldTime = KUtil.NowServerTimestamp();
				} else if (type == 2) {
					freeSoulCount --;
					lastFreeSoulTime = KUtil.NowServerTimestamp();
				}
			}

			DoCallBack(rs.data, obj, func);
		}
	}
	// Event
	private void DoEventGachaWithId (string eId
		, int count
		, GameObject obj = null
		, string func = null) {
		StartCoroutine (EventGachaWithIdApi(eId
		                                 , count
		                                 , obj
		                                 , func));
	}
	IEnumerator EventGachaWithIdApi(string eId
	                   , int count
	   							 , GameObject obj = null
	                   			 , string func = null) {
		Hashtable p = new Hashtable ();
		p ["eventId"] = eId;
		// Same single or multi mapping as the normal draw; the event is picked by its id.
		p ["isMulti"] = (count>1)?1:0;
		
		KConnectorApi api = new KConnectorApi();
		yield return api.Request("gacha.gachaHandler.doEventGacha", p);
		KResponse<JsonData> rs = api.LastResponse ();
		
		if (rs.code == 200) {
			
			// Unlike the normal draw, only realBonus is granted here and no quota or free counter
			// is touched.
			if (KPersist.ContainsKey(rs.data,"realBonus")) {
				JsonData bonus = rs.data["realBonus"];
				KBonusTools.GetBonusWithBonusListJson(bonus);
			}
			
			if (KPersist.ContainsKey(rs.data,"soul")) {
				int soulCount = KPersist.AsInt(rs.data["soul"]);
				KPlayer.Instance().soul = soulCount;
			}
			
			if (KPersist.ContainsKey(rs.data,"gold")) {
				long goldCount = KPersist.AsLong(rs.data["gold"]);
				KPlayer.Instance().gold = goldCount;
			}
			
			DoCallBack(rs.data, obj, func);
		}
	}

	/// <summary>
	/// Sends nothing unless both the target and the data are non-null; with DontRequireReceiver a
	/// missing method on the target is ignored rather than raising an error.
	/// </summary>
	private void DoCallBack(object o, GameObject obj = null, string func = null) {
		if (obj != null && o != null) {
			obj.SendMessage (func, o , SendMessageOptions.DontRequireReceiver);
		}
	}


	/// <summary>
	/// Chains the two fetches through itself as the SendMessage callback: the first call requests
	/// info, the info callback requests event info, and the event callback opens the gacha page. A
	/// failed request breaks the chain before the page opens.
	/// </summary>
	private void OpenPageGachaCallback(object o) {
		_mTempCount ++;
		if (_mTempCount == 1) {
			KGachaTools.GetGachaInfo (ShareTools().gameObject, "OpenPageGachaCallback");
		} else if (_mTempCount == 2) {
			KGachaTools.GetGachaEventInfo (ShareTools().gameObject, "OpenPageGachaCallback");
		} else if (_mTempCount == 3) {
			KMainUI.OpenGacha();
		}
	}

	/// <summary>
	/// Callback for the fetch started in GetFreeGachaCount; it asks the header, when one exists
	/// under the UI root, to recount now that info is cached.
	/// </summary>
	private void UpdateFreeGachaCount(object o) {
		KUIHeader header = KMainUI.UIRoot().GetComponentInChildren<KUIHeader>();
		if (header != null) {
			header.UpdateFreeGachaCount();
		}
	}
}
