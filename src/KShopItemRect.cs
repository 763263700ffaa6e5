/*
 * Shows one shop entry built from JSON, in one of three layouts picked by shop type: a shop item
 * paid in game currency (shop type 0 or above), a cash-store product bought through the platform
 * (-1), or a share-for-reward tile (-2). UpdateWithItemInfo copies JSON values into fields and
 * shows or hides widgets. OnClick branches on the same stored shop type to open a page popup,
 * start a purchase or open the share reward. DoPurchase sets the static nowPurchaseStatus to 1,
 * and PurchaseCallback or PurchaseFailed set it back to 0. A successful callback redraws the
 * entry, shows a float message and can notify another object by SendMessage.
 */
using UnityEngine;
using LitJson;

/// <summary>
/// 商店商品 ITEM.
/// </summary>
public class KShopItemRect : MonoBehaviour
{

	public UILabel nameLabel;
    public KUIItemRect itemIcon;

    public UISprite itemIconSp;

    public UILabel itemTimeLabel;
    public UILabel itemDesLabel;

	public UISprite statusMask;
	public UILabel statusMaskLabel;
    public UILabel firstLabel;
    public UISprite priceBg;
    public UISprite priceIcon;
	public UILabel priceLabel;
    public UISprite puchaseBg;
    public UILabel puchasePriceLabel;
    public UILabel puchaseDesLabel;

    public string posId = string.Empty;
    public string type = string.Empty;

    /// <summary>
    /// These fields change only when the JSON has the matching key, so an entry that is filled
    /// again keeps earlier values for any missing key.
    /// </summary>
    public int itemId = 0;
	public int price = 0;
    public int count = 1;

    /// <summary>
    /// A value of 1 makes OnClick ignore clicks in both the shop and cash-store modes; for
    /// non-month-card shop items, any value above 0 shows the status mask.
    /// </summary>
    public int status = 0;
	/// <summary>
	/// When the JSON gives costType, priceType is taken from it instead of from the shop type.
	/// </summary>
	public string costType = "gold";

    // Use for Puchase
    public int bonus = 0;
    /// <summary>
    /// Holds the full extra amount for a first purchase, bonus included: with bonus 10 and
    /// firstBonus 30 the label shows an extra 20, and a successful first purchase reports count +
    /// 30.
    /// </summary>
    public int firstBonus = 0;
    public string productId;
    /// <summary>
    /// Static, so it is shared by every entry: while it is 1, OnClick on any cash-store entry
    /// returns before purchasing.
    /// </summary>
    public static int nowPurchaseStatus = 0;  // 0:none 1:purchasing
    /// <summary>
    /// The message is sent after a successful purchase only when both the target and the method
    /// name are set.
    /// </summary>
    public GameObject puchaseCallbackObj;
    public string puchaseCallbackFunc;
    public bool isMonthCard = false;

    /// <summary>
    /// Kept so OnClick can pass it to the page popups and PurchaseCallback can redraw from it.
    /// </summary>
    private JsonData itemData;
    private int priceType = 0;
    private int shopType = 0;

    /// <summary>
    /// Null data is ignored except for shop type -2, which reads no data; types below -2 store the
    /// data and price type but change no widgets.
    /// </summary>
    public void UpdateWithItemInfo(JsonData infoData, int sType = 0)
    {
        if (sType != -2 && infoData == null) {
            return;
        }
        itemData = infoData;
        // This is the default price type; a costType key overrides it below.
        priceType = KPageShop.GetPriceTypeWithShopType(sType); 
        shopType = sType;

        if (shopType >= 0)
        {
            // SHOP ( ShopType >= 0 )
            priceBg.gameObject.SetActive(true);
            itemIcon.gameObject.SetActive(true);
            statusMask.gameObject.SetActive(false);
            puchaseBg.gameObject.SetActive(false);
            itemIconSp.gameObject.SetActive(false);
            firstLabel.gameObject.SetActive(false);
            itemTimeLabel.gameObject.SetActive(false);
            itemDesLabel.gameObject.SetActive(false);

            if (KPersist.ContainsKey(infoData, "type"))
                type = infoData["type"].ToString();

            if (KPersist.ContainsKey(infoData, "id"))
                itemId = KPersist.AsInt(infoData["id"]);

            if (KPersist.ContainsKey(infoData, "cost"))
                price = KPersist.AsInt(infoData["cost"]);

            if (KPersist.ContainsKey(infoData, "count"))
                count = KPersist.AsInt(infoData["count"]);

			if (KPersist.ContainsKey(infoData, "status"))
				status = KPersist.AsInt(infoData["status"]);
			
			if (KPersist.ContainsKey(infoData, "costType"))
			{
				costType = infoData["costType"].ToString();
				priceType = KShopTools.GetPriceTypeWithCostType(costType);
			}

            // 30天卡
            if (type == "monthCard") {
                // The month card shows a text description instead of an item icon; UpdateStatus
                // sends it to UpdateMouthCardInfo for the mask and the days left.
                itemIcon.gameObject.SetActive(false);
                itemDesLabel.gameObject.SetActive(true);

                // Status
                UpdateStatus();

                nameLabel.text = KConfig.Txt("ui_shop_09");
                itemDesLabel.text = KConfig.Txt("ui_shop_47");

                // Price
                this.priceLabel.text = price.ToString();
                KPageShop.UpdateIconWithType(this.priceIcon, priceType);

                this.UpdateMouthCardInfo();
            }
            // 其他品项
            else {
                // Status
                UpdateStatus();

                // The item's name and icon come from its id, and the icon is built with the JSON
                // count.
                nameLabel.text = KItem.ItemName(itemId);

                // Icon
                KItem item = KItem.BuildItem(itemId, null, count);

                this.itemIcon.InitWithItem(item, false, true, true);


                // 禁止 Icon 点击
                Destroy(this.itemIcon.gameObject.GetComponent<BoxCollider>());

                // Price
                this.priceLabel.text = price.ToString();
                KPageShop.UpdateIconWithType(this.priceIcon, priceType);
            }
        }
        else if(shopType == -1){
            // STORE - Cash平台购买 ( ShopType == -1 )
            priceBg.gameObject.SetActive(false);
            itemIcon.gameObject.SetActive(false);
            statusMask.gameObject.SetActive(false);
            puchaseBg.gameObject.SetActive(true);
            itemIconSp.gameObject.SetActive(true);

            firstLabel.gameObject.SetActive(false);

            itemTimeLabel.gameObject.SetActive(false);
            itemDesLabel.gameObject.SetActive(false);

            // productId is used by DoPurchase and by the first-purchase check.
            if (KPersist.ContainsKey(infoData, "productId"))
                productId = infoData["productId"].ToString();

            if (KPersist.ContainsKey(infoData, "price"))
                price = KPersist.AsInt(infoData["price"]);
            // The "soul" value is the amount bought, and it is stored as count.
            if (KPersist.ContainsKey(infoData, "soul"))
                count = KPersist.AsInt(infoData["soul"]);


            // 普通Icon
            if (KPersist.ContainsKey(infoData, "name"))
                nameLabel.text = infoData["name"].ToString();

            // 砖石Icon
            if (KPersist.ContainsKey(infoData, "icon"))
                itemIconSp.spriteName = infoData["icon"].ToString();

            if (KPersist.ContainsKey(infoData, "bonus"))
            {
                var v = infoData["bonus"].ToString();
                // A numeric string becomes the bonus; the string "monthCard" sets bonus to -1 and
                // marks a month card; any other text leaves bonus at 0, because a failed TryParse
                // writes 0.
                if (!int.TryParse(v, out this.bonus) && v == "monthCard")
                {
                    this.bonus = -1;
                    isMonthCard = true;
                }
            }

            if (KPersist.ContainsKey(infoData, "firstBonus"))
            {
                var v = infoData["firstBonus"].ToString();
                if (!int.TryParse(v, out this.firstBonus))
                {
                    this.firstBonus = 0;
                }
            }

            puchasePriceLabel.text = KConfig.Txt("ui_shop_04") + price.ToString();

            // 有首充优惠
            if (firstBonus > 0 && CheckHasBuyWithProductId(productId) == 0)
            {
                // The first-purchase offer shows only while CheckHasBuyWithProductId returns 0 for
                // this product.
                this.firstLabel.gameObject.SetActive(true);

                // 第一次购买
                this.firstLabel.text = KConfig.Txt("ui_shop_05"); // 【首充优惠双倍】

                this.puchaseDesLabel.gameObject.SetActive(true);
                this.puchaseDesLabel.text = KConfig.Txt("ui_shop_07") + (firstBonus - bonus).ToString() + KConfig.Txt("ui_shop_06"); // 額外獲得 ◆ + 20
                
            }
            // 非首充
            else if (bonus > 0) {
                // Sets the text but keeps the label hidden.
                puchaseDesLabel.gameObject.SetActive(false);
                puchaseDesLabel.text = KConfig.Txt("ui_shop_07") + bonus.ToString() + KConfig.Txt("ui_shop_06");
            } 
            // 购买月卡
            else if (bonus == -1) {
                // bonus -1 is the month-card marker set while parsing.
                puchaseDesLabel.gameObject.SetActive(false);
                puchaseDesLabel.text = KConfig.Txt("ui_shop_09");
                this.UpdateMouthCardInfo();
            }
            else {
                puchaseDesLabel.gameObject.SetActive(false);
                puchaseDesLabel.text = string.Empty;
            }
        }
        else if (shopType == -2) {
            // Share tile: infoData may be null here, so this branch reads none of it.
            priceBg.gameObject.SetActive(false);
            itemIcon.gameObject.SetActive(false);
            statusMask.gameObject.SetActive(false);
            puchaseBg.gameObject.SetActive(true);
            itemIconSp.gameObject.SetActive(true);
            firstLabel.gameObject.SetActive(false);

            itemTimeLabel.gameObject.SetActive(false);
            itemDesLabel.gameObject.SetActive(false);

            // 标题
            nameLabel.text = KConfig.Txt("ui_shop_58"); // 立即分享

            // 爱心Icon
            itemIconSp.spriteName = "UI_ShopIcon03";

			// 小标题
			puchasePriceLabel.text = KConfig.Txt("ui_shop_59");  // 有機會獲得免費道具

            // 隐藏大标题
            puchaseDesLabel.gameObject.SetActive(false);
        }


    }

    /// <summary>
    /// 点击.
    /// </summary>
    public void OnClick()
    {
        // Shop
        if (shopType >= 0)
        {
            // SHOP ( ShopType >= 0 ) 
            if (status == 1)
            {
                return;
            }

            // The shop page that owns this entry handles the popups and the refresh callback.
            var pageShop = this.GetComponentInParent<KPageShop>();

            // If the shop list has timed out, a fresh list is requested for the page's
            // TimeOutToRefreshCallback, and the click is dropped.
            if (KShopTools.CheckTimeOutToRefresh(this.shopType)) {
                KShopTools.GetShopItemList(shopType, pageShop.gameObject, "TimeOutToRefreshCallback");
                return;
            }

            if (type == "monthCard")
            {
                // Month cards and ordinary items open different popups, each given the stored
                // data, posId and price type.
                pageShop.ShowMouthCardPopup(this.itemData, this.posId, priceType);
            }
            else
            {
                pageShop.ShowConfirmPopup(this.itemData, this.posId, priceType);
            }
        }
        // Purchase 
        else if(shopType == -1) {
            if (status == 1)
            {
                return;
            }

            // Another purchase is still waiting for its callback.
            if (nowPurchaseStatus == 1)
            {
                return;
            }

            int price = this.price;
			// Prices the age check rejects get a warning popup and no purchase.
			if (!KPurchaseTools.CheckCanPurchaseAtNowAgeType(price))
			{
				KPopupMessage.Create(KConfig.Txt("ui_hero_18") /* = "警告" */,
									 KConfig.Txt("ui_shop_40") /* = "超過三萬元" */,
				                     false, null, null,
					                 KConfig.Txt("23_confirm") /* 確定 */);
				return;
			}


            // 日本
            if(KConfig.language == Language.jp){
                // These strings fill the ui_shop_51 format as total, base amount and bonus.
                // Example: count 100, bonus 10, firstBonus 30, never bought gives "100+10+20",
                // "100" and "10+20".
                string itemInfoNormal = count.ToString();
                string itemInfo = count.ToString();
                string bonusInfo = bonus.ToString();

                if (this.bonus > 0)
                {
                    itemInfoNormal += ("+" + bonus.ToString());
                }

                if (firstBonus > 0 && CheckHasBuyWithProductId(productId) == 0)
                {
                    itemInfoNormal += "+" + (firstBonus - bonus).ToString();

                    bonusInfo += "+" + (firstBonus - bonus).ToString();
                }

                string comfirmText = string.Format(KConfig.Txt("ui_shop_51"),itemInfoNormal,itemInfo,bonusInfo);

                // The popup's confirm button calls DoPurchase on this component by name.
                var popUp = KPopupMessage.Create(string.Empty, comfirmText, true, this, "DoPurchase", KConfig.Txt("ui_shop_52"));
                popUp.labelContent.alignment = NGUIText.Alignment.Center;
            }
            // 中国語
            else{
                // Other languages buy at once, with no confirm popup.
                DoPurchase();
            }

        }
        else if (shopType == -2)
		{
            KPurchaseTools.ShareTools().OpenReward();
        }
    }

    public void DoPurchase()
    {
        // Set before the request goes out, so purchase clicks are ignored until one of the two
        // callbacks clears it.
        nowPurchaseStatus = 1;

        KIndicator.StartIndicator(0.15f);

        // The result comes back by method name to PurchaseCallback on success or PurchaseFailed on
        // failure, both on this GameObject.
        KPurchaseTools.PurchaseWithProductId(productId, this.gameObject, "PurchaseCallback", this.gameObject, "PurchaseFailed");
    }

    public void UpdateStatus() {
        if (shopType >= 0) {
            if (type == "monthCard") {
                this.UpdateMouthCardInfo();
            }
            else {
                // Cash-store and share entries change nothing here.
                statusMask.gameObject.SetActive(status > 0);
                statusMaskLabel.text = KConfig.Txt("ui_shop_11");
            }
        }
        else {
            
        }
    }

    public void UpdateMouthCardInfo() {
        // Result 0 or 2 shows the mask with different text and 1 hides it; for these three results
        // status is reset to 0, so the mask does not block clicks. Any other result leaves the
        // mask and status as they were.
        if (KPurchaseTools.CheckCanBuyMonthCard() == 0) {
            status = 0;
            statusMaskLabel.text = KConfig.Txt("ui_shop_10");
            this.statusMask.gameObject.SetActive(true);
        }
        else if (KPurchaseTools.CheckCanBuyMonthCard() == 1) {
            status = 0;
            this.statusMask.gameObject.SetActive(false);
        }
        else if (KPurchaseTools.CheckCanBuyMonthCard() == 2) {
            status = 0;
            statusMaskLabel.text = KConfig.Txt("ui_shop_17");
            this.statusMask.gameObject.SetActive(true);
        }

        int leftDay = KPurchaseTools.GetMonthCardLeftDay();

        // A negative day count hides the time label.
        if (leftDay >= 0) {
            this.itemTimeLabel.gameObject.SetActive(true);

            this.itemTimeLabel.text = string.Format(KConfig.Txt("ui_shop_48"), leftDay.ToString());
        } else {
            this.itemTimeLabel.gameObject.SetActive(false);
        }
    }


    /// <summary>
    /// A result of 0 is read here as "not yet bought" and 1 as "bought".
    /// </summary>
    public int CheckHasBuyWithProductId(string pId) {
        return KPurchaseTools.CheckHasBuyWithProductId(pId);
    }

    #region Purchase결제

    public void PurchaseCallback(object o)
    {
        // Cleared first, so every result, "wait" included, allows purchases again.
        nowPurchaseStatus = 0;

        KIndicator.EndIndicator();

        // The string "wait" ends the callback with no message.
        if (o != null && o.GetType() == typeof(string) && ((string)o).Equals("wait"))
        {
            KDebug.Log("purchase -- wait for father account");
            return;
        }


        int code = 0;
        // Any result that is not an int leaves code at 0, so it is handled as a failure below.
        if (o != null && o.GetType() == typeof(int))
        {
            code = (int)o;
        }


        // 结账成功了，但是覆盖旧的
        if (code == 23004) {
        //　「納品」済みの結果報告が返されました。再度お試しください
            return;
        }

        //　失败
		if (code != 200)
		{
			// Codes other than 200 are only logged; no message is shown.
			KDebug.Log("purchase -- API CODE : " + code);
			return;
		}


        // Redraws from the stored data so the first-purchase offer and month-card state are
        // checked again.
        this.UpdateWithItemInfo(this.itemData, shopType);

        if (this.isMonthCard)
        {
            this.UpdateMouthCardInfo();
            // 30天卡生效
            KMainUI.CreateFloatMsg(KConfig.Txt("ui_shop_23"), 0, 0, 0);

        }
        else {
            // After the purchase, a check result of 1 together with a firstBonus counts as a first
            // purchase. Example: count 100, bonus 10, firstBonus 30 reports 130; otherwise 110.
            int bonusCount = count;
            if (CheckHasBuyWithProductId(productId) == 1)
            {
                // 有首冲优惠
                if (firstBonus > 0)
                {
                    bonusCount += firstBonus;
                }
                else
                {
                    bonusCount += bonus;
                }
            } else {
                bonusCount += bonus;
            }

            // 购买成功 获得x钻石
            KMainUI.CreateFloatMsg(KConfig.Txt("ui_shop_22").Replace("{0}", bonusCount.ToString()), 0, 0, 0);
        }

        // Sent only on success; DontRequireReceiver means a target without that method causes no
        // error.
        if (puchaseCallbackObj != null && puchaseCallbackFunc != null) {
            puchaseCallbackObj.SendMessage(puchaseCallbackFunc, null, SendMessageOptions.DontRequireReceiver);
        }

    }

    public void PurchaseFailed(object o)
    {
        nowPurchaseStatus = 0;
        KIndicator.EndIndicator();
        
        // "already owned" gets its own message; every other failure gets the generic one.
        if (o != null && o.GetType() == typeof(string) && o.ToString().Equals("already owned"))
        {
            KMainUI.CreateFloatMsg(KConfig.Txt("ui_shop_57"), 0, 0, 0);
        }
        else {
            KMainUI.CreateFloatMsg(KConfig.Txt("ui_shop_46"),0,0,0);
        }
    }



    #endregion
}
