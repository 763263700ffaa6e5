/*
 * Drives the guild quest popup through three states read from KPlayer. With no task (type 0)
 * inside the 1200-second cooldown after guildTaskStartTime, it shows the freeze view with a
 * countdown. With no task after the cooldown, it requests a task. With a task, it fills the quest
 * view in UpdateQuestInfo. While that first request is pending, apiEnd is false and Open parks the
 * popup off-screen until GetTask returns. FixedUpdate ticks the countdown and fetches a task at
 * zero, and the refresh, give-up and finish actions call the guild handler, copy results into
 * KPlayer and redraw either view.
 */
using UnityEngine;
using System.Collections;
using System;
using LitJson;
using System.Collections.Generic;
using System.Collections.Specialized;


public class KPopGuildQuest : KUIPopup {
	public UILabel title;
	public UIButton refreshBtn;
	public UILabel conditionTxt;
	public UILabel resultTxt;
	public UILabel rewardTxt;
	public UILabel condition;
	public UILabel result;
	public UILabel reward;
	public UILabel rewardHonor;
	public UIButton giveUpBtn;
	public UISprite rewardSp;
	public UILabel countdownLabel;
	public GameObject questContainer;
	public GameObject pfPopPreview;
	public UIButton postBtn;
	public UILabel costLabel;
	public UISprite costSp;
	public UIButton rewardBtn;

	/// <summary>
	/// True while the freeze view is up; FixedUpdate only counts down while it is set, and
	/// RefreshClicked uses it to choose the soul-priced or gold-priced refresh.
	/// </summary>
	bool freezeCountDown = false;
	/// <summary>
	/// False only while the initial getTask request from Init is in flight; it gates hiding the
	/// popup in Open and restoring its position in GetTask.
	/// </summary>
	bool apiEnd = false;

	public KPopGuildQuest () {
	}

	public override void Init ()
	{
		base.Init ();
		title.text = KConfig.Txt("ui_guild_14");
		refreshBtn.transform.GetChild(0).gameObject.GetComponent<UILabel>().text = KConfig.Txt("ui_guild_87");

		conditionTxt.text = KConfig.Txt("ui_guild_88");
		resultTxt.text = KConfig.Txt("ui_guild_89");
		rewardTxt.text = KConfig.Txt("ui_guild_90");
		rewardBtn.transform.GetChild (0).GetComponent<UILabel> ().text = KConfig.Txt("ui_reward_16");

		// Type 0 means no active task. For example, with a start time of 1000 and a current time
		// of 1500, 2200 > 1500, so the freeze view shows 700 seconds left.
		if (KPlayer.Instance().guildTaskType == 0) {
			if (KPlayer.Instance().guildTaskStartTime + 1200 > KUtil.NowServerTimestamp ()) {
				ShowFreeze ();
				apiEnd = true;
			} else {
				StartCoroutine (GetTask (0));
				apiEnd = false;
			}
		} else {
			UpdateQuestInfo ();
			apiEnd = true;
		}
	}

	public override void Open ()
	{
		base.Open ();
		if (!apiEnd) {
			// Open runs after Init, so a pending request moves the popup far off-screen; GetTask
			// puts it back at Vector3.zero whether the request succeeds or fails.
			transform.localPosition = new Vector3(20000, 20000, 0);
		}
	}

	void UpdateQuestInfo() {
		questContainer.SetActive (true);
		result.gameObject.SetActive (true);
		refreshBtn.isEnabled = true;
		postBtn.gameObject.SetActive (true);
		countdownLabel.gameObject.SetActive (false);
		giveUpBtn.transform.GetChild(0).gameObject.GetComponent<UILabel>().text = KConfig.Txt("ui_guild_91");

		// The give-up button is placed as the horizontal mirror of the post button.
		giveUpBtn.transform.localPosition = new Vector3 (-postBtn.transform.localPosition.x, postBtn.transform.localPosition.y, 0);

		bool btnEnabled = true;
		// Progress tasks (1, 2, 3, 5 and 8) enable the button only when guildTaskProgress equals
		// count exactly. Item tasks (4, 6 and 7) enable it when the owned itemCount is at least
		// count, or disable it when the item is not owned. Any other type leaves the condition
		// text as it was and btnEnabled true.
		switch (KPlayer.Instance().guildTaskType) {
		case 1: {
			int count = KPersist.AsInt(KPlayer.Instance().guildTaskCondition["count"]);
			condition.text = string.Format(KConfig.Txt("ui_guild_92"), count);
			result.text = KPlayer.Instance().guildTaskProgress.ToString() + "/" + count.ToString();
			btnEnabled = KPlayer.Instance().guildTaskProgress == count;
			postBtn.transform.GetChild(0).GetComponent<UILabel>().text = KConfig.Txt("ui_guild_93");
		}
			break;
		case 2: {
			int count = KPersist.AsInt(KPlayer.Instance().guildTaskCondition["count"]);
			condition.text = string.Format(KConfig.Txt("ui_guild_94"), count);
			result.text = KPlayer.Instance().guildTaskProgress.ToString() + "/" + count.ToString();
			btnEnabled = KPlayer.Instance().guildTaskProgress == count;
			postBtn.transform.GetChild(0).GetComponent<UILabel>().text = KConfig.Txt("ui_guild_93");
		}
			break;
		case 3: {
			int questId = KPersist.AsInt(KPlayer.Instance().guildTaskCondition["id"]);
			int count = KPersist.AsInt(KPlayer.Instance().guildTaskCondition["count"]);
			condition.text = string.Format(KConfig.Txt("ui_guild_95"), KQuestMap.quests[questId].Name(), count);
			result.text = KPlayer.Instance().guildTaskProgress.ToString() + "/" + count.ToString();
			btnEnabled = KPlayer.Instance().guildTaskProgress == count;
			postBtn.transform.GetChild(0).GetComponent<UILabel>().text = KConfig.Txt("ui_guild_93");
		}
			break;
		case 4: {
			int itemId = KPersist.AsInt(KPlayer.Instance().guildTaskCondition["id"]);
			int count = KPersist.AsInt(KPlayer.Instance().guildTaskCondition["count"]);
			// The owned amount is cached in guildQuestCurrCount for the condition text; every
			// successful server response below resets it to 0.
			KPlayer.Instance().guildQuestCurrCount = KPlayer.Instance().items.ContainsKey(itemId)?KPlayer.Instance().items[itemId].itemCount:0;
			condition.text = string.Format(KConfig.Txt("ui_guild_96"), count, KItem.BuildItem(itemId, null, 0).itemName, KPlayer.Instance().guildQuestCurrCount);
			result.text = KConfig.Txt("ui_guild_97");
			postBtn.transform.GetChild(0).GetComponent<UILabel>().text = KConfig.Txt("ui_guild_98");
			btnEnabled = KPlayer.Instance().items.ContainsKey (itemId) ? KPlayer.Instance().items [itemId].itemCount >= count : false;
		}
			break;
		case 5: {
			int count = KPersist.AsInt(KPlayer.Instance().guildTaskCondition["count"]);
			condition.text = string.Format(KConfig.Txt("ui_guild_99"), count);
			result.text = KPlayer.Instance().guildTaskProgress.ToString() + "/" + count.ToString();
			btnEnabled = KPlayer.Instance().guildTaskProgress == count;
			postBtn.transform.GetChild(0).GetComponent<UILabel>().text = KConfig.Txt("ui_guild_93");
		}
			break;
		case 6: {
			int count = KPersist.AsInt(KPlayer.Instance().guildTaskCondition["count"]);
			int itemId = KPersist.AsInt(KPlayer.Instance().guildTaskCondition["id"]);
			KPlayer.Instance().guildQuestCurrCount = KPlayer.Instance().items.ContainsKey(itemId)?KPlayer.Instance().items[itemId].itemCount:0;
			condition.text = string.Format(KConfig.Txt("ui_guild_96"), count, KItem.BuildItem(itemId, null, 0).itemName, KPlayer.Instance().guildQuestCurrCount);
			result.text = KConfig.Txt("ui_guild_97");
			btnEnabled = KPlayer.Instance().items.ContainsKey(itemId) ? KPlayer.Instance().items[itemId].itemCount >= count : false;
			postBtn.transform.GetChild(0).GetComponent<UILabel>().text = KConfig.Txt("ui_guild_98");
		}
			break;
		case 7: {
			int count = KPersist.AsInt(KPlayer.Instance().guildTaskCondition["count"]);
			int itemId = KPersist.AsInt(KPlayer.Instance().guildTaskCondition["id"]);
			KPlayer.Instance().guildQuestCurrCount = KPlayer.Instance().items.ContainsKey(itemId)?KPlayer.Instance().items[itemId].itemCount:0;
			condition.text = string.Format(KConfig.Txt("ui_guild_96"), count, KItem.BuildItem(itemId, null, 0).itemName, KPlayer.Instance().guildQuestCurrCount);
			result.text = KConfig.Txt("ui_guild_97");
			btnEnabled = KPlayer.Instance().items.ContainsKey(itemId) ? KPlayer.Instance().items[itemId].itemCount >= count : false;
			postBtn.transform.GetChild(0).GetComponent<UILabel>().text = KConfig.Txt("ui_guild_98");
		}
			break;
		case 8: {
			int count = KPersist.AsInt(KPlayer.Instance().guildTaskCondition["count"]);
			condition.text = string.Format(KConfig.Txt("ui_guild_100"), count);
			result.text = KPlayer.Instance().guildTaskProgress.ToString() + "/" + count.ToString();
			btnEnabled = KPlayer.Instance().guildTaskProgress == KPersist.AsInt(KPlayer.Instance().guildTaskCondition["count"]);
			postBtn.transform.GetChild(0).GetComponent<UILabel>().text = KConfig.Txt("ui_guild_93");
		}
			break;
		}

		// Without a guildGold reward, the honor label moves into the reward label's position;
		// reward.text is not rewritten in that case.
		if (KPersist.ContainsKey (KPlayer.Instance().guildTaskCondition, "guildGold")) {
			reward.text = KConfig.Txt("ui_guild_22")+ " " + KPlayer.Instance().guildTaskCondition ["guildGold"].ToString ();
		} else {
			rewardHonor.transform.localPosition = reward.transform.localPosition;
		}
		if (KPersist.ContainsKey (KPlayer.Instance().guildTaskCondition, "honor")) {
			rewardHonor.text = KPlayer.Instance().guildTaskCondition ["honor"].ToString ();
		} else {
			rewardHonor.gameObject.SetActive (false);
		}
		// The post button's caption tells the two task kinds apart: ui_guild_93 marks progress
		// tasks. For those, status 1 swaps the post button for the reward sprite; otherwise the
		// button stays enabled whatever btnEnabled says, because Finish then only navigates. Item
		// tasks use btnEnabled.
		if (postBtn.transform.GetChild (0).GetComponent<UILabel> ().text == KConfig.Txt("ui_guild_93")) {
			if (KPlayer.Instance().guildTaskStatus == 1) {
				rewardSp.gameObject.SetActive (true);
				postBtn.gameObject.SetActive (false);
			} else {
				rewardSp.gameObject.SetActive (false);
				postBtn.gameObject.SetActive (true);
				postBtn.isEnabled = true;
			}
		} else {
			rewardSp.gameObject.SetActive (false);
			postBtn.isEnabled = btnEnabled;
		}
		// While the reward sprite shows, give-up is hidden and refresh is disabled.
		giveUpBtn.gameObject.SetActive (!rewardSp.gameObject.activeSelf);
		refreshBtn.isEnabled = !rewardSp.gameObject.activeSelf;

		// The quest view prices a refresh in gold; ShowFreeze switches the same cost widgets to
		// the soul price.
		costSp.spriteName = "UI_Gold coin";
		costLabel.text = KGuild.RefreshTaskGold ().ToString ();
	}

	void ShowFreeze() {
		postBtn.gameObject.SetActive (false);
		rewardSp.gameObject.SetActive (false);
		questContainer.SetActive (false);
		countdownLabel.gameObject.SetActive (true);
		giveUpBtn.gameObject.SetActive (true);

		costSp.spriteName = "UI_Horcrux";
		costLabel.text = KGuild.RefreshTaskSoul ().ToString();
		refreshBtn.isEnabled = true;

		freezeCountDown = true;
		giveUpBtn.gameObject.SetActive (false);
	}

	void FixedUpdate() {
		if (freezeCountDown) {
			// Remaining cooldown in seconds, clamped at 0 and shown as hh:mm:ss; for example, 700
			// seconds formats as 00:11:40.
			long left = Math.Max (KPlayer.Instance().guildTaskStartTime + 1200 - KUtil.NowServerTimestamp (), 0);
			countdownLabel.text = KConfig.Txt("ui_guild_101") + string.Format (" {0:D2}:{1:D2}:{2:D2}", left / 3600, left % 3600 / 60, left % 60);
			if (left == 0) {
				// Clearing the flag together with starting the request makes the zero-time fetch
				// happen only once.
				StartCoroutine (GetTask(0));
				freezeCountDown = false;
			}
		}
	}

	/// <summary>
	/// In the freeze state the confirm dialog spends souls through ConfirmCancel; otherwise it
	/// spends gold through RefreshConfirm. These callbacks are passed by name as strings, so
	/// renaming either method means updating these strings.
	/// </summary>
	public void RefreshClicked() {
		if (freezeCountDown) {
			KPopupMessage.Create (KConfig.Txt("ui_hero_18"), string.Format(KConfig.Txt("ui_guild_102"), KGuild.RefreshTaskSoul ()), true, this, "ConfirmCancel", null);
		} else {
			KPopupMessage.Create (KConfig.Txt("ui_hero_18"), string.Format(KConfig.Txt("ui_guild_103"), KGuild.RefreshTaskGold ()), true, this, "RefreshConfirm", null);
		}
	}

	void RefreshConfirm() {
		// With too little gold, the buy-gold screen opens and no request is sent.
		if (KPlayer.Instance().gold < KGuild.RefreshTaskGold ()) {
			KMainUI.OpenBuyGold ();
			return;
		}
		StartCoroutine (GetTask(1));
	}

	/// <summary>
	/// The type values used here are 0 to fetch after the cooldown, 1 for a gold refresh and 2 for
	/// a soul-paid skip of the cooldown. On code 200, gold, soul and the guild player data are
	/// taken from the response and the quest view is redrawn. Any other code changes nothing except
	/// restoring a popup that was parked off-screen.
	/// </summary>
	IEnumerator GetTask(int type) {
		Hashtable hashtable = new Hashtable ();
		hashtable ["type"] = type;
		KConnectorApi api = new KConnectorApi ();
		yield return api.Request ("logic.guildHandler.getTask", hashtable);
		KResponse<JsonData> rs = api.LastResponse();
		if (rs.code == 200) {
			KPlayer.Instance().guildQuestCurrCount = 0;
			KPlayer.Instance().gold = KPersist.AsLong(rs.data["gold"]);
			KPlayer.Instance().soul = KPersist.AsInt(rs.data["soul"]);
			KGuild.UpdatePlayerInfo(rs.data["guildPlayer"]);

			freezeCountDown = false;
			UpdateQuestInfo ();

			if (!apiEnd) {
				apiEnd = true;
				transform.localPosition = Vector3.zero;
			}
		} else if (!apiEnd) {
			apiEnd = true;
			transform.localPosition = Vector3.zero;
		}
	}

	public void CancelClicked() {
		StartCoroutine (GiveUp ());
	}

	/// <summary>
	/// Pays souls to end the cooldown with request type 2; with too few souls, a purchase prompt
	/// routed to KMainUI is shown instead.
	/// </summary>
	void ConfirmCancel() {
		if (KPlayer.Instance().soul < KGuild.RefreshTaskSoul ()) {
			KPopupMessage.Create (KConfig.Txt("ui_hero_18"), KConfig.Txt("ui_player_5"), true, KMainUI.Instance (), "OpenPurchase", null);
			return;
		}
		StartCoroutine (GetTask (2));
	}

	/// <summary>
	/// A progress task (caption ui_guild_93) closes the popup and opens the screen where the task
	/// is done; item tasks carry the ui_guild_98 caption, so they take the else branch and are
	/// submitted through FinishTask.
	/// </summary>
	public void Finish() {
		if (postBtn.transform.GetChild (0).GetComponent<UILabel> ().text == KConfig.Txt("ui_guild_93")) {
			Close ();
			switch (KPlayer.Instance().guildTaskType) {
			case 1:
			case 2:
				KPVPTools.OpenPagePVP();
				break;
			case 3:
				KMainUI.OpenQuest (KPersist.AsInt( KPlayer.Instance().guildTaskCondition ["id"] ) );
				break;
			case 5:
				KMainUI.OpenRaid(true, KRaidBoss.RaidType.None);
				break;
			case 8:
				KMainUI.OpenRaid(true, KRaidBoss.RaidType.Union);
				break;
			}
		} else {
			StartCoroutine(FinishTask ());
		}
	}

	/// <summary>
	/// On success, the task fields are cleared and the start time is set to the server's
	/// lastFinishTaskTime, which starts the 1200-second cooldown that the freeze view counts down.
	/// </summary>
	IEnumerator GiveUp() {
		KConnectorApi api = new KConnectorApi ();
		yield return api.Request ("logic.guildHandler.cancelTask", null);
		KResponse<JsonData> rs = api.LastResponse();
		if (rs.code == 200) {
			KPlayer.Instance().guildQuestCurrCount = 0;
			KPlayer.Instance().guildTaskStartTime = KPersist.AsInt( rs.data ["lastFinishTaskTime"] );
			KPlayer.Instance().guildTaskType = 0;
			KPlayer.Instance().guildTaskStatus = 0;
			KPlayer.Instance().guildTaskCondition = null;
			KPlayer.Instance().guildTaskProgress = 0;
			KPlayer.Instance().guildTaskStatus = 0;
			ShowFreeze ();
		}
	}

	IEnumerator FinishTask() {
		KConnectorApi api = new KConnectorApi ();
		yield return api.Request ("logic.guildHandler.finishTask", null);
		KResponse<JsonData> rs = api.LastResponse();
		if (rs.code == 200) {
			KPlayer.Instance().guildQuestCurrCount = 0;
			KPlayer.Instance().honorPoint = KPersist.AsInt(rs.data["honor"]);
			KPlayer.Instance().guild.gold = KPersist.AsInt( rs.data["guildGold"]);
			KPlayer.Instance().guildTaskStartTime = KPersist.AsInt( rs.data ["lastFinishTaskTime"]);
			KPlayer.Instance().guildTaskType = 0;
			KPlayer.Instance().guildTaskStatus = 0;
			// The condition is kept before it is nulled so the reward preview can still show it.
			JsonData taskParams = KPlayer.Instance().guildTaskCondition;
			KPlayer.Instance().guildTaskCondition = null;
			KPlayer.Instance().guildTaskProgress = 0;
			KPlayer.Instance().guildTaskStatus = 0;

			if(KPersist.ContainsKey(rs.data , "item")){
				// The item map has item ids as string keys and counts as values; each entry is
				// received as an item stamped with the current server time.
				foreach(System.Collections.DictionaryEntry de in (IOrderedDictionary)rs.data["item"]){
					int id = int.Parse(de.Key.ToString());
					DateTime date = KUtil.NowServerDateTime();
					KItem item = KItem.BuildItem(id, date.ToString(), KPersist.AsInt((JsonData)de.Value));
					KPlayer.Instance().ReceiveItem(item);
				}
			}

			// The preview is created under the UI root rather than this popup, and the freeze view
			// is shown behind it.
			KPopDailyRewardBox pop = NGUITools.AddChild (KMainUI.UIRoot ().gameObject, pfPopPreview).GetComponent<KPopDailyRewardBox> ();
			pop.InitWithGuildQuest(taskParams, null, null);
			pop.Open ();
			ShowFreeze ();
		}
	}

	public void ShowPreview() {
		StartCoroutine (FinishTask ());
	}

	public override void Close ()
	{
		base.Close ();

		// After closing, a guild page at the top of the navigator refreshes its index info so task
		// changes appear there.
		if (KUIPage.navigator.Peek () is KPageGuild) {
			(KUIPage.navigator.Peek () as KPageGuild).UpdateIndexInfo ();
		}
	}
}
