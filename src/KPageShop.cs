/*
 * Displays a shop page whose title, currency icon and balance label depend on shopType, and fills
 * a grid with one item rect for each entry of the "goods" JSON object. ShowWithShopType stores the
 * type and data and then calls Open. Open sets the header labels, opens the base page, runs
 * UpdatePage for the type-dependent header and then UpdateItemList for the refresh cost and the
 * grid. Item rects, buy confirm popups and the refresh popup are all created as children from
 * prefabs. Buy and refresh results come back through BuyItemDoneWithPosId and
 * TimeOutToRefreshCallback, which update existing rects or rebuild the list.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System;
using LitJson;

public class KPageShop : KUIPage
{
	public UISprite background;
	public UILabel titleLabel;
	public UISprite typeIcon;
	public UILabel typeLabel;
	public UILabel goldLabel;
	
	public UIScrollView listScrollView;

	public UIGrid itemGrid;
	public GameObject pfShopItemRect;
	public UIButton closeButton;
	
	// refresh button in head list
	public UILabel refreshButtonLabel;
	public UILabel refreshCostLabel;
	public UILabel refreshTimeTitle;
	public UILabel refreshTimeLabel;
	
	public UILabel oneTextLabel;
	
	public GameObject pfShopBuyConfirmPopup;
	public GameObject pfShopRefreshConfirmPopup;
	
	public GameObject pfMouthCardPopup;
	
	
	public int shopType;
	
	private JsonData showItemsData; // for show data
	
	// class static
	private static List<JsonData> shopItemListDatas;
	
	private static List<int> shopLastRefreshTimes;
	
	/// <summary>
	/// Both fields are set before Open because Open reads them; calling Open directly reuses
	/// whatever shopType and showItemsData already hold.
	/// </summary>
	public void ShowWithShopType(int sType, JsonData d)
	{
		shopType = sType;
		showItemsData = d;
		Open();
	}
	
	public override void Open ()
	{
		refreshButtonLabel.text = KConfig.Txt("ui_shop_01");
		refreshTimeTitle.text = KConfig.Txt("ui_shop_41");
		refreshTimeLabel.text = KConfig.Txt("21:00");
		showHeaderBar = true;
		closeButton.gameObject.SetActive(false);
		base.Open ();
		KLocalConfig.Instance().CheckEnterRecordAndSend(41716);
		
		// The header runs before the list, so the balance label matches shopType by the time the
		// items appear.
		UpdatePage();
		
		UpdateItemList(showItemsData);
	}
	
	public void CloseButtonClicked()
	{
		KUIPage.Back();
	}
	
	public void UpdatePage()
	{
		UpdateShopType();
		ShowOneText();
	}
	
	public void UpdateShopType()
	{
		// Type 0 shows the title and hides the balance label. Types 1 and 2 set the icon from
		// their price type and hide typeLabel. Any other value shows the gold-price icon and the
		// balance label, which UpdateGoldLabel then sets to "0".
		if (shopType == 0) {
			titleLabel.gameObject.SetActive(true);
			titleLabel.text = KConfig.Txt("ui_shop_24");

			goldLabel.gameObject.SetActive(false);
		}
		else if (shopType == 1) {
			titleLabel.gameObject.SetActive(true);
			titleLabel.text = KConfig.Txt("ui_shop_03");
			KPageShop.UpdateIconWithType (typeIcon, KPageShop.GetPriceTypeWithShopType(shopType));
			typeLabel.gameObject.SetActive(false);
		}
		else if (shopType == 2) {
			titleLabel.gameObject.SetActive(true);
			titleLabel.text = KConfig.Txt("ui_guild_15");
			KPageShop.UpdateIconWithType (typeIcon, KPageShop.GetPriceTypeWithShopType(shopType));
			typeLabel.gameObject.SetActive(false);
		}
		else {
			titleLabel.gameObject.SetActive(true);
			titleLabel.text = KConfig.Txt("ui_shop_24");
			KPageShop.UpdateIconWithType (typeIcon, KPageShop.GetPriceTypeWithShopType(0));
			goldLabel.gameObject.SetActive(true);
		}
		
		UpdateGoldLabel();
	}
	
	public void UpdateGoldLabel()
	{
		// The balance shown follows the type: 0 shows gold, 1 shows arenaPoint and 2 shows
		// honorPoint.
		if (shopType == 0) {
			goldLabel.text = KPlayer.Instance().gold.ToString();
		}
		else if (shopType == 1) {
			goldLabel.text = KPlayer.Instance().arenaPoint.ToString();
		}
		else if (shopType == 2) {
			goldLabel.text = KPlayer.Instance().honorPoint.ToString();
		}
		else {
			goldLabel.text = "0";
		}
	}
	
	#region shop utils
	
	/// <summary>
	/// Maps a shop type to the price type that UpdateIconWithType understands: 1 gives 2, 2 gives
	/// 3, and 0 or any unknown type gives 0. Price type 1 is never produced here.
	/// </summary>
	public static int GetPriceTypeWithShopType(int type) {
		if (type == 0) {
			return 0;
		} else if (type == 1) {
			return 2;
		} else if (type == 2) {
			return 3;
		} else {
			return 0;
		}
	}
	
	/// <summary>
	/// A null icon is ignored. A type outside 0–3 leaves the sprite and its size unchanged. Types 0
	/// and 1 use 80x80, and types 2 and 3 use 40x40.
	/// </summary>
	public static void UpdateIconWithType(UISprite icon, int type) {
		if (icon == null) {
			return;
		}
		
		if (type == 0) {
			icon.spriteName = "UI_Gold coin";
			icon.SetDimensions(80, 80);
		} else if (type == 1) {
			icon.spriteName = "UI_Horcrux";
			icon.SetDimensions(80, 80);
		} else if (type == 2) {
			icon.spriteName = "UI_Gold_3 coin";
			icon.SetDimensions(40, 40);
		} else if (type == 3) {
			icon.spriteName = "UI_Gold_2 coin";
			icon.SetDimensions(40, 40);
		}
	}
	
	public void UpdateRefreshCost()
	{
		int cost = KShopTools.GetRefreshCost(shopType);
		// A cost of zero shows localized text instead of the number.
		if (cost == 0) {
			// free
			refreshCostLabel.text = KConfig.Txt("ui_gacha_07");
		}
		else {
			refreshCostLabel.text = cost.ToString();
		}
	}
	
	// update shop item list
	public void UpdateItemList(JsonData itemsData)
	{		
		// The cost label is updated before the goods check, so it reflects the current type even
		// when the data has no goods.
		UpdateRefreshCost();
		
		// When "goods" is missing or null, the method returns before the grid is emptied, so the
		// previous items stay on screen.
		if (!KPersist.ContainsKey(itemsData, "goods") || itemsData["goods"] == null) {
			return ;
		}
		
		KUIWindow.EmptyGrid(itemGrid);
		
		// The cast to IOrderedDictionary enumerates the JSON object's keys in their stored order.
		// Each key is used both to look up the item and as its position key. Reposition runs once,
		// after every child has been added.
		foreach(DictionaryEntry entry in (IOrderedDictionary)itemsData["goods"]) {
			string key = entry.Key.ToString();
			AddItemWithData(itemsData["goods"][key], key);
		}
		
		itemGrid.Reposition();
	}
	
	public void AddItemWithData(JsonData d, string posKey) {
		// Each rect gets a UIDragScrollView that points at listScrollView, so dragging on an item
		// scrolls the list.
		KShopItemRect shopItem = NGUITools.AddChild(itemGrid.gameObject, pfShopItemRect).GetComponent<KShopItemRect>();
		UIDragScrollView dragScrollView = shopItem.gameObject.AddComponent<UIDragScrollView>();
		dragScrollView.scrollView = listScrollView;
		shopItem.UpdateWithItemInfo(d, shopType);
		
		// Items that KShopTools reports as already bought start in status 1.
		if (KShopTools.CheckIsBuy(posKey)) {
			shopItem.status = 1;
			shopItem.UpdateStatus();
		}	
		
		// The part of the key before the first underscore must parse as an int, or int.Parse
		// throws. For example, the key "3_7" names the object "3", while posId keeps the full
		// "3_7".
		string[] keyArray = posKey.Split('_');
		int posId = int.Parse(keyArray[0]);

		shopItem.posId = posKey;
		
		shopItem.gameObject.name = posId.ToString();
	}
	
	#endregion
	
	#region show text
	
	public void ShowOneText() {
		
	}
	
	#endregion
 
	public void RefreshButtonClicked() {
		// Created as a child of this page; shopType tells the popup which shop to refresh.
		KPopupShopRefreshConfirm poup = NGUITools.AddChild(this.gameObject, pfShopRefreshConfirmPopup).GetComponent<KPopupShopRefreshConfirm>();
		poup.ShowRefreshConfirm(shopType);
	}
	
	public void ShowConfirmPopup(JsonData data, string posId, int priceType) {
		// The popup also receives shopType, along with the item data, position key and price type.
		KPopupShopBuyConfirm poup = NGUITools.AddChild(this.gameObject, pfShopBuyConfirmPopup).GetComponent<KPopupShopBuyConfirm>();
		
		poup.ShowWithInfoData(data, posId, priceType, shopType);
	}
	
	public void TimeOutToRefreshCallback() {
		// Rebuilds the grid from the list that KShopTools holds for the current shop type.
		UpdateItemList(KShopTools.GetShopItemListData(shopType));
	}
	
	// only for buy success from card
	public void BuyItemDoneWithPosId(string posId) {
		
		// Matches on the full position key and stops at the first match. If nothing matches, only
		// the balance label is refreshed. For a monthCard item, KShopTools is given this page's
		// object and the method name "UpdateRefreshCost".
		for (int i = 0; i < itemGrid.GetChildList().Count; ++i) {
			KShopItemRect oneItemRect = itemGrid.GetChildList()[i].GetComponent<KShopItemRect>();
			if (oneItemRect != null && oneItemRect.posId == posId) {
				oneItemRect.status = 1;// done
				oneItemRect.UpdateStatus();
				
				if (oneItemRect.type == "monthCard") {
					KShopTools.GetShopListInfo(shopType, this.gameObject, "UpdateRefreshCost");
				}
				
				
				break;
			}
		}
		
		UpdateGoldLabel();
	}
	
	#region mouth card
	
	public void ShowMouthCardPopup(JsonData data, string posId, int priceType) {
		// Built the same way as the buy confirm popup, from its own prefab.
		KPopupMouthCard poup = NGUITools.AddChild(this.gameObject, pfMouthCardPopup).GetComponent<KPopupMouthCard>();
		
		poup.ShowWithInfoData(data, posId, priceType, shopType);
	}
	
	#endregion
}
