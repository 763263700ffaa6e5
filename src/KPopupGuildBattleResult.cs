/*
 * Fills a guild battle result popup from a battle object and a JSON table of guild info keyed by
 * guild id as a string. Each side's icon, name, member count and team count come from that table,
 * and a side whose id is 0 is blanked instead. The areaId argument chooses the round number and
 * the winner and loser text, and the win and lose icons are moved to the winner's and loser's
 * side. The callback passed in is kept until Close runs it, just before the base popup closes.
 */
using UnityEngine;
using LitJson;

public class KPopupGuildBattleResult : KUIPopup
{
    public UISprite icon1;
    public UISprite icon2;

    public UILabel nameLabel1;
    public UILabel nameLabel2;
	
	public UILabel memLabel1;
    public UILabel memLabel2;

    public UILabel teamLabel1;
    public UILabel teamLabel2;

    public UILabel roundLabel;
    public UILabel winLabel;
    public UILabel loseLabel;
    public UISprite winIcon;
    public UISprite loseIcon;

    private System.Action onClose;

    /// <summary>
    /// guildInfo must hold an entry for every nonzero id that gets looked up, keyed by its decimal
    /// string; for example, id 1203 is read as guildInfo["1203"]["name"], and each entry needs
    /// "avatar", "name", "memberCount" and "fmtCount".
    /// </summary>
    public void InitWithBattle(KGuildBattle battle, JsonData guildInfo, int winnerGuildId, int areaId, System.Action onClose)
    {
        this.onClose = onClose;

        // A guild id of 0 marks an empty slot, so the icon is hidden and all three labels are
        // cleared without reading guildInfo.
        if (battle.liveGuildId1 != 0)
        {
            icon1.spriteName = "guildIcon_" + guildInfo[battle.liveGuildId1.ToString()]["avatar"].ToString();
            nameLabel1.text = guildInfo[battle.liveGuildId1.ToString()]["name"].ToString();
            memLabel1.text = string.Format(KConfig.Txt("ui_guildbt_82"), guildInfo[battle.liveGuildId1.ToString()]["memberCount"].ToString());
            teamLabel1.text = string.Format(KConfig.Txt("ui_guildbt_83"), guildInfo[battle.liveGuildId1.ToString()]["fmtCount"].ToString());
        }
        else
        {
            icon1.gameObject.SetActive(false);
            teamLabel1.text = nameLabel1.text = memLabel1.text = string.Empty;
        }
        if (battle.liveGuildId2 != 0)
        {
            icon2.spriteName = "guildIcon_" + guildInfo[battle.liveGuildId2.ToString()]["avatar"].ToString();
            nameLabel2.text = guildInfo[battle.liveGuildId2.ToString()]["name"].ToString();
            memLabel2.text = string.Format(KConfig.Txt("ui_guildbt_82"), guildInfo[battle.liveGuildId2.ToString()]["memberCount"].ToString());
            teamLabel2.text = string.Format(KConfig.Txt("ui_guildbt_83"), guildInfo[battle.liveGuildId2.ToString()]["fmtCount"].ToString());
        }
        else
        {
            icon2.gameObject.SetActive(false);
            teamLabel2.text = nameLabel2.text = memLabel2.text = string.Empty;
        }

        // With areaId 0 the live round is shown, with the battle's joined area its final match
        // round id is shown, and with any other area the other final match id is shown, all
        // through the same text key.
        if (areaId == 0)
        {   
			roundLabel.text = string.Format(KConfig.Txt("ui_guildbt_77"), battle.liveRound);
        }
        else if (areaId == battle.joinedAreaId)
        {
            roundLabel.text = string.Format(KConfig.Txt("ui_guildbt_77"), battle.liveFinalMatchRoundId);
        }
        else
        {
            roundLabel.text = string.Format(KConfig.Txt("ui_guildbt_77"), battle.liveOtherFinalMatchId);
        }

        // A positive areaId adds an area name to the winner line; for example, area 3 reads the
        // text key "ui_guildArea_3".
        if (areaId > 0)
        {
            winLabel.text = string.Format(KConfig.Txt("ui_guildbt_79"), guildInfo[winnerGuildId.ToString()]["name"], KConfig.Txt("ui_guildArea_" + areaId.ToString()));
        }
        else
        {
            winLabel.text = string.Format(KConfig.Txt("ui_guildbt_78"), guildInfo[winnerGuildId.ToString()]["name"]);
        }

        int loser = 0;
        // When guild 1 wins, the win icon sits at x -84 and the lose icon at x 288, and the lose
        // icon shows only if guild 2 exists. In the other case the two x positions are swapped.
        if (winnerGuildId == battle.liveGuildId1)
        {
            loser = battle.liveGuildId2;
            winIcon.transform.localPosition = new Vector3(-84, winIcon.transform.localPosition.y, 0);
            if (battle.liveGuildId2 != 0)
            {
                loseIcon.gameObject.SetActive(true);
                loseIcon.transform.localPosition = new Vector3(288, loseIcon.transform.localPosition.y, 0);
            }
            else
            {
                loseIcon.gameObject.SetActive(false);
            }
        }
        else
        {
            loser = battle.liveGuildId1;
            winIcon.transform.localPosition = new Vector3(288, loseIcon.transform.localPosition.y, 0);
            loseIcon.gameObject.SetActive(true);
            loseIcon.transform.localPosition = new Vector3(-84, loseIcon.transform.localPosition.y, 0);
        }
        
        // A loser of 0 means there was no opponent, so the label is cleared rather than looking up
        // guildInfo["0"].
        if (loser != 0)
        {
            if (areaId > 0)
            {
                loseLabel.text = string.Format(KConfig.Txt("ui_guildbt_81"), guildInfo[loser.ToString()]["name"]);
            }
            else
            {
                loseLabel.text = string.Format(KConfig.Txt("ui_guildbt_80"), guildInfo[loser.ToString()]["name"]);
            }
        }
        else
        {
            loseLabel.text = string.Empty;
        }
        
    }

    /// <summary>
    /// The stored callback runs first, if one was given, and then the base class closes the popup.
    /// </summary>
    public override void Close()
    {
        if (onClose != null)
        {
            onClose();
        }
        base.Close();
    }
}
