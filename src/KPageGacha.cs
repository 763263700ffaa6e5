/*
 * A Unity page for gold and soul draws. Open fills static labels, builds event rectangles from
 * KGachaTools event data and lays them out with the gold panel in one scrollable row. Each frame,
 * Update sets the arrow fades, scrolls the row while an arrow is held, and redraws quotas,
 * free-draw counters and countdowns. The draw buttons go through GachaWithTypeAndCount, which
 * stores the choice in the selected fields. ConfirmToGacha, PopupResult and RetryOnce read those
 * fields later, so the order is: choose, confirm, request, callback, result popup, optional retry.
 */
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using UnityEngine;
using LitJson;
using System;

public class KPageGacha : KUIPage
{
	/// <summary>
	/// Written only by GachaWithTypeAndCount and read by later steps of the same draw. Type 1 uses
	/// gold prices and quotas and type 2 uses soul prices; the buttons send a count of 1 or 11.
	/// </summary>
	private int selectedGachaType;
	private int selectedGachaCount;
	private bool selectedFree;
	
	public GameObject popupGachaResultPrefab;
	
	public UILabel topGoldTitle;
	public KUIItemRect topGoldItem;
	public UILabel topGoldDescriptionLabel;
	public UILabel topGoldFreeCountTitle;
	public UILabel topGoldFreeCountLabel;
	public UILabel topGoldFreeTimeTitle;
	public UILabel topGoldFreeTimeLabel;
	public UILabel topGoldFreeLabel;
	public UISprite oneGoldPriceIcon;
	public UILabel oneGoldPriceLabel;
	public UILabel oneGoldButtonLabel;
	public GameObject oneGoldFreeEffect;
	public UISprite tenGoldPriceIcon;
	public UILabel tenGoldPriceLabel;
	public UILabel tenGoldButtonLabel;
	
	public UILabel topSoulTitle;
	public KUIItemRect topSoulItem;
	public UILabel topSoulDescriptionLabel;
	public UILabel topSoulFreeCountTitle;
	public UILabel topSoulFreeCountLabel;
	public UILabel topSoulFreeTimeTitle;
	public UILabel topSoulFreeTimeLabel;
	public UILabel topSoulFreeLabel;
	public UISprite oneSoulPriceIcon;
	public UILabel oneSoulPriceLabel;
	public UILabel oneSoulButtonLabel;
	public GameObject oneSoulFreeEffect;
	public UISprite tenSoulPriceIcon;
	public UILabel tenSoulPriceLabel;
	public UILabel tenSoulButtonLabel;
	
	public GameObject pfEffectGacha;
	public GameObject pfEffectGacha2;
	public GameObject pfEffectGacha3;
	public GameObject pfEffectGacha4;
	public UIButton btnOneGold;
	public UIButton btnTenGold;
	public UIButton btnOneSoul;
	public UIButton btnTenSoul;
	public UIPanel goldGachaPanel;
	public UIPanel soulGachaPanel;
	
	public UIScrollView scrollView;
	public GameObject pfGachaEventRect;
	public UITexture goldGachaBanner;
	public UITexture soulGachaBanner;
	
	/// <summary>
	/// Counts banner downloads still in flight. ShowBanner adds one and OnBannerLoaded removes one,
	/// and the loading mask is hidden once it falls to zero or below.
	/// </summary>
	public int inDownloadingBannerCount = 0;
	
	/// <summary>
	/// Event rectangles created by AddEventGacha, laid out by OrderGachas and pruned by RemoveRect.
	/// </summary>
	private List<KUIGachaRect> rectList = new List<KUIGachaRect>();
	
	public Color hoverColor = Color.white;
	
	public UISprite leftArrow;
	public UISprite rightArrow;
	
	/// <summary>
	/// Set by longPressed from the global press event; Update auto-scrolls while pressed is true.
	/// </summary>
	private GameObject pressedObj;
	private bool pressed = false;
	
	/// <summary>
	/// Clip-offset bounds of the scroll row, computed in OrderGachas; Update measures the distance
	/// to each bound for the arrow fades and for stopping.
	/// </summary>
	private float leftOffset;
	private float rightOffset;
	
	/// <summary>
	/// Per-frame auto-scroll steps. Revealing content on the right moves the row by -10 on x, and
	/// revealing content on the left moves it by +10.
	/// </summary>
	private Vector3 MoveRightSpeed = new Vector3(-10, 0);
	private Vector3 MoveLeftSpeed = new Vector3(10, 0);
	
	/// <summary>
	/// True during scroll-view momentum; auto-scroll is skipped until OnStoppedMoving clears it.
	/// </summary>
	private bool scrollMoving = false;
	
	/// <summary>
	/// Points at the instance whose Open ran most recently.
	/// </summary>
	public static KPageGacha nowShowPageGacha = null;
	
	/// <summary>
	/// Refreshes the content before publishing the instance. The scroll callbacks are assigned
	/// rather than added, so they replace any earlier handlers.
	/// </summary>
	public override void Open()
	{
		base.Open();
		
		this.UpdateGachaInfo();
		
		nowShowPageGacha = this;
		
		scrollView.onStoppedMoving = OnStoppedMoving;
		scrollView.onMomentumMove = OnMomentumMove;
	}
	
	/// <summary>
	/// Subscribes to the global press event, which OnDestroy removes. The ten-soul button hovers
	/// white for half a second, and then ResetButtonColor restores its own hover color. Invoke
	/// finds that method by name, so renaming it breaks the restore.
	/// </summary>
	void Start ()
	{
		UICamera.onPress += longPressed;
		
		hoverColor = btnTenSoul.hover;
		btnTenSoul.hover = Color.white;
		Invoke("ResetButtonColor", 0.5f);
	}
	
	public void ResetButtonColor()
	{
		btnTenSoul.hover = hoverColor;
	}
	
	/// <summary>
	/// Sets only text that does not change. The one-draw prices and labels are rewritten every
	/// frame by Update.
	/// </summary>
	public void UpdateGachaInfo()
	{
		topGoldTitle.text = KConfig.Txt("ui_gacha_01");
		topSoulTitle.text = KConfig.Txt("ui_gacha_02");
		
		topSoulDescriptionLabel.text = KConfig.Txt("ui_gacha_27");
		
		oneGoldButtonLabel.text = KConfig.Txt("ui_gacha_05");
		tenGoldButtonLabel.text = KConfig.Txt("ui_gacha_06");
		oneSoulButtonLabel.text = KConfig.Txt("ui_gacha_05");
		tenSoulButtonLabel.text = KConfig.Txt("ui_gacha_06");
		
		topGoldFreeCountTitle.text = KConfig.Txt("ui_gacha_08");
		topGoldFreeTimeTitle.text = KConfig.Txt("ui_gacha_10");
		topGoldFreeLabel.text = KConfig.Txt("ui_gacha_11");
		topSoulFreeTimeTitle.text = KConfig.Txt("ui_gacha_10");
		topSoulFreeLabel.text = KConfig.Txt("ui_gacha_09");
		
		oneGoldPriceIcon.spriteName = "UI_Gold coin";
		tenGoldPriceIcon.spriteName = "UI_Gold coin";
		oneSoulPriceIcon.spriteName = "UI_Horcrux";
		tenSoulPriceIcon.spriteName = "UI_Horcrux";

		// The ten buttons show the 11-draw prices, because they send a count of 11.
		tenGoldPriceLabel.text = KGachaTools.priceGold11.ToString();
		tenSoulPriceLabel.text = KGachaTools.priceSoul11.ToString();
		
		// Event rectangles are added only outside the tutorial. OrderGachas runs in both cases and
		// places whatever is in rectList.
		if (!KTutorialController.IsInTutorial())
		{
			AddEventGacha();
		}
			
		{
			OrderGachas();
		}
		
		this.ShowBanner(KGachaTools.nGoldBanner, goldGachaBanner);
		
		if (KTutorialController.IsInTutorial())
		{
			soulGachaPanel.gameObject.SetActive(true);
			ShowBanner(KGachaTools.tutSoulBanner, soulGachaBanner);
		}
	}
	
	/// <summary>
	/// Rebuilds rectList from the infoList object and adds one child prefab per entry. The entry
	/// key is the group id handed to the rectangle.
	/// </summary>
	public void AddEventGacha()
	{
		rectList.Clear ();
		
		JsonData a = KGachaTools.GetGachaEventInfoData();
		
		leftArrow.gameObject.SetActive(false);
		rightArrow.gameObject.SetActive(false);
		
        // If the data or infoList is missing, the arrows stay hidden and the gold panel keeps its
        // current parent.
        if (a != null && KPersist.ContainsKey(a, "infoList") && a.IsObject)
        {
            foreach(DictionaryEntry b in (IOrderedDictionary)a["infoList"])
			{
				KUIGachaRect rect = NGUITools.AddChild(scrollView.gameObject, pfGachaEventRect).GetComponent<KUIGachaRect>();
				rect.pageGacha = this;
				rectList.Add(rect);
				
				string gachaGroup = b.Key.ToString();
				JsonData gachaGroupInfo = ((JsonData)b.Value);
				
				rect.UpdateGachaRectInfos(gachaGroupInfo, gachaGroup);
			}
			
			// Moving the gold panel under the scroll view lets it scroll with the event
			// rectangles. The arrows appear only when there are two or more rectangles.
			if (rectList.Count > 0)
			{
				goldGachaPanel.transform.parent = scrollView.transform;
				if (rectList.Count > 1)
				{
					leftArrow.gameObject.SetActive(true);
					rightArrow.gameObject.SetActive(true);
				}
				
				scrollView.ResetPosition();
			}
			else
			{
				goldGachaPanel.transform.parent = this.transform;
			}
        }
	}
	
	/// <summary>
	/// Builds distinct order values from the gold order and each rectangle's order, and sorts them.
	/// Each value then maps to a slot 450 units apart.
	/// </summary>
	public void OrderGachas()
	{
		List<int> orderList = new List<int>();
		if (!orderList.Contains(KGachaTools.nGoldOrder))
		{
			orderList.Add(KGachaTools.nGoldOrder);
		}
		
		foreach(KUIGachaRect rect in rectList)
		{
			if (!orderList.Contains(rect.order))
			{
				orderList.Add(rect.order);
			}
		}
		
		orderList.Sort();
		
		List<Transform> transList = new List<Transform>();
		for(int i=0; i<orderList.Count; i++)
		{
			int order = orderList[i];
			
			// A rectangle whose order equals the gold or soul order gets no slot, because those
			// branches win. The soul panel is never placed here. Rectangles that share an order
			// all get their own slots, in list order.
			if (order == KGachaTools.nGoldOrder)
			{
				transList.Add(goldGachaPanel.transform);
			}
			else if (order == KGachaTools.nSoulOrder)
			{
				continue;
			}
			else
			{
				foreach(KUIGachaRect rect in rectList)
				{
					if (rect.order == order)
					{
						transList.Add(rect.transform);
					}
				}
			}
		}
		
		for(int i=0; i<transList.Count; i++)
		{
			Transform t = transList[i];
			// The slots run left to right from -205. With three entries they sit at -205, 245 and
			// 695.
			t.localPosition = new Vector3 (-205+i*450, 0, 0);
		}
		
		scrollView.ResetPosition();
		
		leftOffset = scrollView.panel.clipOffset.x;
		// The right bound puts the last 488-wide slot, plus 8, at the view's right edge. For
		// example, three slots, leftOffset 0 and a view width of 900 give 0 + 900 + 488 - 900 + 8
		// = 496.
		rightOffset = leftOffset + 450 * (transList.Count - 1) + 488 - scrollView.panel.GetViewSize().x + 8; 
	}
	
	/// <summary>
	/// In the tutorial the request is sent at once, with no confirmation and no quota check.
	/// Otherwise the confirmation popup opens only if the gold quota covers the draw.
	/// </summary>
	public void GachaWithTypeAndCount(int gType, int gCount, bool isFree = false)
	{
		selectedGachaType = gType;
		selectedGachaCount = gCount;
		selectedFree = isFree;
		
		if (KTutorialController.IsInTutorial())
		{
			KGachaTools.GachaWithType(selectedGachaType, selectedGachaCount, selectedFree, gameObject, "GachaWithTypeAndCountCallback");
		}
		else
		{
		
			int requireCount = 0;
			int leftCount = 0;
			
			// A gold 11-draw needs 10 quota, not 11. If nGoldLeftDoCount is null, leftCount equals
			// requireCount and the check passes. Soul draws leave both values at 0, so they always
			// pass. For example, an 11-draw with a quota of 9 needs 10, which is more than 9, so
			// the limit notice opens instead.
			if (selectedGachaType == 1)
			{
				if (selectedGachaCount == 1)
				{
					requireCount = 1;
				}
				else
				{
					requireCount = 10;
				}
				
				leftCount = KGachaTools.nGoldLeftDoCount != null ? KGachaTools.nGoldLeftDoCount.Quota() : requireCount;
			}
			else if (selectedGachaType == 2)
			{
				// no limit for soul
			}
			
			if (isFree)
			{
				requireCount = 0;
			}
			
			if (requireCount <= leftCount)
			{
				PopupConfirmToGacha(selectedGachaType, selectedGachaCount, this, "ConfirmToGacha");
			}
			else
			{
				PopupNoticeLimitGachaCount(selectedGachaType);
			}
		}
	}
	/// <summary>
	/// Picks the message by type and by whether the count is above 1, then appends a shared suffix.
	/// An unknown type gets only the suffix. OK calls okFunc on okCallback by name.
	/// </summary>
	public static void PopupConfirmToGacha(int gType, int gCount, MonoBehaviour okCallback, string okFunc)
	{
		string message = string.Empty;
		if (gType == 1)
		{
			if (gCount > 1)
			{
				message += KConfig.Txt("ui_gacha_18");
			}
			else
			{
				message += KConfig.Txt("ui_gacha_17");
			}
		}
		else if (gType == 2)
		{
			if (gCount > 1)
			{
				message += KConfig.Txt("ui_gacha_16");
			}
			else
			{
				message += KConfig.Txt("ui_gacha_15");
			}
		}
		
		message += KConfig.Txt("ui_gacha_19");
		
		KPopupMessage m = KPopupMessage.Create("", message, true, okCallback, okFunc, KConfig.Txt("ui_gacha_20"));
	}
	
	public void ConfirmToGacha()
	{
		KGachaTools.GachaWithType(selectedGachaType, selectedGachaCount, selectedFree, gameObject, "GachaWithTypeAndCountCallback");
	}
	
	/// <summary>
	/// The result popup opens only when both fakeBonus and realBonus are present; otherwise nothing
	/// is shown. The explicit cast throws if o is a non-null value that is not JsonData.
	/// </summary>
	public void GachaWithTypeAndCountCallback(object o)
	{
		JsonData result = (JsonData)o;
		
		JsonData showBonusListJson = null;
		JsonData realBonusListJson = null;
		
		if (result != null && KPersist.ContainsKey(result, "fakeBonus"))
		{
			showBonusListJson = result["fakeBonus"];
		}
		if (result != null && KPersist.ContainsKey(result, "realBonus"))
		{
			realBonusListJson = result["realBonus"];
		}
		
		if (showBonusListJson != null && realBonusListJson != null)
		{
			PopupResult(showBonusListJson, realBonusListJson);
		}
	}
	
	/// <summary>
	/// Only a count of exactly 1 uses the single-draw price and label; any other count uses the
	/// 11-draw values. The retry calls RetryOnce by name.
	/// </summary>
	public void PopupResult(JsonData showBonusListJson, JsonData realBonusListJson)
	{
		KPopupGachaResult cmp = NGUITools.AddChild(KMainUI.UIRoot().gameObject, popupGachaResultPrefab).GetComponent<KPopupGachaResult>();

		string retryText = "";
		string retryButton = "";
		if (selectedGachaCount > 1)
		{
			retryText = KConfig.Txt("ui_gacha_06");
			retryButton = KConfig.Txt("ui_gacha_06");
		}
		else
		{
			retryText = KConfig.Txt("ui_gacha_05");
			retryButton = KConfig.Txt("ui_gacha_05");
		}
		
		int gachaType = selectedGachaType;
		int price = 0;
		if (gachaType == 1)
		{
			if (selectedGachaCount == 1)
			{
				price = KGachaTools.priceGold1;
			}
			else
			{
				price = KGachaTools.priceGold11;
			}
		}
		else if (gachaType == 2)
		{
			if (selectedGachaCount == 1)
			{
				price = KGachaTools.priceSoul1;
			}
			else
			{
				price = KGachaTools.priceSoul11;
			}
		}
		
		cmp.OpenWithResultJson(showBonusListJson, realBonusListJson, retryText, selectedGachaType, retryButton, gachaType, price, 0, gameObject, "RetryOnce");
	}

	/// <summary>
	/// An arrow's alpha is its distance to the bound divided by 250. For example, 125 units from
	/// the left bound gives 0.5.
	/// </summary>
	void Update ()
	{
		float left = scrollView.panel.clipOffset.x - leftOffset;
		float right = rightOffset - scrollView.panel.clipOffset.x;
		
		leftArrow.alpha = left / 250;
		rightArrow.alpha = right / 250;
		
		if (pressed)
		{
			if (!scrollMoving)
			{
				// When less than one step remains, the move uses the exact remainder so the row
				// stops on the bound. Any pressed object other than the left arrow is the right
				// arrow, because longPressed stores only those two.
				if (pressedObj == leftArrow.gameObject)
				{
					if (left > 0)
					{
						if (left < MoveLeftSpeed.x)
						{
							scrollView.MoveRelative(new Vector3(left, 0));
						}
						else
						{
							scrollView.MoveRelative(MoveLeftSpeed);
						}
					}
				}
				else
				{
					if (right > 0)
					{
						if (right < -MoveRightSpeed.x)
						{
							scrollView.MoveRelative(new Vector3(-right, 0));
						}
						else
						{
							scrollView.MoveRelative(MoveRightSpeed);
						}
					}
				}
			}
		}
		
		{
			if (KGachaTools.nGoldLeftDoCount != null)
			{
				topGoldDescriptionLabel.text = string.Format(KConfig.Txt("ui_gacha_23"), KGachaTools.nGoldLeftDoCount.Quota(), KGachaTools.nGoldLeftDoCount.MaxQuota);
			}
		}

		// Elapsed time since the last free gold draw, in server time: the server time at refresh,
		// plus local seconds since refresh, minus the last free time. For example, now 1060,
		// refreshTime 1000, refreshServerTime 5000 and lastFreeGoldTime 4800 give 260.
		int nowSec = KUtil.NowTimestamp();
		if (KGachaTools.freeGoldCount > 0)
		{
			int nextFreeGoldSecCount = (((((nowSec - KGachaTools.refreshTime) + KGachaTools.refreshServerTime) - KGachaTools.lastFreeGoldTime)));
			if (nextFreeGoldSecCount >= KGachaTools.freeGoldCD)
			{
				// OneGoldButtonClicked treats a visible free-count title as meaning the draw is
				// free, so this visibility carries the free state.
				topGoldFreeLabel.transform.gameObject.SetActive(false);
				topGoldFreeCountTitle.transform.gameObject.SetActive(true);
				topGoldFreeCountLabel.transform.gameObject.SetActive(true);
				topGoldFreeTimeTitle.transform.gameObject.SetActive(false);
				topGoldFreeTimeLabel.transform.gameObject.SetActive(false);
				
				topGoldFreeCountLabel.text = KGachaTools.freeGoldCount.ToString() + "/" + KGachaTools.maxFreeGoldCount.ToString();
				
				oneGoldPriceLabel.text = "0";
				oneGoldButtonLabel.text = KConfig.Txt("ui_gacha_07");
				
				oneGoldFreeEffect.SetActive(true);
			}
			else
			{
				topGoldFreeLabel.transform.gameObject.SetActive(false);
				topGoldFreeCountTitle.transform.gameObject.SetActive(false);
				topGoldFreeCountLabel.transform.gameObject.SetActive(false);
				topGoldFreeTimeTitle.transform.gameObject.SetActive(true);
				topGoldFreeTimeLabel.transform.gameObject.SetActive(true);
				
				// The remaining seconds are split for display. For example, 3725 seconds shows as
				// 1:02:05.
				int nextFreeTimeSec = KGachaTools.freeGoldCD - nextFreeGoldSecCount;
				
				int nextFreeGoldCountHour = nextFreeTimeSec / 3600;
				int nextFreeGoldCountMin = ((nextFreeTimeSec % 3600) / 60);
				int nextFreeGoldCountSec = nextFreeTimeSec % 60;
				
				topGoldFreeTimeLabel.text = string.Format("{0:D0}:{1:D2}:{2:D2}", nextFreeGoldCountHour, nextFreeGoldCountMin, nextFreeGoldCountSec);
				oneGoldPriceLabel.text = KGachaTools.priceGold1.ToString();
				oneGoldButtonLabel.text = KConfig.Txt("ui_gacha_05");

				oneGoldFreeEffect.SetActive(false);
			}
		}
		else
		{
			topGoldFreeLabel.transform.gameObject.SetActive(true);
			topGoldFreeCountTitle.transform.gameObject.SetActive(false);
			topGoldFreeCountLabel.transform.gameObject.SetActive(false);
			topGoldFreeTimeTitle.transform.gameObject.SetActive(false);
			topGoldFreeTimeLabel.transform.gameObject.SetActive(false);
			
			oneGoldPriceLabel.text = KGachaTools.priceGold1.ToString();
			oneGoldButtonLabel.text = KConfig.Txt("ui_gacha_05");
			
			oneGoldFreeEffect.SetActive(false);
		}
		
		// Soul has no free count, only a cooldown. A visible topSoulFreeLabel is what
		// OneSoulButtonClicked reads as a free draw.
		int nextFreeSoulSecCount = (((((nowSec - KGachaTools.refreshTime) + KGachaTools.refreshServerTime) - KGachaTools.lastFreeSoulTime)));
		if (nextFreeSoulSecCount >= KGachaTools.freeSoulCD)
		{
			topSoulFreeLabel.transform.gameObject.SetActive(true);
			topSoulFreeCountTitle.transform.gameObject.SetActive(false);
			topSoulFreeCountLabel.transform.gameObject.SetActive(false);
			topSoulFreeTimeTitle.transform.gameObject.SetActive(false);
			topSoulFreeTimeLabel.transform.gameObject.SetActive(false);
			
			oneSoulPriceLabel.text = "0";
			oneSoulButtonLabel.text = KConfig.Txt("ui_gacha_07");
			
			oneSoulFreeEffect.SetActive(true);
		}
		else
		{
			topSoulFreeLabel.transform.gameObject.SetActive(false);
			topSoulFreeCountTitle.transform.gameObject.SetActive(false);
			topSoulFreeCountLabel.transform.gameObject.SetActive(false);
			topSoulFreeTimeTitle.transform.gameObject.SetActive(true);
			topSoulFreeTimeLabel.transform.gameObject.SetActive(true);
			
			int nextFreeTimeSec = KGachaTools.freeSoulCD - nextFreeSoulSecCount;
			
			int nextFreeSoulCountHour = nextFreeTimeSec / 3600;
			int nextFreeSoulCountMin = ((nextFreeTimeSec % 3600) / 60);
			int nextFreeSoulCountSec = nextFreeTimeSec % 60;
			
			topSoulFreeTimeLabel.text = string.Format("{0:D0}:{1:D2}:{2:D2}", nextFreeSoulCountHour, nextFreeSoulCountMin, nextFreeSoulCountSec);
			oneSoulPriceLabel.text = KGachaTools.priceSoul1.ToString();
			oneSoulButtonLabel.text = KConfig.Txt("ui_gacha_05");
			
			oneSoulFreeEffect.SetActive(false);
		}
	}
	
	/// <summary>
	/// Reads the free state from the label visibility that Update sets each frame.
	/// </summary>
	public void OneGoldButtonClicked()
	{
		bool isFree = topGoldFreeCountTitle.gameObject.activeSelf;
			
		GachaWithTypeAndCount(1, 1, isFree);
	}
	
	/// <summary>
	/// The ten buttons send 11 draws and are never free.
	/// </summary>
	public void TenGoldButtonClicked()
	{
		GachaWithTypeAndCount(1, 11);
	}
	
	public void OneSoulButtonClicked()
	{
		bool isFree = topSoulFreeLabel.gameObject.activeSelf;

		GachaWithTypeAndCount(2, 1, isFree);
	}
	
	public void TenSoulButtonClicked()
	{
		GachaWithTypeAndCount(2, 11);
	}
	
	/// <summary>
	/// Repeats the stored type and count. The free flag defaults to false, so a retry is always
	/// paid.
	/// </summary>
	public void RetryOnce()
	{
		GachaWithTypeAndCount(selectedGachaType, selectedGachaCount);
	}
	
	/// <summary>
	/// Only gold has a notice. When reached from GachaWithTypeAndCount, nGoldLeftDoCount is
	/// non-null, because a null quota makes the check pass.
	/// </summary>
	public void PopupNoticeLimitGachaCount(int type)
	{
		if (type == 1)
		{
			KPopupMessage popup = KPopupMessage.Create("", string.Format(KConfig.Txt("ui_gacha_24"), KGachaTools.nGoldLeftDoCount.Quota()));
		}
	}
	
	/// <summary>
	/// Skips a null name or a banner whose texture already has that name. The download coroutine
	/// runs on the KMainUI instance and reports back to OnBannerLoaded by name.
	/// </summary>
	private void ShowBanner(string fileName, UITexture banner)
	{
		if (fileName == null)
			return;
		
		if (banner.mainTexture.name == fileName)
			return;
		
		inDownloadingBannerCount += 1;
		
		KIndicator.StartIndicator(0.15f);
		KMainUI.Instance().networkIndicator.SetMaskVisible(true);
		
		EventDelegate finishEvent = new EventDelegate(this, "OnBannerLoaded");
		KMainUI.Instance().StartCoroutine(KResManager.LoadImgToTextureWithCache(fileName, finishEvent));
	}
	
	/// <summary>
	/// Assigns the texture to whichever banner's file name matches. The counter is decremented even
	/// when t is null, so a failed load still clears the mask.
	/// </summary>
	public void OnBannerLoaded(string fileName, Texture2D t)
	{
		if (t != null)
		{
			if (fileName.Equals(KGachaTools.nGoldBanner))
			{
				goldGachaBanner.mainTexture = t;
			}
			if (fileName.Equals(KGachaTools.tutSoulBanner))
			{
				soulGachaBanner.mainTexture = t;
			}
		}
		
		inDownloadingBannerCount -= 1;
		if (inDownloadingBannerCount <= 0)
		{
			KMainUI.Instance().networkIndicator.SetMaskVisible(false);
			KIndicator.EndIndicator();
		}
	}
	
	/// <summary>
	/// Reacts only to presses on the two arrows. A release clears pressedObj so that Update stops
	/// scrolling.
	/// </summary>
	void longPressed(GameObject obj, bool state)
	{
		if (obj == leftArrow.gameObject || obj == rightArrow.gameObject)
		{
			pressed = state;
			if (pressed)
			{
				pressedObj = obj;
			}
			else
			{
				pressedObj = null;
			}
		}
	}
    /// <summary>
    /// Without this, the static press event would keep calling this page after it is destroyed.
    /// </summary>
    void OnDestroy ()
	{
		UICamera.onPress -= longPressed;
	}
	
	void OnMomentumMove()
	{
		scrollMoving = true;
	}
	
	void OnStoppedMoving()
	{
		scrollMoving = false;
	}
	
	/// <summary>
	/// The rectangle leaves the list before it is destroyed, so the re-layout ignores it even
	/// though Unity destroys it at the end of the frame.
	/// </summary>
	public void RemoveRect(KUIGachaRect rect)
	{
		rectList.Remove(rect);
		Destroy(rect.gameObject);
		OrderGachas();
	}
}
