/*
 * Popup whose title, content and button labels come from localized text when it opens. Confirming
 * asks again through a message and then calls ConfirmToLogin on the title page.
 */
using LitJson;
using UnityEngine;

public class KPopupChangeOSNotice : KUIPopup
{

    public UILabel lbTitle;
    public UILabel lbContent;
    public UILabel lbBtnConfirm;
    public UILabel lbBtnCancel;

    /// <summary>
    /// Not an override, so the texts are set only when Open is called through this type.
    /// </summary>
    public void Open()
    {
        lbTitle.text = KConfig.Txt("internal_33");
        lbContent.text = KConfig.Txt("ui_title_4");
        lbBtnConfirm.text = KConfig.Txt("internal_10");
        lbBtnCancel.text = KConfig.Txt("internal_11");

        base.Open();
    }

    public void ConfirmButtonClicked()
    {
        KPopupMessage.Create("", KConfig.Txt("ui_title_7"), true, this, "ConfirmToLogin", null);
    }

    public void CancelButtonClicked()
    {
        Close();
    }

    public void ConfirmToLogin()
    {
        Close();
        KPageTitle pageTitle = KMainUI.UIRoot().transform.GetComponentInChildren<KPageTitle>();
        pageTitle.ConfirmToLogin();
    }

}
