/*
 * Acts as the scene's hub for opening pages and popups, and restores the right page stack after a
 * scene load. Awake records the single instance and the UIRoot, then clears the shared page
 * navigator and popup stack. In the "MainUI" scene it also creates an asset loader and builds the
 * hero list and map pages hidden. It then chooses what to reopen from the login flag, the
 * new-account flag and KPageFormation.battleType. Most static Open methods add a KPrefabSet prefab
 * under the UIRoot and call its open or init method, so they all need Awake to have run first.
 * Coroutines fetch stamina, gold, news, banner and marquee data through KConnectorApi, cache it on
 * KPlayer or KConfig, then show the matching popup or page.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System;

using LitJson;
using System.Collections.Specialized;

public class KMainUI : MonoBehaviour
{
	/// <summary>
	/// Set only in Awake; every static method dereferences it, so none of them can be called before
	/// this component has woken.
	/// </summary>
	private static KMainUI _instance;
	/// <summary>
	/// UIRoot component on this same GameObject; it is the parent of every prefab the Open methods
	/// add through NGUITools.AddChild.
	/// </summary>
	private static UIRoot _uiRoot;
	
	public Camera uiCamera;
	//page
	public KPageHome pgHome = null;
	public KUIHeader uiHeader = null;
	public UITexture uiBg = null;
	public KPageTitle pgTitle = null;
	public KUIDownload uiDownload = null;
	public KPageHeroList pgHeroList = null;
	public KPageMap pgMap = null;
	public KPageDiscovery pgDiscovery;
	public KPageGuildDiscovery pgGuildDiscovery;
	//page
	public GameObject heroCamera;
	public Transform heroGround;
	public Texture tUIBg;
	public Texture tSummonBg;
	//home
	public UITexture homeBg;
	public KBackGroudController battlefield;
	public Camera homeHeroCamera;
	//formation
	public Camera formationCamera;
	public Transform formStartPoint;
	//mapCamera
	public Camera mapCamera;
	public KUIMap worldMap;
	public KUIMap eventMap;
	public KUIDiscovery discoveryMap;
	public KUIDiscovery guildDiscoveryMap;
	
	public KIndicator networkIndicator;
	
	public Camera mapBossCamera;//地图上显示精英boss时的镜头
	
	public GameObject mapUnlockEffectRoot;
	
	/// <summary>
	/// Chapter ids whose unlock text effect has already played in this scene, so each chapter shows
	/// it once. It is created in Awake alongside the map page, or lazily in
	/// StartShowMapUnlockEffect.
	/// </summary>
	private List<int> chapsShowedMapUnlockTxt;
	
	public AudioSource mainUIAudio;

	/// <summary>
	/// Read and reset in Awake, so a true value steers exactly one MainUI load into the login
	/// branch.
	/// </summary>
	public static bool isStartUp = false;
	
	/// <summary>
	/// Runs before any Open call; the Open methods rely on _instance and _uiRoot being set here.
	/// </summary>
	void Awake()
	{
		_instance = this;
		_uiRoot = gameObject.GetComponent<UIRoot>();
		// The navigator and popup stack are static, so they would otherwise still hold entries
		// from the previous scene when new pages are pushed.
		KUIPage.navigator.Clear();
		KUIPopup.popupStack.Clear();
	    changeMainSound(KLocalConfig.Instance().bgmOn);
		
		// In any other scene only the instance, root, stacks and music are set up; no pages are
		// built or restored.
		if (Application.loadedLevelName == "MainUI"){
			KPageNews.SetUpdateTime(0f);
			
			GameObject loader = new GameObject();
			loader.name = "AssetLoader";
			loader.AddComponent<KAssetLoader>().UpdateInstance();
			

			// The map camera rig and the boss camera start disabled so they do not render until a
			// map view needs them.
			if(mapCamera != null){
				mapCamera.transform.parent.gameObject.SetActive(false);
			}
			
			if(mapBossCamera != null){
				mapBossCamera.gameObject.SetActive(false);
			}
			
			// Builds the hero list page now and deactivates it, so a later OpenHeroList reuses it
			// instead of instantiating it again.
			if (null == _instance.pgHeroList)//player's hero list page
			{
				GameObject pageHeroList = NGUITools.AddChild(_uiRoot.gameObject, KPrefabSet.Instance().pfPageHeroList);
				_instance.pgHeroList = pageHeroList.GetComponent<KPageHeroList>();
				_instance.pgHeroList.PrepareHeroRectList();
				pgHeroList.gameObject.SetActive(false);
			}
			
			// Same pre-build for the map page, using PreLoad; this branch is also the one place in
			// Awake that creates the unlock-text chapter list.
			if (null == _instance.pgMap)//map page
			{
				GameObject pageMap = NGUITools.AddChild(_uiRoot.gameObject, KPrefabSet.Instance().pfPageMap);
				_instance.pgMap = pageMap.GetComponent<KPageMap>();
				_instance.pgMap.PreLoad();
				pgMap.gameObject.SetActive(false);
				chapsShowedMapUnlockTxt = new List<int>();
			}

			
			// Priority order: the login start wins, then a new account, then the battle type. Each
			// early return stops the battle-restore switch from also opening pages.
			if (isStartUp)
			{//login
				isStartUp = false;
				// Passes the cached login payload's playerInfo to the guide-step update, then
				// drops the payload from KPlayer.
				LitJson.JsonData player = (JsonData)KPlayer.Instance().json["playerInfo"];
				KPlayer.Instance().UpdateGuideStepAndGuideTime(player);
				KPlayer.Instance().json = null;
				
				pgHome.Open();//login to home
				return;
			}
			
			if (KTutorialController.isNewAccount)
			{
				KTutorialController.isNewAccount = false;
				OpenHome();
				return;
			}
			// battleType still holds the mode that was entered before the battle scene loaded, and
			// it decides which page stack is rebuilt on return.
			switch (KPageFormation.battleType)
			{
			case KPageFormation.BattleType.quest:
				//回到关卡地图
				RestoreQuestPage();
				break;
			case KPageFormation.BattleType.raid:
				//回到世界之唤与地图
				RestoreRaidPage();
				break;
			// PvP has three exits: a chat replay returns to home only, a guild battle video
			// reopens the guild battle tab over home, and anything else rebuilds the PvP page.
			case KPageFormation.BattleType.pvp:
				if (KPageChatRoom.isGoToPvpReplay)
				{
					KPageChatRoom.isGoToPvpReplay = false;
					pgHome.Open();
				}
				else if (KGuildBattle.isPlayingVideo)
				{
					OpenHome();
					OpenGuild(KPageGuild.ShowType.GuildBattle);
					KGuildBattle.isPlayingVideo = false;
				}
				else
				{
					RestorePvpPage();
				}
				break;
			// The personal discovery node is checked before the guild one; if neither challenge id
			// is set, only home opens.
			case KPageFormation.BattleType.discovery:
				if (KDiscoveryTools.challengeNodeId != null)
					RestoreDiscoveryPage();
				else if(KGuildDiscoveryTools.challengeNodeId != null)
					RestoreGuildDiscoveryPage();
				else
					pgHome.Open();
				break;
			default:
				pgHome.Open();//Title to home
				break;
			}
		}
	}
	
	public static KMainUI Instance()
	{
		return _instance;
	}
	
	public static UIRoot UIRoot()
	{
		return _uiRoot;
	}
	
	/// <summary>
	/// 1 shows the UI background and 2 the summon background; any other value leaves the current
	/// texture in place.
	/// </summary>
	public void ShowBg(int bg)
	{
		switch(bg){
		case 1:
			uiBg.mainTexture = tUIBg;
			break;
		case 2:
			uiBg.mainTexture = tSummonBg;
			break;
		default:break;
		}
	}
	
	public static void LoadMainUI()
	{
		// The target scene name is stored before the "Loading" level is loaded, the same pattern
		// LoadBattle uses with "battle".
		KGlobal.loadName = "MainUI";
		Application.LoadLevel("Loading");
	}
	
	/// <summary>
	/// Opens the home.
	/// </summary>
	public static void OpenHome()
	{
		// Closes pages from the top until home is on top and then shows it. If the navigator
		// empties without finding home, home is opened fresh. The loop relies on each Close
		// removing that page from the navigator.
		while (KUIPage.navigator.Count > 0)
		{
			KUIPage p = KUIPage.navigator.Peek();
			if (p.Equals(_instance.pgHome))
			{
				p.Show();
				return;
			}
			else
				p.Close();
		}
		
		_instance.pgHome.Open();
	}
	
	/// <summary>
	/// Goes to hero list page.
	/// </summary>
	public static void OpenHeroList()
	{
		// Lazily builds the page when Awake did not; it is not deactivated here because Open
		// follows at once.
		if(null == _instance.pgHeroList)//player's hero list page
		{
			GameObject pageHeroList = NGUITools.AddChild(_uiRoot.gameObject, KPrefabSet.Instance().pfPageHeroList);
			_instance.pgHeroList = pageHeroList.GetComponent<KPageHeroList>();
			_instance.pgHeroList.PrepareHeroRectList();
		}
		_instance.pgHeroList.Open();
	}
	
	public static void CloseTillHome()
	{
		// Closes everything above the bottom page and leaves that bottom page open without
		// checking what it is.
		while (KUIPage.navigator.Count > 1)
		{
			KUIPage.navigator.Peek().Close();
		}
	}
	
	/// <summary>
	/// Goes to the specific hero page.(id : the hero's index : the location within the list(begin from 0)
	/// </summary>
	/// <param name="id">Identifier.</param>
	public static void OpenHero(int id)
	{
		// A new hero page is instantiated on every call; id indexes KPlayer's heroes list.
		GameObject pageHero = NGUITools.AddChild(_uiRoot.gameObject, KPrefabSet.Instance().pfPageHero);
		KPageHero page = pageHero.GetComponent<KPageHero>();
		
		KCharacter cha = KPlayer.Instance().heroes[id];
		page.pageShowHero = cha;	
		page.Open();
	}
	
	public static void OpenHeroWithTemplateId(int tId)
	{
		GameObject pageHero = NGUITools.AddChild(_uiRoot.gameObject, KPrefabSet.Instance().pfPageHero);
		KPageHero page = pageHero.GetComponent<KPageHero>();
		
		// Builds a throwaway character from the template's initial star, level, skill level and
		// awaken values rather than taking one from the player's roster.
		KHeroTemplate ht = KHeroTemplate.GetHeroTemplate(tId);
		KCharacter cha = KCharacter.SummonWithTemplateId(tId, ht.initStar, ht.initLevel, ht.initSkillLevel, ht.initAwaken);
		cha.heroId = -1;
		page.pageShowHero = cha;	
		page.Open();
	}
	
	public static void OpenHeroWithHero(KCharacter showHero) {
		GameObject pageHero = NGUITools.AddChild(_uiRoot.gameObject, KPrefabSet.Instance().pfPageHero);
		KPageHero page = pageHero.GetComponent<KPageHero>();
		
		page.pageShowHero = showHero;
		page.Open();
	}
	
	/// <summary>
	/// Goes to the Formation page.(Id:the specific formation : 100(0) ~ 189(89),the specific fromation's uiFormationUnit:if exist,the page will open the ui Element)
	/// </summary>
	public static void OpenFormation(int fId = 100,GameObject uiFormationUnit = null)
	{
		// fId defaults to 100, the first formation in the 100 to 189 range named in the summary
		// above.
		GameObject pageFormation = NGUITools.AddChild(_uiRoot.gameObject, KPrefabSet.Instance().pfPageFormation);
		KPageFormation page = pageFormation.GetComponent<KPageFormation>();
		page.OpenWithFormationId(fId,uiFormationUnit);
	}
	
	/// <summary>
	/// Goes to map page.
	/// </summary>
	public static void OpenMap()
	{
		// A lazily built map calls UpdateWorldMap, whereas the copy built in Awake calls PreLoad
		// instead.
		if (null == _instance.pgMap)//map page
		{
			GameObject pageMap = NGUITools.AddChild(_uiRoot.gameObject, KPrefabSet.Instance().pfPageMap);
			_instance.pgMap = pageMap.GetComponent<KPageMap>();
			_instance.pgMap.UpdateWorldMap();
		}
		_instance.pgMap.Open();
	}
	
	/// <summary>
	/// Goes to the specific quest page.
	/// </summary>
	/// <param name="id">Identifier.</param>
	public static void OpenQuest(int id)
	{
		GameObject pageQuest = NGUITools.AddChild(_uiRoot.gameObject, KPrefabSet.Instance().pfPageQuest);
		KPageQuest page = pageQuest.GetComponent<KPageQuest>();
		page.id = id;
		page.Open();
	}
	
	public static void OpenBag() {
		GameObject pageBag = NGUITools.AddChild(_uiRoot.gameObject, KPrefabSet.Instance().pfPageBag);
		KPageBag page = pageBag.GetComponent<KPageBag>();
		
		page.Open();		
		
	}
	
	/// <summary>
	/// Open building page.
	/// </summary>
	public static void OpenBuild(KPageUpgrade.UpgradeType type = KPageUpgrade.UpgradeType.UpgradeEquipment, KCharacter hero = null, int slot = 5, int upgradeEqId = 0)
	{
		// When the build feature is locked the call returns silently; otherwise Open runs before
		// InitWithTabIndex selects the tab.
		if (!KUnlock.CheckUnlock(KUnlock.UnlockStatus.UnlockBuild))
			return;
		
		GameObject pageObj = NGUITools.AddChild(_uiRoot.gameObject, KPrefabSet.Instance().pfPageUpgrade);
		KPageUpgrade page = pageObj.GetComponent<KPageUpgrade>();
		page.Open();
		page.InitWithTabIndex(type, hero, slot, upgradeEqId);
	}
	
	/// <summary>
	/// Open Raid
	/// </summary>
	public static void OpenRaid(bool requestImmediate = true, KRaidBoss.RaidType showType=KRaidBoss.RaidType.None)
	{
		if (!KUnlock.CheckUnlock(KUnlock.UnlockStatus.UnlockSaga))
			return;
		
		// The raid page is initialised through InitRaid rather than Open; requestImmediate and
		// showType pass straight through.
		GameObject pageObj = NGUITools.AddChild(_uiRoot.gameObject, KPrefabSet.Instance().pfRaid);
		KPageRaid page = pageObj.GetComponent<KPageRaid>();
		page.InitRaid(requestImmediate, showType);
	}
	
	/// <summary>
	/// Open gacha (summon hero)
	/// </summary>
	public static void OpenGacha()
	{
		GameObject pageObj = NGUITools.AddChild(_uiRoot.gameObject, KPrefabSet.Instance().pfPageGacha);
		KPageGacha page = pageObj.GetComponent<KPageGacha>();
		page.Open();
	}
	
	public static void OpenPVP()
	{
		GameObject obj = NGUITools.AddChild(_uiRoot.gameObject, KPrefabSet.Instance().pfPagePVP);
		KPagePVP page = obj.GetComponent<KPagePVP>();
		page.Open();
	}
	
	public static void OpenShopWithType(int sType, LitJson.JsonData itemListData) {
		// Shop type 2 skips the store unlock check; every other type needs UnlockStore.
		if (sType != 2 && !KUnlock.CheckUnlock(KUnlock.UnlockStatus.UnlockStore))
			return;
		
		GameObject obj = NGUITools.AddChild(_uiRoot.gameObject, KPrefabSet.Instance().pfPageShop);
		KPageShop page = obj.GetComponent<KPageShop>();
		page.ShowWithShopType(sType, itemListData);
	}
	
	public static void OpenPopupNoticeWithText(string content, string okStr, string cancelStr, KPopupNoticeOkButtonTouchEvent okEvent, KPopupNoticeCancelEventButtonTouchEvent cancelEvent) {
		GameObject obj = NGUITools.AddChild(_uiRoot.gameObject, KPrefabSet.Instance().pfPopupNotice);
		KPopupNotice popup = obj.GetComponent<KPopupNotice>();
		// The text is shown first, and then the OK and cancel handlers are attached to the popup.
		popup.ShowNoticeWith(content, okStr, cancelStr);
		popup.okEvent = okEvent;
		popup.cancelEvent = cancelEvent;
	}
	
	public static void OpenReward(KPageReward.RewardType type = KPageReward.RewardType.RewardDaily) {
		if (!KUnlock.CheckUnlock(KUnlock.UnlockStatus.UnlockReward))
			return;
		
		GameObject obj = NGUITools.AddChild(_uiRoot.gameObject, KPrefabSet.Instance().pfReward);
		KPageReward page = obj.GetComponent<KPageReward>();
		page.InitWithType(type);
	}
	
	/// <summary>
	/// Opens the friend list page.
	/// </summary>
	public static void OpenFriend()
	{
		GameObject pageObj = NGUITools.AddChild(_uiRoot.gameObject, KPrefabSet.Instance().pfPageFriend);
		KPageFriendList page = pageObj.GetComponent<KPageFriendList>();
		page.Open();
	}
	
	public static void OpenMailList(LitJson.JsonData data)
	{
		GameObject pageMail = NGUITools.AddChild(_uiRoot.gameObject, KPrefabSet.Instance().pfPageMail);
		KPageMails mailPage = pageMail.GetComponent<KPageMails>();
		mailPage.OpenWithMailsData(data);
	}
	
	public static void OpenConfig()
	{
		GameObject pageObj = NGUITools.AddChild(_uiRoot.gameObject, KPrefabSet.Instance().pfConfig);
		KPageConfig page = pageObj.GetComponent<KPageConfig>();
		page.Open();
	}
	
	public static void OpenChatRoom(int tabIndex = 1)
	{
		if (!KUnlock.CheckUnlock(KUnlock.UnlockStatus.UnlockChat))
			return;
		
		GameObject pageObj = NGUITools.AddChild(_uiRoot.gameObject, KPrefabSet.Instance().pfChatRoom);
		KPageChatRoom page = pageObj.GetComponent<KPageChatRoom>();
		page.OpenWithTabIndex(tabIndex);
	}
	/// <summary>
	/// Opens the page purchase.
	/// </summary>
	public static void OpenPagePurchase()
	{
		// Delegates to KPurchaseTools; OpenPagePurchaseCallback below is the method that actually
		// builds the page.
		KPurchaseTools.OpenPagePurchase();
	}

	public void OpenPagePurchaseCallback()
	{
		// Skips building the page when a KPagePurchase is already on top, so two purchase pages
		// are never stacked directly.
		if(KUIPage.navigator.Count == 0 || KUIPage.navigator.Peek().GetType() != typeof(KPagePurchase)){
			GameObject pageObj = NGUITools.AddChild(_uiRoot.gameObject, KPrefabSet.Instance().pfPagePurchase);
			KPagePurchase page = pageObj.GetComponent<KPagePurchase>();
			page.Open();
		}
	}

	public  void OpenPurchase()
	{
		// Every popup is closed before the purchase page opens. CheckSoulIsEnough wires this
		// method in by name, "OpenPurchase". The loop needs CloseTop to shrink popupStack.
		while (KUIPopup.popupStack.Count != 0)
						KUIPopup.CloseTop ();
		OpenPagePurchase ();
	}

	public static void OpenChangeName(bool free,GameObject go = null, string func = null) {
		GameObject pop = NGUITools.AddChild(_uiRoot.gameObject, KPrefabSet.Instance().pfPopupName);
		KPopupChangeName p = pop.GetComponent<KPopupChangeName>();
		// All three fields are assigned before Open so the popup has them when it opens.
		p.free = free;
		p.go = go;
		p.func = func;		
		p.Open();
	}
	
	public static void OpenDiscoveryPage()
	{
		// The discovery pages are cached on the instance and reused, unlike most pages, which are
		// instantiated on each call.
		if(null == _instance.pgDiscovery){
			GameObject pageDiscovery = NGUITools.AddChild(_uiRoot.gameObject, KPrefabSet.Instance().pfPageDiscovery);
			_instance.pgDiscovery = pageDiscovery.GetComponent<KPageDiscovery>();
		}
		
		_instance.pgDiscovery.Open();
	}
	
	public static void OpenGuildDiscoveryPage()
	{
		if(null == _instance.pgGuildDiscovery)
		{
			GameObject pageGuildDiscovery = NGUITools.AddChild(_uiRoot.gameObject, KPrefabSet.Instance().pfPageGuildDiscovery);
			_instance.pgGuildDiscovery = pageGuildDiscovery.GetComponent<KPageGuildDiscovery>();
		}
		
		_instance.pgGuildDiscovery.Open();
	}
	
	public static void RestoreQuestPage()
	{
		
		OpenHome();
		
		// LoadBattle sets NeedRestoreGuild when a guild page was in the stack during a quest
		// battle, so that case returns to the guild instead of the map.
		if(KPageGuild.NeedRestoreGuild)
		{
			KPageGuild.NeedRestoreGuild = false;
			OpenGuild(KPageGuild.ShowType.Index);
		}
		else
		{
			OpenMap();
		}
	}
	
	public static void RestoreDiscoveryPage()
	{
		OpenHome();
		OpenDiscoveryPage();
	}
	
	public static void RestoreGuildDiscoveryPage()
	{
		OpenHome();
		OpenGuild(KPageGuild.ShowType.GuldDiscovery);
	}
	
	public static void CreateFloatMsg(string text ,int r = 0, int g = 0, int b = 0)
	{
		GameObject go = NGUITools.AddChild(_uiRoot.gameObject, KPrefabSet.Instance().pfFloatMsg);
		
		KFloatMsg msg = go.GetComponent<KFloatMsg>();
		
		msg.label.text = text;
	
		// Colour is applied only when the channel sum is positive. For example, (255, 0, 0)
		// becomes Color(1, 0, 0), while (0, 0, 0) keeps the prefab's own colour.
		if((r+g+b) > 0)
			msg.label.color = new Color((float)r/255, (float)g/255, (float)b/255);
	}
	
	public static void RestoreRaidPage()
	{
		OpenHome();

		// sagaId indexes KPlayer.raids. The raid list opens without an immediate request for that
		// boss's type, and the detail page is then shown immediately on top.
		OpenRaid(false, KPlayer.Instance().raids[KPageFormation.sagaId].boss.type);
		OpenRaidDetail(KPlayer.Instance().raids[KPageFormation.sagaId], true);
	}
	
	public static void RestorePvpPage()
	{
		OpenHome();
		KPVPTools.OpenPagePVP();
	}
	
	public static void OpenPlayerInfo(EventDelegate ed){
		KPopupPlayerInfo p = NGUITools.AddChild(_uiRoot.gameObject, KPrefabSet.Instance().pfPopupPlayerInfo).GetComponent<KPopupPlayerInfo>(); 
		p.OnChangeInfoEd = ed;
		p.Open();
	}
	
	public static void ClearPageStack()
	{
		// The header is closed as well as the pages, leaving the navigator empty.
		_instance.uiHeader.Close();
		
		while (KUIPage.navigator.Count > 0)
		{
			KUIPage.navigator.Peek().Close();
		}
	}
	
	/// <summary>
	/// Clears the popups.
	/// </summary>
	public static void ClearPopups()
	{
		// The loop needs each popup's Close to remove it from popupStack.
		while (KUIPopup.popupStack.Count > 0)
			KUIPopup.popupStack.Peek().Close();
	}
	
	/// <summary>
	/// Restores page stacks.
	/// </summary>
	public static void RestorePageStack()
	{
		if (KUIPage.navigator.Count > 0)
		{
			// only for remove fail
			KUIPage[] pageArray = KUIPage.navigator.ToArray();
			for (int i = 0; i < pageArray.Length; i++)
			{
					pageArray[i].Open();
			}
		}
	}
	
	/// <summary>
	/// Loads the battle.
	/// </summary>
	public static void LoadBattle()
	{
		// Before the navigator is wiped, it is scanned for a guild page so RestoreQuestPage can
		// return there after the battle.
		if (KPageFormation.battleType == KPageFormation.BattleType.quest)
		{
			foreach (KUIPage gp in KUIPage.navigator)
			{
				if(gp is KPageGuild)
				{
					KPageGuild.NeedRestoreGuild = true;
					break;
				}
			}
		}

		KTutorialController.ClearComponents();
		
		// The navigator is cleared here because the level change destroys the pages it refers to.
		KUIPage.navigator.Clear();
		
		KGlobal.loadName = "battle";
		Application.LoadLevel("Loading");
	}
	
	public static KUIPage currentPage
	{
		get { return KUIPage.navigator.Peek(); }
	}
	
	/// <summary>
	/// Determines whether currentPage is type t.
	/// </summary>
	/// <returns><c>true</c> if currentPage is type t; otherwise, <c>false</c>.</returns>
	/// <param name="t">T.</param>
	public static bool CurrentPageIs(Type t)
	{
		// An exact type comparison, so a subclass of t does not count as a match.
		if (currentPage != null && currentPage.GetType() == t)
			return true;
		
		return false;
	}
	
	public static void NetworkAPICodeErrorPopup(int code)
	{
		// For code 404 the text reads "Error Code 404: " followed by KConfig.Msg("404").
		KPopupMessage msg = KPopupMessage.Create("Error", "Error Code " + code + ": " + KConfig.Msg(code.ToString()));
		
		msg.AddConfirmButton(new EventDelegate(null, null));
		
		msg.RepositionButtons();
		
		msg.name = "ConnectionError";
		
		msg.Open();
	}
	
	public static void SessionExpiredPopup()
	{
		KPopupMessage msg = KPopupMessage.Create(KConfig.Txt("internal_7"), KConfig.Txt("ui_msg_1"));
		
		// The confirm button calls Logout on the instance by method name.
		msg.AddConfirmButton(new EventDelegate(_instance, "Logout"));
		
		msg.RepositionButtons();
		
		msg.name = "ConnectionError";
		
		msg.Open();
	}
	
	/// <summary>
	/// Returns the popup so the caller can keep a handle to it; RemindMaintenacePopup shows the
	/// same text but logs out on confirm.
	/// </summary>
	public static KPopupMessage MaintenancePopup()
	{
		KPopupMessage msg = KPopupMessage.Create(KConfig.Txt("internal_34"), KConfig.Txt("internal_35"));
		
		msg.AddConfirmButton(new EventDelegate(null, null));
		
		msg.RepositionButtons();
		
		msg.name = "InMaintenance";
		
		msg.Open();
		
		return msg;
	}
	
	public static void RemindMaintenacePopup()
	{
		KPopupMessage msg = KPopupMessage.Create(KConfig.Txt("internal_34"), KConfig.Txt("internal_35"));
		
		msg.AddConfirmButton(new EventDelegate(_instance, "Logout"));
		
		msg.RepositionButtons();
		
		msg.name = "InMaintenance";
		
		msg.Open();
	}
	
	public void Logout()
	{
		// Session, client, asset cache and enemy objects are cleared before the Title scene loads.
		// Application.LoadLevel completes after this frame, so the two resets below still run.
		KAccount.Instance().Logout();
		KClient.DestroyDefault();
		KAssetLoader.ClearCache();
		KBattleView.EnemyObject.Clear();
		Application.LoadLevel("Title");
		KPageNews.SetUpdateTime(0f);
		KPageHome.isNewsShown = false;
	}
	
	public static void StartConversation(LitJson.JsonData data, MonoBehaviour script, string methodName)
	{
		GameObject uiDialog = NGUITools.AddChild(_uiRoot.gameObject, KPrefabSet.Instance().pfDialog);
		KUIDialog dialog = uiDialog.GetComponent<KUIDialog>();
		
		// Data, callback target and method name are all set before Play starts the dialog.
		dialog.data = data;
		dialog.script = script;
		dialog.callback = methodName;
		dialog.Play();
	}
	
	public static void StartQuestConversation(int qid, int time, MonoBehaviour script, string methodName)
	{
		// The story key joins quest id and time, so qid 101 with time 2 gives "101+2". Quest 90000
		// plays on every visit and is never marked. Other quests play once per time and are then
		// marked as played. Otherwise the callback is invoked by name straight away.
		string questName = qid.ToString() + "+" + time.ToString();
		if (KConfig.storyData.ContainsKey(questName) && (qid == 90000 || !KQuestMap.quests[qid].storyPlayed[time]))
		{
			StartConversation(KConfig.storyData[questName], script, methodName);
			
			if (qid != 90000) //教学关用的重复关卡
				KQuestMap.quests[qid].storyPlayed[time] = true;
		}
		else if (script != null)
			script.Invoke(methodName, 0f);
	}
	
	public static IEnumerator RequestBuyStaminaParams(bool pop = true)
	{
		KConnectorApi api = new KConnectorApi();
		yield return api.Request("logic.playerHandler.getBuyStaminaParam", null);
		KResponse<LitJson.JsonData> rs = api.LastResponse();

		// Any non-200 response ends the coroutine silently, leaving cached values unchanged.
		if(rs.code != 200)
			yield break;
		
		int todayRemainTimes = KPersist.AsInt(rs.data["todayRemainTimes"]);
		
		// The quota stores today's remaining purchases together with the server time of this
		// response.
		if (KPlayer.Instance().savedQuota == null)
		{
			KQuota q = new KQuota(-1);
			q.SetQuota(todayRemainTimes, rs.serverTime);
			KPlayer.Instance().savedQuota = q;
		}
		else
		{
			KPlayer.Instance().savedQuota.SetQuota(todayRemainTimes, rs.serverTime);
		}
			
		KPlayer.Instance().staminaNeedSoul = KPersist.AsInt(rs.data["needSoul"]);
		KPlayer.Instance().staminaRestoreAmount = KPersist.AsInt(rs.data["restoreStamina"]);
		
		// With no purchases left, a message is shown and the coroutine stops before soul, stamina
		// and VIP level are updated.
		if (pop && todayRemainTimes == 0)
		{
			KPopupMessage.Create(KConfig.Txt("ui_hero_18"), KConfig.Txt("ui_player_10"), false);
			yield break;
		}
		
		KPlayer.Instance().soul = KPersist.AsInt(rs.data["soul"]);//服务器这个 告诉双10000
		KPlayer.Instance().SetStamina(KPersist.AsInt(rs.data["stamina"]), KPersist.AsInt(rs.data["staminaUpTime"]));
		
		KPlayer.Instance().vipLv = KPersist.AsInt(rs.data["vipLv"]);
		int todayBuyTimes = KPersist.AsInt(rs.data["todayBuyTimes"]);
		
		if (pop)
		{
			KPopupBuyStamina.Create(KPlayer.Instance().staminaNeedSoul, KPlayer.Instance().staminaRestoreAmount, todayRemainTimes);
		}
	}
	
	public static IEnumerator RequestBuyGoldParams(KPopupBuyGold pop)
	{
		KConnectorApi api = new KConnectorApi();
		yield return api.Request("logic.playerHandler.getBuyGoldParam", null);
		KResponse<LitJson.JsonData> rs = api.LastResponse();
		
		if(rs.code != 200)
			yield break;
		
		if (KPlayer.Instance().savedQuotas == null)
		{
			// One quota per gold purchase option, four slots in all.
			KPlayer.Instance().savedQuotas = new KQuota[4];
		}
		
		if (rs.data != null && rs.data.IsObject)
		{
			foreach (DictionaryEntry de in rs.data as IOrderedDictionary)
			{
				// Response keys are 1-based strings, so "1" maps to slot 0; keys must stay within
				// 1 to 4 to fit the array.
				int i = int.Parse(de.Key.ToString()) - 1;
				if (KPlayer.Instance().savedQuotas[i] == null)
					KPlayer.Instance().savedQuotas[i] = new KQuota(-1);
				LitJson.JsonData valueData = (LitJson.JsonData)de.Value;
				KPlayer.Instance().savedQuotas[i].SetQuota(KPersist.AsInt(valueData["todayRemainBuyCount"]), rs.serverTime);
			}
			KPlayer.Instance().goldBuyParams = rs.data;
		}
		
		// Without a caller-supplied popup, one is created and opened; either way it is filled with
		// the fresh parameters.
		if (null == pop)
		{
			pop =  NGUITools.AddChild(_uiRoot.gameObject, KPrefabSet.Instance().pfBuyGold).GetComponent<KPopupBuyGold>();
			pop.Open();
		}
		
		pop.UpdateWithNeedSoul(KPlayer.Instance().goldBuyParams, KPlayer.Instance().savedQuotas);
		
	}
	
	public static void OpenAddStamina()
	{
		KPurchaseTools.CheckMonthCardIsExpire();
		// As in OpenBuyGold, a missing quota or a Quota() of -1 sends a fresh server request
		// instead of reusing the cached values.
		if (KPlayer.Instance().savedQuota == null || KPlayer.Instance().savedQuota.Quota() == -1)
		{
			
			_instance.StartCoroutine(RequestBuyStaminaParams());
		}
		else
		{
			KPlayer p = KPlayer.Instance();
			KPopupBuyStamina.Create(p.staminaNeedSoul, p.staminaRestoreAmount, p.savedQuota.Quota());
		}
	}
	
	public static void OpenBuyGold()
	{
		KPurchaseTools.CheckMonthCardIsExpire();
		//判断是否过期，过期的话清零
		if (KPlayer.Instance().savedQuotas != null)
		{
			// One slot reporting -1 discards the whole array, which forces RequestBuyGoldParams to
			// refetch all four.
			for (int i = 0; i < KPlayer.Instance().savedQuotas.Length; i++)
			{
				if (KPlayer.Instance().savedQuotas[i] != null && KPlayer.Instance().savedQuotas[i].Quota() == -1)
				{
					KPlayer.Instance().savedQuotas = null;
					break;
				}
			}
		}
		
		if (KPlayer.Instance().savedQuotas == null)
		{
			_instance.StartCoroutine(RequestBuyGoldParams(null));
		}
		else
		{
			KPlayer p = KPlayer.Instance();
			KPopupBuyGold buyPage = NGUITools.AddChild(_uiRoot.gameObject, KPrefabSet.Instance().pfBuyGold).GetComponent<KPopupBuyGold>();
			buyPage.Open();
			buyPage.UpdateWithNeedSoul(KPlayer.Instance().goldBuyParams, KPlayer.Instance().savedQuotas);
		}
	}
	
	public static GameObject InitTutorialComponents()
	{
		//乱写一个专供初始化教程特效挂载的地方
		GameObject initTarget = NGUITools.AddChild(_uiRoot.gameObject, KPrefabSet.Instance().
			pfTutorial);
		// Parked at 9999, 9999 so the tutorial effect holder sits well away from the visible
		// screen area.
		initTarget.transform.localPosition = new Vector3(9999f, 9999f, 0f);
		return initTarget;
	}
	
	public static void OpenPageNews()
	{
		// When no update is due, the page opens with the news already in KConfig.newsList.
		if (KPageNews.NeedUpdate())
		{
			_instance.StartCoroutine(_instance.GetNewsAndOpenPageNews());
		}
		else
		{
			GameObject newsPageObj = NGUITools.AddChild(_uiRoot.gameObject, KPrefabSet.Instance().pfPageNews);
			KPageNews page = newsPageObj.GetComponent<KPageNews>();
			page.Open();
		}
	}
	
	public IEnumerator GetNewsAndOpenPageNews()
	{
		LitJson.JsonData data;



		// In maintenance, or with no client, news comes over plain HTTP from the web URL;
		// otherwise it comes through the API. Only the API path records the update time.
		if (KConfig.inMaintenance || KClient.Default == null)
		{
			string newsURL = KConfig.webURL + "index.php/site/listNews?osType="+ KApi.OsType.ToString() + "&v=" + 11;
			KDebug.Log(newsURL);
			WWW www = new WWW(newsURL);
			KIndicator.StartIndicator(0.15f);
			yield return www;
			KIndicator.EndIndicator();
			// On an HTTP error the coroutine stops without opening the news page.
			if (!string.IsNullOrEmpty(www.error))
			{
				Debug.Log(www.error);
				yield break;
			}
			KDebug.Log(www.text);
			data = KPersist.ToObject(www.text);
		}
		else
		{
			Hashtable h = new Hashtable();
			KConnectorApi api = new KConnectorApi();
			yield return api.Request("logic.newsHandler.listNews", null);
			KResponse<LitJson.JsonData> rs = api.LastResponse();
			
			if (rs.code != 200)
				yield break;
			
			data = rs.data;
			KPageNews.SetUpdateTime(Time.time);
		}
		
		KConfig.newsList = new List<KNews>();
		// The response is forced to an array and each element becomes one KNews; the previous list
		// is replaced, not merged.
		data.SetJsonType(JsonType.Array);
		for (int i = 0; i < data.Count; i++)
		{
			KNews news = new KNews(
				KPersist.AsInt(data[i]["id"]), 
				data[i]["title"].ToString(), 
				data[i]["content"].ToString(), 
				KPersist.AsInt(data[i]["activityId"]),
				KPersist.AsInt(data[i]["startTime"]), 
				KPersist.AsInt(data[i]["endTime"]), 
				data[i]["recordTime"].ToString(), 
				data[i]["banner"].ToString());
			KConfig.newsList.Add(news);
		}
		
		GameObject newsPageObj = NGUITools.AddChild(_uiRoot.gameObject, KPrefabSet.Instance().pfPageNews);
		KPageNews page = newsPageObj.GetComponent<KPageNews>();
		
		page.Open();
		
		// Only when connected, after the page is open: marquee messages are awaited first, then
		// banners are fetched and home is flagged to refresh them.
		if (!KConfig.inMaintenance && KClient.Default != null)
		{
			
			yield return StartCoroutine(Instance().GetSysScrollMsgs());
			
			Hashtable h = new Hashtable();
			KConnectorApi api = new KConnectorApi();
			yield return api.Request("logic.newsHandler.listBanner", null);
			KResponse<LitJson.JsonData> rs = api.LastResponse();
			
			if (rs.code != 200)
				yield break;
			
			data = rs.data;
			data.SetJsonType(JsonType.Array);
			KConfig.homeBanners = new List<KBanner>();
			for (int i = 0; i < data.Count; i++)
			{
				KBanner banner = new KBanner(
					data[i]["banner"].ToString(), 
					KPersist.AsInt(data[i]["link"]), 
					KPersist.AsInt(data[i]["startTime"]), 
					KPersist.AsInt(data[i]["endTime"]));
				KConfig.homeBanners.Add(banner);
			}
			KPageHome.hasNewBanner = true;
		}
	}
	
	public IEnumerator GetSysScrollMsgs()
	{
		// The list is created on first use, and fetching stops once it holds more than 200
		// messages.
		if (KConfig.sysScrollMsgs == null)
			KConfig.sysScrollMsgs =  new List<string>();
		else if (KConfig.sysScrollMsgs.Count > 200)
			yield break;
		
		KConnectorApi api = new KConnectorApi();
		yield return api.Request("logic.newsHandler.listMarquee", null);
		KResponse<LitJson.JsonData> rs = api.LastResponse();
		
		if (rs.code != 200)
			yield break;
		
		rs.data.SetJsonType(JsonType.Array);
		for (int i = 0; i < rs.data.Count; i++)
		{
			string msg = rs.data[i].ToString();
			// Messages already in the list are skipped, so repeated fetches do not duplicate them.
			if (!KConfig.sysScrollMsgs.Contains(msg))
				KConfig.sysScrollMsgs.Add(msg);
			
		}
		
	}
	
	public static void OpenRaidDetail(KRaid r, bool showImmediate)
	{
		GameObject obj = NGUITools.AddChild(_uiRoot.gameObject, KPrefabSet.Instance().prefabRaidDetail);
		KPageRaidDetail page = obj.GetComponent<KPageRaidDetail>();
		
		page.InitWithRaid(r, showImmediate);
	}
	
	public static void OpenPageSummonResult(KCharacter hero, int type = 0, bool needShowNew = false, int toStoreCount = 0)
	{
		GameObject obj = NGUITools.AddChild(_uiRoot.gameObject, KPrefabSet.Instance().pfPageSummonResult);
		KPageSummonResult page = obj.GetComponent<KPageSummonResult>();
		// Hero, type, new flag and store count are set before Open.
		page.hero = hero;
		page.openType = type;
		page.isNew = needShowNew;
		page.showToStore = toStoreCount;
		page.Open();
	}
	/// <summary>
	/// Opens the guild.
	/// </summary>
	public static void OpenGuild(KPageGuild.ShowType type = KPageGuild.ShowType.Index)
	{
		if(!KUnlock.CheckUnlock(KUnlock.UnlockStatus.UnlockGuid))
			return;
		
		GameObject obj = NGUITools.AddChild(_uiRoot.gameObject, KPrefabSet.Instance().pfGuild);
		KPageGuild page = obj.GetComponent<KPageGuild>();
		// The guild page is moved far off-screen before InitPage sets it up.
		page.transform.localPosition = new Vector3(99999f, 99999f, 0f);
		page.InitPage(type);
	}
	
	/// <summary>
	/// Classs 1.Warrior,2.Arechr,3.Mage,4.Assassin
	/// </summary>
	/// <param name="classType">Class type.</param>
	public static string ClassIconName(int classType)
	{
		// Classes 1 to 4 map to fixed icon names; any other value returns an empty string.
		string iconName = string.Empty;
		
		switch (classType)
		{
		case 1:
			iconName = "Icon_020";
			break;
		case 2:
			iconName = "Icon_017";
			break;
		case 3:
			iconName = "Icon_018";
			break;
		case 4:
			iconName = "Icon_019";
			break;
		}
		return iconName;
	}
	
	/// <summary>
	/// 检查拥有的金币是否足够need
	/// </summary>
	/// <returns><c>true</c>, if gold is enough was checked, <c>false</c> otherwise.</returns>
	/// <param name="need">Need.</param>
	public static bool CheckGoldIsEnough(int need)
	{
		// Besides returning false, a shortfall opens the gold purchase flow.
		if (KPlayer.Instance().gold < need)
		{
			OpenBuyGold();
			return false;
		}
		return true;
	}
	
	/// <summary>
	/// 检测拥有的神魂是否值得need
	/// </summary>
	/// <returns><c>true</c>, if soul is enough was checked, <c>false</c> otherwise.</returns>
	/// <param name="need">Need.</param>
	public static bool CheckSoulIsEnough(int need)
	{
		if (KPlayer.Instance().soul < need)
		{
			// A soul shortfall shows a popup whose button calls OpenPurchase by name.
			KPopupMessage.Create(KConfig.Txt("ui_hero_18"), KConfig.Txt("ui_player_5"), true, Instance(), "OpenPurchase");
			return false;
		}
		return true;
	}
	
	public static bool CheckPvpHonorIsEnough(int need)
	{
		if (KPlayer.Instance().arenaPoint < need)
		{
			KPopupMessage.Create(KConfig.Txt("ui_hero_18"), KConfig.Txt("ui_player_7"), false);
			return false;
		}
		return true;
	}
	
	public static bool CheckHonorIsEnough(int need)
	{
		if (KPlayer.Instance().honorPoint < need)
		{
			KPopupMessage.Create(KConfig.Txt("ui_hero_18"), KConfig.Txt("ui_player_8"), false);
			return false;
		}
		return true;
	}
	
	public void changeMainSound(bool _on) {
		if (mainUIAudio != null) {
			if (_on) {
				// Playback starts only when it is not already playing, so toggling on does not
				// restart the track; stopping is guarded the same way.
				if (!mainUIAudio.audio.isPlaying) {
					mainUIAudio.audio.Play();
				}
			} else {
				if (mainUIAudio.audio.isPlaying) {
					mainUIAudio.audio.Stop();
				}
			}			
		}
	}
	
	public static void OpenHelp()
	{
		GameObject pageObj = NGUITools.AddChild(_uiRoot.gameObject, KPrefabSet.Instance().pfPageHelp);
		KPageHelp page = pageObj.GetComponent<KPageHelp>();
		page.Open();
	}
	
	public static void OpenHelpContent(int index)
	{
		GameObject pageObj = NGUITools.AddChild(_uiRoot.gameObject, KPrefabSet.Instance().pfPageHelpContent);
		KPageHelpContent page = pageObj.GetComponent<KPageHelpContent>();
		page.Open();
		// pageIndex is assigned after Open has already run.
		page.pageIndex = index;
	}

	public static void OpenMailApp()
	{
		string subject = KUtil.MyEscapeURL(KConfig.Txt("internal_30"));
		string accountName = string.Empty;
		if (KAccount.Instance().name != null)
			accountName = KAccount.Instance().name;
		// World ID is left empty until KPlayer has been initialised.
		string worldId = KPlayer.inited ? KPlayer.worldId.ToString() : string.Empty;
		string body = KUtil.MyEscapeURL(KConfig.Txt("internal_31").Replace("{0}", accountName) + "\n" + 
		                                "Account ID: " + KAccount.Instance().id + "\n" + 
		                                "World ID: " + worldId + "\n" + 
		                                "Player Name: " + KPlayer.Instance().name + "\n" + 
		                                "Player Unique ID: " + KPlayer.Instance().id + "\n" + 
		                                SystemInfo.deviceModel + "\n" + SystemInfo.operatingSystem + "\n");
		// Subject and body are escaped separately and joined into a mailto link addressed to the
		// support mailbox.
		Application.OpenURL("mailto:"+KConfig.supportMail+"?subject="+subject+"&body="+body);
	}
	
	public static void StartShowMapUnlockEffect(int chapId, string txt)
	{
		// Nothing happens for a chapter already shown or for null or empty text; the chapter is
		// recorded only after its effect starts.
		if ((_instance.chapsShowedMapUnlockTxt != null && _instance.chapsShowedMapUnlockTxt.Contains(chapId)) || 
			txt == null || txt == string.Empty)
			return;
		
		_instance.StartCoroutine(_instance.ShowMapUnlockEffect(txt));
		// chapsShowedMapUnlockTxt is created in Awake when the map page is built there, or here
		// on first use.
		if (_instance.chapsShowedMapUnlockTxt == null)
			_instance.chapsShowedMapUnlockTxt = new List<int>();
		_instance.chapsShowedMapUnlockTxt.Add(chapId);
	}
	
	public IEnumerator ShowMapUnlockEffect(string txt)
	{
		float offset = 60f;
		// Characters are spaced 60 units apart starting at minus half the total width; four
		// characters sit at x = -120, -60, 0 and 60.
		float x = -offset * txt.Length / 2;
		
		List<GameObject> txtGoList = new List<GameObject>();
		
		// Any previous effect root is destroyed, so only one unlock effect is on screen at a time.
		if (mapUnlockEffectRoot != null)
			Destroy(mapUnlockEffectRoot);
		
		mapUnlockEffectRoot = NGUITools.AddChild<UIWidget>(_uiRoot.gameObject).gameObject;
		
		for (int i = 0; i < txt.Length; i++, x += offset)
		{
			string subs = txt.Substring(i, 1);
			
			// ASCII and full-width spaces create no label but still advance x, keeping the gaps
			// they leave.
			if (subs == " " || subs == "　")
				continue;
			
			GameObject goTxtInit = NGUITools.AddChild(mapUnlockEffectRoot, 
				KPrefabSet.Instance().mapUnlockTxtEffect);
			goTxtInit.GetComponentInChildren<UILabel>().text = subs;
			
			goTxtInit.transform.localPosition = new Vector3(x, 0f, 0f);
			
			goTxtInit.SetActive(false);
			
			txtGoList.Add(goTxtInit);
		}
		
		GameObject goTxtBgInit = NGUITools.AddChild(mapUnlockEffectRoot, 
			KPrefabSet.Instance().mapUnlockTxtBgEffect);
		goTxtBgInit.transform.localPosition = new Vector3(0f, 0f, 0f);
		goTxtBgInit.SetActive(false);
		
		// The background appears after 0.2 s, then each character appears 0.1 s after the last.
		yield return new WaitForSeconds(0.2f);
		
		goTxtBgInit.SetActive(true);
		
		foreach (GameObject go in txtGoList)
		{
			go.SetActive(true);
			yield return new WaitForSeconds(0.1f);
		}
		
		// The root removes itself through KSelfDestory with a life of 1.
		mapUnlockEffectRoot.AddComponent<KSelfDestory>().life = 1f;
		
	}
	
	/// <summary>
	/// 第一次打开app时提示玩家评价 在两个SendLog之后调用
	/// </summary>
	/// <param name="auto">If set to <c>true</c> is auto trigger</param>
	public static void OpenRemindReview(bool auto)
	{
		// An automatic trigger defers to ShouldShowReview; a manual call always opens the popup.
		if (auto)
		{
			if (!KPlayer.Instance().ShouldShowReview())
				return;
		}
		
		GameObject go = NGUITools.AddChild(_uiRoot.gameObject, KPrefabSet.Instance().pfPopReview);
		KPopReview popReview = go.GetComponent<KPopReview>();
		popReview.Open();
	}
	
	public static void OpenPopUpdateApp()
	{
		KPopupMessage msg = KPopupMessage.Create(string.Empty, KConfig.Txt("internal_37"));
		
		// The confirm button calls GoToAppStore by method name.
		msg.AddConfirmButton(new EventDelegate(_instance, "GoToAppStore"), null, false);
		
		msg.RepositionButtons();
		
		msg.name = "ConnectionError";
		
		msg.Open();
	}
	
	public void GoToAppStore()
	{
		// With no store URL configured, the button does nothing.
		if (!string.IsNullOrEmpty(KConfig.googlePlayURL))
		{
			KUITools.GoToAndroidUrl(KConfig.googlePlayURL);
		}
	}
	
	//心跳请求，换种方式查信箱和踢工会，没必要7秒一次，但心跳还是有用的
	//主要是在Battle backtostate的时候至少发一次呃。。。
	public void HasKickFromGuildInBattle()
	{
		// Sends a heartbeat only while the battle scene is active.
		if (KBattleController.isInBattleScene())
			KBattleController.getInstance().SendHeartbeat();
	}
	
	public static void ShowPageTitle()
	{
		// Both title methods ignore the call when no title page is assigned.
		if (_instance.pgTitle != null)
			_instance.pgTitle.gameObject.SetActive(true);
	}
	
	public static void HidePageTitle()
	{
		if (_instance.pgTitle != null)
			_instance.pgTitle.gameObject.SetActive(false);
	}
}
