/*
 * Shows a stamina purchase prompt on a generic message popup and carries out the purchase. Create
 * attaches this component to the message to hold the soul price and route the confirm button to
 * ConfirmBuyStamina. ConfirmBuyStamina checks quota and soul before RequestBuyStamina updates the
 * player from the reply. LackStaminaMessage shows a plain one-button notice.
 */
using System.Collections;
using UnityEngine;
using LitJson;

public class KPopupBuyStamina : MonoBehaviour
{
    public int needSoul;

    public static void Create(int needSoul, int restoreStamina, int todayRemainTimes)
    {

        KPopupMessage message = NGUITools.AddChild(KMainUI.UIRoot().gameObject, KPrefabSet.Instance().pfPopupMessage).GetComponent<KPopupMessage>();
        KPopupBuyStamina pages = message.gameObject.AddComponent<KPopupBuyStamina>();
        pages.needSoul = needSoul;
        message.labelTitle.text = KConfig.Txt("ui_stam_1");
        message.labelContent.text = string.Format(KConfig.Txt("ui_stam_2"), needSoul , restoreStamina, todayRemainTimes);
        message.AddCancelButton(null, null);
        message.AddConfirmButton(new EventDelegate(pages, "ConfirmBuyStamina"), null, true);
        message.RepositionButtons();
        message.Open();
        // Removes the second-to-last click handler from the button at child index 1 of the button
        // container; this needs at least two handlers on that button.
        UIButton lastButton = message.buttonContainer.transform.GetChild(1).GetComponent<UIButton>();
        lastButton.onClick.RemoveAt(lastButton.onClick.Count - 2);
    }

    public void ConfirmBuyStamina()
    {
        if (KPlayer.Instance().savedQuota.Quota() == 0)
        {
            KPopupMessage.Create(KConfig.Txt("ui_hero_18"), KConfig.Txt("ui_player_10"), false, null, null, null);
            return;
        }
        if (needSoul > KPlayer.Instance().soul)
        {
            // Closes the stamina prompt before the shortage message, which offers KMainUI's
            // OpenPurchase.
            KUIPopup.CloseTop();
            KPopupMessage.Create(KConfig.Txt("ui_hero_18"), KConfig.Txt("ui_player_5"), true, KMainUI.Instance(), "OpenPurchase", null);
            return;
        }
        StartCoroutine(RequestBuyStamina());
    }

    IEnumerator RequestBuyStamina()
    {
        KConnectorApi request = new KConnectorApi();
        yield return request.Request("logic.playerHandler.buyStamina", null);
        KResponse<JsonData> rs = request.LastResponse();

        // A failed request ends with the prompt left open.
        if (rs.code != 200)
            yield break;

        KMainUI.CreateFloatMsg(KConfig.Txt("ui_shop_21"), 0, 0, 0);
        KPlayer.Instance().soul = KPersist.AsInt(rs.data["soul"]);
        KPlayer.Instance().SetStamina(KPersist.AsInt(rs.data["stamina"]), KPersist.AsInt(rs.data["staminaUpTime"]));
        KPlayer.Instance().vipLv = KPersist.AsInt(rs.data["vipLv"]);
        KUIPopup.CloseTop();

        // The parameter refresh runs on KMainUI, since this component's popup was just closed.
        KMainUI.Instance().StartCoroutine(KMainUI.RequestBuyStaminaParams(false));
    }

    public static void LackStaminaMessage()
    {
        KPopupMessage message = NGUITools.AddChild(KMainUI.UIRoot().gameObject, KPrefabSet.Instance().pfPopupMessage).GetComponent<KPopupMessage>();
        message.labelTitle.text = KConfig.Txt("ui_stam_3");
        message.labelContent.text = KConfig.Txt("ui_stam_4");
        message.AddConfirmButton(null, null, true);
        message.Open();
    }
}
