/*
 * Shows one equipment quest row. InitWithQuest reads the quest JSON to choose a title and a
 * required count, then shows one of three layouts from the status it is given: an accept button, a
 * progress bar with a button, or a finished label. ButtonClicked opens a popup prefab and passes
 * it three callbacks, which start coroutines here to accept, give up, or hand in collected items.
 * Each coroutine calls a server handler and then may invoke the refreshList delegate so the owner
 * can rebuild the list.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using LitJson;

public class KUIEquipQuestItem : MonoBehaviour {
    public UILabel titleLabel;
    public UIButton button;
    public UILabel buttonLabel;
    public UIProgressBar progress;
    public UILabel progressLabel;
    public UILabel finishLabel;
    public GameObject pfPopEquipQuest;
    public RefreshQuestList refreshList;

    public enum QuestStatus
    {
        KEquipQuestUnaccepted,
        KEquipQuestAccepted,
        KEquipQuestFinished,
        KEquipQuestSendCollection,
    }
    public QuestStatus status;

    public delegate void RefreshQuestList();

    int questNum;
    string equipName;
    JsonData questData;
    public bool canAccept = true;
    /// <summary>
    /// Required amount for the quest. It keeps this default of 100 only if the quest JSON has no
    /// entries, because every entry overwrites it.
    /// </summary>
    int count = 100;
    int equipId;

    public void InitWithQuest(JsonData questData, QuestStatus status, int percent, int questNum, string equipName, int equipId, RefreshQuestList refresh) {
        this.equipId = equipId;
        this.questNum = questNum;
        this.equipName = equipName;
        this.status = status;
        this.questData = questData;
        this.refreshList = refresh;

        string questType = null;
        int itemId = 0;
        // Each key of the quest object names a quest type. If there are several keys, the last one
        // sets count, questType and the title, and itemId comes from the last "item" entry.
        foreach (System.Collections.DictionaryEntry de in (System.Collections.Specialized.IOrderedDictionary)questData) {
            JsonData data = (JsonData)de.Value;
            count = KPersist.AsInt(data["count"]);
            questType = de.Key.ToString();
            switch (questType) {
                case "item":
                    itemId = KPersist.AsInt(data["itemId"]);
                    titleLabel.text = KConfig.Txt("ui_speq_17");
                    break;
                case "quest":
                    titleLabel.text = KConfig.Txt("ui_speq_11");
                    break;
                case "arena":
                    // Arena quests show a different title when the optional "win" flag equals 1.
                    if (KPersist.ContainsKey(data, "win") && KPersist.AsInt(data["win"]) == 1) {
                        titleLabel.text = KConfig.Txt("ui_speq_13");
                    } else {
                        titleLabel.text = KConfig.Txt("ui_speq_15");
                    }
                    break;
                case "saga":
                    // Saga quests choose their title by whether the "requireOr" object contains an
                    // "all" key.
                    if (KPersist.ContainsKey(data["requireOr"], "all")) {
                        titleLabel.text = KConfig.Txt("ui_speq_6");
                    } else {
                        titleLabel.text = KConfig.Txt("ui_speq_19");
                    }
                    break;
            }
        }

        if (status == QuestStatus.KEquipQuestUnaccepted) {
            progress.gameObject.SetActive(false);
            finishLabel.gameObject.SetActive(false);
            button.gameObject.SetActive(true);
            buttonLabel.text = KConfig.Txt("ui_build_34");
        
        } else if (status == QuestStatus.KEquipQuestAccepted) {
            // For item quests, progress comes from the player's inventory count of itemId and the
            // percent argument is ignored. An item the player lacks counts as 0.
            if (questType == "item") {
                if (KPlayer.Instance().items.ContainsKey(itemId)) {
                    percent = KPlayer.Instance().items[itemId].itemCount;
                } else {
                    percent = 0;
                }
            }
            // Reaching the count gives item quests a hand-in button, because the items still have
            // to be sent. Other quest types show as finished straight away.
            if (percent >= count) {
                if (questType == "item") {
                    progress.gameObject.SetActive(true);
                    progress.value = 1f;
                    progressLabel.text = percent.ToString() + "/" + count.ToString();
                    finishLabel.gameObject.SetActive(false);
                    button.gameObject.SetActive(true);
                    buttonLabel.text = KConfig.Txt("ui_build_35");
                    status = QuestStatus.KEquipQuestSendCollection;
                } else {
                    QuestFinished(count);
                }
            } else {
                progress.gameObject.SetActive(true);
                // Example: holding 30 items against a count of 50 gives a bar value of 0.6 and the
                // label "30/50".
                progress.value = (float)percent / (float)count;
                progressLabel.text = percent.ToString() + "/" + count.ToString();
                finishLabel.gameObject.SetActive(false);
                button.gameObject.SetActive(true);
                buttonLabel.text = KConfig.Txt("ui_build_35");
            }


        } else {
            // Any status other than unaccepted or accepted is shown as finished.
            QuestFinished(count);
        }
    }

    void QuestFinished(int count) {
        progress.gameObject.SetActive(false);
        finishLabel.gameObject.SetActive(true);
        finishLabel.text = KConfig.Txt("ui_build_36");
        button.gameObject.SetActive(false);
    }

    public void ButtonClicked() {
        KPopupEquipQuest q = NGUITools.AddChild(KMainUI.UIRoot().gameObject, pfPopEquipQuest).GetComponent<KPopupEquipQuest>();
        // The popup gets true for its second argument only when the status field is Accepted. The
        // callbacks start coroutines on this row, so they stop if the row is destroyed.
        q.InitWithJson(questData,
            (status == QuestStatus.KEquipQuestAccepted),
            canAccept,
            equipName,
            questNum,
            titleLabel.text,
            () => {
                StartCoroutine(AcceptQuest());
            }, 
            () => {
                StartCoroutine(GiveUpQuest());
            },
            (int count, KItem item) => {
               StartCoroutine(FinishCollection(count, item)); 
            });
        q.Open();
    }

    IEnumerator AcceptQuest() {
        KConnectorApi api = new KConnectorApi();
        Hashtable h = new Hashtable();
        h["equipId"] = equipId;
        // The server receives questNum under the key "type".
        h["type"] = questNum;
        yield return api.Request("logic.specialEquipHandler.getTask", h);
        KResponse<JsonData> res = api.LastResponse();
        // On a non-200 response the coroutine stops, so the list is not refreshed.
        if (res.code != 200) {
            yield break;
        }
        if (refreshList != null) {
            refreshList();
        }
    }

    IEnumerator GiveUpQuest() {
        KConnectorApi api = new KConnectorApi();
        // No parameters are sent, and the refresh below runs whatever the response code is.
        yield return api.Request("logic.specialEquipHandler.cancelTask", null);
        if (refreshList != null) {
            refreshList();
        }
    }

    IEnumerator FinishCollection(int count, KItem item) {
        KConnectorApi api = new KConnectorApi();
        yield return api.Request("logic.specialEquipHandler.collectionItem", null);
        KResponse<JsonData> res = api.LastResponse();
        if (res.code != 200) {
            yield break;
        }
        if (refreshList != null) {
            refreshList();
        }
        // Local inventory is reduced by count only after a 200 response, and only after
        // refreshList has been called.
        KPlayer.Instance().ConsumeItem(item, count);
    }
}
