/*
 * Shows one guild battle round between two guilds. The popup takes the round data from the
 * battle's historyData cache or requests it. RequestDone caches the data, splits it into per-step,
 * per-point entries and into formation data, and shows both guilds' names and icons. It then adds
 * a KUIGuildBattleRoundItem row for each step and point that has an entry.
 */
using System.Collections.Generic;
using System.Collections;
using UnityEngine;
using LitJson;

public class KPopupGuildBattleRound : KUIPopup {
    public UISprite guildIcon1;
    public UISprite guildIcon2;
    public UILabel nameLabel1;
    public UILabel nameLabel2;
    public UIScrollView scroll;
    public GameObject pfGuildRoundItem;
    KGuildBattle battle;
    int roundId;
    int guildId1;
    int guildId2;
    /// <summary>
    /// Filled by BattleInfoToDict, keyed first by step number from 1 upward and then by point from
    /// 1 to 3.
    /// </summary>
    Dictionary<int, Dictionary<int, JsonData>> battleInfoDict = new Dictionary<int, Dictionary<int, JsonData>>();
    Dictionary<int, JsonData> formData = new Dictionary<int, JsonData>();
    public void InitWithBattle(KGuildBattle battle, int roundId) {
        this.battle = battle;
        this.roundId = roundId;
        // In both branches Open runs right after the coroutine starts. The 0.1 s wait makes cached
        // data render after Open, because a coroutine with no yield would run RequestDone before
        // Open.
        if (!battle.historyData.ContainsKey(roundId)) {
            StartCoroutine(battle.RequireListBattleInfo(1, -1, 1, roundId, -1, RequestDone));
        } else {
            StartCoroutine(RequestDoneWithDelay(battle.historyData[roundId]));
        }
        Open();
    }

    IEnumerator RequestDoneWithDelay(JsonData data) {
        yield return new UnityEngine.WaitForSeconds(0.1f);
        RequestDone(data);
    }

    void RequestDone(JsonData data) {
        // The cast makes this a plain reference check on the returned data.
        if ((object)data == null) {
            return;
        }
        // Cached here, so reopening the same round needs no request.
        battle.historyData[roundId] = data;
        UIGrid grid = scroll.transform.GetChild(0).GetComponent<UIGrid>();

        // guildId1 and guildId2 are set here by ref and then key into guildInfo below.
        battle.BattleInfoToDict(battleInfoDict, data["battleInfo"], ref guildId1, ref guildId2);
        battle.FormDataToDic(formData, data["formationInfo"]);

        nameLabel1.text = data["guildInfo"][guildId1.ToString()]["name"].ToString();
        nameLabel2.text = data["guildInfo"][guildId2.ToString()]["name"].ToString();
        guildIcon1.gameObject.SetActive(true);
        guildIcon2.gameObject.SetActive(true);
        guildIcon1.spriteName = "guildIcon_" + data["guildInfo"][guildId1.ToString()]["avatar"].ToString();
        guildIcon2.spriteName = "guildIcon_" + data["guildInfo"][guildId2.ToString()]["avatar"].ToString();
        // This local roundId hides the field, which is reached as this.roundId. Steps are read as
        // consecutive keys from 1 to Count.
        for (int roundId = 1; roundId <= battleInfoDict.Count; roundId++) {
            for (int point = 1; point <= 3; point++) {
                if (!battleInfoDict[roundId].ContainsKey(point)) {
                    continue;
                }
                KUIGuildBattleRoundItem roundItem = NGUITools.AddChild(grid.gameObject, pfGuildRoundItem).GetComponent<KUIGuildBattleRoundItem>();
                // A type 3 entry adds two rows: one built from the previous step's entry at the
                // same point, and one for the current entry. This needs roundId - 1 to hold that
                // point.
                if (KPersist.AsInt(battleInfoDict[roundId][point]["type"]) == 3) {
                    roundItem.InitWithAutoQuit(battle, battleInfoDict[roundId - 1][point], data["playerInfo"], data["guildInfo"]);
                    KUIGuildBattleRoundItem roundItem2 = NGUITools.AddChild(grid.gameObject, pfGuildRoundItem).GetComponent<KUIGuildBattleRoundItem>();
                    roundItem2.InitWithData(battle, battleInfoDict[roundId][point], formData, data["playerInfo"], data["guildInfo"], this.roundId);

                } else {
                    roundItem.InitWithData(battle, battleInfoDict[roundId][point], formData, data["playerInfo"], data["guildInfo"], this.roundId);

                }

                // The row prefab is expected to already carry a UIDragScrollView.
                roundItem.GetComponent<UIDragScrollView>().scrollView = scroll;
            }
        }
        // Lays out all added rows, then scrolls the view back to its start.
        grid.Reposition();
        scroll.ResetPosition();
    }

    public override void Open() {
        base.Open();
        // Places the list panel one depth above the popup's own panel.
        scroll.GetComponent<UIPanel>().depth = gameObject.GetComponent<UIPanel>().depth + 1;
    }
}
