/*
 * Lets the player set one of three age types through KPurchaseTools. Open fills the localized
 * texts, enables only the types above the account's current one and marks the current choice. Each
 * button sends its type together with the name of SelectedCallback, which closes the popup and
 * refreshes the purchase page when one is linked.
 */
using UnityEngine;

using LitJson;

public class KPopupPurchaseSelectAge : KUIPopup
{
	public UILabel titleLabel;
	public UILabel desLabel;
	public UILabel sTitleLabel;
	public UILabel btn1Label;
	public UILabel btn1Des;
	public UILabel btn2Label;
	public UILabel btn2Des;
	public UILabel btn3Label;
	public UILabel btn3Des;

	public UIButton btnClose;
	public UIButton btn1;
	public UIButton btn2;
	public UIButton btn3;
	public UISprite selected;

	public KPagePurchase pagePurchase;

	//class functions
	public void Show(bool withClose)
	{
		this.btnClose.gameObject.SetActive(withClose);
		Open();
	}
	
	public override void Open()
	{
		this.titleLabel.text = KConfig.Txt("ui_shop_31");
		this.desLabel.text = KConfig.Txt("ui_shop_32");
		this.sTitleLabel.text = KConfig.Txt("ui_shop_33");
		this.btn1Label.text = KConfig.Txt("ui_shop_34");
		this.btn1Des.text = KConfig.Txt("ui_shop_35");
		this.btn2Label.text = KConfig.Txt("ui_shop_36");
		this.btn2Des.text = KConfig.Txt("ui_shop_37");
		this.btn3Label.text = KConfig.Txt("ui_shop_38");
		this.btn3Des.text = KConfig.Txt("ui_shop_39");
		// Only higher types stay choosable: ageType 0 enables all three buttons, and 2 enables
		// only the third.
		btn1.isEnabled = (KAccount.Instance().ageType < 1);
		btn2.isEnabled = (KAccount.Instance().ageType < 2);
		btn3.isEnabled = (KAccount.Instance().ageType < 3);
		if(KAccount.Instance().ageType > 0 )
		{
			selected.gameObject.SetActive(true);
			Vector3 pos = selected.transform.localPosition;
			// The marker's y lines up with the chosen button's row, and a type outside 1 to 3
			// hides it.
			if(KAccount.Instance().ageType == 1)
			{
				selected.transform.localPosition= new Vector3(pos.x,-67,pos.z);
			} else if(KAccount.Instance().ageType == 2)
			{
				selected.transform.localPosition= new Vector3(pos.x,-143,pos.z);
			}else if(KAccount.Instance().ageType == 3)
			{
				selected.transform.localPosition= new Vector3(pos.x,-221,pos.z);
			}
			else
			{
				selected.gameObject.SetActive(false);
			}
		}
		else
		{
			selected.gameObject.SetActive(false);
		}

		base.Open();
	}

	public void Button1Clicked()
	{
		// The callback is named by a string, so renaming SelectedCallback means updating all three
		// calls.
		KPurchaseTools.SelectAgeType(1,gameObject, "SelectedCallback");
	}

	public void Button2Clicked()
	{
		KPurchaseTools.SelectAgeType(2,gameObject, "SelectedCallback");
	}

	public void Button3Clicked()
	{
		KPurchaseTools.SelectAgeType(3,gameObject, "SelectedCallback");
	}

	public void SelectedCallback()
	{
		Close();
		if(pagePurchase != null){
			pagePurchase.UpdateSelectAgeButtonStatus();
		}
	}
}
