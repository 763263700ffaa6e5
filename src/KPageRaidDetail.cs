/*
 * Runs a raid boss detail page for one shared KRaid object. The page shows boss art, drop
 * previews, remaining health, a countdown, active buffs and the top contributors. For grouped
 * bosses it also shows a strip of stage boxes with left and right arrows. InitWithRaid stores the
 * raid and calls InitView, which lays out the fixed parts and then either runs RequireRaidInfos or
 * StatusChanged. RequireRaidInfos merges one multi-request server reply into the raid and redraws
 * every panel through the Update* helpers. Join, cheer, mop-up, reward and summon actions each
 * send their own request, write the reply into the same raid and KPlayer state, and redraw; Update
 * ticks the countdown each frame.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using LitJson;
using System;

public class KPageRaidDetail : KUIPage
{
	public UILabel nameLabel;
	public UILabel time;
	public UILabel percent;
	public UILabel finder;
	public UILabel noRankLabel;
	public UIProgressBar progress;

	public UIButton challengeButton;
	public UIButton rewardButton;
	public UIButton showDropButton;
	public UIButton summonButton;

	public GameObject dropContainer;
	public GameObject rankContainer;

	public GameObject pfItemIcon;
	public GameObject pfRankItem;
	public GameObject pfPopRank;
	public GameObject pfPopRewardPreview;
	public GameObject pfPopReward;
	public GameObject pfShowCheer;
	public GameObject pfCheerResult;
	public GameObject pfPopInviteFriend;
	public GameObject pfPopRaidInvite;

	public UITexture Bg;

    public UIButton showBonusBtn;

	public GameObject winSp;
	public GameObject loseSp;

	public UIButton cheerBtn;

	public UISprite buffIcon;

	public UIButton mopBtn;
	public GameObject pfPopupWin;
	public GameObject itemEffect;
	public UILabel mopItemCount;

	/// <summary>
	/// Mirrors !raid.NeedUpdate after InitView, and Update also sets it when the timer runs out.
	/// While it is true, Update stops ticking and the summon button stays hidden.
	/// </summary>
	private bool isOver;
	/// <summary>
	/// When false, RequireRaidInfos opens the page after its redraw. Init sets it to true.
	/// </summary>
	private bool popEnd;

	/// <summary>
	/// Level-up data that UpdateRaidAfterMop stores during a mop-up. MopResultClosed reads it to
	/// show the level-up popup once, then clears the flag.
	/// </summary>
	private bool playerLvUpPop;
	private int lvBefore;
	private int maxStaminaBefore;

	/// <summary>
	/// The raid on display. Arrow navigation, SearchFinished and GetNewSagaIdAndUpdate replace it
	/// with another stage of the same group and then call InitView to rebuild the page.
	/// </summary>
	public KRaid raid;

	public GameObject leftArrow;
	public GameObject rightArrow;
	public UILabel leftTipLabel;
	public UILabel rightTipLabel;
	public UILabel groupIndex;

	public UILabel myRank;
	public UILabel totalRank;
	public UILabel myDamage;

	public UISprite calculatingSp;

	public UIScrollView boxContainer;
	public GameObject pfBoxNode;

	/// <summary>
	/// The first three children of buffIcon, filled by Update in this order: attack bonus, defence
	/// bonus, remaining time. They shift left when a bonus is absent.
	/// </summary>
	private UILabel[] buffLabels;

	public GameObject boxBg;

	public UIButton chatButton;
    /// <summary>
    /// Puts the stage-box panel one depth above this page's panel so the boxes draw over the page.
    /// </summary>
    public override void Init()
	{
		popEnd = true;
		showHeaderBar = false;
		boxContainer.GetComponent<UIPanel>().depth = this.GetComponent<UIPanel>().depth + 1;
		base.Init();
	}

	/// <summary>
	/// Sets up the page for a raid and optionally opens it at once. The page is placed at y = 2000
	/// first.
	/// </summary>
	public void InitWithRaid(KRaid raid, bool showImmediately = false)
	{
		this.gameObject.transform.localPosition = new Vector3(0f, 2000, 0f);
		buffIcon.gameObject.SetActive(false);
		// Relies on buffIcon having at least three children, each carrying a UILabel, in this
		// order.
		buffLabels = new UILabel[]{
			buffIcon.transform.GetChild(0).GetComponent<UILabel>(),
			buffIcon.transform.GetChild(1).GetComponent<UILabel>(),
			buffIcon.transform.GetChild(2).GetComponent<UILabel>()};
		this.raid = raid;
		// Grouped bosses lift the buff icon to y = 63 and keep its x.
		if (raid.boss.groupCount > 0) {
			buffIcon.transform.localPosition = new Vector3(buffIcon.transform.localPosition.x, 63, 0);
		}
		InitView(true);
		if (showImmediately) {
			Open ();
		}
	}
    /// <summary>
    /// Rebuilds the page for the current raid. needRequest is forwarded to RequireRaidInfos, so
    /// false redraws from the stored data without a server call.
    /// </summary>
    public void InitView(bool needRequest)
	{
		// Union raids hide the summoner name and show the chat button. Other raids show "<text>
		// <summoner name>" and hide chat.
		if (raid.boss.type == KRaidBoss.RaidType.Union) {
			finder.gameObject.SetActive(false);
			chatButton.gameObject.SetActive(true);
		}else{
			finder.text = KConfig.Txt("ui_raid_22") + " " + raid.summonPlayerName;
			chatButton.gameObject.SetActive(false);
		}
		nameLabel.text = raid.boss.name;

		// The background is looked up by the last three digits of maprefid (for example 2015 %
		// 1000 = 15). If that fails it tries the texture bundle, then falls back to background 1.
		Bg.mainTexture = (Texture)Resources.Load (KAssetLoader.getPath(raid.boss.maprefid % 1000, KAssetType.RaidBoss), typeof(Texture)) as Texture2D;
		if (Bg.mainTexture == null) {
			Texture2D t = KAssetLoader.InitFromBundle (KAssetType.RaidTextureBundle, raid.boss.maprefid % 1000);
			if (t != null) {
				Bg.mainTexture = (Texture)t;
			} else {
				Bg.mainTexture = (Texture)Resources.Load (KAssetLoader.getPath(1, KAssetType.RaidBoss), typeof(Texture)) as Texture2D;
			}
		}

		// Old icons are deactivated before Destroy because Destroy only takes effect at the end of
		// the frame. Without this they would stay visible for that frame.
		for (int i = 0; i < dropContainer.transform.childCount; i++)
		{
			Transform tr = dropContainer.transform.GetChild (i);
			tr.gameObject.SetActive (false);
			GameObject.Destroy (tr.gameObject);
		}

		// Shows at most three drop previews at 0.8 scale, 100 units apart from x = -123, so at
		// -123, -23 and 77.
		int count = Math.Min (3, raid.boss.dropOverview.Count);
		for (int i = 0; i < count; i++) 
		{
			KUIItemRect box = NGUITools.AddChild (dropContainer, pfItemIcon).GetComponent<KUIItemRect>();

			KItem item = KItem.BuildItem (raid.boss.dropOverview [i], null, 0);
			box.InitWithItem(item, false, false, true);
			box.gameObject.transform.localPosition = new Vector3 (-123 + 100 * i, -21, 0);
			box.gameObject.transform.localScale = new Vector3 (0.8f, 0.8f, 0);
			box.ShowClickSp (false);
			
		}

		UpdateArrow ();
		
		if (!raid.NeedUpdate)
		{
			isOver = true;
		}
		else
		{
			isOver = false;

		}
		// The summon button shows only to the summoner, and only while the raid is still updating
		// and is neither Shutdowned nor Calculating.
		summonButton.gameObject.SetActive (!isOver && raid.status != KRaid.RaidStat.Shutdowned && raid.status != KRaid.RaidStat.Calculating && raid.summonPlayerId == KPlayer.Instance().id);
		// Grouped, finished or still-running raids fetch info. Only an ungrouped raid that still
		// needs updates but whose TimeLeft is already negative skips the request and goes straight
		// to StatusChanged.
		if (raid.boss.groupCount > 0 || isOver || raid.TimeLeft >= 0) {
			StartCoroutine (RequireRaidInfos (needRequest: needRequest));
		} else {
			StatusChanged ();
		}
		
	}

	/// <summary>
	/// Shows the "label i/n" stage counter and the navigation arrows for grouped bosses, then the
	/// reward tips. Ungrouped bosses hide all of them.
	/// </summary>
	private void UpdateArrow(){
		if (raid.boss.groupCount > 0) {
			groupIndex.gameObject.SetActive(true);
			groupIndex.text = KConfig.Txt("ui_raid_65") + raid.boss.groupIndex.ToString() + "/" + raid.boss.groupCount.ToString();
			// Hides the left arrow on stage 1, because groupIndex counts from 1.
			leftArrow.SetActive (raid.boss.groupIndex != 1);
			bool showRight = true;
			// showRight ends true only when no later slot in raid.group holds a raid, and the
			// arrow uses its negation. If raid is not in its group, IndexOf gives -1 and the scan
			// starts at slot 0.
			for (int i = Array.IndexOf (raid.group, raid) + 1; i < raid.group.Length; i++) {
				if (raid.group [i] != null) {
					showRight = false;
					break;
				}
			}
			if (raid.status == KRaid.RaidStat.Open) {
				rightArrow.SetActive (!showRight);
			} else {
				// Once the stage has ended, a win on any stage but the last also shows the right
				// arrow. Example: stage 2 of 5 is over and won, so the arrow shows even if slot 2
				// is still empty.
				rightArrow.SetActive (!showRight || (raid.status != KRaid.RaidStat.Open && raid.win && raid.boss.groupIndex < raid.boss.groupCount));
			}

			UpdateTips();

		}else{
			groupIndex.gameObject.SetActive(false);
			leftArrow.SetActive (false);
			rightArrow.SetActive (false);
		}
	}

	/// <summary>
	/// Fetches member info, saga info (optional) and the top three contributors in one
	/// logic.sagaHandler.multi call, merges them into raid, redraws every panel, and then runs
	/// callback. The request is skipped when requesedtAllInfo is set or needRequest is false, but
	/// the redraw still happens. A non-200 reply ends the coroutine before the redraw and the
	/// callback.
	/// </summary>
	public IEnumerator RequireRaidInfos(System.Action callback = null, bool withInfoSaga = true, bool needRequest = true)
	{
		if (!raid.requesedtAllInfo && needRequest) {
			KConnectorApi api = new KConnectorApi ();
			Hashtable data = new Hashtable ();
			Hashtable infoMem = new Hashtable ();
			infoMem ["sagaId"] = raid.sagaId;
			data ["infoMember"] = infoMem;

			// UpdateRaidAfterMop passes false here because it has already written the saga fields
			// from the mop-up reply.
			if (withInfoSaga) {
				Hashtable infoSaga = new Hashtable ();
				infoSaga ["sagaId"] = raid.sagaId;
				data ["infoSaga"] = infoSaga;
			}

			Hashtable contribution = new Hashtable ();
			contribution ["sagaId"] = raid.sagaId;
			// Page 1 with size 3 matches the three rows that UpdateRank draws.
			contribution ["pageNo"] = 1;
			contribution ["pageSize"] = 3;
			data ["listContributionTop"] = contribution;
			yield return api.Request ("logic.sagaHandler.multi", data);
			var response = api.LastResponse ();
			if (response.code != 200) {
				yield break;
			}



			JsonData res = response.data;
			if (KPersist.ContainsKey (res, "infoSaga")) {
				raid.progress = KPersist.AsFloat (res ["infoSaga"] ["progress"]);
				raid.timeEnd = KPersist.AsInt (res ["infoSaga"] ["deadLine"]);
				raid.joinedCount = KPersist.AsInt (res ["infoSaga"] ["joinedCount"]);
				raid.summonFriendStatus = KPersist.AsInt (res ["infoSaga"] ["summonFriendStatus"]);
				raid.status = KPersist.AsInt (res ["infoSaga"] ["status"]);
				raid.win = KPersist.AsBool (res ["infoSaga"] ["win"]);
				// The magic fields are optional. When they are absent, the stored values are kept
				// and Update expires them by time.
				if (KPersist.ContainsKey (res ["infoSaga"], "attackMagic")) {
					raid.attackMagic = KPersist.AsInt (res ["infoSaga"] ["attackMagic"]);
					raid.atkMagicTime = KPersist.AsInt (res ["infoSaga"] ["atkMagicTime"]);
				}
				if (KPersist.ContainsKey (res ["infoSaga"], "defenceMagic")) {
					raid.defenceMagic = KPersist.AsInt (res ["infoSaga"] ["defenceMagic"]);
					raid.defMagicTime = KPersist.AsInt (res ["infoSaga"] ["defMagicTime"]);
				}
				if (KPersist.ContainsKey (res ["infoSaga"], "magicRecords") && res ["infoSaga"] ["magicRecords"].IsArray) {
					raid.magicRecords = res ["infoSaga"] ["magicRecords"];
				}
				if (KPersist.ContainsKey (res ["infoSaga"], "mopUpPrice")) {
					// The mop-up price is global in KConfig, not stored per raid. MopClicked and
					// MopUpWithBuy read it.
					KConfig.raidMopUpPrice = KPersist.AsInt (res ["infoSaga"] ["mopUpPrice"]);
				}
				if (KPersist.ContainsKey (res ["infoSaga"], "groupId") && res ["infoSaga"] ["groupId"] != null) {
					raid.groupId = KPersist.AsInt (res["infoSaga"]["groupId"]);
				}
				if (KPersist.ContainsKey (res ["infoSaga"], "boolGroupFinished") && res ["infoSaga"] ["boolGroupFinished"] != null) {
					raid.boolGroupFinished = KPersist.AsInt (res ["infoSaga"] ["boolGroupFinished"]);
				}

				raid.canStartMagic = KPersist.AsBool(res["infoSaga"]["canStartMagic"]);
			}

			// Damage, bonus and rank are applied only when the reply has rankInfo. Otherwise the
			// previous values, including the -1 markers, stay.
			if (KPersist.ContainsKey (res ["infoMember"], "rankInfo")) {
				if (KPersist.ContainsKey (res["infoMember"], "maxDamage")) {
					raid.maxDamage = KPersist.AsInt (res ["infoMember"] ["maxDamage"]);
				}
				if (KPersist.ContainsKey (res ["infoMember"], "totalDamage")) {
					raid.totalDamage = KPersist.AsInt (res ["infoMember"] ["totalDamage"]);
				}
				raid.isGetBonus = KPersist.AsInt (res ["infoMember"] ["isGetBonus"]) != 0;
				raid.bonusList = res ["infoMember"] ["bonusList"];

				raid.myRank = KPersist.AsInt (res ["infoMember"] ["rankInfo"] ["myRank"]);
				raid.totalRank = KPersist.AsInt (res ["infoMember"] ["rankInfo"] ["totalRank"]);
			}

			raid.contriRankData = res ["listContributionTop"] ["topList"];

			// Recomputes the previous and next reward counts that UpdateTips shows next to the
			// arrows.
			if (raid.boss.groupCount > 0) {
				KRaid.UpdateRewardCount (raid.group);
			}

			// The raid is marked as fully loaded only once it has ended by shutdown, or is Over
			// with its bonus claimed. Later calls then skip the server request.
			if (raid.status == KRaid.RaidStat.ShutdownEnd || (raid.status == KRaid.RaidStat.Over && raid.isGetBonus)) {
				raid.requesedtAllInfo = true;
			} 

			if (raid.boss.groupCount > 0) {
				// A grouped stage the player summoned or joined is added to KPlayer.raids by
				// sagaId if it is not already there. JoinClicked and GetNewSagaIdAndUpdate scan
				// that dictionary.
				if (raid.summonPlayerId == KPlayer.Instance().id || raid.joined) {
					if (!KPlayer.Instance().raids.ContainsKey(raid.sagaId)) {
						KPlayer.Instance().raids[raid.sagaId] = raid;
					}
				}
			}
		} else {
			// Waits one frame so the redraw below still runs when no request is sent.
			yield return null;
		}
		if (raid.boss.type == KRaidBoss.RaidType.Union) {
			summonButton.gameObject.SetActive (false);
		}
			// UpdateRaidStatus can call StatusChanged, and UpdateArrow runs last so it sees the
			// refreshed status and win values.
			UpdateRaidInfo ();
			UpdateMyInfo ();
			UpdateRank ();
			UpdateRaidStatus ();
			UpdateBoxes ();
			UpdateArrow ();


		KPlayer.Instance().UpdateRaidHintCount (raid.boss.type != KRaidBoss.RaidType.Union);
		if (!popEnd) {
			Open ();
		}

		if (callback != null) {
			callback ();
		}
	}

	/// <summary>
	/// raid.progress is used as a 0–100 value and its complement is shown. For progress 37.5 the
	/// label reads "62.50%" and the bar is 0.625.
	/// </summary>
	private void UpdateRaidInfo(){
		// Only hides the timer. UpdateRaidStatus shows it again while TimeLeft > 0.
		if (!raid.NeedUpdate) {
			time.gameObject.SetActive (false);
		}

		percent.text = string.Format ("{0:F2}%", 100 - raid.progress);
		progress.value = (100 - raid.progress) / 100;
	}

	private void UpdateMyInfo(){
		// A myRank of -1 means no rank. The text then replaces the rank and damage, and the
		// "/total" part is blanked.
		myRank.text = raid.myRank == -1 ? KConfig.Txt("ui_raid_14") : raid.myRank.ToString();
		totalRank.text = (raid.totalRank == -1 || raid.myRank == -1) ? "" : ("/" + raid.totalRank.ToString());
		myDamage.text = (raid.totalDamage == -1 || raid.myRank == -1) ? KConfig.Txt("ui_raid_14") : (raid.totalDamage.ToString());
		// Places totalRank right after myRank with a 2-unit gap. Example: myRank at x = 10 with
		// width 30 puts totalRank at 42.
		totalRank.transform.localPosition = new Vector3 (myRank.transform.localPosition.x + myRank.width + 2, 0, 0);
	}

	private void UpdateRank()
	{
		// Deactivates and destroys the old rows. DetachChildren then empties the container at
		// once, because Destroy is deferred.
		for(int i = 0; i < rankContainer.transform.childCount; i++)
		{
			GameObject g = rankContainer.transform.GetChild(i).gameObject;
			g.SetActive(false);
			GameObject.Destroy(g);
			
		}
		rankContainer.transform.DetachChildren();
		
		if (raid.contriRankData == null || !raid.contriRankData.IsArray || raid.contriRankData.Count == 0)
		{
			noRankLabel.gameObject.SetActive(true);
		}
		else
		{
			noRankLabel.gameObject.SetActive(false);
			int count = Math.Min(3, raid.contriRankData.Count);
			string action = "contribution";
			// Row 0's contribution is the scale passed to every row. Rows are placed 80 apart from
			// y = 90, so at 90, 10 and -70.
			int maxContri = KPersist.AsInt(raid.contriRankData[0][action]);
			for(int i = 0; i < count; i++)
			{
				KRaidRankItem item = NGUITools.AddChild(rankContainer, pfRankItem).GetComponent<KRaidRankItem>();
				item.InitWithJsonData(raid.contriRankData[i], maxContri, action);
				item.gameObject.transform.localPosition = new Vector3(3, 90 - 80 * i, 0);
            
			}
		}
	}

	/// <summary>
	/// Fetches up to 100 contributors, redraws the three summary rows from that list, and opens the
	/// full ranking popup with the same data. raid.contriRankData keeps the longer list until the
	/// next RequireRaidInfos.
	/// </summary>
	private IEnumerator ListTop()
	{
        var api = new KConnectorApi();
        var data = new Hashtable();
        var apiRoute = "logic.sagaHandler.listContributionTop";

        data ["sagaId"] = raid.sagaId;
        data ["pageNo"] = 1;
        data ["pageSize"] = 100;
        yield return api.Request(apiRoute, data);
        var response = api.LastResponse();
        if (response.code != 200)
        {
			yield break;
        }

		raid.contriRankData = response.data["topList"];
		UpdateRank();

		KPopRaidRank rank = NGUITools.AddChild (this.gameObject, pfPopRank).GetComponent<KPopRaidRank>();
		rank.Open ();
		rank.InitWithData (raid.contriRankData, raid.sagaId);
	}

	void Update()
	{
		// Ticks only while the raid is live: set, not Shutdowned and not isOver. Otherwise the
		// buff icon is hidden.
		if(raid != null && raid.status != KRaid.RaidStat.Shutdowned && !isOver)
		{
			int leave = raid.TimeLeft;
			// Runs once when TimeLeft goes negative. isOver stops further ticks, challenge is
			// disabled, info is re-requested, and the timer shows 00:00:00.
			if(leave < 0)
			{
				isOver = true;
				this.challengeButton.isEnabled = false;
				StartCoroutine(RequireRaidInfos());
				leave = 0;
			}
			// Formats seconds as hh:mm:ss. Example: 3725 becomes 01:02:05.
			time.text = string.Format("{0:D2}:{1:D2}:{2:D2}", (leave /3600), leave % 3600 / 60, leave % 60);
			bool hasMagic = false;
			// atkMagicTime is the only end time checked, for both the attack and the defence buff.
			int magicLeave = raid.atkMagicTime - KUtil.NowServerTimestamp ();
			if (magicLeave > 0) {
				// labelCount packs the present bonuses first and puts the time after them. With
				// only a defence bonus, label 0 holds defence and label 1 holds the time.
				int labelCount = 0;
				if (raid.attackMagic > 0) {
					buffLabels [labelCount++].text = String.Format ("{0} +{1}% ", KConfig.Txt ("ui_raid_38"), raid.attackMagic);
					hasMagic = true;
				}
				if (raid.defenceMagic > 0) {
					buffLabels [labelCount++].text = String.Format ("{0} +{1}% ", KConfig.Txt ("ui_raid_39"), raid.defenceMagic);
					hasMagic = true;
				}
				buffLabels [labelCount].text = String.Format ("{0:D2}:{1:D2}:{2:D2}", (magicLeave / 3600), magicLeave % 3600 / 60, magicLeave % 60);
			} else {
				// Once the buff time has passed, all four magic fields are zeroed so the icon
				// stays hidden until a server reply sets them again.
				raid.attackMagic = raid.defenceMagic = 0;
				raid.atkMagicTime = raid.defMagicTime = 0;
			}
			buffIcon.gameObject.SetActive (hasMagic);
		} else {
			buffIcon.gameObject.SetActive (false);
		}
	}

	/// <summary>
	/// Sets the action buttons and the win/lose badges. One branch covers a running timer; the
	/// other covers an ended raid, split by status.
	/// </summary>
	private void UpdateRaidStatus()
	{
		showBonusBtn.gameObject.SetActive (false);
		calculatingSp.gameObject.SetActive(false);
		if (raid.TimeLeft > 0) {
			// StatusChanged runs first, so the settings below override the time and challenge
			// visibility it may set.
			StatusChanged ();
			
			time.gameObject.SetActive (true);
			challengeButton.gameObject.SetActive (true);
			challengeButton.isEnabled = true;
			rewardButton.gameObject.SetActive(false);
			winSp.SetActive (false);
			loseSp.SetActive (false);

			mopBtn.gameObject.SetActive(raid.boss.canMop);
			// Shows "×0" when the player has no mop-up item.
			mopItemCount.text = "×" + (KPlayer.Instance().MopUpItem() == null ? 0 : KPlayer.Instance().MopUpItem().itemCount);

			// The cheer button is for union raids or raids summoned by someone else. It is enabled
			// only when the server allows magic and atkMagicTime differs from timeEnd.
			if (raid.boss.type == KRaidBoss.RaidType.Union || raid.summonPlayerId != KPlayer.Instance().id) {
				cheerBtn.gameObject.SetActive (true);
				if (raid.canStartMagic && raid.atkMagicTime != raid.timeEnd) {
					cheerBtn.isEnabled = true;
				} else {
					cheerBtn.isEnabled = false;
				}
			} else {
				cheerBtn.gameObject.SetActive (false);
			} 

		} else {
			cheerBtn.gameObject.SetActive (false);
			challengeButton.gameObject.SetActive (false);
			summonButton.gameObject.SetActive (false);
			mopBtn.gameObject.SetActive (false);

			if (raid.status == KRaid.RaidStat.Over) {
				// A joiner with an unclaimed, non-empty bonus list gets the claim button. A joiner
				// who has claimed gets the show-bonus button instead.
				if (raid.joined && !raid.isGetBonus) {
					rewardButton.gameObject.SetActive (raid.bonusList.Keys.Count != 0);
				} else {
					rewardButton.gameObject.SetActive (false);
					showBonusBtn.gameObject.SetActive (raid.joined);
				}

				winSp.SetActive (raid.win);
				loseSp.SetActive (!raid.win);
			} else if (raid.status == KRaid.RaidStat.ShutdownEnd) {
				
				winSp.SetActive (false);
				loseSp.SetActive (true);
				rewardButton.gameObject.SetActive (false);
			} else {
				// Any other ended status, such as Shutdowned or Calculating, is handled by
				// StatusChanged.
				StatusChanged ();
			}
		}
	}

	/// <summary>
	/// Joining and mop-up need at least 5 stamina. Below that, the add-stamina UI opens and the
	/// action is cancelled.
	/// </summary>
	private bool CheckStaminaEnough()
	{
		if (KPlayer.Instance().curStamina() < 5) {
			KMainUI.OpenAddStamina ();
			return false;
		}
		return true;
	}

	public void JoinClicked(){
		if (!CheckStaminaEnough ()) {
			return;
		}
		// A totalDamage other than -1 is treated as already joined, so the player goes straight to
		// the formation with no join request.
		if (raid.totalDamage != -1) {
			OpenFormation ();
		} else {

			bool inOtherChallenge = false;
			foreach (var kvp in KPlayer.Instance().raids) {
				// For grouped bosses, joining is blocked if another open grouped raid from the
				// same opEvent has any joined stage. For union raids, any loaded stage in that
				// group counts.
				if (raid.boss.groupCount > 0) {
					if (kvp.Value != raid && kvp.Value.boss.groupCount > 0 && kvp.Value.boss.opEvent == raid.boss.opEvent && kvp.Value.status == KRaid.RaidStat.Open) {
						foreach (KRaid r in kvp.Value.group) {
							if (r != null) {
								if (raid.boss.type == KRaidBoss.RaidType.Union || r.joined) {
									inOtherChallenge = true;
									break;
								}
							}
						}
						if (inOtherChallenge) {
							break;
						}
					}
				} else {
					// For ungrouped bosses, joining is blocked by any other raid of the same boss
					// whose CanSummon is false.
					if (kvp.Value != raid && kvp.Value.boss == raid.boss && !kvp.Value.CanSummon) {
						inOtherChallenge = true;
						break;
					}
				}
			}
			if (inOtherChallenge) {
				KPopupMessage.Create (KConfig.Txt ("ui_hero_18"), KConfig.Txt ("ui_raid_15"));
				return;
			}

			if (raid.boss.groupCount > 0) {
				if (raid.boss.type != KRaidBoss.RaidType.Union) {
					bool needConfirm = true;
					foreach (KRaid r in raid.group) {
						if (r != null && r.joined) {
							needConfirm = false;
							break;
						}
					}
					if (needConfirm) {
						// Asks for confirmation in a non-union group where no stage is joined yet.
						// The popup calls ConfirmJoin by name, so that method name must stay.
						KPopupMessage.Create (KConfig.Txt ("ui_hero_18"), KConfig.Txt ("ui_raid_67"), true, this, "ConfirmJoin");
					} else {
						ConfirmJoin ();
					}
				} else {
					ConfirmJoin ();
				}
			} else {
				ConfirmJoin ();
			}
		}
	}

	private void ConfirmJoin(){
        StartCoroutine(RequestJoin());
	}

	private IEnumerator RequestJoin()
	{
		KConnectorApi api = new KConnectorApi ();
        var data = new Hashtable ();
        data ["sagaId"] = raid.sagaId;
        yield return api.Request("logic.sagaHandler.join", data);
        var response = api.LastResponse();
		// A 16006 reply triggers a full info reload instead of the join.
		if (response.code == 16006) {
			StartCoroutine (RequireRaidInfos ());
			yield break;
		}
        if (response.code != 200)
        {
			yield break;
        }
		raid.maxDamage = KPersist.AsInt(response.data ["maxDamage"]);
		raid.totalDamage = KPersist.AsInt (response.data ["totalDamage"]);
		raid.isGetBonus = KPersist.AsBool (response.data ["isGetBonus"]);
		raid.bonusList = response.data ["bonusList"];
		// Stores the reply's server time as the join record time. joined is set only after all
		// fields are written.
		raid.recordTime = response.serverTime;

		raid.joined = true;
		OpenFormation ();
	}

	private void OpenFormation()
	{
		// KPageFormation reads these static fields when it opens, so they must be set before
		// OpenFormation. requireRaidInfo lets that page refresh this one with a callback.
		// Formation slot 100 is the same one MopUp looks up.
		KPageFormation.battleType = KPageFormation.BattleType.raid;
		KPageFormation.sagaId = raid.sagaId;
		KPageFormation.requireRaidInfo = a => RequireRaidInfos(a);
		KMainUI.OpenFormation(100);
	}

	public void ListRankClicked()
	{
		StartCoroutine (ListTop ());
	}

	public void RewardDetailClicked()
	{
		KPopRaidDropPreview pop = NGUITools.AddChild (this.gameObject, pfPopRewardPreview).GetComponent<KPopRaidDropPreview> ();
		pop.Open ();
		pop.InitWithJson (raid.boss.Rewards, raid.bossId);
	}

	public void RewardButtonClicked()
	{
		KPopRaidReward pop = NGUITools.AddChild (this.gameObject, pfPopReward).GetComponent<KPopRaidReward> ();
		pop.Open ();
		// OnRewardSuccess runs after a successful claim so this page reflects it.
		pop.InitWithJson (raid.bonusList, raid.sagaId, OnRewardSuccess);
	}

	public void OnRewardSuccess()
	{
		// After claiming, the claim button becomes the show-bonus button, and the boxes redraw to
		// drop the claim mark.
		rewardButton.gameObject.SetActive (false);
		showBonusBtn.gameObject.SetActive (true);
		UpdateBoxes ();
	}

	private void CheckIsLastAndUpdate(){
		// Moves on only when this stage is the last loaded member of its group and is not the
		// final stage.
		if(raid.IsLastInGroup () && raid.boss.groupIndex != raid.boss.groupCount){
			//request to update
			GetNewSagaIdAndUpdate();
		}
	}

	/// <summary>
	/// Handles Shutdowned and Calculating. It shows the calculating sprite and hides the timer and
	/// result badges. A grouped raid that was won advances to the next stage. An ungrouped raid
	/// hides its actions and, if no popup is open, shows a message whose button calls BackToList by
	/// name.
	/// </summary>
	public void StatusChanged(){
		if (raid.status == KRaid.RaidStat.Shutdowned || raid.status == KRaid.RaidStat.Calculating) {
			calculatingSp.gameObject.SetActive (true);
			time.gameObject.SetActive (false);
			winSp.SetActive (false);
			loseSp.SetActive (false);
			rewardButton.gameObject.SetActive (false);
			if (raid.boss.groupCount > 0) {
				if (raid.win) {
					CheckIsLastAndUpdate();
				}
			} else {
				rewardButton.gameObject.SetActive (false);
				summonButton.gameObject.SetActive (false);
				challengeButton.gameObject.SetActive (false);
				if (KUIPopup.popupStack.Count == 0) {
					KPopupMessage.Create (KConfig.Txt ("ui_hero_18"), KConfig.Txt ("ui_raid_16"), false, this, "BackToList");
				}
			}
		}
	}

	public void GetNewSagaIdAndUpdate()
	{
		// Does nothing while a KPopBattleWin is the top popup.
		if (KUIPopup.popupStack.Count > 0 && KUIPopup.popupStack.Peek() is KPopBattleWin) {
			return;
		}
		KUIPage[] navigator = KUIPage.navigator.ToArray();
		for (int i = 0; i < navigator.Length; i++) {
			// Uses the first KPageRaid in the navigator and runs its list refresh on KMainUI
			// rather than on this page.
			if (navigator[i] != null && navigator[i] is KPageRaid)
			{
				//request to update boss list
				KMainUI.Instance ().StartCoroutine ((navigator [i] as KPageRaid).RequireUpdateList(()=>{
					// After the list refresh, the raids are regrouped if this stage is still the
					// last loaded one. The page then switches to a raid in KPlayer.raids with the
					// same groupId and a higher groupIndex; if several match, dictionary order
					// decides which.
					if(raid.boss.groupIndex != raid.boss.groupCount && raid.IsLastInGroup()){
						KRaid.GroupRaids();
					}
					foreach(var kvp in KPlayer.Instance().raids){
						if(kvp.Value.groupId == raid.groupId && kvp.Value.boss.groupIndex > raid.boss.groupIndex){
							raid = kvp.Value;
							InitView(true);
							break;
						}
					}
				}));
				break;
			}
		}
	}

	/// <summary>
	/// Callback for SearchCurActSagaId. data is the found saga id, and type is 1 from LeftClicked
	/// or 0 from RightClicked.
	/// </summary>
	private void SearchFinished(JsonData data, int type)
	{
		int id = KPersist.AsInt (data);
		if (KPlayer.Instance().raids.ContainsKey (id)) {
			//update data
			raid = KPlayer.Instance().raids [id];
		}else{
			KRaid mRaid = new KRaid ();
			mRaid.summonPlayerId = raid.summonPlayerId;
			mRaid.summonPlayerName = raid.summonPlayerName;
			mRaid.guildId = raid.guildId;
			mRaid.sagaId = id;
			mRaid.group = raid.group;
			mRaid.groupId = raid.groupId;
			if (type == 1) {
				// BossAtGroupIndex takes a 0-based slot while groupIndex counts from 1. From stage
				// 3, type 1 picks slot 1 (stage 2) and type 0 picks slot 3 (stage 4).
				mRaid.boss = raid.boss.BossAtGroupIndex (raid.boss.groupIndex - 2);
				mRaid.status = KRaid.RaidStat.Over;
			} else if (type == 0) {
				mRaid.boss = raid.boss.BossAtGroupIndex (raid.boss.groupIndex);
				mRaid.status = KRaid.RaidStat.Over;
			}

			// raid.group is one array shared by every stage, so storing the new stage here makes
			// it visible to all of them.
			raid.group [mRaid.boss.groupIndex - 1] = mRaid;
			KRaid.UpdateRewardCount (mRaid.group);
			raid = mRaid;

		}
		InitView (true);
	}

	public void BackToList()
	{
		// Clears open popups, then leaves the page.
		KMainUI.ClearPopups ();
		Back ();
	}

	public void SummonButtonClicked()
	{
		KPopupRaidInvite pop = NGUITools.AddChild (this.gameObject, pfPopRaidInvite).GetComponent<KPopupRaidInvite> ();
		// Opens the invite popup preset to the raid's current summonFriendStatus.
		pop.OpenWithType (raid.summonFriendStatus);
	}
	public void SummonFriendWithType(int t)
	{
		StartCoroutine(SummonFriend(t));
	}
	/// <summary>
	/// Sends the chosen summon-friend status. The local copy changes only on a 200 reply, followed
	/// by a floating message.
	/// </summary>
	private IEnumerator SummonFriend(int t)
	{
		KConnectorApi api = new KConnectorApi ();
		var data = new Hashtable ();
        var apiRoute = "logic.sagaHandler.summonFriend";
		data ["sagaId"] = raid.sagaId;
		data ["summonFriendStatus"] = t;
		yield return api.Request(apiRoute, data);
		var response = api.LastResponse();
		if (response.code != 200)
		{
			yield break;
		}

		raid.summonFriendStatus = t;
		KMainUI.CreateFloatMsg (KConfig.Txt ("ui_raid_17"));
	}

	public void ShowBonusClicked()
	{
		KPopRaidReward pop = NGUITools.AddChild (this.gameObject, pfPopReward).GetComponent<KPopRaidReward> ();
		pop.Open ();
		pop.InitWithJson (raid.bonusList, raid.sagaId, null);
	}

	public void CheerClicked()
	{
		// Cheering needs at least 10 stamina, more than the 5 that joining needs.
		if(KPlayer.Instance().curStamina() >= 10){
			StartCoroutine (Cheer ());
		}else{
			KMainUI.OpenAddStamina ();
		}
		
	}

	private IEnumerator Cheer()
	{
		KConnectorApi api = new KConnectorApi ();
		var data = new Hashtable ();
		data ["sagaId"] = raid.sagaId;
		
		yield return api.Request("logic.sagaHandler.startMagic", data);
		var response = api.LastResponse();
		// A 16013 reply shows a message and redraws the buttons from the unchanged raid data.
		if (response.code == 16013){
			KPopupMessage.Create (KConfig.Txt("ui_hero_18"), KConfig.Txt("ui_raid_46"));
			UpdateRaidStatus();
			yield break;
		} 
		if (response.code != 200)
		{
			yield break;
		}
		// Gold is read before the reply is applied so the popup can show the gain. Example: 1200
		// before and 1500 after gives 300.
		long originGold = KPlayer.Instance().gold;
		KPlayer.Instance().SetStamina (KPersist.AsInt (response.data ["stamina"]), KPersist.AsInt (response.data ["staminaUpTime"]));
		KPlayer.Instance().gold = KPersist.AsLong (response.data ["gold"]);

		raid.progress = KPersist.AsFloat (response.data ["sagaInfo"] ["progress"]);
		raid.timeEnd = KPersist.AsInt (response.data ["sagaInfo"] ["deadLine"]);
		raid.status = KPersist.AsInt (response.data ["sagaInfo"] ["status"]);
		raid.win = KPersist.AsBool (response.data ["sagaInfo"] ["win"]);
		if (KPersist.ContainsKey (response.data ["sagaInfo"], "attackMagic")) {
			raid.attackMagic = KPersist.AsInt (response.data ["sagaInfo"] ["attackMagic"]);
			raid.atkMagicTime = KPersist.AsInt (response.data ["sagaInfo"] ["atkMagicTime"]);
		}
		if (KPersist.ContainsKey (response.data ["sagaInfo"], "defenceMagic")) {
			raid.defenceMagic = KPersist.AsInt (response.data ["sagaInfo"] ["defenceMagic"]);
			raid.defMagicTime = KPersist.AsInt (response.data ["sagaInfo"] ["defMagicTime"]);
		}
		raid.canStartMagic = KPersist.AsBool(response.data["sagaInfo"]["canStartMagic"]);
		UpdateRaidInfo ();

		UpdateMyInfo ();

		UpdateRank ();

		UpdateRaidStatus ();

		// The result popup is parented to the UI root, not to this page.
		KPopCheerResult pop = NGUITools.AddChild (KMainUI.UIRoot().gameObject, pfCheerResult).GetComponent<KPopCheerResult> ();
		pop.InitWithJson (response.data ["effect"], (int)(KPlayer.Instance().gold - originGold));
		pop.Open ();
	}

	public void ShowCheerClicked()
	{
		// Opens the cheer popup only after a successful refresh, because a failed request ends
		// before the callback.
		StartCoroutine (RequireRaidInfos (OpenCheer));
	}

	private void OpenCheer()
	{
		KPopRaidCheer pop = NGUITools.AddChild (KMainUI.UIRoot().gameObject, pfShowCheer).GetComponent<KPopRaidCheer> ();
		pop.InitWithRaid (raid);
		pop.Open ();
	}

	public void MopClicked()
	{
		if (!CheckStaminaEnough ()) {
			return;
		}
		// itemCount here is the number of items to buy: 1 when the player has no mop-up item,
		// otherwise 0.
		int itemCount = 0;
		if (KPlayer.Instance().MopUpItem () == null || KPlayer.Instance().MopUpItem ().itemCount < 1) {
			itemCount = 1;
		}
		if (itemCount > 0) {
			// Confirming a purchase shows the price as count × raidMopUpPrice. Example: 1 × 50
			// puts "50" into the text. Confirm calls MopUpWithBuy by name.
			KPopupMessage pop = KPopupMessage.Create (string.Empty, KConfig.Txt ("ui_quest_19").Replace ("{0}", (itemCount * KConfig.raidMopUpPrice).ToString ()));
			EventDelegate ed = new EventDelegate (this, "MopUpWithBuy");
			pop.AddCancelButton(null, null);
			pop.AddConfirmButton (ed, null, true);
			pop.RepositionButtons ();
			pop.Open ();
		} else {
			StartCoroutine (MopUp (0, raid, UpdateRaidAfterMop, this, this.gameObject, pfPopupWin, itemEffect));
		}
	}

	/// <summary>
	/// MopUp calls this with the reply data. It stores the level-up data for MopResultClosed,
	/// merges the saga fields, raises maxDamage only when this run's damage is higher, and
	/// refreshes without the saga part.
	/// </summary>
	private void UpdateRaidAfterMop(JsonData d, bool hasLvUp, int lvBefore, int maxSt){
		this.lvBefore = lvBefore;
		maxStaminaBefore = maxSt;
		playerLvUpPop = hasLvUp;
		raid.progress = KPersist.AsFloat (d["progress"]);
		raid.timeEnd = KPersist.AsInt (d["deadLine"]);
		raid.joinedCount = KPersist.AsInt (d["joinedCount"]);
		raid.summonFriendStatus = KPersist.AsInt (d["summonFriendStatus"]);
		raid.status = KPersist.AsInt (d ["status"]);
		raid.win = KPersist.AsBool (d ["win"]);
		if (KPersist.ContainsKey (d, "attackMagic")) {
			raid.attackMagic = KPersist.AsInt (d ["attackMagic"]);
			raid.atkMagicTime = KPersist.AsInt (d ["atkMagicTime"]);
		}
		if (KPersist.ContainsKey (d, "defenceMagic")) {
			raid.defenceMagic = KPersist.AsInt (d ["defenceMagic"]);
			raid.defMagicTime = KPersist.AsInt (d ["defMagicTime"]);
		}
		if (KPersist.ContainsKey (d, "magicRecords") && d ["magicRecords"].IsArray) {
			raid.magicRecords = d ["magicRecords"];
		}
		if (KPersist.ContainsKey (d, "mopUpPrice")) {
			KConfig.raidMopUpPrice = KPersist.AsInt (d ["mopUpPrice"]);
		}
		raid.canStartMagic = KPersist.AsBool (d ["canStartMagic"]);
		raid.shutdown = KPersist.AsBool (d ["shutdown"]);
		if (KPersist.ContainsKey (d, "damage") && KPersist.AsInt (d ["damage"]) > raid.maxDamage) {
			raid.maxDamage = KPersist.AsInt (d ["damage"]);
		}
		StartCoroutine (RequireRaidInfos (null, false));
	}

	private void MopUpWithBuy()
	{	
		// A bought mop-up runs only if CheckSoulIsEnough accepts the price.
		if (KMainUI.CheckSoulIsEnough (KConfig.raidMopUpPrice)) {
			StartCoroutine (MopUp (1, raid, UpdateRaidAfterMop, this, this.gameObject, pfPopupWin, itemEffect));
		}
	}

	/// <summary>
	/// Static so other pages can run a mop-up. coruntineObj hosts follow-up coroutines, parentObj
	/// receives the result popup, and action gets the reply, the level-up flag, the old level and
	/// the old max stamina. useSoul is 1 for a bought run.
	/// </summary>
	public static IEnumerator MopUp(int buyTimes, KRaid raid, System.Action<JsonData, bool, int, int> action, MonoBehaviour coruntineObj, GameObject parentObj, GameObject prefabWin, GameObject itemEffect){

		var ctx = new Hashtable ();
		var connector = new KConnectorApi ();
		ctx ["sagaId"] = raid.sagaId;
		ctx ["useSoul"] = buyTimes > 0 ? 1 : 0;

		yield return connector.Request ("logic.sagaHandler.mopUpSaga", ctx);
		var response = connector.LastResponse ();
		// Replies 16015 and 16016 only show a floating message. For 16006, if the host is a
		// KPageRaidDetail, popups are cleared and its info is reloaded.
		if (response.code == 16015 || response.code == 16016) {
			KMainUI.CreateFloatMsg(KConfig.Txt("ui_raid_70"));
		} else if (response.code == 16006) {
			KPageRaidDetail raidDetail = coruntineObj.gameObject.GetComponent<KPageRaidDetail>();
			if(raidDetail != null){
				KMainUI.ClearPopups();
				coruntineObj.StartCoroutine(raidDetail.RequireRaidInfos());
			}
		}else if (response.code == 200) {

			if (KPlayer.Instance().MopUpItem () != null) {
				KItem item = KPlayer.Instance().MopUpItem ();
				// A free run spends one item and a bought run spends none. The count is clamped at
				// 0.
				item.itemCount -= (1 - buyTimes);
				if (item.itemCount < 0) {
					item.itemCount = 0;
				}
			}

			JsonData data = response.data;
			KPopBattleWin win = NGUITools.AddChild (parentObj, prefabWin).GetComponent<KPopBattleWin> ();

			// Level, max stamina and honor are taken before UpdateWithBattleResult changes them,
			// so level-up and honor gain can be worked out after.
			int oldLv = KPlayer.Instance().level;
			int oldMaxSt = KPlayer.Instance().staminaMax;
			long oldGold = KPlayer.Instance().gold;
			int originHonor = KPlayer.Instance().honorPoint;
			Dictionary<int, KBattleController.HeroStatus> data2 = new Dictionary<int, KBattleController.HeroStatus> ();
			KFormation form = KPlayer.Instance().formations[KPlayer.Instance().GetExsitedFormationIndexWithIndex (100)];


			List<KItem> items = new List<KItem>();
			List<KCharacter> heroes = new List<KCharacter>();
			List<int> hids = new List<int>();

			KPlayer.Instance().UpdateWithBattleResult (null, response, itemList: items, heroList: heroes, hero2HeroList: hids);
			bool hasLvUp = false;
			if (oldLv < KPlayer.Instance().level) {
				hasLvUp = true;
			}

			// action runs before the popup is filled, so the page's raid already holds the new
			// state.
			action (response.data, hasLvUp, oldLv, oldMaxSt);


			win.labelLv.text = KPlayer.Instance().level.ToString();
			win.SetShutDown (KPersist.AsInt (response.data ["shutdown"]) == 1);
			win.labelGold.text = "+" + data ["bonusDetail"] ["gold"].ToString();
			win.labelExp.text = "+" + data ["bonusDetail"] ["exp"].ToString();
			if (KPersist.ContainsKey (response.data, "damage")) {
				win.contributeLabel.text = response.data ["damage"].ToString ();
			} else {
				win.contributeLabel.text = raid.maxDamage.ToString ();
			}
			if (KPlayer.Instance().honorPoint > originHonor) {
				win.guildHonor.gameObject.SetActive (true);
				win.guildHonor.text = "+" + (KPlayer.Instance().honorPoint - originHonor).ToString ();
			} else {
				win.guildHonor.gameObject.SetActive (false);
			}

			foreach (KItem di in items) {
				KUIItemRect rect = NGUITools.AddChild (win.dropRoot, KPrefabSet.Instance().pfItemIcon).GetComponent<KUIItemRect> ();
				rect.InitWithItem (di, false, true, true);
				GameObject eff = NGUITools.AddChild (rect.gameObject, itemEffect);
			}
			if (heroes.Count > 0) {
				// Sized to the number of heroes received and filled in order below. It is null
				// when no hero dropped.
				KPageMap.getHeroFromQuest = new int[heroes.Count];
				KPageMap.getHeroFromQuestIndex = 0;
			} else {
				KPageMap.getHeroFromQuest = null;
			}
			int getHeroCount = 0;
			foreach (KCharacter hero in heroes) {
				KUIHeroFace pf = NGUITools.AddChild (win.dropRoot, KPrefabSet.Instance().pfHeroFace).GetComponent<KUIHeroFace> ();
				pf.Init (hero);
				pf.transform.localScale = new Vector3 (0.7f, 0.7f);
				pf.AdjustInternalPosition ();
				KPageMap.getHeroFromQuest [getHeroCount] = hero.heroId;
				getHeroCount++;
			}

			win.dropRoot.GetComponent<UIGrid> ().Reposition ();
			win.Open ();
			List<UIButton> buttons = new List<UIButton> ();
			// While the stage is still running (status 0) and not shut down, the result shows mop
			// and again. Otherwise only confirm shows. The visible buttons start disabled so they
			// cannot be pressed at once.
			if (!KPersist.AsBool (data ["shutdown"]) && KPersist.AsInt (data ["status"]) == 0) {
				win.btnAgain.gameObject.SetActive (true);
				win.btnAddFriend.gameObject.SetActive (false);
				win.btnConfirm.gameObject.SetActive (false);
				win.mopButton.gameObject.SetActive (true);
				win.btnAddInRaid.gameObject.SetActive (false);
				win.btnAgain.transform.GetChild (1).gameObject.SetActive (false);//remove rest stamina label
				win.mopButton.isEnabled = false;
				buttons.Add (win.mopButton);
				for (int i = 0; i < win.btnAgain.transform.childCount; i++) {
					UIButton temp = win.btnAgain.transform.GetChild (i).gameObject.GetComponent<UIButton> ();
					if (temp != null) {
						temp.isEnabled = false;
						buttons.Add (temp);
					}
				}
			} else {
				win.btnConfirm.gameObject.SetActive (true);
				win.btnAddFriend.gameObject.SetActive (false);
				win.mopButton.gameObject.SetActive (false);
				win.btnAddInRaid.gameObject.SetActive (false);
				win.btnConfirm.isEnabled = false;
				buttons.Add (win.btnConfirm);
			}

			// EnableButton, hosted on coruntineObj, turns them back on later.
			coruntineObj.StartCoroutine (KPageRaidDetail.EnableButton (buttons));
		}
	}

	/// <summary>
	/// Waits 1.7 seconds, then enables every button in the list.
	/// </summary>
	public static IEnumerator EnableButton(List<UIButton> btns)
	{
		yield return new WaitForSeconds (1.7f);
		for (int i = 0; i < btns.Count; i++) {
			btns [i].isEnabled = true;
		}
		yield return true;
	}

	public void MopResultClosed(){
		// Shows the level-up popup at most once per mop-up, then rechecks the status.
		if (playerLvUpPop) {
			KPopupPLvUp pop = NGUITools.AddChild (this.gameObject, KPrefabSet.Instance().pfPlayerLvUp).GetComponent<KPopupPLvUp> ();
			pop.UpdateData (lvBefore, maxStaminaBefore);
			pop.Open ();
			playerLvUpPop = false;
		}
		StatusChanged ();
	}

	public void LeftClicked()
	{
		if (raid.group != null) {
			// Because groupIndex counts from 1, slot groupIndex - 2 is the previous stage; from
			// stage 3 that is group[1]. If that slot is empty and the stage is not the first, a
			// player who is not the summoner searches the server for it.
			if (raid.group [raid.boss.groupIndex - 2] != null) {
				raid = raid.group [raid.boss.groupIndex - 2];
				InitView (true);
			} else if (raid.boss.groupIndex != 1 && raid.summonPlayerId != KPlayer.Instance().id) {
				StartCoroutine (raid.SearchCurActSagaId (1, SearchFinished));
			}
		}
	}

	public void RightClicked()
	{
		if (raid.group != null) {
			// Slot groupIndex is the next stage. If it is empty and this is not the last stage,
			// the server is searched, with no summoner check.
			if (raid.group [raid.boss.groupIndex] != null) {
				raid = raid.group [raid.boss.groupIndex];
				InitView(true);
			} else if (raid.boss.groupIndex != raid.boss.groupCount){
				StartCoroutine (raid.SearchCurActSagaId (0, SearchFinished));
			}
		}
	}

	public void BoxClicked(object node)
	{
		GameObject box = (GameObject)node;
		// UpdateBoxes names a node after its group slot only when it has an unclaimed reward, and
		// "-1" otherwise, so other boxes do nothing.
		int index = int.Parse (box.name);
		if (index != -1) {
			KPopRaidReward pop = NGUITools.AddChild (this.gameObject, pfPopReward).GetComponent<KPopRaidReward> ();
			pop.Open ();
			// Claiming on the shown stage uses OnRewardSuccess. Claiming on another stage only
			// redraws the boxes and tips.
			if (raid.group [index] == raid) {
				pop.InitWithJson (raid.group [index].bonusList, raid.group [index].sagaId, OnRewardSuccess);
			} else {
				pop.InitWithJson (raid.group [index].bonusList, raid.group [index].sagaId, OnOthersRewardSuccess);
			}
		}
	}

	private void UpdateBoxes()
	{
		if (raid.boss.groupCount > 0) {
			// maxValidIndex starts at the last loaded slot. It moves one further if that stage
			// ended with a win and is not the final one, and covers every stage when
			// boolGroupFinished is 1. Example: 5 stages, slots 0–2 loaded, slot 2 won → 3.
			int maxValidIndex = 0;
			for (int i = raid.group.Length - 1; i >= 0; i--)
			{
				if (raid.group[i] != null) {
					maxValidIndex = i;
					break;
				}
			}
			if (raid.group [maxValidIndex].status != KRaid.RaidStat.Open && raid.group [maxValidIndex].boss.groupIndex != raid.boss.groupCount && raid.group [maxValidIndex].win) {
				maxValidIndex++;
			}
			if (raid.boolGroupFinished == 1) {
				maxValidIndex = raid.boss.groupCount - 1;
			}
			boxContainer.gameObject.SetActive (true);
			boxBg.gameObject.SetActive (true);
			int xPos = -250;
			GameObject node = null;
			GameObject lastNode = null;
			for (int i = 0; i < raid.boss.groupCount; i++) {
				// Existing nodes are reused by position. New nodes are placed 165 apart from x =
				// -250, and their click handler and stage number are set only once.
				if (i < boxContainer.transform.childCount) {
					node = boxContainer.transform.GetChild (i).gameObject;
				}else{
					//create new one
					node = NGUITools.AddChild (boxContainer.gameObject, pfBoxNode);
					node.transform.GetChild(0).GetComponent<UIDragScrollView>().scrollView = boxContainer;
					node.transform.localPosition = new Vector3 (xPos, 0, 0);
					xPos += 165;
					EventDelegate ed = new EventDelegate (this, "BoxClicked");
					ed.parameters [0] = new EventDelegate.Parameter (node);
					node.transform.GetChild (0).GetComponent<UIButton> ().onClick.Add (ed);
					node.transform.GetChild(2).GetComponent<UILabel>().text = (i + 1).ToString();
				}

				// Each node is reset to its default look before the cases below style it.
				node.name = "-1";
				UISprite sprite = node.GetComponent<UISprite> ();
				sprite.color = Color.white;
				sprite.width = sprite.height = 100;
				node.transform.GetChild(3).gameObject.SetActive(false);
				node.transform.GetChild(4).gameObject.SetActive(raid.boss.groupIndex - 1 == i);//current index
				node.transform.GetChild(0).GetChild(0).gameObject.SetActive(false);
				if (i <= maxValidIndex) {
					//boss exist ahead
					sprite.spriteName = raid.boss.BossAtGroupIndex(i).IconSpriteName();
					UIButton btn = node.transform.GetChild(0).GetComponent<UIButton>();
					btn.gameObject.SetActive(true);
					// A joined, Over stage is grayed out with a claim icon. An unclaimed one uses
					// "UI_Icon04", shows its badge and becomes clickable through its name; a
					// claimed one uses "UI_Icon05".
					if (raid.group[i] != null && raid.group[i].joined && raid.group[i].status == KRaid.RaidStat.Over) {
						btn.defaultColor = btn.pressed = btn.hover = Color.white;
						sprite.color = Color.gray;
						if (!raid.group[i].isGetBonus) {
							btn.normalSprite = btn.hoverSprite = btn.pressedSprite = "UI_Icon04";
							node.name = i.ToString();//they can manage the correct boss
							btn.transform.GetChild(0).gameObject.SetActive(true);
						} else {
							btn.normalSprite = btn.hoverSprite = btn.pressedSprite = "UI_Icon05";
						}
					}else{
						btn.gameObject.SetActive(false);
						sprite.color = Color.gray;
						// At the frontier, the boss icon stays white only if that stage is loaded
						// and Open.
						if (i == maxValidIndex) {
							if (raid.group[i] == null) {
								btn.gameObject.SetActive(false);
								sprite.color = Color.gray;
							} else {
								sprite.color = raid.group[i].status==KRaid.RaidStat.Open ? Color.white : Color.gray;
							}
						}
					}
					// Each visible stage turns child 1 of the node before it white.
					if (lastNode != null) {
						lastNode.transform.GetChild(1).GetComponent<UISprite>().color = Color.white;
					}
				} else {

					//no boss
					sprite.width = 50;
					sprite.height = 60;
					sprite.spriteName = "UI_Point01";
					node.transform.GetChild(0).gameObject.SetActive(false);
					node.transform.GetChild(3).gameObject.SetActive(true);
				}
				lastNode = node;
			}
			if (node != null) {
				// Hides child 1 on the final node.
				node.transform.GetChild (1).gameObject.SetActive (false);

			}
			// Stages 1–4 keep the default scroll. Later stages shift the panel left by offset and
			// the clip right by the same amount. Example: stage 6 with panel width 700 gives 990 -
			// 350 = 640, so x = -782 and clip x = 640.
			if (raid.boss.groupIndex <= 4) {
				boxContainer.ResetPosition ();
			} else {
				Vector3 pos = boxContainer.transform.localPosition;
				float offset = 165 * raid.boss.groupIndex - boxContainer.GetComponent<UIPanel> ().width / 2;
				boxContainer.transform.localPosition = new Vector3 (-142 - offset, pos.y, 0);
				Vector2 clipPos = boxContainer.GetComponent<UIPanel> ().clipOffset;
				boxContainer.GetComponent<UIPanel> ().clipOffset = new Vector2 (offset, clipPos.y);
			}
		} else {
			boxContainer.gameObject.SetActive (false);
			boxBg.gameObject.SetActive (false);
		}
	}
	private void UpdateTips()
	{
		// Shows the reward counts that UpdateRewardCount computed, and hides a label when its
		// count is 0.
		if (raid.prevRewardCount > 0) {
			leftTipLabel.gameObject.SetActive (true);
			leftTipLabel.text = raid.prevRewardCount.ToString ();
		}else{
			leftTipLabel.gameObject.SetActive(false);
		}
		if (raid.nextRewardCount > 0) {
			rightTipLabel.gameObject.SetActive (true);
			rightTipLabel.text = raid.nextRewardCount.ToString ();
		}else{
			rightTipLabel.gameObject.SetActive(false);
		}
	}

	private void OnOthersRewardSuccess()
	{
		UpdateBoxes ();
		UpdateTips ();
	}

	public void OpenChatRoom()
	{
		// Only reachable for union raids, since InitView shows the chat button only then.
		KPageChatRoom.OpenChatRoom (2);
	}
}
