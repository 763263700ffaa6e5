/*
 * Single-button popup that fills its localized title, content and button text when opened.
 */
using LitJson;
using UnityEngine;

public class KPopupChangeOSTips : KUIPopup
{

    public UILabel lbTitle;
    public UILabel lbContent;
    public UILabel lbBtnConfirm;

    public void Open()
    {
        lbTitle.text = KConfig.Txt("internal_33");
        lbContent.text = KConfig.Txt("ui_title_6");
        lbBtnConfirm.text = KConfig.Txt("internal_10");

        base.Open();
    }

}
