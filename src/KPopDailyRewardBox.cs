/*
 * Fills a scrollable grid with reward rows from JSON for a daily reward, a guild quest or a guild
 * battle reward, and sets the title, tip and button labels. The button closes the popup. When
 * canReceive is set and a target object was given, it first sends the stored callback name with
 * the reward id to that object via SendMessage.
 */
using System.Collections;
using System.Collections.Specialized;
using LitJson;
using UnityEngine;

public class KPopDailyRewardBox : KUIPopup
{
    public UIScrollView scroll;
    public UIGrid grid;
    public GameObject pfRewardItem;

    public UILabel tipLabel;
    public UILabel buttonlabel;
    public UILabel titlelabel;

    /// <summary>
    /// Target object, method name and reward id used by OnButtonClicked; set by the Init methods
    /// that take them.
    /// </summary>
    bool canReceive;
    GameObject go;
    string callback;
    int id;
    /// <summary>
    /// bonusList maps names to counts, except the key "items". Its value is a nested map from item
    /// id to count, and each of its entries gets its own row.
    /// </summary>
    public void InitWithJson(JsonData data,bool canReceive,GameObject go, string callback)
    {
        this.canReceive = canReceive;
        this.go = go;
        this.callback = callback;
        id = KPersist.AsInt(data["id"]);
        tipLabel.text = string.Format(KConfig.Txt("ui_reward_14"), data["condition"].ToString());
        if (data != null)
        {
            foreach (System.Collections.DictionaryEntry entry in ((IOrderedDictionary)data["bonusList"]))
            {
                if (entry.Key.ToString() == "items")
                {
                    foreach (DictionaryEntry item in (IOrderedDictionary)(JsonData)entry.Value)
                    {
                        KUIRaidRewardItem rewardItem = NGUITools.AddChild(grid.gameObject, pfRewardItem).GetComponent<KUIRaidRewardItem>();
                        rewardItem.InitWithIdAndCount(int.Parse(item.Key.ToString()), KPersist.AsInt((JsonData)item.Value));
                        // Linking each row to the scroll view lets drags on a row scroll the list.
                        rewardItem.gameObject.GetComponent<UIDragScrollView>().scrollView = scroll;
                    }
                }
                else
                {
                    KUIRaidRewardItem rewardItem = NGUITools.AddChild(grid.gameObject, pfRewardItem).GetComponent<KUIRaidRewardItem>();
                    rewardItem.InitWithNameAndCount(entry.Key.ToString(), KPersist.AsInt((JsonData)entry.Value));
                    rewardItem.gameObject.GetComponent<UIDragScrollView>().scrollView = scroll;

                }
            }
        }

        // Lays out the rows added above.
        grid.Reposition();
        buttonlabel.text = canReceive ? KConfig.Txt("ui_reward_16") : KConfig.Txt("23_confirm");
        titlelabel.text = KConfig.Txt("ui_reward_14");
    }

    /// <summary>
    /// The callback is sent when the button is pressed, but id is not set here, so it carries
    /// whatever id the instance already holds, 0 on a fresh one.
    /// </summary>
    public void InitWithGuildQuest(JsonData data, GameObject go, string callback)
    {
        this.go = go;
        this.callback = callback;
        tipLabel.text = KConfig.Txt("ui_guild_146");
        canReceive = true;

        // Only guildGold and honor are shown, each only if present.
        if (KPersist.ContainsKey(data, "guildGold"))
        {
            KUIRaidRewardItem rewardItem = NGUITools.AddChild(grid.gameObject, pfRewardItem).GetComponent<KUIRaidRewardItem>();
            rewardItem.InitWithNameAndCount("guildGold", KPersist.AsInt(data["guildGold"]));
            rewardItem.gameObject.GetComponent<UIDragScrollView>().scrollView = scroll;
        }

        if (KPersist.ContainsKey(data, "honor"))
        {
            KUIRaidRewardItem rewardItem = NGUITools.AddChild(grid.gameObject, pfRewardItem).GetComponent<KUIRaidRewardItem>();
            rewardItem.InitWithNameAndCount("honor", KPersist.AsInt(data["honor"]));
            rewardItem.gameObject.GetComponent<UIDragScrollView>().scrollView = scroll;
        }

        grid.Reposition();
        buttonlabel.text = KConfig.Txt("23_confirm");
        titlelabel.text = KConfig.Txt("ui_guild_135");
    }

    public void OnButtonClicked()
    {
        if (canReceive && go != null)
        {
            // DontRequireReceiver means no error if the target has no such method.
            go.SendMessage(callback, id, SendMessageOptions.DontRequireReceiver);
        }
        KUIPopup.CloseTop();
    }

    /// <summary>
    /// Shows only reward.guildGold if present. canReceive is false, so the button just closes the
    /// popup; the tip label is left as it was.
    /// </summary>
    public void InitWithGuildBattleReward(JsonData data)
    {
        canReceive = false;
        titlelabel.text = KConfig.Txt("ui_guildbt_89");
        if (KPersist.ContainsKey(data, "reward") && KPersist.ContainsKey(data["reward"], "guildGold"))
        {
            KUIRaidRewardItem rewardItem = NGUITools.AddChild(grid.gameObject, pfRewardItem).GetComponent<KUIRaidRewardItem>();
            rewardItem.InitWithNameAndCount("guildGold", KPersist.AsInt(data["reward"]["guildGold"]));
            rewardItem.gameObject.GetComponent<UIDragScrollView>().scrollView = scroll;
        }

        grid.Reposition();
        buttonlabel.text = KConfig.Txt("23_confirm");
    }
}
