/*
 * Shows one round of a guild battle history, with the player's guild on the left and its opponent
 * on the right. Each side gets a win or lose label, and the button text depends on the round's
 * outcome and on whether the next round can start. InitWithData stores the battle and the round
 * id, which ButtonClicked later passes to a round popup. A click does nothing when the round had
 * no opponent. Both sides read from guildInfo, keyed by guild id as a string.
 */
using UnityEngine;

public class KUIGuildBattleHistoryItem : MonoBehaviour {
    #region Guild Left
    // guild icon
    public UISprite guildIcon1;
    
    // guild name
    public UILabel nameLabel1;
    
    // guild member
    public UILabel memberLabel1;
    
    // guild team
    public UILabel teamLabel1;
    #endregion

    #region Guild Right
    
    // guild icon
    public UISprite guildIcon2;
    
    // guild name
    public UILabel nameLabel2;
    
    // guild member
    public UILabel memberLabel2;
    
    // guild team
    public UILabel teamLabel2;
    #endregion
    
    // button to view replay detail
    public UIButton button;

    // popup prefab
    public GameObject pfPopupGuildRound;

    // round number
    public UILabel roundLabel;

    // win / lose result
    public UILabel winLabelLeft;

    public UILabel winLabelRight;


    //data ---------------------------------------
    KGuildBattle battle;

    /// <summary>
    /// Round number from roundInfo; it is shown in the round label and passed to the popup.
    /// </summary>
    int roundId;

    /// <summary>
    /// Set to true when the round has no opponent (opponent id 0), which stops the popup from
    /// opening.
    /// </summary>
    bool isEmpty;

    public void InitWithData (KGuildBattle battle, LitJson.JsonData roundInfo, LitJson.JsonData guildInfo) {
        this.battle = battle;
        roundId = KPersist.AsInt(roundInfo["roundId"]);
        roundLabel.text = string.Format(KConfig.Txt("ui_guildbt_108"), roundId);

        // The player's own guild always goes on the left, whichever of guildId1 or guildId2 it is.
        int playerGuildId = KPlayer.Instance().guild.id;

        // The opponent is the other id: guildId1=7, guildId2=12 and player guild 12 gives opponent
        // 7. A result of 0 means the player's guild had no rival this round.
        int opponentGuildId = KPersist.AsInt(roundInfo["guildId1"]) == playerGuildId? KPersist.AsInt(roundInfo["guildId2"]): KPersist.AsInt(roundInfo["guildId1"]);

        // guild 1: left
        guildIcon1.spriteName = "guildIcon_" + guildInfo[playerGuildId.ToString()]["avatar"].ToString();
        nameLabel1.text = guildInfo[playerGuildId.ToString()]["name"].ToString();
        memberLabel1.text = string.Format(KConfig.Txt("ui_guildbt_82"), guildInfo[playerGuildId.ToString()]["memberCount"].ToString());
        teamLabel1.text = string.Format(KConfig.Txt("ui_guildbt_83"), guildInfo[playerGuildId.ToString()]["fmtCount"].ToString());

        // With no opponent, the player's guild counts as the winner; otherwise the winner comes
        // from roundInfo["winnerGuildId"].
        int winnerGuildId = opponentGuildId == 0? playerGuildId: KPersist.AsInt(roundInfo["winnerGuildId"]);
        if (opponentGuildId != 0) {
            guildIcon2.gameObject.SetActive(true);
            // guild 2: right
            guildIcon2.spriteName = "guildIcon_" + guildInfo[opponentGuildId.ToString()]["avatar"].ToString();
            nameLabel2.text = guildInfo[opponentGuildId.ToString()]["name"].ToString();
            memberLabel2.text = string.Format(KConfig.Txt("ui_guildbt_82"), guildInfo[opponentGuildId.ToString()]["memberCount"].ToString());
            teamLabel2.text = string.Format(KConfig.Txt("ui_guildbt_83"), guildInfo[opponentGuildId.ToString()]["fmtCount"].ToString());

            // win | lose
            if (winnerGuildId == playerGuildId) {
                // The winner's side is labeled in green and the loser's side in red.
                winLabelRight.text = KConfig.Txt("37_fl");
                winLabelRight.color = Color.red;

                winLabelLeft.text = KConfig.Txt("36_wn");
                winLabelLeft.color = Color.green;
            }
            else {
                winLabelLeft.text = KConfig.Txt("37_fl");
                winLabelLeft.color = Color.red;

                winLabelRight.text = KConfig.Txt("36_wn");
                winLabelRight.color = Color.green;
            }
        }
        else {
            guildIcon2.gameObject.SetActive(false);
            // Only the right-side texts are cleared here; both win labels keep whatever they
            // showed before.
            nameLabel2.text = teamLabel2.text = memberLabel2.text = string.Empty;
            isEmpty = true;
        }

        // A round with no opponent gets its own button text. A win or a loss chooses between two
        // texts by battle.CanStartRound(roundId+1). A winner id that matches neither guild falls
        // back to the same text used when the next round cannot start.
        if (winnerGuildId == playerGuildId) {
            if (opponentGuildId == 0) {
                button.transform.GetChild(0).GetComponent<UILabel>().text = KConfig.Txt("ui_guildbt_112");
            }
            else {
                button.transform.GetChild(0).GetComponent<UILabel>().text = battle.CanStartRound(roundId+1)? KConfig.Txt("ui_guildbt_69"): KConfig.Txt("ui_guildbt_67");
            }
        }
        else if (winnerGuildId == opponentGuildId) {
            button.transform.GetChild(0).GetComponent<UILabel>().text = battle.CanStartRound(roundId+1)? KConfig.Txt("ui_guildbt_68"): KConfig.Txt("ui_guildbt_67");
        }
        else {
            button.transform.GetChild(0).GetComponent<UILabel>().text = KConfig.Txt("ui_guildbt_67");
        }
    }

    /// <summary>
    /// Opens a round popup under the main UI root for this battle and round; nothing happens for a
    /// round with no opponent.
    /// </summary>
    public void ButtonClicked () {
        if (isEmpty)
            return;

        KPopupGuildBattleRound popup = NGUITools.AddChild(KMainUI.UIRoot().gameObject, pfPopupGuildRound).GetComponent<KPopupGuildBattleRound>();
        popup.InitWithBattle(battle, roundId);
    }

    void OnClick () {
        // NGUI's click message on this object is routed to the same handler as the button.
        ButtonClicked();
    }
}
