/*
 * Runs the guild discovery map page. It shows and hides a map owned by KMainUI, and keeps its
 * scroll position in static fields: Hide and Close save it, Init and Show restore it.
 * UpdateGuildDiscoveryMap redraws every node from discovery state. A node click stores the node id
 * in clickedQuestId, then starts a request whose callback, named by a string on this GameObject,
 * reads that id again. Type-3 ids go through bonus info or box opening. Other ids refresh info and
 * open the quest popup, fetching a hero list first for some node types. Update refreshes the
 * stamina and countdown labels every frame.
 */
using UnityEngine;
using System;
using LitJson;

public class KPageGuildDiscovery : KUIPage
{
	
	// init
	public static Vector3 lastScrollPos = new Vector3(0,0,0);
	public static Vector2 lastScrollOffset = new Vector2(0,0);

	public UILabel lbTitle;
	public UILabel lbTime;
	public UILabel lbStamina;
	
	public GameObject btnDiscoveryPrev;
	public GameObject btnDiscoveryNext;
	
	public GameObject pfGuildDiscoveryQuestPopup;
	public GameObject pfDiscoveryBonusPopup;
	
	public GameObject pfDiscoveryNodePercent;
	public GameObject pfDiscoveryBoxBGEffect;
	
	public UIAtlas atlasBoxOpen;
	public UIAtlas atlasBoxClose;

	public KUIDiscovery guildDiscoveryMap;

	private string clickedQuestId;

	public override void Init()
	{
		showHeaderBar = true;
		showHeaderRes = false;
		base.Init ();
		
		// The map is not owned by this page. Both its parent and itself are activated here, and
		// only the parent is toggled in Show, Hide and Close.
		guildDiscoveryMap = KMainUI.Instance().guildDiscoveryMap;
		guildDiscoveryMap.transform.parent.gameObject.SetActive(true);
		guildDiscoveryMap.gameObject.SetActive(true);
		
		// The title is filled with the name of the current discovery grade.
		lbTitle.text = string.Format(KConfig.Txt("ui_discovery_46"),KGuildDiscoveryTools.GetNameForGrade(KGuildDiscoveryTools.discoveryGrade));
		
		UpdateGuildDiscoveryMap();
		
		if(guildDiscoveryMap != null)
		{
			// Both the panel clip offset and the scroll view position are restored together;
			// restoring only one would leave the clipping out of step with the content.
			guildDiscoveryMap.scrollView.GetComponent<UIPanel>().clipOffset = lastScrollOffset;
			guildDiscoveryMap.scrollView.transform.localPosition = lastScrollPos;
		}
	}
	
	public override void Show()
	{
		guildDiscoveryMap.transform.parent.gameObject.SetActive(true);
		base.Show();
		if(guildDiscoveryMap != null)
		{
			guildDiscoveryMap.scrollView.GetComponent<UIPanel>().clipOffset = lastScrollOffset;
			guildDiscoveryMap.scrollView.transform.localPosition = lastScrollPos;
		}
	}
	
	public override void Hide()
	{
		guildDiscoveryMap.transform.parent.gameObject.SetActive(false);
		base.Hide ();
		if(guildDiscoveryMap != null)
		{
			// Saved after base.Hide so the next Show or Init can put the map back where the player
			// left it.
			lastScrollPos = guildDiscoveryMap.scrollView.transform.localPosition;
			lastScrollOffset = guildDiscoveryMap.scrollView.GetComponent<UIPanel>().clipOffset;
		}
	}
	
	public override void Close()
	{
		guildDiscoveryMap.transform.parent.gameObject.SetActive(false);
		base.Close ();
		// After closing, if the page now on top of the navigator is the guild page, its money
		// label is refreshed.
		if(navigator.Count > 0 && navigator.Peek() is KPageGuild)
		{
			KPageGuild page = navigator.Peek() as KPageGuild;
			page.UpdateMoneyLabel();
		}
		
		if(guildDiscoveryMap != null)
		{
			lastScrollPos = guildDiscoveryMap.scrollView.transform.localPosition;
			lastScrollOffset = guildDiscoveryMap.scrollView.GetComponent<UIPanel>().clipOffset;
		}
	}
	
	/// <summary>
	/// Update by per Frame
	/// </summary>
	public void Update()
	{
		// Rebuilt every frame so the countdowns tick; both time strings come from the helper
		// methods further down.
		lbStamina.text = string.Format(KConfig.Txt("ui_discovery_47"),KGuildDiscoveryTools.GetGuildDiscoveryStamina().ToString(),
		                               KGuildDiscoveryTools.gDStaminaMax.ToString(),
		                               GetNextStaminaResumeTimeString());
		
		lbTime.text = string.Format(KConfig.Txt("ui_discovery_48"),GetHerosRebormTimeString());
	}
	
	public void NextButtonClicked ()
	{
		// A positive delta scrolls one way and the negative delta in PrevButtonClicked the other.
		guildDiscoveryMap.scrollView.Scroll (10);
	}
	
	public void PrevButtonClicked ()
	{
		guildDiscoveryMap.scrollView.Scroll (-10);
	}
	
	public void RefreshButtonClicked ()
	{
		KDebug.Log ("RefreshButtonClicked");
		// A null id asks for general discovery info. The callback is named by string, so renaming
		// RefreshDiscoveryCallback breaks it.
		KGuildDiscoveryTools.GetDiscoveryInfo (null, gameObject, "RefreshDiscoveryCallback",true);
	}
	
	public void RefreshDiscoveryCallback (object o)
	{
		KMainUI.CreateFloatMsg(KConfig.Txt("ui_discovery_99"),0,0);
		UpdateGuildDiscoveryMap ();
	}
	
	public void CloseButtonClicked ()
	{
		KDebug.Log ("CloseButtonClicked");
		
		// Players without the close permission only get a floating message; the confirm popup then
		// calls ConfirmToCloseDiscovery by name.
		if (!KGuild.PlayerHaveAuthority (KGuild.Authority.CloseGuildDiscovery))
		{
			KMainUI.CreateFloatMsg (KConfig.Txt("ui_guild_21"), 0, 0);
			return;
		}
		
		KPopupMessage.Create (string.Empty, KConfig.Txt("ui_discovery_55"), true, this, "ConfirmToCloseDiscovery", KConfig.Txt("ui_discovery_56"));
	}
	
	public void ConfirmToCloseDiscovery ()
	{
		KGuildDiscoveryTools.FinishGuildDiscovery (gameObject, "CloseDiscoveryCallback");
	}
	
	public void CloseDiscoveryCallback (object o)
	{
		// Once the server has finished the discovery, the page navigates back.
		KUIPage.Back ();
	}
	
	public void UpdateGuildDiscoveryMap ()
	{
		// Each child of the quest container is one node whose name is its numeric id. The id
		// divided by 10000 gives its type; for example, "30012" gives 3. Type 3 nodes are drawn as
		// boxes, and type 1 nodes get larger box and label sizes than the others.
		GameObject map = guildDiscoveryMap.questsGOBJ;
		UISprite btnSp = null;
		UISprite boxSp = null;
		UISprite bgEffectSp = null;
		KDiscoveryNodePercent percentLabel = null;

		for (int i = 0; i < map.transform.childCount; i++)
		{
			btnSp = null;
			boxSp = null;
			bgEffectSp = null;
			
			Transform childTF = map.transform.GetChild(i);
			
			// The button is reused on later updates; its click list is cleared first so repeated
			// updates do not stack handlers.
			UIButton childButton = NGUITools.AddMissingComponent<UIButton>(childTF.gameObject);
			childButton.onClick.Clear();
			
			bool checkNodeHasUnlock = KDiscoveryNode.CheckNodeIsUnlock(childTF.name, 1);
			bool checkNodeHasClear = KDiscoveryNode.CheckNodeIsClear(childTF.name, 1);
			bool HasOpenBox = KGuildDiscoveryTools.CheckHasOpenBox(childTF.name);
			bool CanOpenBox = KGuildDiscoveryTools.CheckCanOpenBox(childTF.name);
				
			int type =0;
			if(!int.TryParse(childTF.name,out type))
			{
				// A child whose name is not an integer ends the whole update, leaving later
				// children untouched.
				return;
			}
			
			type = type / 10000;
			
			if(type == 3)
			{
				if(HasOpenBox)
				{
					childButton.normalSprite = "UI_Icon05";		
					childButton.GetComponent<UISprite>().SetDimensions(90,82);
				}
				else
				{
					childButton.normalSprite = "UI_Icon04";		
					childButton.GetComponent<UISprite>().SetDimensions(76,72);
				}
				if(childButton != null && childButton.transform.childCount > 0)
				{
					bgEffectSp = childButton.transform.GetChild(0).GetComponent<UISprite>();
				}
					
				if(checkNodeHasUnlock && !HasOpenBox)
				{
					if(bgEffectSp == null)
					{
						// The glow effect is added only once, while the box is unlocked and
						// unopened; otherwise any existing glow is destroyed.
						bgEffectSp = NGUITools.AddChild(childButton.gameObject,pfDiscoveryBoxBGEffect).GetComponent<UISprite>();
						bgEffectSp.SetDimensions(200,200);
						// The postfix increment gives the effect the button sprite's current depth
						// and then raises the button's depth by one, so the effect draws beneath
						// it.
						bgEffectSp.depth = childButton.GetComponent<UISprite>().depth++;
					}
				}
				else if(bgEffectSp != null)
				{
					UnityEngine.Object.Destroy(bgEffectSp.gameObject);
				}
			}
				
			
			if(checkNodeHasUnlock)
			{
				EventDelegate dlegate = new EventDelegate(this,"DiscoveryQuestClicked");
				// The node name becomes the string argument of DiscoveryQuestClicked.
				dlegate.parameters[0] = new EventDelegate.Parameter(childTF.name);	
				childButton.onClick.Add(dlegate);
				childButton.ResetDefaultColor();
			}
			else
			{
				EventDelegate dlegate = new EventDelegate(this,"DiscoveryQuestUnableClicked");
				dlegate.parameters[0] = new EventDelegate.Parameter(childTF.name);	
				childButton.onClick.Add(dlegate);
				// Locked nodes stay clickable so the player gets a message, but are drawn in the
				// disabled colour.
				childButton.defaultColor = childButton.disabledColor;
			}
				
			if(checkNodeHasClear)
			{
				if(type == 3)
				{
					// Type-3 nodes stop here, skipping the box overlay, percent label and
					// drag-scroll setup below.
					continue;
				}
				else
				{
					for(int j =0;j < childTF.transform.childCount; j++)
					{
						Transform tf2 = childTF.transform.GetChild(j);
						// The "box" and "percent" children are overlays added by this method, so
						// only the node's own sprites are tinted: white when cleared, black when
						// not.
						if(tf2.GetComponent<UISprite>() != null && tf2.name != "box" && tf2.name != "percent")
						{
							btnSp = tf2.GetComponent<UISprite>();
							
							if(btnSp != null)
							{
								foreach (UISprite mSp in btnSp.GetComponentsInChildren<UISprite>()) {
									mSp.color = Color.white;
								}
							}
						}
					}
				}
					
				// An existing "box" child is reused; otherwise one is created and named "box" so
				// the next update finds it.
				Transform boxTF = childTF.transform.FindChild("box");
				boxSp = boxTF == null?null:boxTF.gameObject.GetComponent<UISprite>();
					
				if(boxTF != null && boxTF.childCount > 0)
				{
					bgEffectSp = boxTF.GetChild(0).GetComponent<UISprite>();
				}
					
				if(boxSp == null)
				{
					if(HasOpenBox)
					{
						boxSp = NGUITools.AddSprite(childTF.gameObject, atlasBoxOpen, "UI_Point013");
					}
					else
					{
						boxSp = NGUITools.AddSprite(childTF.gameObject, atlasBoxClose, "UI_treasure box");
							
						if(bgEffectSp == null && CanOpenBox)
						{
							bgEffectSp = NGUITools.AddChild(boxSp.gameObject,pfDiscoveryBoxBGEffect).GetComponent<UISprite>();
							bgEffectSp.depth = boxSp.depth;
							// The effect takes the box depth and the box moves up one, so the glow
							// draws behind the box.
							boxSp.depth++;
						}
					}
					boxSp.transform.name = "box";
				}
				else
				{
					if(HasOpenBox)
					{
						boxSp.atlas = atlasBoxOpen;
						boxSp.spriteName = "UI_Point013";
						if (bgEffectSp != null) {
							// Once opened, the box glow is removed.
							UnityEngine.Object.Destroy(bgEffectSp.gameObject);
						}
					}
					else
					{
						boxSp.atlas = atlasBoxClose;
						boxSp.spriteName = "UI_treasure box";
					}
				}
						
					
				if(HasOpenBox)
				{
					
					if (type == 1) {
						boxSp.SetDimensions(85,85);
						boxSp.transform.localPosition = new Vector3(-15,24,0);
					} else {
						boxSp.SetDimensions(56,56);
						boxSp.transform.localPosition = new Vector3(-8,18,0);
					}
					
				}
				else
				{
					
					if (type == 1) {
						boxSp.SetDimensions(80,80);
						if (bgEffectSp != null) {
							bgEffectSp.SetDimensions(190,190);
						}
					} else {
						boxSp.SetDimensions(50,50);
						if (bgEffectSp != null) {
							bgEffectSp.SetDimensions(120,120);
						}
					}
					
					boxSp.transform.localPosition = new Vector3(0,10,0);
				}
					
				if (CanOpenBox)
				{
					boxSp.color = Color.white;
				}
				else
				{
					// Grey marks a box that cannot be opened yet.
					boxSp.color = new Color(0.6f,0.6f,0.6f);
				}
			}
			else
			{
				if(type == 3)
				{
					// Uncleared type-3 nodes also skip the steps below.
					continue;
				}
				
				for(int j =0;j < childTF.transform.childCount; j++)
				{
					Transform tf2 = childTF.transform.GetChild(j);
					if(tf2.GetComponent<UISprite>() != null && tf2.name != "box" && tf2.name != "percent")
					{
						btnSp = tf2.GetComponent<UISprite>();
						if(btnSp != null)
						{
							foreach (UISprite mSp in btnSp.GetComponentsInChildren<UISprite>()) {
								mSp.color = Color.black;
							}
						}
					}
				}
					
				Transform boxTF = childTF.transform.FindChild("box");
					
				if(boxTF != null)
				{
					// Destroy runs at the end of the frame, so the child is detached first to drop
					// it from the hierarchy right away.
					boxTF.parent = null;
					UnityEngine.Object.Destroy(boxTF.gameObject);	
				}
			}
				
			// A progress label is shown only on unlocked, uncleared, non-type-3 nodes that need
			// one; any other node loses its label.
			if(checkNodeHasUnlock && !checkNodeHasClear && type != 3 &&
			   KUIDiscovery.CheckNeedAddPercent(childTF.name, 1))
			{
				Transform perTF = childTF.transform.FindChild("percent");
				GameObject perTmp = perTF==null? null:perTF.gameObject;
				percentLabel = perTmp==null? null:perTmp.GetComponent<KDiscoveryNodePercent>();
				if(percentLabel == null)
				{
					percentLabel = NGUITools.AddChild(childTF.gameObject,
					                                 	pfDiscoveryNodePercent).GetComponent<KDiscoveryNodePercent>();
					percentLabel.transform.name = "percent";
				}
				
				if (type == 1) {
					percentLabel.transform.localPosition = new Vector3 (0.0f, -50.0f, 0.0f);
				}
				else
				{
					percentLabel.transform.localPosition = new Vector3 (0.0f, -30.0f, 0.0f);
				}
				percentLabel.ShowWithNodeId (childTF.name, 1);
			}
			else
			{
				Transform perTF = childTF.transform.FindChild("percent");
				
				if(perTF != null)
				{
					perTF.parent = null;
					UnityEngine.Object.Destroy(perTF.gameObject);	
				}
			}
			
			// Lets a drag that starts on a node scroll the map.
			UIDragScrollView childDragBridge = NGUITools.AddMissingComponent<UIDragScrollView> (childTF.gameObject);
			childDragBridge.scrollView = guildDiscoveryMap.scrollView;
		}
	}
	
	public void DiscoveryQuestClicked (string questId)
	{
		// Kept for the async callbacks below, which read it instead of taking an argument.
		clickedQuestId = questId;
		
		int type =0;
		if(!int.TryParse(clickedQuestId,out type))
		{
			return;
		}
		
		type = type / 10000;
		
		if(type == 3)
		{
			KGuildDiscoveryTools.GetBonusInfo(clickedQuestId, gameObject, "DiscoveryBoxGetInfoDone");	
		}
		else
		{
			KGuildDiscoveryTools.GetDiscoveryInfo(clickedQuestId, gameObject, "DiscoveryQuestRefreshDone",true);
		}
	}
	
	public void DiscoveryBoxGetInfoDone()
	{
		if(clickedQuestId == null)
		{
			return;
		}
		
		// Only ids listed in finalBoxes open the final-box popup; others do nothing here.
		if(KGuildDiscoveryTools.finalBoxes.ContainsKey(clickedQuestId))
		{
			ShowBoxBonusWithNodeId(clickedQuestId, 1);
		}
	}
	
	public void DiscoveryQuestRefreshDone ()
	{
		if (clickedQuestId == null)
			return;
		
		// The map is redrawn first so the node reflects the fresh server info.
		UpdateGuildDiscoveryMap ();
		
		int type = 0;
		if (!int.TryParse (clickedQuestId, out type)) {
			return;
		}
		
		type = type / 10000;
		
		if (type == 3) {
			if (KGuildDiscoveryTools.CheckHasOpenBox (clickedQuestId)) {
				KDiscoveryNode box = KDiscoveryNode.GetNodeWithId (clickedQuestId, 1);
				ShowBoxBonus (box.nodeBonus);
			} else {
				// An unopened box is opened on the server, and GuildOpenBoxCallback shows its
				// rewards.
				KGuildDiscoveryTools.OpenBox (clickedQuestId, gameObject, "GuildOpenBoxCallback");
			}
		} else {
			ShowGuildDiscoveryQuest ();
		}
	}
	
	
	/// <summary>
	/// show the Guild Discovery Quest 
	/// </summary>
	public void ShowGuildDiscoveryQuest ()
	{
		if (clickedQuestId == null)
			return;
		
		KDiscoveryNode node = KDiscoveryNode.GetNodeWithId (clickedQuestId, 1);
		
		// Battle and Boss 
		if (node.nodeType == 2 || node.nodeType == 3) {
			// The hero list is fetched before the popup opens; other node types open at once.
			KGuildDiscoveryTools.GetNodeHeroList (clickedQuestId, gameObject, "PopupDiscoveryQuest");
		} else {
			PopupDiscoveryQuest ();
		}
	}
	
	public void PopupDiscoveryQuest ()
	{
		KPopupGuildDiscoveryQuest page = NGUITools.AddChild (KMainUI.UIRoot ().gameObject, 
		                                                    		pfGuildDiscoveryQuestPopup).GetComponent<KPopupGuildDiscoveryQuest>();
		page.OpenWithNodeId (clickedQuestId);
	}
	
	/// <summary>
	/// Handle the clicked on Lock quest
	/// </summary>
	public void DiscoveryQuestUnableClicked (string questId)
	{
		KMainUI.CreateFloatMsg (KConfig.Txt("ui_discovery_53"), 0, 0);
	}
	/// <summary>
	/// OpenBox callbacked
	/// </summary>
	public void GuildOpenBoxCallback (JsonData bData)
	{
		KMainUI.CreateFloatMsg (KConfig.Txt("ui_discovery_31"), 0, 0);
		
		// Rewards are shown only when the response carries a bonusList.
		if (KPersist.ContainsKey (bData, "bonusList")) {
			ShowBoxBonus (bData ["bonusList"]);
		}
		
		UpdateGuildDiscoveryMap ();
	}
	/// <summary>
	/// open bonus page with Box
	/// </summary>
	public void ShowBoxBonus (JsonData bData)
	{
		KPopupDiscoveryBonus page = NGUITools.AddChild (KMainUI.UIRoot ().gameObject, 
		                                              														pfDiscoveryBonusPopup).GetComponent<KPopupDiscoveryBonus>();
		page.ShowWithBonusData (bData);
	}
	/// <summary>
	/// Show the Bonus page with nodeId and discoveryType
	/// </summary>
	/// <param name="nId">N identifier.</param>
	/// <param name="dType">D type.</param>
	public void ShowBoxBonusWithNodeId (string nId, int dType)
	{
		// Uses the final-box prefab from KPrefabSet rather than pfDiscoveryBonusPopup.
		KPopupDiscoveryBonus page = NGUITools.AddChild (KMainUI.UIRoot ().gameObject, 
		                                                		KPrefabSet.Instance().pfPopupGuildDiscoveryFinalBox).GetComponent<KPopupDiscoveryBonus>();
		page.ShowWithDiscoveryNodeId (nId, dType);	
	}
	/// <summary>
	/// Get the left time string for Stamina
	/// </summary>
	public string GetNextStaminaResumeTimeString ()
	{
		int lastStaminaUpdateT = KGuildDiscoveryTools.lastStaminaUpdate; // in seconds
		int gDStaminaResumeTimeT = KGuildDiscoveryTools.gDStaminaResumeTime; // in seconds
		int nowT = KUtil.NowServerTimestamp ();
		
		// Negative values are moved forward by whole periods. For example, last update 1000,
		// period 300 and now 1700 give -400, then 200, shown as "3:20".
		int leftStaminaT =  lastStaminaUpdateT + gDStaminaResumeTimeT - nowT;

		while (leftStaminaT < 0) {
			leftStaminaT += gDStaminaResumeTimeT;
		}
		
		// At full stamina nothing is recovering, so the countdown shows zero.
		if (KGuildDiscoveryTools.GetGuildDiscoveryStamina () >= KGuildDiscoveryTools.gDStaminaMax) {
			leftStaminaT = 0;
		}

		return GetTimeString (leftStaminaT, false);
	}
	
	/// <summary>
	/// Get the left time string for the Heros reborn time
	/// </summary>
	public string GetHerosRebormTimeString ()
	{
		
		DateTime now = KUtil.NowServerDateTime ();
		int hour = now.Hour;
		int hourLeft	= 0;
		
		// Counts down to the next 8:00, 16:00 or midnight server time. At 10:20:30 the hours left
		// are 5, the minutes 39 and the seconds 30: 20370 seconds, shown as "5:39:30".
		if (hour >= 16) {
			hourLeft = 24 - 1 - hour;
		} else if (hour >= 8) {
			hourLeft = 16 - 1 - hour;
		}	else {
			hourLeft = 8 - 1 - hour;
		}
		
		int minuteLeft = 60 - 1 - now.Minute;
		// At second 0 this gives 60, which still sums to the right total because GetTimeString
		// splits total seconds.
		int secondLeft = 60 - now.Second;
		
		int leftTotalSeconds = hourLeft * 60 * 60 + minuteLeft * 60 + secondLeft;
		return GetTimeString (leftTotalSeconds);
	}
	
	/// <summary>
	/// Gets the string formated
	/// </summary>
	public string GetTimeString (int t, bool needHour = true)
	{
		int w = 0;
		int h = 0;
		int m = 0;
		
		h = t / 60 / 60;
		// Minutes are taken within the hour. For 3725 seconds this gives 1:02:05, or just "2:05"
		// when hours are left out.
		m = t % (60 * 60) / 60;
		w = t % 60;
		
		if (!needHour) {
			return string.Format ("{0:D0}:{1:D2}", m, w);
		} else {
			return string.Format ("{0:D0}:{1:D2}:{2:D2}", h , m, w);
		}
	}
	
	/// <summary>
	/// Go to the chat room
	/// </summary>
	public void OpenChatRoom ()
	{
		KPageChatRoom.OpenChatRoom (KChatRoom.RoomType.Group);
	}

}
