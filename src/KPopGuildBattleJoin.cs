/*
 * Shows the guild and member bonuses of one guild battle area in fixed child labels of a table,
 * and lets the guild join that area. InitWithArea fills children 6 to 9 with guild gold for the
 * join, extra, top1 and top2 entries, and children 10 to 13 with the member rewards for the same
 * entries. ConfirmClicked checks CanSignInBattle before sending the join request.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using LitJson;
using UnityEngine;

public class KPopGuildBattleJoin : KUIPopup
{
    public GameObject tableContainer;

    /// <summary>
    /// Area shown by InitWithArea and sent by Join.
    /// </summary>
    int areaId;

    public void InitWithArea(int areaId)
    {
        this.areaId = areaId;
        Transform contentLabelsTran = tableContainer.transform;
        KGuildBattle battle = KPlayer.Instance().guild.guildBattle;
        SetLabelText(battle.areaInfo[areaId.ToString()]["guildBonus"], "join", "guildGold", 6, contentLabelsTran);
        SetLabelText(battle.areaInfo[areaId.ToString()]["guildBonus"], "extra", "guildGold", 7, contentLabelsTran);
        SetLabelText(battle.areaInfo[areaId.ToString()]["guildBonus"], "top1", "guildGold", 8, contentLabelsTran);
        SetLabelText(battle.areaInfo[areaId.ToString()]["guildBonus"], "top2", "guildGold", 9, contentLabelsTran);

        SetLabelText(battle.areaInfo[areaId.ToString()]["memberBonus"], "join", string.Empty, 10, contentLabelsTran);
        SetLabelText(battle.areaInfo[areaId.ToString()]["memberBonus"], "extra", string.Empty, 11, contentLabelsTran);
        SetLabelText(battle.areaInfo[areaId.ToString()]["memberBonus"], "top1", string.Empty, 12, contentLabelsTran);
        SetLabelText(battle.areaInfo[areaId.ToString()]["memberBonus"], "top2", string.Empty, 13, contentLabelsTran);
    }

    /// <summary>
    /// Replaces the word winCount in server text with localized text.
    /// </summary>
    string ReplaceText(string str)
    {
         return str.Replace("winCount", KConfig.Txt("ui_guildbt_33"));
    }

    /// <summary>
    /// Writes data[key1] into child idx of parent. With key2, the label shows a prefix and the
    /// value under key2. Without key2, data[key1] is a map of reward names to amounts, shown in the
    /// label and its first child's icon.
    /// </summary>
    void SetLabelText(JsonData data, string key1, string key2, int idx, Transform parent)
    {
        if (KPersist.ContainsKey(data, key1))
        {
            if (!string.IsNullOrEmpty(key2))
            {
                parent.GetChild(idx).GetComponent<UILabel>().text = KConfig.Txt("ui_guild_22") + " " + ReplaceText(data[key1][key2].ToString());
            }
            else
            {
                // Every entry writes the same label and icon, so with several entries only the
                // last one stays shown.
                foreach (System.Collections.DictionaryEntry entry in ((IOrderedDictionary)data[key1]))
                {
                    parent.GetChild(idx).GetComponent<UILabel>().text = ReplaceText(entry.Value.ToString());
                    var spr = parent.GetChild(idx).GetChild(0).GetComponent<UISprite>();
                    spr.spriteName = KItem.ItemSpriteName(entry.Key.ToString());
                    if (entry.Key.ToString() == "honor")
                    {
                        // The honor icon is fixed at 30 by 30.
                        spr.width = spr.height = 30;
                    }
                }
            }
        }
        else
        {
            // With key1 missing, guild rows are left as empty text while member rows are hidden.
            if (!string.IsNullOrEmpty(key2))
            {
                parent.GetChild(idx).GetComponent<UILabel>().text = string.Empty;
            }
            else
            {
                parent.GetChild(idx).gameObject.SetActive(false);
            }
        }
    }

    public void ConfirmClicked()
    {
        if (KPlayer.Instance().guild.CanSignInBattle(true))
            StartCoroutine(Join());
    }

    IEnumerator Join()
    {
        Hashtable t = new Hashtable();
        t["areaId"] = areaId;
        KConnectorApi api = new KConnectorApi();
        yield return api.Request("logic.guildBattleHandler.join", t);
        KResponse<JsonData> rs = api.LastResponse();
        // Codes 31011, 31010 and 31003 show their own floating message, the first with the member
        // count needed to join. Other failures show nothing here, and the popup stays open.
        if (rs.code != 200)
        {
            if (rs.code == 31011)
            {
                KMainUI.CreateFloatMsg(string.Format(KConfig.Txt("ui_guildbt_28"), KPlayer.Instance().guild.guildBattle.joinNeedMemberCount), 0);
            }
            else if (rs.code == 31010)
            {
                KMainUI.CreateFloatMsg(KConfig.Txt("ui_guildbt_110"), 0);
            }
            else if (rs.code == 31003)
            {
                KMainUI.CreateFloatMsg(KConfig.Txt("ui_guildbt_111"), 0);
            }
            yield break;
        }

        KMainUI.CreateFloatMsg(KConfig.Txt("ui_guildbt_26"), 0);
        // The joined area is stored locally, and the battle map refreshes if it is the top page.
        KPlayer.Instance().guild.guildBattle.joinedAreaId = areaId;
        if ((KUIPage.navigator.Peek() as KPageGuildBattleMap) != null)
        {
            (KUIPage.navigator.Peek() as KPageGuildBattleMap).UpdateStatus();
        }

        KUIPopup.CloseTop();
    }
}
