using UnityEngine;

/// <summary>
/// Asks before refreshing a shop's goods, showing the soul cost (or free) and today's refreshes.
/// </summary>
public class KPopupShopRefreshConfirm : KUIPopup
{
	public UILabel costLabel;
	public UILabel timesLabel;

	private int shopType;

	public void ShowRefreshConfirm(int sType)
	{
		shopType = sType;
		int cost = KShopTools.GetRefreshCost(sType);
		costLabel.text = cost == 0 ? KConfig.Txt("ui_gacha_07") : cost.ToString();
		timesLabel.text = KShopTools.GetRefreshTimes(sType).ToString();
		Open();
	}

	public void ConfirmButtonClicked()
	{
		if (KMainUI.CheckSoulIsEnough(KShopTools.GetRefreshCost(shopType)))
			KShopTools.RefreshShopItemList(shopType, gameObject, "RefreshDone");
	}

	public void RefreshDone(object o)
	{
		KPageShop page = GetComponentInParent<KPageShop>();
		page.UpdateItemList(KShopTools.GetShopItemListData(shopType));
		Close();
	}
}
