/*
 * Lets the player edit the guild notice. Confirm checks the length: an unchanged text just closes
 * the popup, while a changed one is sent to the server and, on success, stored in the local guild
 * data. Closing refreshes the guild page.
 */
using System.Collections;
using System.Collections.Generic;
using LitJson;
using UnityEngine;

public class KPopEditNotice: KUIPopup
{
    public UIInput input;
    public UILabel confirm;
    public UILabel cancel;


    public override void Init()
    {
        base.Init();
        input.defaultText = KConfig.Txt("ui_guild_54");
        confirm.text = KConfig.Txt("23_confirm");
        cancel.text = KConfig.Txt("24_cancel");
        input.onChange.Add(new EventDelegate(this, "OnInputChange"));
    }

    public void SetText(string txt)
    {
        if (!string.IsNullOrEmpty(txt))
        {
            input.value = txt;
        }
    }

    void OnInputChange()
    {
        KUtil.OnInputChange(input);
    }

    public void ConfirmClicked()
    {
        // The limit is 120 as measured by KUtil.InputLength; longer text shows an error and sends
        // nothing.
        if (KUtil.InputLength(input.value) <= 120)
        {
            StartCoroutine(UpdateNotice());
        }
        else
        {
            KPopupMessage.Create(KConfig.Txt("ui_hero_18"), KConfig.Txt("ui_guild_55"));
        }
    }

    IEnumerator UpdateNotice()
    {
        if(KPlayer.Instance().guild.noticeContent == input.value)
        {
            KUIPopup.CloseTop();
            yield break;
        }
        else
        {
            Hashtable p = new Hashtable();
            p["content"] = input.value;
            KConnectorApi api = new KConnectorApi();
            yield return api.Request("logic.guildHandler.createNotice", p);
            KResponse<JsonData> rs = api.LastResponse();
            // On failure the popup stays open and local data is unchanged.
            if (rs.code != 200)
                yield break;
            KPlayer.Instance().guild.noticeId = KPersist.AsInt(rs.data["id"]);
            KPlayer.Instance().guild.noticeContent = input.value;
            KUIPopup.CloseTop();
        }
    }

    /// <summary>
    /// Expects a KPageGuild on top of the page navigator; with any other page the as-cast yields
    /// null.
    /// </summary>
    public override void Close()
    {
        base.Close();
        (KUIPage.navigator.Peek() as KPageGuild).UpdateIndexInfo();
    }
}
