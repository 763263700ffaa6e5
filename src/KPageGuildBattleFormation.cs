/*
 * Shows the guild-battle formation page: the player's own formation slots, each with a button to
 * register or withdraw it, and a list of every formation the guild has registered. InitPage fills
 * the header and parks the page off-screen. For statuses below 4 other than 0 it asks the guild
 * battle to list formation info. For other statuses it draws from live data with editing turned
 * off. ListFormationDone opens the page on its first call and redraws both lists on every call.
 * Add and remove requests go to the server, patch battle.myFormations with the result and list
 * again, so the same callback redraws. Update runs the status-2 countdown and locks the slot
 * buttons when it reaches zero.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using LitJson;

public class KPageGuildBattleFormation : KUIPage
{
    public UILabel leftTimeLabel;
    public UILabel nameLabel;
    public UILabel lvLabel;
    public UILabel guildNameLabel;
    public UILabel roleLabel;
    public UILabel titleLabel;
    public UIScrollView scrollMine;
    public UIScrollView scrollGuild;
    public UIButton editButton;
    public UIButton refreshButton;
    public GameObject pfMyFormation;
    public GameObject pfGuildFormation;
    public GameObject pfPopEditFormation;
    public UILabel formationCountLabel;
    /// <summary>
    /// Set in InitPage and read by every other method, so InitPage must run before anything else on
    /// this page.
    /// </summary>
    KGuildBattle battle;
    /// <summary>
    /// Set once the status-2 countdown reaches zero.
    /// </summary>
    bool timeEnd;
    /// <summary>
    /// Each grid is the first child of its scroll view and is cached in InitPage.
    /// </summary>
    UIGrid myGrid;
    UIGrid guildGrid;

    public KPageGuildBattleFormation()
    {
    }

    public void InitPage(KGuildBattle battle)
    {
        // Keeps the page out of view until the first list response arrives; ListFormationDone
        // moves it back to the origin.
        transform.localPosition = new Vector3(999999.0f, 999999.0f, 0.0f);
        myGrid = scrollMine.transform.GetChild(0).GetComponent<UIGrid>();
        guildGrid = scrollGuild.transform.GetChild(0).GetComponent<UIGrid>();
        nameLabel.text = KPlayer.Instance().name;
        lvLabel.text = "LV " + KPlayer.Instance().level.ToString();
        guildNameLabel.text = KPlayer.Instance().guild.name;
        roleLabel.text = KGuild.StringForRole(KPlayer.Instance().guildPosition);
        this.battle = battle;
        // Statuses 1 to 3 are drawn from server lists. Status 0 and status 4 or above show the
        // live battle data read-only.
        if (battle.statusType < 4 && battle.statusType != 0)
        {
            StartCoroutine(KPlayer.Instance().guild.guildBattle.ListFormationInfo(-1, -1, ListFormationDone));
            titleLabel.text = KConfig.Txt("ui_guildbt_27");
        }
        else
        {
            titleLabel.text = KConfig.Txt("ui_guildbt_90");
            editButton.isEnabled = false;
            refreshButton.isEnabled = false;
            // Called directly with null so the page opens and draws without a request;
            // ListFormationDone never reads its argument.
            ListFormationDone(null);
            leftTimeLabel.text = string.Empty;
        }
    }

    /// <summary>
    /// Makes sure the page opens only once. Later responses from refresh, add and remove only
    /// redraw and keep the scroll position.
    /// </summary>
    bool popEnd = false;

    void ListFormationDone(JsonData data)
    {
        if (!popEnd)
        {
            popEnd = true;
            transform.localPosition = Vector3.zero;
            Open();
            UpdateMyFormation(true);
        }
        else
        {
            UpdateMyFormation(false);
        }
        UpdateGuildFormation();
    }

    void Update()
    {
        if (battle.statusType == 2)
        {
            // Clamped at zero. Once it is zero, the block below runs again every frame while the
            // status stays 2.
            int leftTime = Math.Max(0, battle.statusEnd - KUtil.NowServerTimestamp());
            if (leftTime == 0)
            {
                editButton.isEnabled = false;
                for (int pos = 0; pos < myGrid.transform.childCount; pos++)
                {
                    Transform trans = myGrid.GetChild(pos);
                    // 编辑按钮
                    trans.GetChild(2).GetComponent<UIButton>().isEnabled = false;
                    // 删除按钮
                    trans.GetChild(3).GetComponent<UIButton>().isEnabled = false;
                }
                timeEnd = true;
            }
            leftTimeLabel.text = KConfig.Txt("ui_guildbt_2") + " " + KUtil.CountDownString(leftTime);
        }
    }

    void UpdateMyFormation(bool resetPostion)
    {
        // Rows are only ever added, so the grid grows to formationCountLimit. Each new row gets
        // five small hero faces under child 1, at x = -130, -75, -20, 35 and 90.
        while (myGrid.transform.childCount < battle.formationCountLimit)
        {
            GameObject go = NGUITools.AddChild(myGrid.gameObject, pfMyFormation);
            for (int j = 0; j < 5; j++)
            {
                Transform chr = NGUITools.AddChild(go.transform.GetChild(1).gameObject, KPrefabSet.Instance().pfHeroFace).transform;
                chr.localPosition = new Vector3(-130 + j * 55, 10, 0);
                chr.localScale = new Vector3(0.4f, 0.4f, 0);
            }
        }
        // Slot i maps to formation key 301 + i, so a limit of 3 gives keys 301, 302 and 303. A
        // formation with no characters is treated as an empty slot.
        for (int type = 0; type < battle.formationCountLimit; type++)
        {
            KFormation formation = null;
            if (KPlayer.Instance().formations.ContainsKey(301 + type) && KPlayer.Instance().formations[301 + type].CharacterCount() > 0)
            {
                formation = KPlayer.Instance().formations[301 + type];
            }
            Transform trans = myGrid.GetChild(type);
            int seqId = 0;
            if (formation != null)
            {
                if (battle.statusType < 4 && battle.statusType != 0)
                {
                    // A missing entry, or a null entry as RemoveFormation writes, gives seqId 0,
                    // which means the slot is not registered.
                    seqId = KPersist.ContainsKey(battle.myFormations, formation.formationId.ToString()) && battle.myFormations[formation.formationId.ToString()] != null ? KPersist.AsInt(battle.myFormations[formation.formationId.ToString()]["seqId"]) : 0;
                }
                else
                {
                    seqId = battle.liveFormData.ContainsKey(formation.formationId) ? KPersist.AsInt(battle.liveFormData[formation.formationId]["seqId"]) : 0;
                }
            }
            // Listeners are attached only when the add button has none yet, so repeated redraws
            // don't stack handlers. The boxed slot key reaches AddFormationClicked or
            // RemoveFormationClicked as an object.
            if (trans.GetChild(2).GetComponent<UIButton>().onClick.Count == 0)
            {
                EventDelegate tmp = new EventDelegate(this, "AddFormationClicked");
                tmp.parameters[0] = new EventDelegate.Parameter(301 + type);
                trans.GetChild(2).GetComponent<UIButton>().onClick.Add(tmp);
                tmp = new EventDelegate(this, "RemoveFormationClicked");
                tmp.parameters[0] = new EventDelegate.Parameter(301 + type);
                trans.GetChild(3).GetComponent<UIButton>().onClick.Add(tmp);
            }
            // Unregistered slot: no number, and the add button shows only when the slot has a
            // formation during status 2. Registered slot: shows its sequence number, and only the
            // remove button can show, during status 2.
            if (seqId == 0)
            {
                trans.GetChild(0).GetComponent<UILabel>().text = string.Empty;
                if (formation != null && battle.statusType == 2)
                {
                    trans.GetChild(2).gameObject.SetActive(true);
                }
                else
                {
                    trans.GetChild(2).gameObject.SetActive(false);
                }
                trans.GetChild(3).gameObject.SetActive(false);
            }
            else
            {
                trans.GetChild(0).GetComponent<UILabel>().text = seqId.ToString();
                trans.GetChild(2).gameObject.SetActive(false);
                trans.GetChild(3).gameObject.SetActive(battle.statusType == 2);
            }
            int cid = 0;
            if (formation != null)
            {
                // Cells are read column j from 2 down to 0, with rows 0 to 2 inside each column.
                // Hero ids the player doesn't own are skipped, and cid counts only the faces that
                // were filled.
                for (int j = 2; j >= 0; j--)
                {
                    for (int i = 0; i < 3; i++)
                    {
                        int id = formation.Grids[i, j];
                        if (id > 0 && KPlayer.Instance().heroes.ContainsKey(id))
                        {
                            trans.GetChild(1).GetChild(cid).gameObject.SetActive(true);
                            trans.GetChild(1).GetChild(cid).GetComponent<KUIHeroFace>().Init(KPlayer.Instance().heroes[id]);
                            trans.GetChild(4).GetChild(cid).gameObject.SetActive(false);
                            ++cid;
                        }
                    }
                }
            }
            // Hides the leftover faces and shows placeholders from cid onward. For example, 3
            // heroes and 5 placeholders hide faces 3 and 4.
            for (int j = cid; j < trans.GetChild(4).childCount; j++)
            {
                trans.GetChild(1).GetChild(j).gameObject.SetActive(false);
                trans.GetChild(4).GetChild(j).gameObject.SetActive(true);
            }
        }
        myGrid.Reposition();
        if (resetPostion)
        {
            scrollMine.ResetPosition();
        }
    }

    void UpdateGuildFormation()
    {
        JsonData forms = null;
        JsonData playerInfos = null;
        int guildFormationCount = 0;
        // Active statuses use the listed guild formations and their reported count. Otherwise the
        // live raw data is looked up by the player's guild id string, and the count is zero if
        // that guild is absent.
        if (battle.statusType < 4 && battle.statusType != 0)
        {
            forms = battle.guildFormations["formationInfo"];
            playerInfos = battle.guildFormations["playerInfo"];
            guildFormationCount = battle.guildFormationCount;
        }
        else
        {
            forms = KPersist.ContainsKey(battle.liveFormRawData, KPlayer.Instance().guild.id.ToString()) ? battle.liveFormRawData[KPlayer.Instance().guild.id.ToString()] : null;
            playerInfos = battle.livePlayerData;
            guildFormationCount = forms != null ? forms.Count : 0;
        }
        while (guildGrid.transform.childCount < guildFormationCount)
        {
            NGUITools.AddChild(guildGrid.gameObject, pfGuildFormation);
        }
        // Extra rows are detached before Destroy, which takes effect only later in the frame, so
        // childCount and the GetChild calls below already leave them out.
        while (guildGrid.transform.childCount > guildFormationCount)
        {
            Transform del = guildGrid.transform.GetChild(guildGrid.transform.childCount - 1);
            del.gameObject.SetActive(false);
            del.parent = null;
            GameObject.Destroy(del.gameObject);
        }
        for (int i = 0; i < guildFormationCount; i++)
        {
            Transform trans = guildGrid.transform.GetChild(i);
            // Each formation entry is paired with the player info found under its playerId
            // converted to a string.
            trans.GetComponent<KUIGuildBattleGuildFormaiton>().Init(forms[i], playerInfos[forms[i]["playerId"].ToString()]);
        }
        // Shows the registered count over the members times the per-member limit; 12 registered,
        // 30 members and a limit of 3 give 12/90.
        formationCountLabel.text = KConfig.Txt("ui_guildbt_52") + guildFormationCount + "/" + KPlayer.Instance().guild.personNumber * battle.formationCountLimit;
        guildGrid.Reposition();
        scrollGuild.ResetPosition();
    }

    public void RefreshClicked()
    {
        // Ignores the click until refreshFormationInterval has passed since the last update. A
        // lastUpdateFormTime of 0 lets the first refresh through.
        if (battle.lastUpdateFormTime != 0 && KUtil.NowServerTimestamp() - battle.lastUpdateFormTime < battle.refreshFormationInterval)
        {
            return;
        }
        StartCoroutine(KPlayer.Instance().guild.guildBattle.ListFormationInfo(-1, -1, ListFormationDone));
    }

    void AddFormationClicked(object obj)
    {
        StartCoroutine(AddFormation((int)obj));
    }

    /// <summary>
    /// type is the slot key. A response code other than 200 leaves everything unchanged. On success
    /// the seqId is stored under the formation resolved by GetExsitedFormationIndexWithIndex, and
    /// the list is fetched again to redraw.
    /// </summary>
    IEnumerator AddFormation(int type)
    {
        Hashtable data = new Hashtable();
        data["type"] = type;
        KConnectorApi api = new KConnectorApi();
        yield return api.Request("logic.guildBattleHandler.addFormation", data);
		KResponse<JsonData> rs = api.LastResponse ();
        if (rs.code != 200)
        {
            yield break;
        }
		int seqId = KPersist.AsInt(rs.data["seqId"]);
        JsonData info = new JsonData();
        info["seqId"] = seqId;
        battle.myFormations[KPlayer.Instance().formations[KPlayer.Instance().GetExsitedFormationIndexWithIndex(type)].formationId.ToString()] = info;
        StartCoroutine(KPlayer.Instance().guild.guildBattle.ListFormationInfo(-1, -1, ListFormationDone));
    }

    void RemoveFormationClicked(object obj)
    {
        StartCoroutine(RemoveFormation((int)obj));
    }

    /// <summary>
    /// On success the slot's entry is set to null, which UpdateMyFormation reads as seqId 0, and
    /// the list is fetched again.
    /// </summary>
    IEnumerator RemoveFormation(int type)
    {
        Hashtable data = new Hashtable();
        data["type"] = type;
        KConnectorApi api = new KConnectorApi();
        yield return api.Request("logic.guildBattleHandler.removeFormation", data);
		KResponse<JsonData> rs = api.LastResponse ();
        if (rs.code != 200)
        {
            yield break;
        }
        battle.myFormations[KPlayer.Instance().formations[KPlayer.Instance().GetExsitedFormationIndexWithIndex(type)].formationId.ToString()] = null;
        StartCoroutine(KPlayer.Instance().guild.guildBattle.ListFormationInfo(-1, -1, ListFormationDone));
    }

    /// <summary>
    /// The popup is created as a child of this page. Its confirm delegate calls
    /// UpdateMyFormation(false) by method name, so renaming that method breaks the link without a
    /// compile error.
    /// </summary>
    public void EditClicked()
    {
        KPopupMultiFormations popup = NGUITools.AddChild(gameObject, KPrefabSet.Instance().pfPopupMultiFormations).GetComponent<KPopupMultiFormations>();
        popup.InitAsGuildBattle(battle);
        popup.Open(false);
        EventDelegate del = new EventDelegate(this, "UpdateMyFormation");
        del.parameters[0] = new EventDelegate.Parameter(false);
        popup.onConfirm = del;
    }

    public void OpenChatRoom()
    {
        KPageChatRoom.OpenChatRoom(2);
    }
}
