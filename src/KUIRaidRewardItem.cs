/*
 * Shows one reward row: InitWithIdAndCount builds the item from its id to get its icon and name,
 * while InitWithNameAndCount handles named resources, hiding the icon for guild gold and choosing
 * the title text by name.
 */
using UnityEngine;

public class KUIRaidRewardItem : MonoBehaviour
{
    public UILabel title;
    public UILabel countLabel;

    public KUIItemRect itemRect;

    public void InitWithIdAndCount(int id, int count)
    {
        // Built with count 0 only for its icon and name; the reward amount goes in countLabel.
        KItem item = KItem.BuildItem(id, null, 0);
        itemRect.InitWithItem(item, false, false, true);
        countLabel.text = count.ToString();

        title.text = item.itemName;
    }

    public void InitWithNameAndCount(string name, int count)
    {
        if (name != "guildGold")
        {
            itemRect.InitWithName(name, false, false);
        }
        else
        {
            itemRect.gameObject.SetActive(false);
        }

        countLabel.text = count.ToString();

        // A name outside these cases leaves the title as it was.
        switch (name)
        {
            case "gold":
                title.text = KConfig.Txt("3_gold");
                break;
            case "soul":
                title.text = KConfig.Txt("1_soul");
                break;
            case "exp":
                title.text = KConfig.Txt("6_exp");
                break;
            case "stamina":
                title.text = KConfig.Txt("2_stamina");
                break;
            case "guildGold":
                title.text = KConfig.Txt("ui_guild_22");
                break;
            case "honor":
                title.text = KConfig.Txt("ui_guild_127");
                break;
        }
    }
}
