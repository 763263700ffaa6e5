/*
 * Month-card shop popup. ShowWithInfoData stores the shop item JSON with its position id and shop
 * type, shows the remaining days and the cost, and opens the popup. The status field is recomputed
 * from KPurchaseTools.CheckCanBuyMonthCard: status 0 is a buy mode, while in view mode confirm
 * only closes. Buying checks the matching currency, then sends BuyShopItem with BuyItemDone as
 * callback, which updates the parent shop page, closes and shows a float message.
 */
using LitJson;

using UnityEngine;

public class KPopupMouthCard : KUIPopup
{
	public UILabel titleLabel;
	
	public GameObject container;
	
	public UIButton confirmButton;
	public UILabel confirmButtonLabel;
	
	public UIButton cancelButton;
	public UILabel cancelButtonLabel;
	
	public UILabel costLabel;
	public UISprite costSprite;
	
	public UILabel desLabel;
	public UILabel timeLabel;
	
	public UIScrollView scrollView;
	
	JsonData shopItemData = null;
	int priceType = -1;
	string itemPosId = string.Empty;
	int shopType = 0;
	int status = 0;//0:选择礼包 1:查看信息
	
	public void ShowWithInfoData(JsonData iData,string posId,int type,int sType)
	{
		titleLabel.text = KConfig.Txt("ui_shop_09");
		desLabel.text = KConfig.Txt("ui_shop_49");
		
		int leftDay = KPurchaseTools.GetMonthCardLeftDay();
		
		// A negative day count hides the time line; 0 is still shown.
		if(leftDay >= 0)
		{
			timeLabel.gameObject.SetActive(true);
			timeLabel.text = string.Format(KConfig.Txt("ui_shop_48"),leftDay.ToString());
		}
		else
		{
			timeLabel.gameObject.SetActive(false);
		}
		
		shopItemData = iData;
		
		itemPosId = posId;
		priceType = type;
		shopType = sType;
				
		string itemType = string.Empty;
		int itemId = 0;
		int cost = 0;
		int count = 0;
		string costTypeString = "gold";
		
		if(KPersist.ContainsKey(iData,"type"))
		{
			itemType = iData["type"].ToString();
		}
		
		if(KPersist.ContainsKey(iData,"id"))
		{
			itemId = KPersist.AsInt(iData["id"]);
		}
		
		if(KPersist.ContainsKey(iData,"cost"))
		{
			cost = KPersist.AsInt(iData["cost"]);
		}
		
		if(KPersist.ContainsKey(iData,"count"))
		{
			count = KPersist.AsInt(iData["count"]);
		}
		
		if(KPersist.ContainsKey(iData,"status"))
		{
			status = KPersist.AsInt(iData["status"]);
		}
		
		if(KPersist.ContainsKey(iData,"costType"))
		{
			costTypeString = iData["costType"].ToString();
			// A costType in the JSON replaces the type argument; without one, the passed type is
			// used for the icon and CheckCanBuy.
			priceType = KShopTools.GetPriceTypeWithCostType(costTypeString);
		}
		
		KPageShop.UpdateIconWithType(costSprite,priceType);
		
		costLabel.text = cost.ToString();
		
		UpdateMouthCardStatus();
		
		Open();
		
		// Set after Open so the scroll panel draws one depth above the popup.
		scrollView.GetComponent<UIPanel>().depth = GetComponent<UIPanel>().depth + 1;
	}
	
	public void UpdateMouthCardStatus()
	{
		// A result of 0 gives status 1 (view only) and any other result gives 0 (buy). This
		// replaces the status read from the JSON.
		status = (KPurchaseTools.CheckCanBuyMonthCard()==0)?(1):(0);
		
		if(status == 0)
		{
			confirmButtonLabel.text = KConfig.Txt("ui_shop_50");
			
			cancelButtonLabel.text = KConfig.Txt("24_cancel");
					
			costLabel.gameObject.SetActive(true);
		}
		else
		{
			confirmButtonLabel.text = KConfig.Txt("23_confirm");
			
			cancelButtonLabel.text = KConfig.Txt("24_cancel");
					
			costLabel.gameObject.SetActive(false);
		}
	}
	
	public void ConfirmButtonClicked()
	{
		if(status == 0)
		{
			BuyCard();
		}
		else
		{
			Close();
		}
	}
	
	public void CancelButtonClicked()
	{
		Close();
	}
	
	public void BuyCard()
	{
		if(CheckCanBuy())
		{	
			KShopTools.BuyShopItem(shopType,itemPosId,gameObject,"BuyItemDone");
		}
	}
	
	public void BuyItemDone(object o)
	{
		// Requires the popup to sit under a KPageShop in the hierarchy.
		KPageShop tPage = GetComponentInParent<KPageShop>();	
		tPage.BuyItemDoneWithPosId(itemPosId);
		
		Close();
		
		KMainUI.CreateFloatMsg(KConfig.Txt("ui_shop_23"),0,0,0);
	}
	
	/// <summary>
	/// Reads the cost again from the stored JSON, with 0 when it is missing. A price type outside
	/// the four checked returns false, so no purchase request is sent.
	/// </summary>
	public bool CheckCanBuy()
	{
		int cost = 0;
		
		if(KPersist.ContainsKey(shopItemData,"cost"))
		{
			cost = KPersist.AsInt(shopItemData["cost"]);
		}
		
		if(priceType == (int)KShopTools.PriceType.GOLD)
		{
			return KMainUI.CheckGoldIsEnough(cost);
		}
		else if(priceType == (int)KShopTools.PriceType.SOUL)
		{
			return KMainUI.CheckSoulIsEnough(cost);
		}
		else if(priceType == (int)KShopTools.PriceType.PVP_HONOR)
		{
			return KMainUI.CheckPvpHonorIsEnough(cost);
		}	
		else if(priceType == (int)KShopTools.PriceType.HONOR)
		{
			return KMainUI.CheckHonorIsEnough(cost);
		}
		
		return false;
	}
}
