/*
 * Drives the always-present top bar: resource counters, a rotating system banner, a slide-in main
 * menu, page navigation shortcuts, and the number badges on menu entries. Update polls the player
 * object to refresh the counters every 0.2 seconds, scrolls the banner, and recolours feature
 * buttons when the player level changes. Open runs Init, which recomputes each badge from the
 * player, config and tool classes. The GoTo methods share one pattern: if the requested page is
 * not on top of the page navigator, close pages back to home and open it; otherwise just hide the
 * menu.
 */
using UnityEngine;
using System.Collections.Generic;

public class KUIHeader : KUIWindow {
	public GameObject backButton;


	public GameObject resourceRoot;
	public UILabel labelStamina;
	public UILabel labelGold;
	public UILabel labelSoul;
	public UILabel lbStaCD;
	public UIScrollView scrollMsg;
	public UILabel lbScrollMsg;

	
	/// <summary>
	/// Countdown in seconds until the resource labels are next refreshed; starting at 0 makes the
	/// first frame refresh.
	/// </summary>
	private float cd = 0;

	/// <summary>
	/// Seconds of scrolling left for the current banner message; counts down only after
	/// scrollMsgPauseCD reaches zero.
	/// </summary>
	private float scrollMsgTime = 0;
	
	private GameObject scrollMsgRoot;
	private bool showScrollMsg = false;

	/// <summary>
	/// Last level seen by Update; button colours are recomputed only when the player level differs
	/// from this value.
	/// </summary>
	private int playerLv;
	/// <summary>
	/// Seconds the banner stays still before it starts moving; StartScrollMsg sets it to 5 for each
	/// new message.
	/// </summary>
	private float scrollMsgPauseCD;
	public float msgSpeed = 25f;

	/// <summary>
	/// Static, so the banner position in the message list is shared by all headers and carries over
	/// when one is created again; it only ever increases.
	/// </summary>
	public static int scrollMsgIndex = 0;

	public bool ShowScrollMsg
	{
		get { return showScrollMsg; }
	}
	
	//Initializer.
    void Start()
    {
        cd = 0;
		// The scroll view's parent is the object that is shown or hidden as the banner.
		scrollMsgRoot = scrollMsg.transform.parent.gameObject;
		showScrollMsg = false;
		scrollMsgRoot.SetActive(false);
        lbScrollMsg.text = string.Empty;
        // Shows the first pending message, if any.
        StartScrollMsg();
    }
	
	//Update is called once per frame.
    void Update()
    {
		// The countdown runs every frame, even while the player is not initialised.
		cd -= Time.deltaTime;
		if(KPlayer.inited)
		{
			// With cd reset to 0.2 below, this refreshes the labels about five times a second
			// instead of every frame.
			if(cd <= 0)
			{
				labelStamina.text = KPlayer.Instance().curStamina().ToString()+"/"+KPlayer.Instance().staminaMax.ToString();
				labelGold.text = KPlayer.Instance().gold.ToString();
				labelSoul.text = KPlayer.Instance().soul.ToString();
                if (!lbStaCD.gameObject.activeSelf)
                {
                    lbStaCD.gameObject.SetActive(true);
                }
                lbStaCD.text = KPlayer.Instance().StaminaCD();
			}
		}
		
		// The reset happens whether or not the player was initialised, so the labels are first
		// filled on the next 0.2 s tick after KPlayer.inited becomes true.
		if(cd <= 0)
		{
			cd = 0.2f;
		}

		if (showScrollMsg == true)
        {
            scrollMsgPauseCD -= Time.deltaTime;
            if (scrollMsgPauseCD <= 0)
            {
                // Moves the content left by msgSpeed units per second; at 25 and a 50 fps frame
                // that is 0.5 units per frame.
                scrollMsg.MoveRelative(new Vector3(-1 * Time.deltaTime * msgSpeed, 0));
                scrollMsgTime -= Time.deltaTime;
                if (scrollMsgTime <= 0)
                {
                    // When the time for one message runs out, the next message is loaded, or the
                    // banner is hidden once the list is used up.
                    StartScrollMsg();
                }
            }
		}

        // Runs every frame, not on the 0.2 s tick. Unlocked features get a white button and locked
        // ones gray; passing false to CheckUnlock here contrasts with the true passed by the GoTo
        // methods when a button is actually clicked.
        if (playerLv != KPlayer.Instance().level)
        {
            playerLv = KPlayer.Instance().level;
            pvpBtn.defaultColor = KUnlock.CheckUnlock(KUnlock.UnlockStatus.UnlockPVP, false) ? Color.white : Color.gray;
            friendBtn.defaultColor = KUnlock.CheckUnlock(KUnlock.UnlockStatus.UnlockFriend, false) ? Color.white : Color.gray;
            storeBtn.defaultColor = KUnlock.CheckUnlock(KUnlock.UnlockStatus.UnlockStore, false) ? Color.white : Color.gray;
            raidBtn.defaultColor = KUnlock.CheckUnlock(KUnlock.UnlockStatus.UnlockSaga, false) ? Color.white : Color.gray;
            buildBtn.defaultColor = KUnlock.CheckUnlock(KUnlock.UnlockStatus.UnlockBuild, false) ? Color.white : Color.gray;
            guildBtn.defaultColor = KUnlock.CheckUnlock(KUnlock.UnlockStatus.UnlockGuid, false) ? Color.white : Color.gray;
            mazeBtn.defaultColor = KUnlock.CheckUnlock(KUnlock.UnlockStatus.UnlockMaze, false) ? Color.white : Color.gray;
        }
    }

	public override void Init ()
	{
        // Set on every Init so that closing keeps this header alive for reuse.
        destroyOnClose = false;

        UpdateApplyCount();
        UpdateFreeGachaCount();
        UpdateCanSummonCount();
        UpdateNewEquipCount();
        UpdateEventQuestCount();
        UpdateDiscoveryBoxCount();
        UpdateRaidCount();
        UpdatePVPCount();
    }
	
	public override void Open ()
	{
		// The object is activated before Init so the badge labels are updated on a live hierarchy.
		if (!gameObject.activeSelf)
			gameObject.SetActive(true);

		Init ();
		base.Open ();
	}
	
	
	/// <summary>
	/// Only deactivates the object and does not call base.Close; Open reactivates it later.
	/// </summary>
	public override void Close ()
	{
		gameObject.SetActive(false);
	}

	public void SetStyle(bool showResource)
	{
		if(showResource)
		{
			resourceRoot.SetActive(true);
		}
		else
		{
			resourceRoot.SetActive(false);
		}
	}

	public void HideBackButton()
	{
		backButton.SetActive(false);
	}


    #region CommonMethod

	public void GoldAddButtonClicked()
	{
        KMainUI.OpenBuyGold();
    }
	
	public void SoulAddButtonClicked()
	{
        KMainUI.OpenPagePurchase();
    }

	public void StaminaAddButtonClicked()
	{
		KMainUI.OpenAddStamina();
    }

    #endregion

    #region ScrollMsg

	public void StartScrollMsg ()
    {
        // With no configured messages the banner is left as it is and nothing is scheduled.
        if (KConfig.sysScrollMsgs == null || KConfig.sysScrollMsgs.Count == 0) {
            return;
        }

        // Reached once every message has been shown, because scrollMsgIndex only grows; from then
        // on the banner stays hidden.
        if (scrollMsgIndex < 0 || scrollMsgIndex >= KConfig.sysScrollMsgs.Count) {
            HideScrollMsg();
            showScrollMsg = false;
            return;
        }

        scrollMsgPauseCD = 5;
        scrollMsg.transform.parent.gameObject.SetActive(true);
        lbScrollMsg.text = KConfig.sysScrollMsgs[scrollMsgIndex];
        scrollMsg.ResetPosition();
        // Scroll time is the label width divided by the speed, plus one second. Example: width 500
        // at speed 25 gives 21 s of movement after the 5 s pause.
        scrollMsgTime = lbScrollMsg.width / msgSpeed + 1;
        showScrollMsg = true;
        // Advanced after display, so the next StartScrollMsg call picks the following message.
        scrollMsgIndex++;
    }

    public void HideScrollMsg ()
    {
        scrollMsg.transform.parent.gameObject.SetActive(false);
    }

    #endregion

    #region MainMenu

    /// <summary>
    /// Tracks which way the menu tweens last played; ToggleMainMenu uses it to choose the
    /// direction.
    /// </summary>
    private bool isMainMenuShowing = false;

	public GameObject mainMenu;

	// Menu
	public GameObject verticalMenu;
	public GameObject horizontalMenu;

	public UILabel lbApplyCount;
    public UILabel lbFreeGachaCount;
    public UILabel lbCanSummonCount;
    public UILabel lbNewEquipCount;
	public UILabel lbEventQuestQuotaCount;
    public UILabel lbDiscoveryBoxCount;
    public UILabel lbRaidCount;
    public UILabel lbGuildCount;
    public UILabel lbPVPCount;

    public UIButton pvpBtn;
    public UIButton friendBtn;
    public UIButton storeBtn;
    public UIButton raidBtn;
    public UIButton buildBtn;
    public UIButton guildBtn;
    public UIButton mazeBtn;

    /// <summary>
    /// Seconds used for the menu slide when tweening is asked for; otherwise the duration is 0.
    /// </summary>
    public float menuTweenDuration = 1.0f;

	public void ShowMainMenu (bool tween = false) {
		isMainMenuShowing = true;
		
		TweenPosition vTween = verticalMenu.GetComponent<TweenPosition>();
		TweenPosition hTween = horizontalMenu.GetComponent<TweenPosition>();

		// A duration of 0 makes the tween jump straight to its end position.
		vTween.duration = tween ? menuTweenDuration : 0;
		hTween.duration = tween ? menuTweenDuration : 0;
		
		vTween.PlayForward();
		hTween.PlayForward();
	}
	
	public void HideMainMenu (bool tween = false) {
		// On the home page the menu is kept open, so hiding is refused there.
		if (KUIPage.navigator.Count > 0 && KUIPage.navigator.Peek().GetType() == typeof(KPageHome))
			return;
		
		isMainMenuShowing = false;
		
        TweenPosition vTween = verticalMenu.GetComponent<TweenPosition>();
        TweenPosition hTween = horizontalMenu.GetComponent<TweenPosition>();

        vTween.duration = tween ? menuTweenDuration : 0;
		hTween.duration = tween ? menuTweenDuration : 0;

        vTween.PlayReverse();
		hTween.PlayReverse();
	}

	public void ToggleMainMenu () {
		// The same home-page guard as HideMainMenu, so toggling does nothing on home.
		if (KUIPage.navigator.Count > 0 && KUIPage.navigator.Peek().GetType() == typeof(KPageHome))
				return;
		
        if (isMainMenuShowing)
		{
            HideMainMenu(true);
		}
        else
		{
			ShowMainMenu(true);
		}
    }
    #endregion

    public GameObject pfUnlockEffect;

    #region Action

    public void GoToHome()
    {
        // Compares the page instance itself rather than its type, unlike the other GoTo methods.
        if (!KMainUI.Instance().pgHome.Equals(KUIPage.navigator.Peek()))
            KMainUI.OpenHome();
    }

    public void GoToBag()
    {
        if (KUIPage.navigator.Peek().GetType() != typeof (KPageBag))
        {
            KMainUI.CloseTillHome();
            KMainUI.OpenBag();
        }
        else
            HideMainMenu();
    }

    public void GoToBuild()
    {
        if (KUIPage.navigator.Peek().GetType() != typeof (KPageUpgrade))
        {
            // Passing true to CheckUnlock here, in contrast with the false used for the colour
            // check in Update; a locked feature stops the navigation.
            if (!KUnlock.CheckUnlock(KUnlock.UnlockStatus.UnlockBuild, true))
                return;

            KMainUI.CloseTillHome();
            // Opens the build page on the equipment upgrade tab with a null argument and 5.
            KMainUI.OpenBuild(KPageUpgrade.UpgradeType.UpgradeEquipment, null, 5);
        }
        else
            HideMainMenu();
    }

    public void GoToHeroList()
    {
        if (KUIPage.navigator.Peek().GetType() != typeof (KPageHeroList))
        {
            KMainUI.CloseTillHome();
            KMainUI.OpenHeroList();
        }
        else
            HideMainMenu();
    }

    public void GoToMap()
    {
        if (KUIPage.navigator.Peek().GetType() != typeof (KPageMap))
        {
            KMainUI.CloseTillHome();
            KMainUI.OpenMap();
        }
        else
            HideMainMenu();
    }

    public void GoToRaid()
    {
        if (KUIPage.navigator.Peek().GetType() != typeof (KPageRaid))
        {
            if (!KUnlock.CheckUnlock(KUnlock.UnlockStatus.UnlockSaga, true))
                return;

            KMainUI.CloseTillHome();
            KMainUI.OpenRaid();
        }
        else
            HideMainMenu();
    }

    public void GoToGacha()
    {
        if (KUIPage.navigator.Peek().GetType() != typeof (KPageGacha))
        {
            KMainUI.CloseTillHome();
            KGachaTools.OpenPageGacha();
        }
        else
            HideMainMenu();
    }

    public void GoToPVP()
    {
        if (KUIPage.navigator.Peek().GetType() != typeof (KPagePVP))
        {
            if (!KUnlock.CheckUnlock(KUnlock.UnlockStatus.UnlockPVP, true))
                return;

            KMainUI.CloseTillHome();
            KPVPTools.OpenPagePVP();
        }
        else
            HideMainMenu();
    }

    public void GoToFriend()
    {
        if (KUIPage.navigator.Peek().GetType() != typeof (KPageFriendList))
        {
            if (!KUnlock.CheckUnlock(KUnlock.UnlockStatus.UnlockFriend, true))
                return;

            KMainUI.CloseTillHome();
            KFriendTools.OpenPageFriend();
        }
        else
            HideMainMenu();
    }

    public void GoToShop()
    {
        if (KUIPage.navigator.Peek().GetType() != typeof (KPageShop))
        {
            if (!KUnlock.CheckUnlock(KUnlock.UnlockStatus.UnlockStore, true))
                return;

            KMainUI.CloseTillHome();
            KShopTools.OpenShopWithType(KPlayer.ShopType.Court);
        }
        else
            HideMainMenu();
    }

    public void GoToConfig()
    {
        if (KUIPage.navigator.Peek().GetType() != typeof (KPageConfig))
        {
            KMainUI.CloseTillHome();
            KMainUI.OpenConfig();
        }
        else
            HideMainMenu();
    }

    public void GoToGuild()
    {
        if (KUIPage.navigator.Peek().GetType() != typeof (KPageGuild))
        {
            if (!KUnlock.CheckUnlock(KUnlock.UnlockStatus.UnlockGuid, true))
                return;

            KMainUI.CloseTillHome();
            KMainUI.OpenGuild(KPageGuild.ShowType.Index);
        }
        else
            HideMainMenu();
    }

    public void GoToDiscovery()
    {
        if (KUIPage.navigator.Peek().GetType() != typeof (KPageDiscovery))
        {
            if (!KUnlock.CheckUnlock(KUnlock.UnlockStatus.UnlockMaze, true))
                return;
            // Unlike the other GoTo methods, this opens the page without first calling
            // CloseTillHome.
            KDiscoveryTools.OpenPageDiscovery();
        }
        else
            HideMainMenu();
    }

    #region Message

    public void UpdateApplyCount()
    {
        int count = KFriendTools.GetApplyCount();

        // A zero count hides the badge instead of showing "0"; the update methods below follow the
        // same rule.
        if (count == 0)
            lbApplyCount.gameObject.SetActive(false);
        else
        {
            lbApplyCount.gameObject.SetActive(true);
            lbApplyCount.text = count.ToString();
        }
    }

    public void UpdateFreeGachaCount()
    {
        int count = KGachaTools.GetFreeGachaCount();

        if (count == 0)
            lbFreeGachaCount.gameObject.SetActive(false);
        else
        {
            lbFreeGachaCount.gameObject.SetActive(true);
            lbFreeGachaCount.text = count.ToString();
        }
    }

    public void UpdateCanSummonCount()
    {
        int count = 0;
        
        // Used as a set of the template ids of heroes the player already owns.
        Dictionary<int, bool> temp = new Dictionary<int, bool>();

        foreach (var v1 in KPlayer.Instance().heroes)
            temp[v1.Value.heroTemplate.id] = true;

        foreach (var v1 in KConfig.HeroTemplates())
        {
            // Owned heroes are skipped; only heroes not yet owned can be summoned.
            if (temp.ContainsKey(v1.Value.id))
                continue;

            int fragment = 0;
            if (KPlayer.Instance().items.ContainsKey(KItem.FragmentId(v1.Value.id)))
            {
                KItem item = KPlayer.Instance().items[KItem.FragmentId(v1.Value.id)];
                fragment = item.itemCount;
            }

            if (fragment <= 0)
                continue;

            // When no "+1" entry exists, the cost stays 999, so the hero is counted only with at
            // least 999 fragments.
            int fragment_cost = 999;
            if (KConfig.heroClassLvData.ContainsKey(v1.Value.id + "+1"))
            {
                // Looks up the config row keyed by the template id followed by "+1". Example: hero
                // 12 with 30 fragments and a "12+1" fragment cost of 50 is not counted.
                fragment_cost = KPersist.AsInt(KConfig.heroClassLvData[v1.Value.id + "+1"]["fragment"]);
            }
            
            if (fragment >= fragment_cost)
                count++;
        }

        if (count == 0)
            lbCanSummonCount.gameObject.SetActive(false);
        else
        {
            lbCanSummonCount.gameObject.SetActive(true);
            lbCanSummonCount.text = count.ToString();
        }
    }

    void UpdateNewEquipCount()
    {
        int count = KPlayer.Instance().NewEquipCount();

        if (count == 0)
            lbNewEquipCount.gameObject.SetActive(false);
        else
        {
            lbNewEquipCount.gameObject.SetActive(true);
            lbNewEquipCount.text = count.ToString();
        }
    }

    public void UpdateEventQuestCount()
    {
        int count = KQuestMap.GetEventQuestQuotaSum();
        if (count > 0)
        {
            lbEventQuestQuotaCount.gameObject.SetActive(true);
            // Counts above 99 show "!" instead of the number.
            if (count <= 99)
            {
                lbEventQuestQuotaCount.text = count.ToString();
            }
            else
            {
                lbEventQuestQuotaCount.text = "!";
            }
        }
        else
        {
            lbEventQuestQuotaCount.gameObject.SetActive(false);
        }
    }

    public void UpdateDiscoveryBoxCount()
    {
        int count = KDiscoveryTools.GetCanOpenBoxCount();
        if (count > 0)
        {
            lbDiscoveryBoxCount.gameObject.SetActive(true);
            lbDiscoveryBoxCount.text = count.ToString();
        }
        else
            lbDiscoveryBoxCount.gameObject.SetActive(false);
    }

    public void UpdateRaidCount()
    {
        // Nothing is changed until the player is initialised, so the badges keep their previous
        // state.
        if (KPlayer.inited)
        {
            // The guild badge is shown when the four guild-related values sum to more than zero;
            // no number is written to it.
            lbGuildCount.gameObject.SetActive(KPlayer.Instance().raidCountMixed + KPlayer.Instance().GuildTaskTip + KGuildDiscoveryTools.discoveryGrade + KPlayer.Instance().InGuildBattleButtonTip > 0);
            lbRaidCount.gameObject.SetActive(KPlayer.Instance().raidCountEnv > 0);
        }
    }

    public void UpdatePVPCount()
    {
        // The badge shows the total challenge count from both PVP tools.
        int challengeTimes = KPVPTools.ShareTools().GetChallengeTimes() + KPVP3Tools.ShareTools().GetChallengeTimes();

        if (challengeTimes > 0)
        {
            lbPVPCount.gameObject.SetActive(true);
            lbPVPCount.text = challengeTimes.ToString();
        }
        else
        {
            lbPVPCount.gameObject.SetActive(false);
        }
    }
    #endregion
    #endregion
}
