/*
 * Shop row that shows a product's name, amount and price from JSON. When bought, it forwards its
 * product id, callback object and method name to KPurchaseTools.
 */
using UnityEngine;
using LitJson;

public class KPagePurchaseItemRect : MonoBehaviour  
{
    public UILabel nameLabel;
    public UILabel countLabel;
    public UILabel priceLabel;
    public UIButton buyButton;

    private string productId;
    private GameObject obj;
    private string func;

    public void UpdateWithData(JsonData d, GameObject obj, string func)
    {
        // A missing key leaves the earlier value in place, so a reused row can keep old text or an
        // old id.
        if (KPersist.ContainsKey(d, "productId"))
            this.productId = d["productId"].ToString();
        if (KPersist.ContainsKey(d, "price"))
            this.priceLabel.text = d["price"].ToString();
        if (KPersist.ContainsKey(d, "soul"))
            this.countLabel.text = d["soul"].ToString();
        if (KPersist.ContainsKey(d, "name"))
            this.nameLabel.text = d["name"].ToString();

        this.obj = obj;
        this.func = func;
    }

    public void BuyButtonClicked()
    {
        KPurchaseTools.PurchaseWithProductId(this.productId, this.obj, this.func);
    }
}
