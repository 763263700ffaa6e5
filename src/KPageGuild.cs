/*
 * Runs the guild screen: players outside a guild get create, join and top-list panels, and members
 * get tabbed views (index, members, level-up, other guilds). InitPage fetches guild info from the
 * server, opens the page on the first reply only, checks for a level-up popup, then routes through
 * SwitchShowType. SwitchShowType relies on the containers array that Init builds, so Init must run
 * before any view switch. While a level-up is in progress, FixedUpdate polls the guild's progress
 * each physics step and sends FinishLvUp once the countdown reaches zero; waitForFinish stops it
 * from sending again. A global UICamera press handler, added in Start and removed in OnDestroy,
 * shows a buff panel while the level badge is held.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System;
using LitJson;

public class KPageGuild : KUIPage
{
	/// <summary>
	/// Order matters: SwitchShowType treats every value numbered above OtherGuild as an action
	/// opened over the index view rather than a tab of its own, so reordering members changes
	/// routing.
	/// </summary>
	public enum ShowType
	{
		Index = 0,
		Detail,
		Member,
		LvUp,
		OtherGuild,
		Max,
		Raid,
		Donate,
		Bless,
		Quest,
		GuldDiscovery,
		GuildBattle,
	}

	/// <summary>
	/// NGUI colour tag put before numbers in the countdown labels; each use is closed with "[-]".
	/// </summary>
	private const string NumColor = "[edc06d]";
	/// <summary>
	/// Soul cost of creating a guild. It is compared with the player's soul for the label colour
	/// and the confirm button, and checked again through KMainUI.CheckSoulIsEnough on confirm.
	/// </summary>
	private const int CreateCost = 300;
	private const int raidCount = 0;
	
	public UILabel createBtnLabel;
	public UILabel joinBtnLabel;
	public UILabel guildTitleLabel;
	
	public UIButton createConfrimBtn;
	public UIButton createCancelBtn;
	public UILabel createCostLabel;
	public UILabel chooseIconLabel;
	
	public GameObject unjoinButtons;
	public GameObject unjoinContainer;
	public GameObject createContainer;
	public GameObject joinContainer;
	public UIInput guildNameInput;
	public UISprite changeAvatarSp;

	public UIInput searchGuildInput;
	public GameObject pfGuildItem;
	public UIScrollView searchScroll;
	public UIGrid searchGrid;
	
	public GameObject pfSearchItemDetail;
	
	public GameObject joinedContainer;
	public UISprite guildAvatarSp;
	public UILabel nameLabel;
	public UILabel idLabel;
	public UILabel memCountLabel;
	public UILabel unionMoneyLabel;
	public UILabel announceLabel;
	public UILabel announceTxtLabel;
	
	public UIButton indexButton;
	public UIButton memButton;
	public UIButton donateButton;

	public UIButton lvUpButton;
	public UIButton raidButton;
	public UIButton questButton;
	public UIButton shopButton;
	public UIButton blessButton;

	public GameObject buffButton;
	public UIButton otherGuildButton;
	public UIButton battleButton;
	
	public UIButton editButton;
	public UIButton manageButton;
	public UIButton logButton;

	public GameObject pfEditNotice;
	public GameObject pfManage;
	public GameObject pfLog;

	public GameObject pfBless;
	public GameObject pfQuest;
	
	public GameObject indexContainer;
	public GameObject memberContainer;
	public GameObject lvUpContainer;
	public GameObject othersContainer;

	public UILabel chairmanLabel;
	public UILabel requireLabel;

	public GameObject pfGuildLvBuff;
	
	/// <summary>
	/// Re-read from the member grid's parent on every UpdateMemInfo call and given to each new
	/// member row's drag component.
	/// </summary>
	UIScrollView scroll;

	public UIGrid grid;
	public GameObject pfGuildMember;

	public UILabel lvText;
	public UILabel lvLabel;
	public UILabel costText;
	public UILabel costNumLabel;
	public GameObject needContainer;
	public UIButton confirmBtn;
	public UILabel raidIconText;
	public UIGrid ownContainer;

	public GameObject pfCountItem;
	public GameObject inprogressContainer;
	public GameObject notinprogressContainer;

	public UILabel lvUpText;

	public UIProgressBar progress;
	public UILabel progressLabel;
	public UILabel accText;
	public UIButton staminaBtn;
	public UIButton crystalBtn;
	public UILabel staminaCount;
	public UILabel crystalCount;

	public GameObject pfDonate;

	public UILabel nextCountdownLabel;
	public UILabel totalCountdownLabel;

	public UILabel noneLabel;

	public UILabel sagaHint;
	public UILabel questHint;
	public UILabel discoveryHint;
	public UILabel guildBattleHint;
	
	public GameObject pfGuildLvUp;
	
	public bool refreshQuest;
	
	/// <summary>
	/// Avatar picked in the create panel, set by ChangeAvatarDone; 0 means none was chosen, and
	/// CreateConfirmClicked refuses it.
	/// </summary>
	int avatarId;

	/// <summary>
	/// Starts at Max so the first SwitchShowType call never matches and returns early; afterwards
	/// it only holds Index, Member, LvUp or OtherGuild.
	/// </summary>
	ShowType showingType = ShowType.Max;

	/// <summary>
	/// Makes InitPage open the page and run the level-up popup check only on the first guild-info
	/// reply, not on later reloads.
	/// </summary>
	bool popEnd = false;

	/// <summary>
	/// Filled in Init; SwitchShowType hides all four before showing the one it needs.
	/// </summary>
	GameObject[] containers;
	/// <summary>
	/// Buff popup that exists only while the level badge is held down; longPressed creates and
	/// destroys it.
	/// </summary>
	GameObject lvBuffPanel;

	/// <summary>
	/// Required progress for the running upgrade, cached by ShowProgressContainer and used by
	/// FixedUpdate as the bar's denominator.
	/// </summary>
	int totalProgress;
	/// <summary>
	/// True from the moment the countdown hits zero until one second after FinishLvUp's success, so
	/// FixedUpdate does not send a finish request every step.
	/// </summary>
	bool waitForFinish;
	bool pressed;

	/// <summary>
	/// Battle area captured by InitPage during a replay; OpenGuildBattlePage hands it to the map
	/// once and resets it to 0.
	/// </summary>
	int restoreBattleArea;

	/// <summary>
	/// Guild names containing an ASCII space or a full-width space are rejected.
	/// </summary>
	char[] nameFilters = new char[]{' ', '　'};
	
	public override void Init ()
	{
		// containers must be built here before any SwitchShowType call, because that method loops
		// over it.
		base.Init();
		containers = new GameObject[] {indexContainer,
			memberContainer, lvUpContainer, othersContainer
		};
	}
	
	// Use this for initialization
	void Start ()
	{
		// Subscribes to every press in the UI; the matching removal in OnDestroy keeps a destroyed
		// page from being called.
		UICamera.onPress += longPressed;
	}
	
	void OnDestroy()
	{
		UICamera.onPress -= longPressed;
	}
	
	public void InitPage(ShowType type = ShowType.Index) {
		// A guild-battle request during a replay looks for the battle whose schedule id matches
		// the replay, first the current one and then the last one, and keeps its entry area so the
		// map reopens there.
		if (type == ShowType.GuildBattle && KGuildBattle.isPlayingVideo && KGuildBattle.replaySceduleId != 0) {
			if (KPlayer.Instance().guild.guildBattle != null && KPlayer.Instance().guild.guildBattle.scheduleId == KGuildBattle.replaySceduleId) {
				restoreBattleArea = KPlayer.Instance().guild.guildBattle.enterAreaId;
			}else if (KPlayer.Instance().guild.lastGuildBattle != null && KPlayer.Instance().guild.lastGuildBattle.scheduleId == KGuildBattle.replaySceduleId) {
				restoreBattleArea = KPlayer.Instance().guild.lastGuildBattle.enterAreaId;
			}
		}
		
		// force = true on the switch rebuilds the view even when the same type is already showing,
		// so fresh guild data is always drawn.
		StartCoroutine(
			KGuild.GetGuildInfo(delegate(JsonData data) {
				if (!popEnd) {
					Open();
					popEnd = true;
					CheckAndPopLvUp();
				}

				if (KPlayer.Instance().guildId != 0) {
					// Discovery info is only requested for players who belong to a guild.
					KGuildDiscoveryTools.GetDiscoveryInfo(null, null, null, false);
				}
			SwitchShowType(type, null, true);
		}, false));
	}
	
	public void OpenCreateContainer() {
		// Seconds left before the player may create a guild after leaving one. For example,
		// lastGetOutTime 1000 and now 5000 give 1000 + 21600 - 5000 = 17600 > 0, so a countdown
		// message shows and the panel stays closed.
		int timeLast = KPlayer.Instance().lastGetOutTime + 21600 - KUtil.NowServerTimestamp();
		if (timeLast > 0) {
			KPopupMessage.Create(KConfig.Txt("ui_hero_18"), KUtil.CountDownString(timeLast, true) + KConfig.Txt("ui_guild_1"));
			return;
		}
		
		// Clears every button sprite so the avatar slot is blank until ChangeAvatarDone fills it.
		UIButton guidSpButton = changeAvatarSp.GetComponent<UIButton>();
		guidSpButton.normalSprite = guidSpButton.hoverSprite =
			guidSpButton.disabledSprite = guidSpButton.pressedSprite = string.Empty;
		unjoinButtons.SetActive(false);
		joinContainer.SetActive(false);
		createContainer.SetActive(true);
		
		createCostLabel.text = "×" + CreateCost.ToString();
		createConfrimBtn.isEnabled = true;
		// The confirm button is enabled even when soul is short; only the label turns red here,
		// and the cost is checked again on confirm.
		createCostLabel.color = KPlayer.Instance().soul >= CreateCost ? Color.white : Color.red;
	}
	
	public void OpenJoinContainer() {
		unjoinButtons.SetActive(false);
		joinContainer.SetActive(true);
		createContainer.SetActive(false);
		
		// A null keyword makes SearchGuilds send no "keyWord", giving the server's default
		// listing.
		StartCoroutine(SearchGuilds(null));
	}
	
	void OnEnable() {
		// When the page is enabled again with the create panel visible, the confirm button and
		// cost colour are re-evaluated against the current soul.
		if (createConfrimBtn != null && createConfrimBtn.gameObject.activeInHierarchy) {
			createConfrimBtn.isEnabled = KPlayer.Instance().soul >= CreateCost;
			createCostLabel.color = KPlayer.Instance().soul >= CreateCost ? Color.white : Color.red;
		}

	}
	
	#region 	公会-主
	public void ShowLvUpClicked() {
		SwitchShowType(ShowType.LvUp);
	}
	
	public void DonateClicked() {
		// Popups like this one are parented to the UI root, not to this page.
		KPopGuildDonate popDonate = NGUITools.AddChild(KMainUI.UIRoot().gameObject, pfDonate).GetComponent<KPopGuildDonate>();
		popDonate.Open();
	}
	
	public void EditClicked() {
		KPopEditNotice popEdit = NGUITools.AddChild(KMainUI.UIRoot().gameObject, pfEditNotice).GetComponent<KPopEditNotice>();
		popEdit.SetText(KPlayer.Instance().guild.noticeContent);
		popEdit.Open();
	}
	
	public void SearchClicked() {
		StartCoroutine(SearchGuilds(searchGuildInput.value));
	}
	
	public void OpenQuest() {
		// The flag is cleared before the request so only one refresh happens. The index view is
		// rebuilt with the new data before the quest popup opens over it.
		if (refreshQuest) {
			refreshQuest = false;
			StartCoroutine(KGuild.GetGuildInfo(delegate(JsonData data) {
				SwitchShowType(ShowType.Index, null, true);
				NGUITools.AddChild(KMainUI.UIRoot().gameObject, pfQuest).GetComponent<KPopGuildQuest>().Open();
			}, false));
		}else {
			NGUITools.AddChild(KMainUI.UIRoot().gameObject, pfQuest).GetComponent<KPopGuildQuest>().Open();
		}
		
	}
	
	public void UpdateIndexInfo() {
		// guildId 0 means no guild: the joined view is hidden and the create/join panel is reset
		// to its buttons and localized texts.
		if (KPlayer.Instance().guildId == 0) {
			joinedContainer.SetActive(false);
			
			unjoinContainer.SetActive(true);
			unjoinButtons.SetActive(true);
			createContainer.SetActive(false);
			joinContainer.SetActive(false);
			
			createBtnLabel.text = KConfig.Txt("ui_guild_3");
			joinBtnLabel.text = KConfig.Txt("ui_guild_4");
			createConfrimBtn.transform.GetChild(0).GetComponent<UILabel>().text = KConfig.Txt("23_confirm");
			createCancelBtn.transform.GetChild(0).GetComponent<UILabel>().text = KConfig.Txt("24_cancel");
			chooseIconLabel.text = KConfig.Txt("ui_guild_5");
			guildNameInput.defaultText = KConfig.Txt("ui_guild_6");
			searchGuildInput.defaultText = KConfig.Txt("ui_guild_7");
			
			unjoinIndexTab.transform.GetChild(0).GetComponent<UILabel>().text = KConfig.Txt("ui_guild_4");
			unjoinTopTab.transform.GetChild(0).GetComponent<UILabel>().text = KConfig.Txt("ui_guild_137");
			
			// Puts the unjoined tabs and panels back to the create-or-join state.
			CreateOrJoinClicked();
		}else {
			unjoinContainer.SetActive(false);
			joinedContainer.SetActive(true);
			
			manageButton.transform.GetChild(0).GetComponent<UILabel>().text = KConfig.Txt("ui_guild_8");
			logButton.transform.GetChild(0).GetComponent<UILabel>().text = KConfig.Txt("ui_guild_9");
			memButton.transform.GetChild(0).GetComponent<UILabel>().text = KConfig.Txt("ui_guild_10");
			donateButton.transform.GetChild(0).GetComponent<UILabel>().text = KConfig.Txt("ui_guild_155");
			lvUpButton.transform.GetChild(0).GetComponent<UILabel>().text = KConfig.Txt("ui_guild_12");
			raidButton.transform.GetChild(0).GetComponent<UILabel>().text = KConfig.Txt("ui_guild_13");
			questButton.transform.GetChild(0).GetComponent<UILabel>().text = KConfig.Txt("ui_guild_14");
			shopButton.transform.GetChild(0).GetComponent<UILabel>().text = KConfig.Txt("ui_guild_15");
			blessButton.transform.GetChild(0).GetComponent<UILabel>().text = KConfig.Txt("ui_discovery_41");
			battleButton.transform.GetChild(0).GetComponent<UILabel>().text = KConfig.Txt("ui_guildbt_8");
			editButton.transform.GetChild(0).GetComponent<UILabel>().text = KConfig.Txt("ui_guild_17");
			otherGuildButton.transform.GetChild(0).GetComponent<UILabel>().text = KConfig.Txt("ui_guild_137");
			
			var guild = KPlayer.Instance().guild;
			guildAvatarSp.spriteName = "guildIcon_" + guild.avatar.ToString();
			nameLabel.text = guild.name + "(LV" + guild.lv.ToString() + ")";
			idLabel.text = guild.codeId;
			// Member count is shown against a fixed 50.
			memCountLabel.text = guild.personNumber.ToString() + "/" + 50.ToString();
			
			UpdateMoneyLabel();
			announceTxtLabel.text = KConfig.Txt("ui_guild_20");
			announceLabel.text = guild.noticeContent;
			// Shows the player's own name when they are the chairman, otherwise the stored
			// chairman name.
			chairmanLabel.text = guild.chairmanId == KPlayer.Instance().id ? KPlayer.Instance().name :  guild.chairmanName;
			requireLabel.text = KGuild.RequirementsString(guild.thresholdLv);
			
			// The notice edit button is visible only to players with EditNotice authority.
			editButton.gameObject.SetActive(KGuild.PlayerHaveAuthority(KGuild.Authority.EditNotice));
			
			buffButton.transform.GetChild(0).GetComponent<UILabel>().text = "[00d000]LV" + guild.lv.ToString() + "[-]";
			
			UpdateHint();
		}
		
	}
	#endregion

	#region 	公会-升级
	void UpdateLvUpContainer() {
		KGuild guild = KPlayer.Instance().guild;
		// A nonzero lvUpStartTime means an upgrade is running, so the progress panel is shown
		// instead of the cost panel.
		if (guild.lvUpStartTime != 0) {
			ShowProgressContainer();
		}
		else {
			ShowLvUpContainer();
		}
	}
	
	public void UpdateMoneyLabel() {
		// Gold is red when it has reached the cap and green below it; for example 500 of 500 is
		// red and 499 of 500 is green.
		unionMoneyLabel.text = KConfig.Txt("ui_guild_22") + (KPlayer.Instance().guild.gold >= KPlayer.Instance().guild.guildMaxGold ? " [ff0000]" : " [00d000]") +
			KPlayer.Instance().guild.gold.ToString() + "[-][00d000]/" + KPlayer.Instance().guild.guildMaxGold.ToString() + "[-]";
	}
	#endregion

	#region 	公会-成员
	void UpdateMemInfo(JsonData data) {
		scroll = grid.transform.parent.GetComponent<UIScrollView>();
		// Rows are reused by index, extra rows are created from the prefab, and surplus rows are
		// removed. Data that is not an array leaves the rows untouched, but they are still
		// re-sorted.
		if (data.IsArray) {
			int i = 0;
			for (; i < data.Count; ++ i) {
				KUIGuildMemberItem item = null;
				if (i < grid.transform.childCount) {
					item = grid.transform.GetChild(i).GetComponent<KUIGuildMemberItem>();
				}else {
					item = NGUITools.AddChild(grid.gameObject, pfGuildMember).GetComponent<KUIGuildMemberItem>();
					item.gameObject.AddComponent<UIDragScrollView>().scrollView = scroll;
				}
				item.InitWithJson(data[i], KPopGuildManageDetail.GuildManageType.ShowMembers, null, null);
			}
			// Detaching each child lowers childCount at once, so the loop advances without
			// incrementing i. Destroy alone is deferred to the end of the frame, and without
			// detaching this loop would never end.
			while (i < grid.transform.childCount) {
				Transform child = grid.transform.GetChild(i);
				child.parent = null;
				child.gameObject.SetActive(false);
				Destroy(child.gameObject);
			}
		}
		
		// Alphabetic sorting orders rows by their GameObject names.
		grid.sorting = UIGrid.Sorting.Alphabetic;
		grid.Reposition();
	}
	#endregion

	#region 	公会-创建
	public void CreateCancelClicked() {
		createContainer.SetActive(false);
		unjoinButtons.SetActive(true);
	}
	
	public void ChooseAvatarClicked() {
		KPopGuildChooseAvatar popChooseAvatar = NGUITools.AddChild(KMainUI.UIRoot().gameObject, KPrefabSet.Instance().pfGuildChooseAvatar)
			.GetComponent<KPopGuildChooseAvatar>();
		popChooseAvatar.onConfirm = ChangeAvatarDone;
		popChooseAvatar.Open();
	}
	
	void ChangeAvatarDone(int id) {
		avatarId = id;
		// An id of 0 keeps the previous sprite name. The disabled sprite stays as
		// OpenCreateContainer cleared it.
		if (id != 0) {
			changeAvatarSp.spriteName = "guildIcon_" + id.ToString();
		}
		changeAvatarSp.atlas = KPrefabSet.Instance().pfIconAtlas;
		UIButton guidSpButton = changeAvatarSp.GetComponent<UIButton>();
		guidSpButton.normalSprite = guidSpButton.hoverSprite =
			guidSpButton.pressedSprite = changeAvatarSp.spriteName;
	}
	
	public void LogButtonClicked() {
		StartCoroutine(CheckLog());
	}
	
	public void BlessClicked() {
		KPopGuildBless popBless = NGUITools.AddChild(KMainUI.UIRoot().gameObject, pfBless).GetComponent<KPopGuildBless>();
		popBless.Open();
	}
	
	IEnumerator CheckLog() {
		KConnectorApi api = new KConnectorApi();
		yield return api.Request("logic.guildHandler.getEventLog", null);
		KResponse<JsonData> rs = api.LastResponse();
		// Any non-200 reply ends silently, with no popup.
		if (rs.code != 200) {
			yield break;
		}
		
		KPopGuildLog pop = NGUITools.AddChild(KMainUI.UIRoot().gameObject, pfLog).GetComponent<KPopGuildLog>();
		pop.InitWithJson(rs.data);
		pop.Open();
	}
	
	public void ManageClicked() {
		KPopGuildManage pop = NGUITools.AddChild(KMainUI.UIRoot().gameObject, pfManage).GetComponent<KPopGuildManage>();
		pop.Open();
	}
	
	public void CreateConfirmClicked() {
		// Checks run in order: avatar, empty name, forbidden spaces and length, then soul. For
		// example "ab" passes the length check, while "a b" and any name over 10 characters fail
		// it.
		if (avatarId == 0) {
			//choose avatar
			KPopupMessage.Create(KConfig.Txt("ui_hero_18"), KConfig.Txt("ui_guild_29"));
			return;
		}
		if (guildNameInput.value == null || guildNameInput.value == string.Empty) {
			//rename
			KPopupMessage.Create(KConfig.Txt("ui_hero_18"), KConfig.Txt("ui_guild_30"));
			return;
		}
		
		if (guildNameInput.value.IndexOfAny(nameFilters) != -1 ||
			guildNameInput.value.Length > 10 || guildNameInput.value.Length < 2) {
			//invalid name
			KPopupMessage.Create(KConfig.Txt("ui_hero_18"), KConfig.Txt("ui_guild_140"));
			return;
		}
		
		if (KMainUI.CheckSoulIsEnough(CreateCost)) {
			StartCoroutine(CreateGuild());
		}
	}
	
	public IEnumerator CreateGuild() {
		Hashtable param = new Hashtable();
		param["name"] = guildNameInput.value;
		param["avatar"] = avatarId;
		
		KConnectorApi api = new KConnectorApi();
		yield return api.Request("logic.guildHandler.createGuild", param);
		KResponse<JsonData> rs = api.LastResponse();
		
		// 22001 shows the rename message. 22000 reloads the index without touching soul. Other
		// non-200 codes stop silently. Only 200 updates soul from the reply before reloading.
		if (rs.code == 22001) {
			//rename
			KPopupMessage.Create(KConfig.Txt("ui_hero_18"), KConfig.Txt("ui_guild_31"));
			yield break;
		}
		if (rs.code == 22000) {
			InitPage(ShowType.Index);
			yield break;
		}
		
		if (rs.code != 200) {
			yield break;
		}
		
		KPlayer.Instance().soul = KPersist.AsInt(rs.data["soul"]);
		
		InitPage(ShowType.Index);
	}
	#endregion

	#region 	公会-搜索
	/// <summary>
	/// Asks for 10 results and sends "keyWord" only when the input is non-empty. The grid is
	/// cleared only after a 200 reply, so a failed search leaves the previous results on screen.
	/// </summary>
	public IEnumerator SearchGuilds(string input) {
		Hashtable param = new Hashtable();
		param["pageSize"] = 10;
		if (input != null && input.Length > 0) {
			param["keyWord"] = input;
		}
		
		KConnectorApi api = new KConnectorApi();
		yield return api.Request("logic.guildHandler.searchGuild", param);
		KResponse<JsonData> rs = api.LastResponse();
		if (rs.code != 200) {
			yield break;
		}

		KUIWindow.EmptyGrid(searchGrid);
		
		if (rs.data != null && rs.data.IsArray && rs.data.Count > 0) {
			for (int i = 0; i < rs.data.Count; ++ i) {
				KUIGuildItem item = NGUITools.AddChild(searchGrid.gameObject, pfGuildItem).GetComponent<KUIGuildItem>();
				item.InitWithGuild(KGuild.CreateExisted(rs.data[i]), SearchItemClicked);
				item.gameObject.AddComponent<UIDragScrollView>().scrollView = searchScroll;
			}
			
			searchGrid.Reposition();
		}
		// The scroll position is reset even when nothing was found, so an emptied list starts at
		// the top.
		searchScroll.ResetPosition();
	}
	
	/// <summary>
	/// Fetches up to 100 ranked guilds; the callback runs only on a 200 reply.
	/// </summary>
	public IEnumerator TopList(Action<JsonData> a) {
		Hashtable param = new Hashtable();
		param["pageSize"] = 100;
		
		KConnectorApi api = new KConnectorApi();
		yield return api.Request("logic.guildHandler.listGuildRank", param);
		KResponse<JsonData> rs = api.LastResponse();
		if (rs.code != 200) {
			yield break;
		}

		a.Invoke(rs.data);
	}
	#endregion
	
	void SearchItemClicked(KGuild guild) {
		// Guilds from a listing that lack both notice and raid stats are completed from the server
		// first. GetOtherInfo writes into the same KGuild object, so a later click on that item
		// pops the detail at once.
		if (guild.noticeContent == null && guild.raidStData == null) {
			StartCoroutine(GetOtherInfo(guild));
		}else {
			PopGuildDetail(guild);
		}
	}
	
	IEnumerator GetOtherInfo(KGuild guild) {
		Hashtable param = new Hashtable();
		param["guildId"] = guild.id;
		
		KConnectorApi api = new KConnectorApi();
		yield return api.Request("logic.guildHandler.getOtherInfo", param);
		KResponse<JsonData> rs = api.LastResponse();
		if (rs.code != 200) {
			yield break;
		}
		
		// Each field is overwritten only when the reply has it, and raid stats only when they are
		// a JSON object.
		if (KPersist.ContainsKey(rs.data, "lastNotice") &&
			KPersist.ContainsKey(rs.data["lastNotice"], "content")) {
			guild.noticeContent = rs.data["lastNotice"]["content"].ToString();
		}
		if (KPersist.ContainsKey(rs.data, "guildSagaSt") && rs.data["guildSagaSt"].IsObject) {
			guild.raidStData = rs.data["guildSagaSt"];
		}
		
		PopGuildDetail(guild);
	}
	
	void PopGuildDetail(KGuild guild) {
		// The detail popup is a child of this page, unlike the other popups, which go under the UI
		// root.
		KUIGuildItemDetail item = NGUITools.AddChild(gameObject, pfSearchItemDetail).GetComponent<KUIGuildItemDetail>();
		item.InitWithGuild(guild);
		item.Open();
	}

	#region 	顶部标签按钮
	
	public void ShowDetailClicked() {
		SwitchShowType(ShowType.Detail);
	}

	public void ShowMembers() {
		//按钮:公会成员
		StartCoroutine(KPlayer.Instance().guild.SearchMember(delegate(JsonData obj) {
			SwitchShowType(ShowType.Member, obj);
		}));
	}
	
	public void RaidClicked() {
		KMainUI.OpenRaid(true, KRaidBoss.RaidType.Union);
	}
	
	public void ShopButtonClicked() {
		KShopTools.OpenShopWithType(2);
	}
	
	#endregion
	
	public void SwitchShowType(ShowType type, JsonData data = null, bool force = false) {
		// Asking for the type already showing does nothing unless force is set. Players without a
		// guild always get Index. All containers are hidden and the four member tabs reset before
		// one is selected.
		if (showingType == type && !force) {
			return;
		}else {
			if (KPlayer.Instance().guildId == 0) {
				type = ShowType.Index;
			}
			
			foreach (var go in containers) {
				go.SetActive(false);
			}
			
			NormalizeTab(lvUpButton);
			NormalizeTab(memButton);
			NormalizeTab(indexButton);
			NormalizeTab(otherGuildButton);
			
			UIButton tab = null;
			switch (type) {
			// Action types show the index tab first. For example, Quest sets showingType to Index,
			// rebuilds the index, then opens the quest popup below.
			case ShowType.Index:
				case ShowType.Raid:
				case ShowType.Donate:
				case ShowType.Bless:
				case ShowType.Quest:
				case ShowType.GuldDiscovery:
				case ShowType.GuildBattle:
				showingType = ShowType.Index;
				indexContainer.SetActive(true);
				UpdateIndexInfo();
				tab = indexButton;
				break;
			case ShowType.Member:
				showingType = ShowType.Member;
				memberContainer.SetActive(true);
				UpdateMemInfo(data);
				tab = memButton;
				break;
			case ShowType.LvUp:
				showingType = ShowType.LvUp;
				lvUpContainer.SetActive(true);
				UpdateLvUpContainer();
				tab = lvUpButton;
				break;
			case ShowType.OtherGuild:
				showingType = ShowType.OtherGuild;
				othersContainer.SetActive(true);
				tab = otherGuildButton;
				UpdateOthersContainer(data);
				break;
			default:
				break;
			}
			
			// Runs after the index view is rebuilt, so the popup or page opens on top of it.
			if ((int)type > (int)ShowType.OtherGuild) {
				switch (type) {
				case ShowType.Bless:
					BlessClicked();
					break;
				case ShowType.Donate:
					DonateClicked();
					break;
				case ShowType.Quest:
					OpenQuest();
					break;
				case ShowType.Raid:
					RaidClicked();
					break;
				case ShowType.GuldDiscovery:
					KMainUI.OpenGuildDiscoveryPage();
					break;
				case ShowType.GuildBattle:
					OpenGuildBattlePage();
					break;
				}
			}

			SelectTab(tab);
			// The title is the selected tab's label, except for the index tab, which has its own
			// text.
			if (KPlayer.Instance().guildId > 0) {
				guildTitleLabel.text = tab == indexButton ?
					KConfig.Txt("ui_guild_40") : tab.transform.GetChild(0).GetComponent<UILabel>().text;
			}else {
				guildTitleLabel.text = KConfig.Txt("ui_menu_12");
			}
		}
	}
	
	public void IndexClicked() {
		SwitchShowType(ShowType.Index);
	}
	
	public void OthersClicked() {
		// Non-members take the second branch because SwitchShowType would force them back to
		// Index; their tabs and panels are swapped here directly.
		if (joinedContainer.activeSelf) {
			StartCoroutine(TopList(delegate (JsonData obj) {
				SwitchShowType(ShowType.OtherGuild, obj);
			}));
		}else {
			StartCoroutine(TopList(delegate (JsonData obj) {
				NormalizeTab(unjoinIndexTab);
				SelectTab(unjoinTopTab);
				
				unjoinButtons.SetActive(false);
				joinContainer.SetActive(false);
				createContainer.SetActive(false);
				othersContainer.SetActive(true);
				UpdateOthersContainer(obj);
			}));
		}
	}
	
	void UpdateOthersContainer(JsonData data) {
		// Same pattern as SearchGuilds: empty the grid, add one item per entry, reposition only
		// when entries exist, always reset the scroll.
		KUIWindow.EmptyGrid(othersGrid);
		
		if (data != null && data.IsArray && data.Count > 0) {
			for (int id = 0; id < data.Count; ++ id) {
				KUIGuildItem item = NGUITools.AddChild(othersGrid.gameObject, pfGuildItem).GetComponent<KUIGuildItem>();
				item.InitWithGuild(KGuild.CreateExisted(data[id]), SearchItemClicked);
				item.gameObject.AddComponent<UIDragScrollView>().scrollView = othersScroll;
			}
			
			othersGrid.Reposition();
		}
		
		othersScroll.ResetPosition();
	}
	
	void ShowProgressContainer() {
		notinprogressContainer.SetActive(false);
		inprogressContainer.SetActive(true);
		
		KGuild guild = KPlayer.Instance().guild;
			
		// Shows the level being upgraded to, one above the current level.
		lvUpText.text = string.Format(KConfig.Txt("ui_guild_32"), guild.lv + 1);
			
		// Cached once here; FixedUpdate reads this value on every step while the panel is visible.
		totalProgress = guild.TotalProcessForGuild();
			
		staminaBtn.transform.GetChild(0).gameObject.GetComponent<UILabel>().text = KConfig.Txt("ui_guild_33");
		crystalBtn.transform.GetChild(0).gameObject.GetComponent<UILabel>().text = KConfig.Txt("ui_guild_34");
	}
	
	void FixedUpdate() {
		// Runs only while the LvUp tab shows the progress panel and no finish request is pending.
		if (showingType == ShowType.LvUp && inprogressContainer.activeSelf && !waitForFinish) {
			KGuild guild = KPlayer.Instance().guild;
			
			// Progress is clamped to the total; for example current 120 with total 100 shows
			// "100/100" and a full bar.
			int current = Math.Min(guild.CurrentProgress, totalProgress);
			
			progress.value = (float)current/(float)totalProgress;
			
			progressLabel.text = current.ToString() + "/" + totalProgress.ToString();
			
			// Remaining seconds come from the end time minus the local clock, floored at 0.
			int totalSec = Math.Max(0, (int)(guild.lvUpEndTime - DateTime.Now).TotalSeconds);
			
			accText.text = KConfig.Txt("ui_guild_130") + ":" + NumColor + guild.lvUpProgress.ToString() + "[-]";
			totalCountdownLabel.text = KConfig.Txt("ui_guild_129") + KUtil.CountDownDayString(totalSec, NumColor);
			// Shows only the seconds part of the remainder; for example 125 seconds left shows 5.
			nextCountdownLabel.text = KConfig.Txt("ui_guild_128") + NumColor + (totalSec % 60) + "[-]";
			
			if(totalSec == 0) {
				// The flag is set before the coroutine starts, so the next step skips this block.
				waitForFinish = true;
				StartCoroutine(FinishLvUp());
			}
		}
	}
	
	/// <summary>
	/// On success, stores the new cap, level and progress. If no further upgrade has started, it
	/// switches to the cost panel and checks for the level-up popup.
	/// </summary>
	IEnumerator FinishLvUp() {
		KConnectorApi api = new KConnectorApi();
		yield return api.Request("logic.guildHandler.finishUpLv", null);
		
		KResponse<JsonData> res = api.LastResponse();
		if (res.code != 200) {
			yield break;
		}
		
		KGuild guild = KPlayer.Instance().guild;
		
		guild.guildMaxGold = KPersist.AsInt(res.data["guildMaxGold"]);
		guild.lv = KPersist.AsInt(res.data["level"]);
		guild.SetLvUpStartTimeAndProgress(KPersist.AsInt(res.data["lvUpStartTime"]), KPersist.AsInt(res.data["lvUpProcess"]));
		
		//update
		UpdateMoneyLabel();
		
		if (guild.lvUpStartTime == 0) {
			ShowLvUpContainer();
			CheckAndPopLvUp();
		}
		
		// The one-second pause before the flag clears keeps FixedUpdate from sending another
		// finish request right away.
		yield return new WaitForSeconds(1);
		
		waitForFinish = false;
	}
	#region 	公会升级
	public void ConfirmLvUpClicked() {
		//如果没有权限，给提示
		if (KGuild.PlayerHaveAuthority(KGuild.Authority.LvUp)) {
			StartCoroutine(StartLvUp());
		}else {
			KPopupMessage.Create(KConfig.Txt("ui_hero_18"), KConfig.Txt("ui_guild_21"));
		}
	}
	
	public void StaminaSpeedUp() {
		// Below 10 stamina the stamina purchase opens instead. Type 0 speeds up with stamina, and
		// type 1 (SouldSpeedUp) with soul after a check for 10.
		if (KPlayer.Instance().curStamina() < 10) {
			KMainUI.OpenAddStamina();
		}else {
			StartCoroutine(SpeedUp(0));
		}
	}
	
	public void SouldSpeedUp() {
		if (KMainUI.CheckSoulIsEnough(10)) {
			StartCoroutine(SpeedUp(1));
		}
	}
	
	IEnumerator SpeedUp(int type) {
		Hashtable param = new Hashtable();
		param["type"] = type;
		KConnectorApi api = new KConnectorApi();
		yield return api.Request("logic.guildHandler.speededUpLv", param);
		
		KResponse<JsonData> res = api.LastResponse();
		if (res.code != 200) {
			yield break;
		}
		
		// Level, gold and honor are saved before the bonus is applied so the float message can
		// show what was gained.
		int originLv = KPlayer.Instance().level;
		long originGold = KPlayer.Instance().gold;
		int originHonor = KPlayer.Instance().honorPoint;
		
		if (KPersist.ContainsKey(res.data, "bonusList")) {
			KBonusTools.GetBonusWithBonusListJson(res.data["bonusList"]);
		}
		if (KPersist.ContainsKey(res.data, "stamina")) {
			KPlayer.Instance().SetStamina(KPersist.AsInt(res.data["stamina"]), KPersist.AsInt(res.data["staminaUpTime"]));
		}
		if (KPersist.ContainsKey(res.data, "soul")) {
			KPlayer.Instance().soul = KPersist.AsInt(res.data["soul"]);
		}
		
		KPlayer.Instance().guild.SetLvUpStartTimeAndProgress(KPersist.AsInt(res.data["lvUpStartTime"]), KPersist.AsInt(res.data["lvUpProcess"]));
		KPlayer.Instance().guild.lv = KPersist.AsInt(res.data["level"]);
		KPlayer.Instance().guild.guildMaxGold = KPersist.AsInt(res.data["guildMaxGold"]);
		
		UpdateMoneyLabel();
		// If the reply ends the upgrade, the popup check runs and the cost panel replaces the
		// progress panel.
		if (KPlayer.Instance().guild.lvUpStartTime == 0) {
			CheckAndPopLvUp();
			ShowLvUpContainer();
		}
		
		KFloatMsg fmsg = NGUITools.AddChild(KMainUI.UIRoot().gameObject, KPrefabSet.Instance().pfFloatMsg).GetComponent<KFloatMsg>();
		fmsg.label.text = KConfig.Txt("ui_guild_131") + "1 " ;
		//等级
		if (type == 0) {
			fmsg.AppendSprite(KPrefabSet.Instance().pfIconAtlas, "UI_Font_EXP");
			// The exp shown is computed here as 19.5 + level × 0.5, truncated; for example level
			// 30 gives 34.5, shown as "+34". It is added only for the stamina type.
			fmsg.AppendLabel("+" + ((int)(19.5 + originLv * 0.5)).ToString() + " ");
		}
		
		if (originGold < KPlayer.Instance().gold) {
			fmsg.AppendSprite(KPrefabSet.Instance().pfIconAtlas, "UI_Gold coin");
			fmsg.AppendLabel("+" + (KPlayer.Instance().gold - originGold).ToString() + " ");
		}
		
		if (originHonor < KPlayer.Instance().honorPoint) {
			fmsg.AppendSprite(KPrefabSet.Instance().pfIconAtlas, "UI_Gold_2 coin");
			fmsg.AppendLabel("+" + (KPlayer.Instance().honorPoint - originHonor).ToString() + " ");
		}
		
		// Widens the message background to the label width plus 200.
		fmsg.transform.GetChild(1).GetComponent<UISprite>().width = fmsg.getLabelWidth() + 200;
	}
	
	IEnumerator StartLvUp() {
		KConnectorApi api = new KConnectorApi();
		yield return api.Request("logic.guildHandler.startUpLv", null);
		
		KResponse<JsonData> res = api.LastResponse();
		// 22005 shows a float message and reloads the whole page on the LvUp tab to pick up server
		// state.
		if (res.code == 22005) {
			KMainUI.CreateFloatMsg(KConfig.Txt("ui_guild_126"), 0, 0, 0);
			
			InitPage(ShowType.LvUp);
			
			yield break;
		}
		
		if (res.code != 200) {
			yield break;
		}
		
		// On success the guild gold and upgrade timing are updated, then the progress panel
		// replaces the cost panel.
		KPlayer.Instance().guild.gold = KPersist.AsInt(res.data["guildGold"]);
		KPlayer.Instance().guild.SetLvUpStartTimeAndProgress(KPersist.AsInt(res.data["lvUpStartTime"]), KPersist.AsInt(res.data["lvUpProcess"]));
		
		UpdateMoneyLabel();
		
		ShowProgressContainer();
	}
	
	void ShowLvUpContainer() {
		notinprogressContainer.SetActive(true);
		inprogressContainer.SetActive(false);
		
		KGuild guild = KPlayer.Instance().guild;
		// The top level is the number of entries in the level-up table; at or above it, no cost or
		// raid requirement is shown and confirm stays disabled.
		int maxLv = KConfig.guildLvUpData.Count;
		// Raid config is loaded before KConfig.raidBoss is read in the loop below.
		KConfig.LoadRaid();
		
		lvText.text = KConfig.Txt("ui_guild_36");
		lvLabel.text = "LV" + guild.lv.ToString() + (guild.lv >= maxLv ? KConfig.Txt("ui_guild_132") :("      LV" + (guild.lv + 1).ToString() ));
		lvLabel.transform.GetChild(0).gameObject.SetActive(guild.lv < maxLv);
		costText.text = KConfig.Txt("ui_guild_37");
		
		float cx = 25;
		// Children are detached before Destroy so childCount drops at once and both loops end.
		while (needContainer.transform.childCount > 0) {
			Transform child = needContainer.transform.GetChild(0);
			child.parent = null;
			Destroy(child.gameObject);
		}
		
		while (ownContainer.transform.childCount > 0) {
			Transform child = ownContainer.transform.GetChild(0);
			child.parent = null;
			Destroy(child.gameObject);
		}
		
		// Confirm is enabled only if the guild is below the top level, has enough gold and meets
		// every raid count.
		bool canConfirm = true;
		if (KPlayer.Instance().guild.lv >= maxLv) {
			noneLabel.gameObject.SetActive(true);
			canConfirm = false;
			costNumLabel.text = KConfig.Txt("ui_guild_22") + " --";
		}
		else {
			noneLabel.gameObject.SetActive(false);
			string color = null;
			if (guild.LvUpCostGold() > guild.gold) {
				canConfirm = false;
				color = "[ff0000]";
			}else {
				color = "[ffffff]";
			}
			costNumLabel.text = KConfig.Txt("ui_guild_22") + " " + color + guild.LvUpCostGold().ToString() + "[-]";
		}
		
		float maxChildX = 0;
		
		//result data initial - for items want to display
		List<int> arrangedBoss = new List<int>(KGuild.RaidCount);
		
		// Walks raid ids from 1001 to 1001 + RaidCount - 1. Required items sit 130 apart starting
		// at x 25, so three items go at 25, 155 and 285.
		for (int id = 1001; id < 1001 + KGuild.RaidCount; ++ id) {
			int count = KPlayer.Instance().guild.lv >= maxLv? 0 : guild.LvUpCountForRaid(id);
			if (count > 0) {
				//show counts
				KUICountRewardItem item = NGUITools.AddChild(needContainer, pfCountItem).GetComponent<KUICountRewardItem>();
				
				item.InitItem(KConfig.raidBoss[id].IconSpriteName(), count.ToString());
				item.transform.localPosition = new Vector3(cx, 0, 0);
				item.sp.width = item.sp.GetAtlasSprite().width;
				item.sp.height = item.sp.GetAtlasSprite().height;
				
				item.sp.transform.localScale = new Vector3(0.7f, 0.7f, 1);
				
				item.countLabel.fontSize = 23;
				
				// A missing entry or a stored count below the requirement blocks confirm.
				if (!KPersist.ContainsKey(guild.raidStData, id.ToString()) || KPersist.AsInt(guild.raidStData[id.ToString()]) < count) {
					canConfirm = false;
				}
				
				maxChildX = cx;
				cx += 130;
			}
			
			//master individual data
			string own = "0";
			if (KPersist.ContainsKey(guild.raidStData, id.ToString()) && KPersist.AsInt(guild.raidStData[id.ToString()]) > 0) {
				own = guild.raidStData[id.ToString()].ToString();
			}
			
			// Owned items are deduplicated by mapItemId through arrangedBoss. The count shown
			// comes from the first raid id that maps to each item.
			int mapItemId = KConfig.raidBoss[id].mapItemId;
			if (!arrangedBoss.Contains(mapItemId)) {
				KUICountRewardItem item = NGUITools.AddChild(ownContainer.gameObject, pfCountItem).GetComponent<KUICountRewardItem>();
				item.InitItem(KConfig.raidBoss[mapItemId].IconSpriteName(), own);
				
				arrangedBoss.Add(mapItemId);
				
				item.sp.width = 100;
				item.sp.height = 100;
				
				item.countLabel.fontSize = 23;
			}
		}
		
		//居中显示
		needContainer.transform.localPosition = new Vector3(-maxChildX/2, needContainer.transform.localPosition.y, 0);
		ownContainer.Reposition();
		UpdateMoneyLabel();
		
		raidIconText.text = KConfig.Txt("ui_guild_38");
		confirmBtn.transform.GetChild(0).gameObject.GetComponent<UILabel>().text = KConfig.Txt("ui_guild_39");
		confirmBtn.isEnabled = canConfirm;
	}
	#endregion
	
	void longPressed(GameObject obj, bool state) {
		// Reacts only to presses on the level badge. A press creates the buff panel once at x -204
		// and release destroys it. Unity then treats the destroyed panel as null, so the next
		// press creates a new one.
		if (obj == buffButton) {
			pressed = state;
			if (pressed) {
				if (lvBuffPanel == null) {
					KPopGuildLvBuff pop = NGUITools.AddChild(gameObject, pfGuildLvBuff).GetComponent<KPopGuildLvBuff>();
					pop.Init();
					pop.transform.localPosition = new Vector3(-204, 0, 0);
					
					lvBuffPanel = pop.gameObject;
				}
			}else {
				Destroy(lvBuffPanel);
			}
		}
	}
	
	//创建或加入 - 共用一个窗口
	public void CreateOrJoinClicked() {
		// Undoes the non-member top-list view from OthersClicked and brings back the create/join
		// buttons.
		NormalizeTab(unjoinTopTab);
		SelectTab(unjoinIndexTab);
		othersContainer.SetActive(false);
		//show create or join
		unjoinButtons.SetActive(true);
		joinContainer.SetActive(false);
		createContainer.SetActive(false);
	}
	
	public UIScrollView othersScroll;
	public UIGrid othersGrid;
	
	public UIButton unjoinIndexTab;
	public UIButton unjoinTopTab;
	
	/// <summary>
	/// Also used as the width of an unselected tab.
	/// </summary>
	const int DistX = 130;
	
	void NormalizeTab(UIButton btn) {
		btn.normalSprite = "UI_Button_08";
		btn.GetComponent<UISprite>().width = DistX;
		btn.GetComponent<UISprite>().height = 68;
		btn.transform.GetChild(0).localPosition = Vector3.zero;
		btn.transform.GetChild(0).GetComponent<UILabel>().color = new Color(1, 1, 1);
	}
	
	/// <summary>
	/// A selected tab is larger (164×72 against 130×68) with a gold label shifted right.
	/// </summary>
	void SelectTab(UIButton btn) {
		btn.normalSprite = "UI_Button_09";
		btn.GetComponent<UISprite>().width = 164;
		btn.GetComponent<UISprite>().height = 72;
		btn.transform.GetChild(0).GetComponent<UILabel>().color = new Color(255 / 255.0f, 228 / 255.0f, 116 / 255.0f);
		btn.transform.GetChild(0).localPosition = new Vector3(11, 1, 0);
	}
	
	void CheckAndPopLvUp() {
		// Compares the level saved on this device for this guild with the current one. A saved 0
		// never pops, so the first visit only records the level. For example, saved 3 and current
		// 5 pops the level-up view, then 5 is saved.
		if (KPlayer.Instance().guildId != 0 && KPlayer.Instance().guild != null) {
			//check local
			int lastGuildLv = KLocalConfig.Instance().PlayerLastGuildLv(KPlayer.Instance().guildId);
			//have level up, pops
			if (lastGuildLv != 0 && lastGuildLv < KPlayer.Instance().guild.lv) {
				NGUITools.AddChild(gameObject, pfGuildLvUp).GetComponent<KPopGuildLvUp>().Open();
			}
			KLocalConfig.Instance().SaveGuildLv(KPlayer.Instance().guild.lv, KPlayer.Instance().guildId);
		}
	}
	
	//hints
	
	public void UpdateHint() {
		// Each hint mark shows only when its counter is positive; discovery shows for any nonzero
		// grade.
		sagaHint.gameObject.SetActive(KPlayer.Instance().raidCountMixed > 0);
		questHint.gameObject.SetActive(KPlayer.Instance().GuildTaskTip > 0);
		discoveryHint.gameObject.SetActive(KGuildDiscoveryTools.discoveryGrade != 0);
		guildBattleHint.gameObject.SetActive(KPlayer.Instance().InGuildBattleButtonTip > 0);
	}
	
	public override void Show ()
	{
		base.Show ();
		// Hints are refreshed every time the page is shown.
		UpdateHint();
	}
	
	public override void Close ()
	{
		//如果已经加入公会，关闭整个界面，否则恢复主视图
		if (joinedContainer.activeSelf) {
			base.Close ();
		} else {
			if (joinContainer.activeSelf) {
				joinContainer.SetActive(false);
				unjoinButtons.SetActive(true);
			} else if (createContainer.activeSelf) {
				createContainer.SetActive(false);
				unjoinButtons.SetActive(true);
			} else {
				base.Close ();
			}
		}
	}
	
	public void OpenPageGuildDiscovery(){
		KGuildDiscoveryTools.PopupDiscoveryGradeList();
	}
	
	public void OpenChatRoom(){
		KPageChatRoom.OpenChatRoom(KChatRoom.RoomType.Group);
	}
	
	public static bool NeedRestoreGuild;
	
	public void OpenGuildBattlePage() {
		// With guild battle disabled in config, a float message shows and no map opens.
		if (!KConfig.enableGuildBattle) {
			KMainUI.CreateFloatMsg(KConfig.Txt("ui_guildbt_117"), 0, 0, 0);
			return;
		}
		KPageGuildBattleMap page = NGUITools.AddChild(KMainUI.UIRoot().gameObject, KPrefabSet.Instance().pfPageGuildBattleMap).GetComponent<KPageGuildBattleMap>();
		// A saved replay area is passed to the map once and cleared, so later openings start from
		// the map's default.
		if (restoreBattleArea != 0) {
			page.restoreArea = restoreBattleArea;
			restoreBattleArea = 0;
		}
		page.InitMap(true);
	}
}
