/*
 * Shows one shop good with its count and price and, on confirm, checks that the player holds
 * enough of that price's currency. It then buys through KShopTools and tells the parent KPageShop
 * which position was bought before closing.
 */
using LitJson;
using UnityEngine;

/// <summary>
/// Asks before buying one shop good: the item, its count and its price.
/// </summary>
public class KPopupShopBuyConfirm : KUIPopup
{
	public KUIItemRect itemIcon;
	public UILabel nameLabel;
	public UILabel costLabel;
	public UISprite costSprite;

	JsonData shopItemData = null;
	string itemPosId = string.Empty;
	int priceType = -1;
	int shopType = 0;

	public void ShowWithInfoData(JsonData iData, string posId, int type, int sType)
	{
		shopItemData = iData;
		itemPosId = posId;
		priceType = type;
		shopType = sType;

		int itemId = KPersist.AsInt(iData["id"]);
		int count = KPersist.ContainsKey(iData, "count") ? KPersist.AsInt(iData["count"]) : 0;
		// A costType in the data overrides the price type the caller passed.
		if (KPersist.ContainsKey(iData, "costType"))
			priceType = KShopTools.GetPriceTypeWithCostType(iData["costType"].ToString());

		nameLabel.text = KItem.ItemName(itemId);
		itemIcon.InitWithItem(KItem.BuildItem(itemId, null, count), false, true, false);
		costLabel.text = KPersist.AsInt(iData["cost"]).ToString();
		KPageShop.UpdateIconWithType(costSprite, priceType);
		Open();
	}

	public void ConfirmButtonClicked()
	{
		// The buy request is sent only when CheckCanBuy passes; BuyItemDone is the reply callback,
		// found by name on this object.
		if (CheckCanBuy())
			KShopTools.BuyShopItem(shopType, itemPosId, gameObject, "BuyItemDone");
	}

	public void BuyItemDone(object o)
	{
		KPageShop tPage = GetComponentInParent<KPageShop>();
		tPage.BuyItemDoneWithPosId(itemPosId);
		Close();
	}

	public bool CheckCanBuy()
	{
		int cost = KPersist.AsInt(shopItemData["cost"]);
		// Each known price type is checked against its own currency, using the cost from the data;
		// any other price type returns false, so no buy is sent.
		if (priceType == (int)KShopTools.PriceType.GOLD)
			return KMainUI.CheckGoldIsEnough(cost);
		else if (priceType == (int)KShopTools.PriceType.SOUL)
			return KMainUI.CheckSoulIsEnough(cost);
		else if (priceType == (int)KShopTools.PriceType.PVP_HONOR)
			return KMainUI.CheckPvpHonorIsEnough(cost);
		else if (priceType == (int)KShopTools.PriceType.HONOR)
			return KMainUI.CheckHonorIsEnough(cost);
		return false;
	}
}
