/*
 * Summarises a raid's rewards and, when opened with a callback, confirms them with the server.
 * InitWithJson merges item counts from the summoner, shutDown, contribute and dmgRank sections
 * into one list. It sums their honor into one extra row. Whether s is null decides both the button
 * text and what ButtonClicked does. With no callback it just closes; otherwise it runs
 * ConfirmSaga, which updates the player's raid state, grants bonuses from the response, invokes
 * the callback and closes.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using LitJson;

public class KPopRaidReward : KUIPopup
{
	/// <summary>
	/// Invoked after the server confirms the bonus, just before the popup closes.
	/// </summary>
	public delegate void RewardSuccess ();

	public UILabel title;
	public UIScrollView scroll;
	public UIGrid grid;
	public GameObject pfRewardItem;
	public RewardSuccess rewardSuccess;
	public UILabel buttonLabel;
	int sagaId;
	JsonData data;

	public void InitWithJson (JsonData data, int sagaId, RewardSuccess s)
	{
		this.sagaId = sagaId;
		this.data = data;
		rewardSuccess = s;
		title.text = KConfig.Txt ("ui_raid_32") + KPlayer.Instance().raids [sagaId].boss.name;
		// Item template id to total count; an id found in two sections shows as one row with the
		// counts added.
		var dic = new Dictionary<int, int> ();
		ItemFromData (data, dic, "summoner");
		ItemFromData (data, dic, "shutDown");
		ItemFromData (data, dic, "contribute");
		ItemFromData (data, dic, "dmgRank");
		int val = 0;
		// The first three sections are indexed directly, so they must be present; only dmgRank is
		// checked for first.
		val += KPersist.ContainsKey (data ["summoner"], "honor") ? KPersist.AsInt (data ["summoner"] ["honor"]) : 0;
		val += KPersist.ContainsKey (data ["shutDown"], "honor") ? KPersist.AsInt (data ["shutDown"] ["honor"]) : 0;
		val += KPersist.ContainsKey (data ["contribute"], "honor") ? KPersist.AsInt (data ["contribute"] ["honor"]) : 0;
		val += KPersist.ContainsKey (data, "dmgRank") && KPersist.ContainsKey (data ["dmgRank"], "honor") ? KPersist.AsInt (data ["dmgRank"] ["honor"]) : 0;
		foreach (var pair in dic) {
			var temp = NGUITools.AddChild (grid.gameObject, pfRewardItem).GetComponent<KUIRaidRewardItem> ();
			temp.InitWithIdAndCount (pair.Key, pair.Value);
			temp.gameObject.GetComponent<UIDragScrollView> ().scrollView = scroll;
		}
		// Honor shows only when the total is positive: 20 + 0 + 15 + 5 gives one row of 40.
		if (val > 0) {
			var temp = NGUITools.AddChild (grid.gameObject, pfRewardItem).GetComponent<KUIRaidRewardItem> ();
			temp.InitWithNameAndCount ("honor", val);
			temp.gameObject.GetComponent<UIDragScrollView> ().scrollView = scroll;
		}
		if (s != null) {
			// 战斗返回
			buttonLabel.text = KConfig.Txt ("ui_reward_16");
		} else {
			buttonLabel.text = KConfig.Txt ("23_confirm");
		}
	}

	void ItemFromData (JsonData data, Dictionary<int, int> dic, string key)
	{
		// Missing sections, non-object sections and sections without items add nothing.
		if (KPersist.ContainsKey (data, key) && data [key].IsObject && KPersist.ContainsKey (data [key], "items")) {
			foreach (DictionaryEntry pair in (IOrderedDictionary)data[key]["items"]) {
				// Keys must be integers; int.Parse throws otherwise.
				var id = int.Parse (pair.Key.ToString ());
				var count = KPersist.AsInt ((JsonData)pair.Value);
				if (dic.ContainsKey (int.Parse (pair.Key.ToString ()))) {
					dic [id] += count;
				} else {
					dic.Add (id, count);
				}
			}
		}
	}

	public void ButtonClicked ()
	{
		if (rewardSuccess != null) {
			// 战斗返回奖励
			StartCoroutine (ConfirmSaga ());
		} else {
			KUIPopup.CloseTop ();
		}
	}

	IEnumerator ConfirmSaga ()
	{
		Hashtable ht = new Hashtable ();
		ht ["sagaId"] = sagaId;
		KConnectorApi api = new KConnectorApi ();
		yield return api.Request ("logic.sagaHandler.confirmBonus", ht);
		var rootJD = api.LastResponse ();
		if (rootJD.code != 200) {
			yield break;
		}
		// Reached only after a 200 response; on failure the popup stays open and the callback is
		// not called.
		KPlayer.Instance().sagaTotalFinishCount++;
		KPlayer.Instance().raids [sagaId].isGetBonus = true;
		// Passes true unless the boss is a union raid.
		KPlayer.Instance().UpdateRaidHintCount (!(KPlayer.Instance().raids [sagaId].boss.type == KRaidBoss.RaidType.Union));
		data = rootJD.data;
		KBonusTools.GetBonusWithBonusListJson (data ["assignTo"]);
		// The group's reward counts are refreshed only when the boss has a positive groupCount.
		if (KPlayer.Instance().raids [sagaId].boss.groupCount > 0) {
			KRaid.UpdateRewardCount (KPlayer.Instance().raids [sagaId].group);
		}
		rewardSuccess ();    // 这是个委托
		KUIPopup.CloseTop ();
	}
}
