/*
 * Quest detail popup that shows a quest's name, brief, stamina cost, stars and drop items. It
 * offers a battle, single or multiple mop-ups, and buying back the clear count. The quest is
 * looked up from id during Init, so id must be set first. A mop-up passes through MopUpWithoutBuy,
 * which checks grade, stamina and quota in Check and may ask to buy missing mop-up items; then
 * MopUpWithBuy and the MopUp coroutine call the server and show the results. Quota resets flow
 * through CheckAndResetQuota, StartResetQuota and ResetQuota, and Close refreshes whatever page or
 * popup lies beneath once a mop-up has happened.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using LitJson;

public class KPageQuest : KUIPopup
{
    public int id;
	public KQuest quest;
	public int chapterId;

    public const int displayDropItemCount = 4;

    public UIGrid gridNormal;
    public UIGrid gridHard;

    public GameObject pfQuestButton;
    public GameObject pfMopUp;

    public GameObject widgetChapterBrief;
    public UILabel labelChapIndex;
	public UILabel labelChapName;
	public UISprite spriteChap;
	public UILabel labelChapBrief;

    public GameObject widgetQuestInfo;
    public UILabel labelTitle;
    public UILabel labelStamina;
    public UILabel labelBrief;
    public UIGrid gridDrop;

    public GameObject boxQuota;
    public UILabel labelQuota;

    public UILabel labelMopUp;

    public GameObject star1;
    public GameObject star2;
    public GameObject star3;

    public UIButton btnMopUpOnce;
    public UIButton btnMultiMopUp;
    public UIButton btnReset;
    public UIButton btnGo;

    /// <summary>
    /// Set after a successful mop-up so Close knows the pages beneath need refreshing.
    /// </summary>
    private bool hasMop = false;

    public override void Init()
    {
        // Set before base.Init runs, so the base setup sees a zero duration.
        this.tweenDuration = 0;
        base.Init();
        
        this.quest = KQuestMap.quests[id];
        DisplayQuestInfo();
        UpdateExecuteInfo();
    }
    public void DisplayQuestInfo()
    {
        labelTitle.text = quest.Name();
        // The brief is shown only when both the chapter level and the quest are unlocked;
        // otherwise a locked message replaces it and the battle button is disabled.
        if (KQuestMap.chapters[quest.chapterId].IsLvUnlocked() && quest.IsUnlocked())
        {
            labelBrief.text = quest.Brief();
        }
        else
        {
            labelBrief.text = KConfig.Txt("ui_quest_16");
            btnGo.isEnabled = false;
        }
        labelStamina.text = "-" + quest.stamina.ToString();

        star1.SetActive(false);
        star2.SetActive(false);
        star3.SetActive(false);

        // The star count follows grade; grade 2, for example, shows two stars.
        if (quest.grade >= 1)
            star1.SetActive(true);
        if (quest.grade >= 2)
            star2.SetActive(true);
        if (quest.grade >= 3)
            star3.SetActive(true);

        EmptyGrid(gridDrop);

        foreach (int itemId in this.quest.mainDropItems)
        {
            // An id of 0 marks an empty drop slot.
            if (itemId == 0)
                continue;

            KItem item = KItem.BuildItem(itemId,null,1);
            KUIItemRect uiItem = NGUITools.AddChild(gridDrop.gameObject, KPrefabSet.Instance().pfItemIcon).GetComponent<KUIItemRect>();
            uiItem.InitWithItem(item, false, false,true);
        }

        gridDrop.Reposition();
    }

    /// <summary>
    /// Decides whether the quest may run the given number of times. Stamina must cover times ×
    /// quest stamina (10 runs at 6 each need 60), or else the add-stamina screen opens. Event-map
    /// chapters with a limited chapter quota are blocked at 0. World-map chapters of type 1 are
    /// blocked once the quest's own quota is spent, and a paid reset is offered if resets remain. A
    /// false result stops the caller even when a reset is offered.
    /// </summary>
    private bool Check(int times)
    {
        if (KPlayer.Instance().curStamina() < times * KQuestMap.quests[id].stamina)
        {
            KMainUI.OpenAddStamina();
            return false;
        }

        KChapter c = KQuestMap.chapters[quest.chapterId];
        
        if(c.mapId == KQuestMap.eventMap().id && c.quota != null && c.quota.HasLimit())
        {
            if (c.quota.Quota() <= 0)
            {
                KPopupMessage.Create(string.Empty, KConfig.Txt("ui_quest_17"));
                return false;
            }
        }
        else if( c.mapId == KQuestMap.worldMap().id && c.type == 1 && 
			      quest.quota != null && quest.quota.HasLimit() && quest.quota.Quota() <= 0)
        {
			if (quest.resetQuota != null && quest.resetQuota.Quota() > 0){
				CheckAndResetQuota();
			}else{
	            KPopupMessage.Create(string.Empty, KConfig.Txt("ui_quest_18"));
			}
            return false;
        }

        return true;
    }

    public void OpenFormation()
    {
        if (!Check(1))
            return;

        KPageFormation.battleType = KPageFormation.BattleType.quest;
        KPageFormation.questId = id;
        // Passes 100, the same value MopUp uses to look up the formation id.
        KMainUI.OpenFormation(100);
    }

    public void MopUpOnce()
    {
        MopUpWithoutBuy(1);
    }

    public void MultiMopUp()
    {
        // Multi mop-up runs up to 10 times, lowered to the chapter quota when the chapter has a
        // limit and otherwise to the quest quota. A quest quota of 3 gives 3 runs; a quota of 0
        // becomes 1 in MopUpWithoutBuy, where Check may reject it.
        int lowerBound = 10;
        KChapter c = KQuestMap.chapters[quest.chapterId];
        if (c.quota != null && c.quota.HasLimit())
        {
            if (c.quota.Quota() < lowerBound)
                lowerBound = c.quota.Quota();
        }
        else if (quest.quota != null && quest.quota.HasLimit() && quest.quota.Quota() < lowerBound)
        {
            lowerBound = quest.quota.Quota();
        }
        MopUpWithoutBuy(lowerBound);
    }

    private void MopUpWithoutBuy(int times)
    {
        // Mop-up requires a three-star clear.
        if (quest.grade < 3)
        {
            KMainUI.CreateFloatMsg(KConfig.Txt("ui_quest_27"), 0, 0, 0);
            return;
        }

        if (times <= 0)
            times = 1;
        if (!Check(times))
            return;

        // realPurchase counts the missing mop-up items. Example: 10 runs with 3 items owned buys
        // 7, and the prompt quotes 7 × questMopUpPrice.
        int realPurchase = 0;
        if (KPlayer.Instance().MopUpItem() == null)
        {
            realPurchase = times;
        }
        else
        {
            if (KPlayer.Instance().MopUpItem().itemCount < times)
            {
                realPurchase = times - KPlayer.Instance().MopUpItem().itemCount;
            }
        }

        if (realPurchase > 0)
        {
            KPopupMessage pop = KPopupMessage.Create(string.Empty, KConfig.Txt("ui_quest_19").Replace("{0}", (realPurchase * KConfig.questMopUpPrice).ToString()));
            EventDelegate cb = new EventDelegate(this, "MopUpWithBuy");
            // The confirm delegate carries the run count and the buy count as the two arguments of
            // MopUpWithBuy.
            cb.parameters[0] = new EventDelegate.Parameter(times);
            cb.parameters[1] = new EventDelegate.Parameter(realPurchase);
            pop.AddCancelButton();
            pop.AddConfirmButton(cb);
            pop.RepositionButtons();
            pop.Open();
        }
        else
        {
            // Enough items are owned, so no purchase is needed.
            StartCoroutine(MopUp(times, 0));
        }
    }

    public void MopUpWithBuy(int times, int buyTimes)
    {
        // The balance is checked at confirm time; if it is short, the shop is offered instead.
        if (KPlayer.Instance().soul < buyTimes * KConfig.questMopUpPrice)
        {
            KPopupMessage pop = KPopupMessage.Create(string.Empty, KConfig.Txt("ui_player_5"));
            EventDelegate cb = new EventDelegate(this, "OpenCharge");
            pop.AddCancelButton();
            pop.AddConfirmButton(cb);
            pop.RepositionButtons();
            pop.Open();
            return;
        }
        StartCoroutine(MopUp(times, buyTimes));
    }

    public void OpenCharge()
    {
        Close();
        KMainUI.OpenPagePurchase();
    }

    IEnumerator MopUp(int times, int buyTimes)
    {
        Hashtable args = new Hashtable();
        KConnectorApi api = new KConnectorApi();
        args["questId"] = this.id;
        args["mopUp"] = times;
        // The server receives only a buy flag, not the count.
        args["buy"] = buyTimes > 0 ? 1 : 0;
        args["formationId"] = KPlayer.Instance().formations[KPlayer.Instance().GetExsitedFormationIndexWithIndex(100)].formationId;
        yield return api.Request("logic.questHandler.startInstance", args);
        KResponse<JsonData> rs = api.LastResponse();
        // On any non-200 response the coroutine stops without touching local state.
        if (rs.code != 200) yield break;

        if (KPlayer.Instance().MopUpItem() != null)
        {
            KItem item = KPlayer.Instance().MopUpItem();
            // Only the runs not bought consume owned items, so that many are removed, floored at
            // 0.
            item.itemCount -= times - buyTimes;
            if (item.itemCount < 0)
                item.itemCount = 0;
        }

        KPopMopUp pop = NGUITools.AddChild(KMainUI.UIRoot().gameObject, pfMopUp).GetComponent<KPopMopUp>();
        // Level and stamina cap are captured before UpdateWithBattleResult changes them, so the
        // result popup can compare before and after.
        pop.preLv = KPlayer.Instance().level;
        pop.preMaxSta = KPlayer.Instance().staminaMax;
        KPlayer.Instance().UpdateWithBattleResult(quest, rs);
        pop.pageQuest = this;
        pop.bonusDetails = rs.data["bonusListDetails"];
		pop.extBonusDetails = rs.data["extBonusListDetails"];
        pop.Open();
        hasMop = true;

        // Check Guild Discovery quest
        KPlayer player = KPlayer.Instance();
        // A pending guild task that targets this quest advances by the number of runs.
        if (player.HasPendingGuildTask() && player.guildTaskType ==  (int)KGuildDiscoveryNodeType.quest && player.guildTaskCondition != null
            && KPersist.ContainsKey(player.guildTaskCondition, "id") && KPersist.AsInt(player.guildTaskCondition["id"]) == this.id)
        {
            player.guildTaskProgress += times;
        }
    }

	/// <summary>
	/// Refreshes the mop-up item count, the remaining quota, the reset button and the multi mop-up
	/// label. The label uses the same bound as MultiMopUp: 10, lowered by the event chapter quota
	/// or else by the quest quota.
	/// </summary>
	public void UpdateExecuteInfo()
	{
		int mopNum = 0;
		if( KPlayer.Instance().MopUpItem() != null)
		{
			mopNum = KPlayer.Instance().MopUpItem().itemCount;
		}

        
		labelMopUp.text = "X " + mopNum.ToString();

        int lowerBound = 10;

		KChapter c = KQuestMap.chapters[quest.chapterId];

		if(c.mapId == KQuestMap.eventMap().id && c.quota != null && c.quota.HasLimit())
		{
			labelQuota.text = c.quota.Quota().ToString();

            if (c.quota.Quota() < lowerBound)
                lowerBound = c.quota.Quota();

			// Event chapter quotas cannot be reset here.
			btnReset.isEnabled = false;
		}
		else if(quest.quota != null && quest.quota.HasLimit())
		{
			labelQuota.text = quest.quota.Quota().ToString();

            if (quest.quota.Quota() < lowerBound)
                lowerBound = quest.quota.Quota();

			// A reset is offered only once the quest quota is spent. With no resets left, the
			// button stays clickable but gray, and CheckAndResetQuota then shows a message.
			if (quest.quota.Quota() == 0 && quest.resetQuota != null){
				if (quest.resetQuota.Quota() <= 0){
					btnReset.defaultColor = Color.gray;
				}
				btnReset.isEnabled = true;
			}else{
				btnReset.isEnabled = false;
			}
		}else{
			// No limited quota applies, so the quota box is hidden.
			boxQuota.gameObject.SetActive(false);
		}

        btnMultiMopUp.GetComponentInChildren<UILabel>().text = KConfig.Txt("ui_quest_8").Replace("<d>", lowerBound.ToString());

        // Both mop-up buttons stay enabled and are only tinted gray here; MopUpWithoutBuy and
        // Check decide whether a run goes ahead.
        if (quest.grade < 3 || lowerBound < 1)
        {
            btnMopUpOnce.defaultColor = Color.gray;
            btnMopUpOnce.isEnabled = true;
            btnMultiMopUp.defaultColor = Color.gray;
            btnMultiMopUp.isEnabled = true;
        }
        else
        {
            btnMopUpOnce.defaultColor = Color.white;
            btnMopUpOnce.isEnabled = true;
            btnMultiMopUp.isEnabled = true;
            btnMultiMopUp.defaultColor = Color.white;
        }
    }

	/// <summary>
	/// Offers a paid reset when the quest's limited quota is spent and a reset quota exists;
	/// confirming calls StartResetQuota.
	/// </summary>
	public void CheckAndResetQuota(){
		if (quest.quota != null && quest.quota.HasLimit() && quest.quota.Quota() == 0 && quest.resetQuota != null ){
			if (quest.resetQuota.Quota() <= 0){
				KMainUI.CreateFloatMsg(KConfig.Txt("ui_quest_26"), 0, 0, 0);
				return ;
			}
			
			int price = ResetQuestQuotaPrice();
			
			KPopupMessage pop = KPopupMessage.Create(string.Empty, KConfig.Txt("ui_quest_20").Replace("{0}", price.ToString()));
			EventDelegate cb = new EventDelegate(this, "StartResetQuota");
			pop.AddCancelButton();
			pop.AddConfirmButton(cb);
			pop.RepositionButtons();
			pop.Open();
		}
	}


    /// <summary>
    /// The price grows with resets already used: 20 × floor(1 + (MaxQuota − remaining + 1) / 2) ^
    /// 1.25, using integer division inside and truncating the power. With a max of 5, a remaining
    /// count of 5 gives 20, while a remaining count of 2 gives 4/2 = 2, then 3^1.25 ≈ 3.95, so 20 ×
    /// 3 = 60.
    /// </summary>
    int ResetQuestQuotaPrice()
    {
        return 20 * (int)Mathf.Pow(Mathf.Floor(1 + (quest.resetQuota.MaxQuota - quest.resetQuota.Quota() + 1) / 2), 1.25f);
    }

    void StartResetQuota()
    {
        // Re-checks the conditions from CheckAndResetQuota at confirm time, then checks the soul
        // balance against the price.
        if (quest.quota != null && quest.quota.HasLimit() && quest.quota.Quota() == 0 && quest.resetQuota != null && quest.resetQuota.Quota() > 0)
        {
            if (KPlayer.Instance().soul >= ResetQuestQuotaPrice())
            {
                StartCoroutine(ResetQuota());
            }
            else
            {
                KPopupMessage pop = KPopupMessage.Create(string.Empty, KConfig.Txt("ui_player_5"));
                EventDelegate cb = new EventDelegate(this, "OpenCharge");
                pop.AddCancelButton();
                pop.AddConfirmButton(cb);
                pop.RepositionButtons();
                pop.Open();
            }
        }
    }

    IEnumerator ResetQuota()
	{
		Hashtable args = new Hashtable();
		KConnectorApi api = new KConnectorApi();
		
		args["questId"] = this.id;
		yield return api.Request("logic.questHandler.resetClearTimes", args);
		KResponse<JsonData> rs = api.LastResponse();
		if (rs.code != 200) yield break;
		
		// Both quotas and the soul balance are taken from the server reply before the buttons are
		// refreshed.
		quest.resetQuota.SetQuota(KPersist.AsInt(rs.data["resetTimes"]), rs.serverTime);
		quest.quota.SetQuota(KPersist.AsInt(rs.data["challengeTimes"]), rs.serverTime);
		
		KPlayer.Instance().soul = KPersist.AsInt(rs.data["soul"]);
		
		UpdateExecuteInfo();
	}

    public override void Close()
    {
        base.Close();
        // Refreshes only after a mop-up. The top page is refreshed according to its type, and on
        // the map page an open quest list popup is updated, or unlock effects are shown when no
        // popup is open. An add-crystal popup on top is also told about the return, and the
        // header's event quest count is updated.
        if (hasMop)
        {
            if (KUIPage.navigator.Count > 0)
            {
                if (KUIPage.navigator.Peek() is KPageUpgrade)
                {
                    (KUIPage.navigator.Peek() as KPageUpgrade).RefreshSpecialEquips();
                }
                else if (KUIPage.navigator.Peek() is KPageGuild)
                {
                    (KUIPage.navigator.Peek() as KPageGuild).UpdateHint();
                    (KUIPage.navigator.Peek() as KPageGuild).refreshQuest = true;
                }
                else if (KUIPage.navigator.Peek() is KPageMap)
                {
                    if(KUIPopup.popupStack.Count > 0 && KUIPopup.popupStack.Peek() is KPopQuestList)
                    {
                        (KUIPopup.popupStack.Peek() as KPopQuestList).UpdateExecuteInfo();
                        (KUIPage.navigator.Peek() as KPageMap).UpdateEventMap();
                    }
                    if (KUIPopup.popupStack.Count == 0)
                        (KUIPage.navigator.Peek() as KPageMap).ShowUnlock();
                }
                else if (KUIPage.navigator.Peek() is KPageHero)
                {
                    (KUIPage.navigator.Peek() as KPageHero).UpdatePage();
                }
            }
            if (KUIPopup.popupStack.Count > 0 && KUIPopup.popupStack.Peek() is KPopupAddCrystal)
            {
                (KUIPopup.popupStack.Peek() as KPopupAddCrystal).UpdateBackFromQuest();
            }
            KMainUI.Instance().uiHeader.UpdateEventQuestCount();
        }
    }
}
