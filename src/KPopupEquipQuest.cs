/*
 * Shows an equipment quest and drives accepting, finishing or giving it up. InitWithJson must run
 * first: it stores the callbacks and flags, reads the quest type from the JSON's first key, and
 * fills the labels. AcceptClicked then takes one of three paths. If the quest is not accepted it
 * either just closes or runs the accept callback. If an accepted quest is of type item, it checks
 * the player's inventory and hands the count and item to finishCollect. Any other accepted type
 * closes the popup and opens the arena, quest or raid screen. Giving up goes through a
 * confirmation popup that calls back into GiveUpConfirmed.
 */
using UnityEngine;
using System.Collections.Generic;
using System;
using LitJson;

public class KPopupEquipQuest: KUIPopup
{
    public UILabel titleLabel;
    public UILabel questNumLabel;
    public UILabel descLabel;
    public UILabel acceptLabel;
    public UIButton acceptButton;
    public UIButton giveUpButton;

    private AcceptCallback acceptCallback;
    private CancelCallback cancelCallback;

    System.Action<int, KItem> finishCollect;

    private bool canAccept;

    private bool accepted;

    private int itemId;
    private int count;
    private string questType;
    private int questId;

    public delegate void AcceptCallback();
    public delegate void CancelCallback();

    public void InitWithJson(JsonData data, bool hasAccepted, bool canAccept, string equipName, int questNum, string desc, AcceptCallback acc, CancelCallback canc, System.Action<int, KItem> fin)
    {
        acceptCallback = acc;
        cancelCallback = canc;
        finishCollect = fin;
        accepted = hasAccepted;

        titleLabel.text = equipName;
        questNumLabel.text = desc;
        this.canAccept = canAccept;

        // Only the first key is read, and its name becomes the quest type. For example, {"item":
        // {"itemId": 5, "count": 3}} gives questType "item".
        IEnumerator<string> it = data.Keys.GetEnumerator();
        it.MoveNext();

        questType = it.Current;
        // data is replaced by the inner object, so every later lookup such as data["count"] or
        // data["questId"] reads the type's own fields.
        data = data[questType];

        if (questType == "item")
        {
            itemId = KPersist.AsInt(data["itemId"]);
            count = KPersist.AsInt(data["count"]);
            descLabel.text = string.Format(KConfig.Txt("ui_speq_18"), data["count"].ToString(), new KItem(itemId, null).itemName);
        }
        else if (questType == "arena")
        {
            // The ui_speq_14 text is used only when "win" exists and equals 1. A missing "win" or
            // any other value falls to ui_speq_16.
            if (KPersist.ContainsKey(data, "win") && KPersist.AsInt(data["win"]) == 1)
            {
                descLabel.text = string.Format(KConfig.Txt("ui_speq_14"), data["count"].ToString());
            }
            else
            {
                descLabel.text = string.Format(KConfig.Txt("ui_speq_16"), data["count"].ToString());
            }			
        }
        else if (questType == "saga")
        {
            // If "all" is present, one count is shown. Otherwise both "normal" and "guild" are
            // read from requireOr.
            if (KPersist.ContainsKey(data["requireOr"], "all"))
            {
                descLabel.text = string.Format(KConfig.Txt("ui_speq_10"), data["requireOr"]["all"].ToString());
            }
            else
            {
                descLabel.text = string.Format(KConfig.Txt("ui_speq_20"), data["requireOr"]["normal"].ToString(), data["requireOr"]["guild"].ToString());
            }
        }
        else if (questType == "quest")
        {
            questId = KPersist.AsInt(data["questId"]);
            string str;
            // Unknown quest ids fall back to the raw number. For example, id 305 missing from
            // KQuestMap shows "305".
            if (KQuestMap.quests.ContainsKey(questId))
            {
                str = KQuestMap.quests[questId].Name();
            }
            else
            {
                str = questId.ToString();
            }
            descLabel.text = string.Format(KConfig.Txt("ui_speq_12"),str, data["count"].ToString());
        }

        // Accepted quests show a finish label: ui_build_29 for item quests and ui_build_38 for the
        // rest.
        if (hasAccepted) // go to finish quest
        {
            if (questType == "item")
            {
                acceptLabel.text = KConfig.Txt("ui_build_29");
            }
            else
            {
                acceptLabel.text =  KConfig.Txt("ui_build_38");
                if (questType == "quest")
                {
                    questId = KPersist.AsInt(data["questId"]);
                }
            }
        }
        else
        {	
            // For an unaccepted quest, the give-up button is hidden and the accept button is moved
            // to x = 0, keeping its y and z. When canAccept is false the label reads cancel,
            // matching AcceptClicked, which then only closes.
            giveUpButton.gameObject.SetActive(false);
            acceptLabel.text = canAccept ? KConfig.Txt("ui_build_39") : KConfig.Txt("24_cancel");
            Vector3 buttonPos = acceptButton.gameObject.transform.localPosition;
            acceptButton.gameObject.transform.localPosition = new Vector3(0, buttonPos.y, buttonPos.z);
        }
    }

    public void GiveUpClicked()
    {
        // The confirmation popup calls GiveUpConfirmed by its method name on this component, so
        // renaming that method silently breaks giving up.
        KPopupMessage.Create(KConfig.Txt("ui_hero_18"),KConfig.Txt("ui_build_40"),true,this,"GiveUpConfirmed");
    }

    /// <summary>
    /// The cancel callback runs before the popup closes and is skipped when null.
    /// </summary>
    void GiveUpConfirmed()
    {
        if (cancelCallback != null)
        {
            cancelCallback();
        }
        KUIPopup.CloseTop();
    }

    public void AcceptClicked()
    {
        // The order of these checks matters. A quest that is not accepted and cannot be accepted
        // only closes. One that is not accepted but can be runs acceptCallback. Only accepted
        // quests reach the type handling below.
        if (accepted == false && canAccept == false)
        {
            KUIPopup.CloseTop();
            return;
        }

        if (accepted == false)
        {//accept quest
            if (acceptCallback != null)
            {
                acceptCallback();
            }
            KUIPopup.CloseTop();
            return;
        }

        if (questType == "item")
        {
            // Both conditions must hold. For example, needing 3 while holding 2 shows the
            // ui_build_41 message and keeps this popup open. On success finishCollect receives the
            // required count, not the held count.
            if (KPlayer.Instance().items.ContainsKey(itemId) && KPlayer.Instance().items[itemId].itemCount >= count)
            {
                if (finishCollect != null)
                    finishCollect(count,KPlayer.Instance().items[itemId]);
                KUIPopup.CloseTop();
            }
            else
            {
                KPopupMessage.Create(KConfig.Txt("ui_hero_18"),KConfig.Txt("ui_build_41"),true);
            }
        }
        else
        {
            // The popup closes before the target screen opens. An unrecognised type only closes.
            KUIPopup.CloseTop();
            if (questType == "arena")
            {
                KPVPTools.OpenPagePVP();
            }
            else if (questType == "quest")
            {
                KMainUI.OpenQuest(questId);
            }
            else if (questType == "saga")
            {
                KMainUI.OpenRaid(true);
            }
        }
    }
}
