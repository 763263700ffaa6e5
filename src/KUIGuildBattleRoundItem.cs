/*
 * Shows one guild-battle result row in the UI and starts its replay. InitWithData stores the
 * battle, player and guild JSON. It then either shows a text line for a result that carries a win
 * type, or fills two formation panels, a loop-line label and colored win/lose labels.
 * InitWithAutoQuit sets up only the text line. A click goes through PlayBattleClicked to a confirm
 * popup whose action is ReplayBattle, which copies names, levels and the round into static
 * KGuildBattle fields before starting the coroutine that fetches and plays the battle, so
 * InitWithData must have run first.
 */
using System;
using System.Collections.Generic;
using LitJson;
using UnityEngine;

public class KUIGuildBattleRoundItem : MonoBehaviour
{
    /// <summary>
    /// Starts true and is only cleared in InitWithData when the local player's guild is not the
    /// winner; it is sent with isMine to the replay request.
    /// </summary>
    private bool isWin = true;
    private int roundId;
    public KUIGuildBattleGuildFormaiton form1;
    public KUIGuildBattleGuildFormaiton form2;
    public UILabel loopLabel;
    public UILabel textInfoLabel;
    public GameObject infoContainer;
    public GameObject textContainer;
    public UILabel winLabelLeft;
    public UILabel winLabelRight;
    /// <summary>
    /// lineId and battleId come from battleInfo in InitWithData and identify the fight when
    /// GetBattleProcess is started.
    /// </summary>
    private int lineId;
    private int battleId;
    private bool isMine;
    private string oppName;
    /// <summary>
    /// These JSON objects are kept for ReplayBattle; playerData and guildInfo are indexed by the
    /// id's string form, for example playerData["1001"]["name"].
    /// </summary>
    private JsonData battleInfo;
    private JsonData guildInfo;
    private JsonData playerData;
    private KGuildBattle battle;

    /// <summary>
    /// Sets up only the text view and leaves infoContainer inactive, so PlayBattleClicked returns
    /// early and this row never offers a replay.
    /// </summary>
    public void InitWithAutoQuit(KGuildBattle battle, JsonData battleInfo, JsonData playerData, JsonData guildInfo)
    {
        this.battle = battle;
        this.roundId = roundId;
        this.infoContainer.SetActive(false);
        this.textContainer.SetActive(true);
        this.loopLabel.text = (string) string.Empty;
        // Takes the fighter on the winning side: playerId1 when winnerGuildId equals guildId1,
        // otherwise playerId2, including when the winner matches neither guild.
        string str = KPersist.AsInt(battleInfo["winnerGuildId"]) != KPersist.AsInt(battleInfo["guildId1"]) ? "playerId2" : "playerId1";
        this.textInfoLabel.text = string.Format(KConfig.Txt("ui_guildbt_71"), (object) guildInfo[battleInfo["winnerGuildId"].ToString()]["name"].ToString(), (object) playerData[battleInfo[str].ToString()]["name"], (object) playerData[battleInfo[str].ToString()]["name"]);
    }

    public void InitWithData(KGuildBattle battle, JsonData battleInfo, Dictionary<int, JsonData> formData, JsonData playerData, JsonData guildInfo, int roundId)
    {
        this.battleInfo = battleInfo;
        this.guildInfo = guildInfo;
        this.playerData = playerData;
        this.battle = battle;
        this.roundId = roundId;
        this.lineId = KPersist.AsInt(battleInfo["lineId"]);
        this.battleId = KPersist.AsInt(battleInfo["battleId"]);
        int num1 = KPersist.AsInt(battleInfo["guildId1"]);
        int num2 = KPersist.AsInt(battleInfo["guildId2"]);
        // A winType key in info switches the row to the text view. A winType of 3 uses
        // ui_guildbt_73 with the line before the guild name, and any other value uses
        // ui_guildbt_72 with the guild name first.
        if (KPersist.ContainsKey(battleInfo["info"], "winType"))
        {
            this.infoContainer.SetActive(false);
            this.textContainer.SetActive(true);
            this.loopLabel.text = (string) string.Empty;
            if (KPersist.AsInt(battleInfo["info"]["winType"]) == 3)
                this.textInfoLabel.text = string.Format(KConfig.Txt("ui_guildbt_73"), (object) battleInfo["lineId"].ToString(), (object) guildInfo[battleInfo["winnerGuildId"].ToString()]["name"].ToString());
            else
                this.textInfoLabel.text = string.Format(KConfig.Txt("ui_guildbt_72"), (object) guildInfo[battleInfo["winnerGuildId"].ToString()]["name"].ToString(), (object) battleInfo["lineId"].ToString());
        }
        else
        {
            this.infoContainer.SetActive(true);
            this.textContainer.SetActive(false);
            // formData is indexed by the integer formation id, so an id missing from the
            // dictionary throws KeyNotFoundException.
            this.form1.Init(formData[KPersist.AsInt(battleInfo["formationId1"])], playerData[battleInfo["playerId1"].ToString()]);
            this.form2.Init(formData[KPersist.AsInt(battleInfo["formationId2"])], playerData[battleInfo["playerId2"].ToString()]);
            // With loopId 2 and lineId 5 the label reads "2-5".
            this.loopLabel.text = string.Format("{0}-{1}", (object) battleInfo["loopId"].ToString(), (object) battleInfo["lineId"].ToString());
            // isMine is set when the local player is either fighter, and oppName is then the other
            // fighter's name, which ReplayBattle hands to KGuildBattle.opponentName.
            if (KPersist.AsInt(battleInfo["playerId1"]) == KPlayer.Instance().id || KPersist.AsInt(battleInfo["playerId2"]) == KPlayer.Instance().id)
            {
                this.isMine = true;
                if (KPersist.AsInt(battleInfo["playerId1"]) == KPlayer.Instance().id)
                    this.oppName = playerData[battleInfo["playerId2"].ToString()]["name"].ToString();
                else
                    this.oppName = playerData[battleInfo["playerId1"].ToString()]["name"].ToString();
                if (KPersist.AsInt(battleInfo["winnerGuildId"]) != KPlayer.Instance().guild.id)
                    this.isWin = false;
            }
            // Guild membership is checked separately, so isWin is also cleared for a member of a
            // losing guild who did not fight in this battle.
            if (num1 == KPlayer.Instance().guild.id || num2 == KPlayer.Instance().guild.id)
            {
                if (KPersist.AsInt(battleInfo["winnerGuildId"]) != KPlayer.Instance().guild.id)
                    this.isWin = false;
            }
            // The left labels belong to guild1. If the winner equals guild1, the left side gets
            // the green win text; in every other case the right side does, even when the winner
            // matches neither id.
            if (KPersist.AsInt(battleInfo["winnerGuildId"]) == num1)
            {
                this.winLabelRight.text = KConfig.Txt("37_fl");
                this.winLabelRight.color = Color.red;
                this.winLabelLeft.text = KConfig.Txt("36_wn");
                this.winLabelLeft.color = Color.green;
            }
            else
            {
                this.winLabelLeft.text = KConfig.Txt("37_fl");
                this.winLabelLeft.color = Color.red;
                this.winLabelRight.text = KConfig.Txt("36_wn");
                this.winLabelRight.color = Color.green;
            }
        }
    }

    public void PlayBattleClicked()
    {
        // Only rows in the formation view, with infoContainer active, open the popup.
        if (!this.infoContainer.activeSelf)
            return;
        // Passes this component and the name of ReplayBattle, which has no other caller here, so
        // renaming that method would detach the popup's action.
        KPopupMessage.Create(string.Empty, KConfig.Txt("ui_pvp_38"), true, (MonoBehaviour) this, "ReplayBattle", KConfig.Txt("ui_pvp_39"));
    }

    private void ReplayBattle()
    {
        KGuildBattle.opponentName = this.oppName;
        // The winner and loser fields follow winnerGuildId against guild1 and ignore the reversed
        // flag below.
        if (KPersist.AsInt(this.battleInfo["winnerGuildId"]) == KPersist.AsInt(this.battleInfo["guildId1"]))
        {
            KGuildBattle.winPlayerName = this.playerData[this.battleInfo["playerId1"].ToString()]["name"].ToString();
            KGuildBattle.winPlayerLv = KPersist.AsInt(this.playerData[this.battleInfo["playerId1"].ToString()]["level"]);
            KGuildBattle.losePlayerName = this.playerData[this.battleInfo["playerId2"].ToString()]["name"].ToString();
            KGuildBattle.losePlayerLv = KPersist.AsInt(this.playerData[this.battleInfo["playerId2"].ToString()]["level"]);
            KGuildBattle.winGuildName = this.guildInfo[this.battleInfo["guildId1"].ToString()]["name"].ToString();
            KGuildBattle.loseGuildName = this.guildInfo[this.battleInfo["guildId2"].ToString()]["name"].ToString();
        }
        else
        {
            KGuildBattle.winPlayerName = this.playerData[this.battleInfo["playerId2"].ToString()]["name"].ToString();
            KGuildBattle.winPlayerLv = KPersist.AsInt(this.playerData[this.battleInfo["playerId2"].ToString()]["level"]);
            KGuildBattle.losePlayerName = this.playerData[this.battleInfo["playerId1"].ToString()]["name"].ToString();
            KGuildBattle.losePlayerLv = KPersist.AsInt(this.playerData[this.battleInfo["playerId1"].ToString()]["level"]);
            KGuildBattle.winGuildName = this.guildInfo[this.battleInfo["guildId2"].ToString()]["name"].ToString();
            KGuildBattle.loseGuildName = this.guildInfo[this.battleInfo["guildId1"].ToString()]["name"].ToString();
        }
        // The round id is forwarded only when battle.NeedPlayAreaRound() is true; otherwise
        // replayRound is 0.
        if (this.battle.NeedPlayAreaRound())
            KGuildBattle.replayRound = this.roundId;
        else
            KGuildBattle.replayRound = 0;
        // Only the presence of the "reversed" key matters. When it is there, side 1 of the replay
        // shows guild2 and player2, and side 2 shows guild1 and player1.
        if (KPersist.ContainsKey(this.battleInfo, "reversed"))
        {
            KGuildBattle.repGuildName1 = this.guildInfo[this.battleInfo["guildId2"].ToString()]["name"].ToString();
            KGuildBattle.repGuildName2 = this.guildInfo[this.battleInfo["guildId1"].ToString()]["name"].ToString();
            KGuildBattle.repPlayer1 = this.playerData[this.battleInfo["playerId2"].ToString()]["name"].ToString();
            KGuildBattle.repPlayer2 = this.playerData[this.battleInfo["playerId1"].ToString()]["name"].ToString();
        }
        else
        {
            KGuildBattle.repGuildName1 = this.guildInfo[this.battleInfo["guildId1"].ToString()]["name"].ToString();
            KGuildBattle.repGuildName2 = this.guildInfo[this.battleInfo["guildId2"].ToString()]["name"].ToString();
            KGuildBattle.repPlayer1 = this.playerData[this.battleInfo["playerId1"].ToString()]["name"].ToString();
            KGuildBattle.repPlayer2 = this.playerData[this.battleInfo["playerId2"].ToString()]["name"].ToString();
        }
        // Cleared before the request together with playNextBattle in the callback.
        KReplay.isLastBattle = false;
        // The coroutine runs on this component, so Unity stops it if the row's GameObject is
        // disabled or destroyed before the data returns. The callback plays the replay and then
        // clears playNextBattle.
        this.StartCoroutine(KGuildBattle.GetBattleProcess(this.battle.scheduleId, -1, this.roundId, this.lineId, this.battleId, (System.Action<JsonData, bool, bool>)((arg1, arg2, arg3) =>
        {
            KGuildBattle.PlayReplay(arg1, arg2, arg3);
            KReplay.playNextBattle = false;
        }), this.isWin, this.isMine));
    }

    /// <summary>
    /// Receives the row's click message and uses the same guard and popup as PlayBattleClicked.
    /// </summary>
    private void OnClick()
    {
        this.PlayBattleClicked();
    }
}
