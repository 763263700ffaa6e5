/*
 * Drives one gacha event panel from a JSON description. UpdateGachaRectInfos stores the data and,
 * depending on gachaType, fills labels, prices and button sprites for either a step gacha or a
 * normal gacha. A step gacha has one button whose price changes per step; a normal gacha has a
 * single-draw button and an optional multi-draw button. A button click checks the event end time
 * and the player's currency, records the pressed button in clickButtonIndex, and opens a
 * confirmation whose accept action calls DoGacha by name. GachaWithEventIdCallback then applies
 * the reply: it grants returned tickets, updates remaining counts and the step, and opens the
 * result popup, while exhausted counters make the owning KGachaPage remove the panel.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using UnityEngine;

using LitJson;

public class KUIGachaRect : MonoBehaviour
{
	/// <summary>
	/// Spliced into every "ui_gacha_&lt;id&gt;_..." text key and matched against the ids of
	/// KConfig.opEvents.
	/// </summary>
	private string gachaEventId;
	
	private int gachaType = 0;
	
	/// <summary>
	/// Price currency and amount per button: the unsuffixed fields belong to the first (single or
	/// step) button, the "2" fields to the multi-draw button; they are read when checking funds and
	/// when filling the result popup.
	/// </summary>
	private int nowPriceType = (int)KConfig.PriceType.TP_GOLD;
	private int nowPriceType2 = (int)KConfig.PriceType.TP_GOLD;

	private int nowPrice;
	private int nowPrice2;

	/// <summary>
	/// Button that started the current draw, 1 or 2; set on click and read later by GetConfirmText,
	/// DoGacha and the callback, so it must stay unchanged between the click and the server reply.
	/// </summary>
	private int clickButtonIndex = 1;

	private string bannerName;
	
	public int order = 0;
	
	/// <summary>
	/// Step shown by a step gacha; GetConfirmText appends it to the confirmation key.
	/// </summary>
	private int currentStep = 1;
	
	public UILabel titleLabel;
	public UILabel descriptionLabel;
	
	public UISprite priceIcon;
	public UILabel priceLabel;
	public UIButton gachaButton;
	public UILabel gachaButtonLabel;
	public UILabel countLabel;
	
	public UISprite priceIcon2;
	public UILabel priceLabel2;
	public UIButton gachaButton2;
	public UILabel gachaButtonLabel2;
	public UILabel countLabel2;
	
	public UITexture gachaBanner;
	
	public KPageGacha pageGacha;
    	
	private JsonData gachaInfoData = null;
	

	/// <summary>
	/// Set to -1 when the data has no "limitCount"; only whether it is -1 matters here, deciding if
	/// count labels are shown, while displayed counts come from the remainLimitCount values.
	/// </summary>
	private int limitCount;
	
	/// <summary>
	/// Remaining draws for the first and second button; once its count label is visible, a value of
	/// 0 or less disables that button.
	/// </summary>
	private int nowCount = 0;
	private int nowCount2 = 0;

	/// <summary>
	/// Item ids from "ticket" consumption entries; they pick the item checked for payment and the
	/// item granted when a reply carries "ticket", and a positive value switches the default
	/// confirmation text.
	/// </summary>
	private int singleItemId;
	private int multiItemId;
	
	/// <summary>
	/// Set once UpdateCountLabelInfo has removed this panel, so ShowBanner no longer starts a
	/// download.
	/// </summary>
	private bool beingRemoved = false;

	/// <summary>
	/// Type, banner and order are only overwritten when present, so missing keys keep values from
	/// an earlier call, and a gachaType that is neither step nor normal leaves labels and prices
	/// untouched. ShowBanner runs last so a panel removed during the count update, because all
	/// counts are exhausted, skips its banner load.
	/// </summary>
	public void UpdateGachaRectInfos(JsonData infoData, string eventId) {
		this.gachaEventId = eventId;
		this.gachaInfoData = infoData;
		
		this.titleLabel.text = KConfig.Txt("ui_gacha_" + gachaEventId + "_title");

		if(KPersist.ContainsKey(gachaInfoData, "gachaType")) {
			this.gachaType = KPersist.AsInt(gachaInfoData["gachaType"]);		
		}

		if(KPersist.ContainsKey(gachaInfoData, "banner")) {
			this.bannerName = gachaInfoData["banner"].ToString();
		}

		if(KPersist.ContainsKey(gachaInfoData, "order")) {
			this.order = KPersist.AsInt(gachaInfoData["order"]);
		}
		
		// A step gacha starts at step 1 unless the data gives "curStep".
		if(gachaType == (int)KConfig.GachaType.TP_STEP_GACHA) {
			int curStep = 1;
			if(KPersist.ContainsKey(gachaInfoData, "curStep")) {
				curStep = KPersist.AsInt(gachaInfoData["curStep"]);
			}
			UpdateRectForStepGachaWithCurStep(curStep);
		} 
		else if(gachaType == (int)KConfig.GachaType.TP_NORMAL_GACHA) {
			UpdateRectForNormalEvent();			
		}
		ShowBanner(bannerName);
	}

	/// <summary>
	/// Either check failing stops the draw before any confirmation appears. "DoGacha" is passed to
	/// the popup as a method name string, so renaming DoGacha breaks the confirmation.
	/// </summary>
	public void GachaButtonClicked() {
		if(CheckEventTimeUp()) {
			return;
		}
		
		if(!CheckGoldIsEnough(1)) {
			return;
		}
		
		clickButtonIndex = 1;
		KPopupMessage messageBox = KPopupMessage.Create(string.Empty, GetConfirmText(), true, this, "DoGacha", KConfig.Txt("ui_gacha_20"));
	}

	/// <summary>
	/// Same flow as GachaButtonClicked, but checks the multi-draw button's price.
	/// </summary>
	public void GachaButton2Clicked() {
		if (CheckEventTimeUp()) {
			return;
		}
		
		if (!CheckGoldIsEnough(2)) {
			return;
		}

		clickButtonIndex = 2;
		KPopupMessage messageBox = KPopupMessage.Create(string.Empty, GetConfirmText(), true, this, "DoGacha", KConfig.Txt("ui_gacha_20"));		
	}

	/// <summary>
	/// Builds "ui_gacha_&lt;id&gt;_cf" plus the step number for a step gacha, or "one"/"ten" for
	/// the pressed button of a normal gacha; event "5" at step 2 gives "ui_gacha_5_cf2".
	/// </summary>
	public string GetConfirmText() {
		string gachaResult = "ui_gacha_" + gachaEventId + "_cf";

		if(gachaType == (int)KConfig.GachaType.TP_STEP_GACHA) {
			gachaResult += this.currentStep;
		}
		else if(gachaType == (int)KConfig.GachaType.TP_NORMAL_GACHA) {
			if(clickButtonIndex == 1) {
				gachaResult += "one";	
			}
			else if(clickButtonIndex == 2) {
				gachaResult += "ten";	
			}
		}
		
		string confirmText = KConfig.Txt(gachaResult);
		// A translation equal to its key means no dedicated text exists, so a generic confirmation
		// is used: ui_gacha_26 when a ticket item is involved, otherwise ui_gacha_21.
		if(confirmText == gachaResult) {
			// 需要显示一个默认的 提示语句
			if(this.singleItemId > 0 || this.multiItemId > 0) {
				confirmText = KConfig.Txt("ui_gacha_26");
			}
			else {
				confirmText = KConfig.Txt("ui_gacha_21");	
			}
		} 
		return confirmText;
	}

	/// <summary>
	/// Button 1 requests 1 draw and button 2 requests 11; the reply is delivered by method name to
	/// GachaWithEventIdCallback, so that name must not change.
	/// </summary>
	public void DoGacha() {
		if(clickButtonIndex == 1) {
			KGachaTools.GachaWithEventId(gachaEventId, 1, this.gameObject, "GachaWithEventIdCallback");
		}			
		else if(clickButtonIndex == 2) {
			KGachaTools.GachaWithEventId(gachaEventId, 11, this.gameObject, "GachaWithEventIdCallback");
		}
	}

	/// <summary>
	/// Does nothing without a page or a reply. Count and step updates run before the popup is built
	/// so its again button reflects the new state.
	/// </summary>
	public void GachaWithEventIdCallback(object o) {
		if(this.pageGacha != null && o != null) {
				
			JsonData b = (JsonData)o;
			
			if(KPersist.ContainsKey(b, "ticket")) {

				// Returned tickets go to the ticket item of the pressed button, with the amount
				// from "ticket".
				int itemId = (this.clickButtonIndex == 1) ? this.singleItemId : this.multiItemId;

				KItem item = KItem.BuildItem(itemId, null, KPersist.AsInt(b["ticket"]));
				KPlayer.Instance().ReceiveItem(item);	
			}
			
			int curPriceType = (clickButtonIndex == 1) ? nowPriceType : nowPriceType2;
			// The server's remaining count replaces the stored one and refreshes button
			// enablement, which may remove the panel when all counts are exhausted.
			if(KPersist.ContainsKey(b, "remainLimitCount")) {
				if(clickButtonIndex == 1) {
					nowCount = KPersist.AsInt(b["remainLimitCount"]);	
				}
				else {
					nowCount2 = KPersist.AsInt(b["remainLimitCount"]);	
				}
				UpdateCountLabelInfo();
			}

			if(this.gachaType == (int)KConfig.GachaType.TP_STEP_GACHA) {
				if(KPersist.ContainsKey(b, "nextStep")) {
					int step = KPersist.AsInt(b["nextStep"]);
					UpdateRectForChangeStep(step);
				}
			}
			
			JsonData fakeBonus = null;
			JsonData realBonus = null;
			
			if(b != null && KPersist.ContainsKey(b, "fakeBonus"))
			{
				fakeBonus = b["fakeBonus"];
			}
			if(b != null && KPersist.ContainsKey(b, "realBonus"))
			{
				realBonus = b["realBonus"];
			}
			
			string gachaReal = "event gacha";
			string againButtonTitle = "again";
			// The again-button label uses the step the server moves to, defaulting to 1, so it
			// names the next draw rather than the one just made.
			if(gachaType == (int)KConfig.GachaType.TP_STEP_GACHA) {
				gachaReal = KConfig.Txt("ui_gacha_" + gachaEventId + "_title");
				
				int nextStep = 1;
				if(KPersist.ContainsKey(b, "nextStep")) {
					nextStep = KPersist.AsInt(b["nextStep"]);
				}
				againButtonTitle = KConfig.Txt("ui_gacha_" + gachaEventId + "_btn" + nextStep);
			}  
			else if(gachaType == (int)KConfig.GachaType.TP_NORMAL_GACHA) {
				gachaReal = KConfig.Txt("ui_gacha_" + gachaEventId + "_title");
				
				if(clickButtonIndex == 1) {
					againButtonTitle = KConfig.Txt("ui_gacha_" + gachaEventId + "_btnone");
				}
				else {
					againButtonTitle = KConfig.Txt("ui_gacha_" + gachaEventId + "_btnten");
				}
			}
			
			// Read after UpdateCountLabelInfo, so a button just disabled by an exhausted count
			// gives the popup no again target; otherwise the popup repeats the click through the
			// same handler, including its checks.
			bool pA = ((this.clickButtonIndex == 1) ? this.gachaButton : this.gachaButton2).isEnabled;

			GameObject go = NGUITools.AddChild(KMainUI.UIRoot().gameObject, this.pageGacha.popupGachaResultPrefab);
			KPopupGachaResult popupResult = go.GetComponent<KPopupGachaResult>();
			popupResult.OpenWithResultJson(fakeBonus, realBonus, gachaReal, curPriceType, againButtonTitle, (this.clickButtonIndex == 1) ? this.nowPriceType : this.nowPriceType2, (this.clickButtonIndex == 1) ? this.nowPrice: this.nowPrice2, (this.clickButtonIndex == 1) ? this.singleItemId : this.multiItemId , (pA == true) ? this.gameObject : null, (pA == true) ? ((this.clickButtonIndex == 1) ? "GachaButtonClicked" : "GachaButton2Clicked") : null);
		}
	}

	public void UpdateRectForStepGachaWithCurStep(int curStep) {
		
		if(KPersist.ContainsKey(gachaInfoData, "limitCount")) {
			this.limitCount = KPersist.AsInt(gachaInfoData["limitCount"]);
		} 
		else {
			this.limitCount = -1;
		}
		
		if(KPersist.ContainsKey(gachaInfoData, "remainLimitCount")) {
			this.nowCount = KPersist.AsInt(gachaInfoData["remainLimitCount"]);
		}
		
		UpdateRectForChangeStep(curStep);
		
		// The label is activated before UpdateCountLabelInfo because that method only counts
		// labels that are active.
		if(this.limitCount != -1) {
			this.countLabel.gameObject.SetActive(true);
			UpdateCountLabelInfo();
		}
		else {
			this.countLabel.gameObject.SetActive(false);	
		}
	}

	/// <summary>
	/// Stores the step, then updates description, button label and price from
	/// stepInfo[&lt;step&gt;].consumption; every key and object check in the chain must pass or the
	/// previous price stays. When both "gold" and "soul" exist, soul is applied last and wins.
	/// </summary>
	public void UpdateRectForChangeStep(int curStep) {
		
		this.currentStep = curStep;
		
		this.descriptionLabel.text = KConfig.Txt("ui_gacha_" + gachaEventId + "_des" + curStep);			
		string buttonLabel = "ui_gacha_" + gachaEventId + "_btn" + curStep;
		this.gachaButtonLabel.text =  KConfig.Txt(buttonLabel);
		
		
		if(KPersist.ContainsKey(gachaInfoData, "stepInfo")
		   && gachaInfoData["stepInfo"].IsObject
		   && KPersist.ContainsKey(gachaInfoData["stepInfo"], curStep.ToString()) 
		   && gachaInfoData["stepInfo"][curStep.ToString()].IsObject
		   && KPersist.ContainsKey(gachaInfoData["stepInfo"][curStep.ToString()], "consumption")
		   && gachaInfoData["stepInfo"][curStep.ToString()]["consumption"].IsObject) {
			if(KPersist.ContainsKey(gachaInfoData["stepInfo"][curStep.ToString()]["consumption"], "gold")) {
				priceIcon.spriteName = "UI_Gold coin";
				
				priceLabel.text = gachaInfoData["stepInfo"][curStep.ToString()]["consumption"]["gold"].ToString();
				nowPriceType = (int)KConfig.PriceType.TP_GOLD;
				
				nowPrice = KPersist.AsInt(gachaInfoData["stepInfo"][curStep.ToString()]["consumption"]["gold"]);

				gachaButton.normalSprite = "UI_Button03";
				gachaButton.GetComponent<UISprite>().SetDimensions(184, 60);
			}
			if(KPersist.ContainsKey(gachaInfoData["stepInfo"][curStep.ToString()]["consumption"], "soul")) {
				priceIcon.spriteName = "UI_Horcrux";
				
				priceLabel.text = gachaInfoData["stepInfo"][curStep.ToString()]["consumption"]["soul"].ToString();
				nowPriceType = (int)KConfig.PriceType.TP_SOUL;
				
				nowPrice = KPersist.AsInt(gachaInfoData["stepInfo"][curStep.ToString()]["consumption"]["soul"]);
				gachaButton.normalSprite = "UI_Button_18";
				gachaButton.GetComponent<UISprite>().SetDimensions(184, 60);
			}
		}
	}
	

	/// <summary>
	/// Fills the single button from "single" and, when present, shows and lays out the second
	/// button from "multi"; without "multi" the second button's visibility is left as it was.
	/// </summary>
	public void UpdateRectForNormalEvent() {
		this.descriptionLabel.text = KConfig.Txt("ui_gacha_" + gachaEventId + "_des");
		
		String buttonLabel = "ui_gacha_" + gachaEventId + "_btnone";
		// Txt returns the key itself when no text exists, so the button falls back to the generic
		// one-draw label.
		if (KConfig.Txt(buttonLabel).CompareTo(buttonLabel) == 0)
		{
			gachaButtonLabel.text = KConfig.Txt("ui_gacha_05");
		}
		else
		{
			gachaButtonLabel.text = KConfig.Txt(buttonLabel);
		}

		buttonLabel = "ui_gacha_" + gachaEventId + "_btnten";
		if (KConfig.Txt(buttonLabel).CompareTo(buttonLabel) == 0)
		{
			gachaButtonLabel2.text = KConfig.Txt("ui_gacha_06");
		}
		else
		{
			gachaButtonLabel2.text = KConfig.Txt(buttonLabel);
		}

		
		
		if(KPersist.ContainsKey(gachaInfoData, "limitCount")) {
			this.limitCount = KPersist.AsInt(gachaInfoData["limitCount"]);
		} 
		else {
			this.limitCount = -1;
		}
		
		
		// Within each consumption object the branches run gold, soul, ticket, so a later key
		// overwrites the price set by an earlier one.
		if(KPersist.ContainsKey(gachaInfoData, "single") 
		   && gachaInfoData["single"].IsObject) {
			
			if(KPersist.ContainsKey(gachaInfoData["single"], "remainLimitCount")) {
				this.nowCount = KPersist.AsInt(gachaInfoData["single"]["remainLimitCount"]);
			}
			
			if(KPersist.ContainsKey(gachaInfoData["single"], "consumption")
			   && gachaInfoData["single"]["consumption"].IsObject) {
				if(KPersist.ContainsKey(gachaInfoData["single"]["consumption"], "gold")) {
					priceIcon.spriteName = "UI_Gold coin";					
					priceLabel.text = gachaInfoData["single"]["consumption"]["gold"].ToString();					
					nowPriceType = (int)KConfig.PriceType.TP_GOLD;					
					nowPrice = KPersist.AsInt(gachaInfoData["single"]["consumption"]["gold"]);
					gachaButton.normalSprite = "UI_Button03";
					gachaButton.GetComponent<UISprite>().SetDimensions(184, 60);
				}
				if(KPersist.ContainsKey(gachaInfoData["single"]["consumption"], "soul")) {
					priceIcon.spriteName = "UI_Horcrux";					
					priceLabel.text = gachaInfoData["single"]["consumption"]["soul"].ToString();					
					nowPriceType = (int)KConfig.PriceType.TP_SOUL;					
					nowPrice = KPersist.AsInt(gachaInfoData["single"]["consumption"]["soul"]);
					gachaButton.normalSprite = "UI_Button_18";
					gachaButton.GetComponent<UISprite>().SetDimensions(136, 56);
				}
				if(KPersist.ContainsKey(gachaInfoData["single"]["consumption"], "ticket")) {
					int n = 0;
					
					// The ticket entry is read as an ordered map of item id to amount; with
					// several entries the last wins, so {"301":2} gives singleItemId 301 and price
					// 2.
					IOrderedDictionary tickets = (IOrderedDictionary)gachaInfoData["single"]["consumption"]["ticket"];
					foreach (System.Collections.DictionaryEntry de in tickets)  {
						this.singleItemId = int.Parse(de.Key.ToString());
						n = int.Parse(de.Value.ToString());
					}
					
					UIAtlas temp = null;
					priceIcon.spriteName = KItem.ItemSpriteName(this.singleItemId, out temp);
					priceIcon.transform.localScale = new Vector3(0.65f, 0.65f, 0.0f);

					priceIcon.atlas = temp;
					priceLabel.text = n.ToString();
					nowPriceType = (int)KConfig.PriceType.TP_ITEM;
					nowPrice = n;
					gachaButton.normalSprite = "UI_Button_18";
					gachaButton.GetComponent<UISprite>().SetDimensions(136, 56);
				}
			}
		}
		
		if(KPersist.ContainsKey(gachaInfoData, "multi") 
		   && gachaInfoData["multi"].IsObject) {

			// A "multi" entry shows the second button and spreads the two buttons to x = -110 and
			// x = 110.
			priceIcon2.transform.parent.gameObject.SetActive(true);
			gachaButton2.gameObject.SetActive(true);

			Vector3 org = gachaButton.transform.localPosition;
			gachaButton.transform.localPosition = new Vector3(-110, org.y, org.z);
			
			org = gachaButton2.transform.localPosition;
			gachaButton2.transform.localPosition = new Vector3(110, org.y, org.z);
			
			if(KPersist.ContainsKey(gachaInfoData["multi"], "remainLimitCount")) {
				this.nowCount2 = KPersist.AsInt(gachaInfoData["multi"]["remainLimitCount"]);
			}
			
			if(KPersist.ContainsKey(gachaInfoData["multi"], "consumption")
			   && gachaInfoData["multi"]["consumption"].IsObject) {
				if(KPersist.ContainsKey(gachaInfoData["multi"]["consumption"], "gold")) {
					priceIcon2.spriteName = "UI_Gold coin";					
					priceLabel2.text = gachaInfoData["multi"]["consumption"]["gold"].ToString();
					nowPriceType2 = (int)KConfig.PriceType.TP_GOLD;
					nowPrice2 = KPersist.AsInt(gachaInfoData["multi"]["consumption"]["gold"]);
					gachaButton2.normalSprite = "UI_Button03";
					gachaButton2.GetComponent<UISprite>().SetDimensions(184, 60);

					gachaButtonLabel2.gameObject.SetActive(true);
					priceLabel2.transform.parent.localPosition = new Vector3(0, 55.0f, 0);
				}
				if(KPersist.ContainsKey(gachaInfoData["multi"]["consumption"], "soul")) {
					priceIcon2.spriteName = "UI_Horcrux";					
					priceLabel2.text = gachaInfoData["multi"]["consumption"]["soul"].ToString();					
					nowPriceType2 = (int)KConfig.PriceType.TP_SOUL;					
					nowPrice2 = KPersist.AsInt(gachaInfoData["multi"]["consumption"]["soul"]);
					// Soul and ticket prices use the larger sprite, raised 15 units, with the text
					// label hidden and the price moved onto the button.
					gachaButton2.normalSprite = "UI_Button06";
					gachaButton2.GetComponent<UISprite>().SetDimensions(280, 114);
					

					org = gachaButton2.transform.localPosition;
					gachaButton2.transform.localPosition = new Vector3(110, org.y + 15, org.z);

					gachaButtonLabel2.gameObject.SetActive(false);
					priceLabel2.transform.parent.localPosition = new Vector3(-65, 40.0f, 0);
				}
				if(KPersist.ContainsKey(gachaInfoData["multi"]["consumption"], "ticket")) {
					int n2 = 0;					
					IOrderedDictionary tickets = (IOrderedDictionary)gachaInfoData["multi"]["consumption"]["ticket"];
					foreach (System.Collections.DictionaryEntry de in tickets)  {
						this.multiItemId = int.Parse(de.Key.ToString());
						n2 = int.Parse(de.Value.ToString());
					}
					
					UIAtlas temp = null;
					priceIcon2.spriteName = KItem.ItemSpriteName(this.multiItemId, out temp);
					priceIcon2.atlas = temp;
					
					priceIcon2.transform.localScale = new Vector3(0.65f, 0.65f, 0.0f);
					priceLabel2.text = n2.ToString();
					nowPriceType2 = (int)KConfig.PriceType.TP_ITEM;
					nowPrice2 = n2;
					gachaButton2.normalSprite = "UI_Button06";
					gachaButton2.GetComponent<UISprite>().SetDimensions(280, 114);
					org = gachaButton2.transform.localPosition;
					gachaButton2.transform.localPosition = new Vector3(110, org.y + 15, org.z);

					gachaButtonLabel2.gameObject.SetActive(false);
					priceLabel2.transform.parent.localPosition = new Vector3(-65, 40.0f, 0);
				}
			}
		} 
		
		// Runs after both buttons are filled, so UpdateCountLabelInfo sees the final label states.
		if(this.limitCount != -1) {
				this.countLabel.gameObject.SetActive(true);
				this.countLabel2.gameObject.SetActive(true);
				UpdateCountLabelInfo();
		}
		else {		
				this.countLabel.gameObject.SetActive(false);
				this.countLabel2.gameObject.SetActive(false);
		}
	}

	/// <summary>
	/// Gold and soul checks go to KMainUI; a ticket price needs the item in the player's inventory
	/// with a count of at least the price, otherwise a message is shown; any other price type
	/// returns false.
	/// </summary>
	public bool CheckGoldIsEnough(int buttonIndex) {
		
		int priceType = 1;
		int price = 0;

		int itemId = 0;
		
		if(buttonIndex == 1) {
			priceType = nowPriceType;
			price = nowPrice;
			itemId = singleItemId;
		}
		else if(buttonIndex == 2) {
			priceType = nowPriceType2;
			price = nowPrice2;
			itemId = multiItemId;
		}
		
		if(priceType == (int)KConfig.PriceType.TP_GOLD) {
			return KMainUI.CheckGoldIsEnough(price);
		} 
		else if(priceType == (int)KConfig.PriceType.TP_SOUL) {
			return KMainUI.CheckSoulIsEnough(price);
		}
		else if(priceType == (int)KConfig.PriceType.TP_ITEM) {
			if(KPlayer.Instance().items.ContainsKey(itemId) && KPlayer.Instance().items[itemId].itemCount >= price) {
				return true;
			}
			KMainUI.CreateFloatMsg(KConfig.Txt("ui_gacha_25"), 0, 0, 0); 
			return false;
		}
		else {
			return false;
		}
	}

	/// <summary>
	/// Only visible count labels take part: a visible label with 0 or less disables its button, a
	/// hidden label leaves its button enabled. If any label is visible and no visible count is
	/// positive, the page removes this panel; counts 0 and 3 keep it, 0 and 0 remove it.
	/// </summary>
	public void UpdateCountLabelInfo() {
		bool isNotTheFirstTimeOpen = false;
		int totalCount = 0;
		if(this.countLabel.gameObject.activeSelf) {
			isNotTheFirstTimeOpen = true;
			UpdateCountLabelWithCount(countLabel, this.nowCount);
			if(nowCount <= 0) {
				gachaButton.isEnabled = false;	
			}
			else {
				totalCount += nowCount;
				gachaButton.isEnabled = true;
			}
		} 
		else {
			gachaButton.isEnabled = true;	
		}
		
		if(this.countLabel2.gameObject.activeSelf) {
			UpdateCountLabelWithCount(countLabel2, this.nowCount2);
			isNotTheFirstTimeOpen = true;
			if(nowCount2 <= 0) {
				gachaButton2.isEnabled = false;
			}
			else {
				gachaButton2.isEnabled = true;
				totalCount += nowCount2;
			}
		}
		else {
			gachaButton2.isEnabled = true;
		}
		
		if(isNotTheFirstTimeOpen && totalCount == 0) {
			this.pageGacha.RemoveRect(this);
			beingRemoved = true;
		}
	}

	/// <summary>
	/// Positive counts show ui_gacha_12 formatted with the number; zero or less shows ui_gacha_13.
	/// </summary>
	public void UpdateCountLabelWithCount(UILabel lb, int count) {
		if(count > 0) {
			lb.text = GetLeftCountStringWithCount(count);
		}
		else {
			lb.text = KConfig.Txt("ui_gacha_13"); 	
		}
	}

	public string GetLeftCountStringWithCount(int c) {
		return string.Format(KConfig.Txt("ui_gacha_12"), c);
	}

	/// <summary>
	/// Returns true when a draw must not start: the event id is absent from KConfig.opEvents (no
	/// message) or its end time, as a server timestamp, is before the current server time (with a
	/// message).
	/// </summary>
	public bool CheckEventTimeUp() 
	{
		KOpEvent kOpEvent = null;
		foreach (KOpEvent opEvent in KConfig.opEvents) {
			if (opEvent.id.ToString().Equals(this.gachaEventId)) {
				kOpEvent = opEvent;
				break;
			}
		}
		if (kOpEvent == null) {
			return true;
		}
		
		DateTime endTime = kOpEvent.endDT;
		int endTm = KUtil.DateTimeToServerUnixTimestamp(endTime);
		if(endTm < KUtil.NowServerTimestamp()) {
			// 超出活动时间 
			KMainUI.CreateFloatMsg(KConfig.Txt("ui_raid_60"), 0, 0, 0);
			return true;
		}
		return false;
	}
	
	/// <summary>
	/// Skips loading when the panel is being removed, no name was given, or the current texture
	/// already has that name. Otherwise it raises the page's download counter, shows the indicator
	/// and network mask, and loads in a coroutine that calls OnBannerLoaded by name.
	/// </summary>
	private void ShowBanner(string fileName) {
		if(beingRemoved) {
			return;
		}
		if(fileName == null) {
			return;	
		}
		
		if(this.gachaBanner.mainTexture.name == fileName) {
			return;
		}
		
		pageGacha.inDownloadingBannerCount ++;
		KIndicator.StartIndicator(0.15f);

		KMainUI.Instance().networkIndicator.SetMaskVisible(true);
		
		EventDelegate d = new EventDelegate(this, "OnBannerLoaded");
		StartCoroutine(KResManager.LoadImgToTextureWithCache(fileName, d));
	}
	
	/// <summary>
	/// Keeps the old texture when loading failed, and notifies the page with null arguments in
	/// every case.
	/// </summary>
	public void OnBannerLoaded(string fileName, Texture2D t) {
		if(t != null) {
			this.gachaBanner.mainTexture = t;
		}
		
		pageGacha.OnBannerLoaded(null, null);
	}
}
