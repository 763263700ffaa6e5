/*
 * Runs the raid screen, with a join tab listing raids and a summon tab listing bosses, both
 * filtered by currentShowType (Union or the other kinds). InitRaid sets the type, then either
 * calls ShowJoin at once or opens the page and lets Show call ShowJoin. ShowJoin starts
 * RequireUpdateList, which asks the server for the saga list and merges it into
 * KPlayer.Instance().raids. It then either opens the page (while popEnd is still false) or calls
 * UpdateTable, which rebuilds the item tables from that dictionary. The flags popEnd and
 * requestImmediate decide whether the join container is shown or built, and they change as the
 * page goes through Init and Show.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using System.Collections;

public class KPageRaid : KUIPage
{
    public GameObject prefabConfirm;
    public GameObject summonContainer;
    public GameObject joinContainer;
    public GameObject raidItem;
    public GameObject joinedLabel;
    public GameObject toJoinLabel;

    /// <summary>
    /// Picks the request type, the active container, the table layout and which bosses appear in
    /// the summon grid.
    /// </summary>
    private KRaidBoss.RaidType currentShowType = KRaidBoss.RaidType.None; // 当前显示的是那种Raid {General, Union, None}

    public GameObject raidTable;

    public GameObject prefabRaidBossItem;

    public GameObject pfGuildConfirm; // 公会入侵召唤确认窗口
    public GameObject pfRaidItemSmall;
    public UIScrollView scroll;
    public UIScrollView summonScroll;
    public UIGrid grid;
    public UIButton joinTabButton;
    public UIButton summonTabButton;

    public UILabel tipJoin;
    public UILabel tipToJoin;
    public UILabel guildGoldLabel;
    public UILabel myJoinLabel; // 参与倒计时 title
    public UILabel tipLabel; // 公会入侵详情 title
    /// <summary>
    /// Stays false until Init finishes. RequireUpdateList reads it to choose Open over UpdateTable,
    /// and UpdateTable reads it to fall back to the summon tab when there are no raids.
    /// </summary>
    bool popEnd = false;

    /// <summary>
    /// While false, UpdateTable hides joinContainer and builds nothing. Show sets it to true after
    /// its first ShowJoin call.
    /// </summary>
    public bool requestImmediate = false;

    public GameObject normalContainer;
    public GameObject guildContainer;
    public GameObject normalJoinScroll;
    public GameObject normalToJoinScroll;
    public UITable joinTable;
    public UITable tojoinTable;
    public UILabel normalTipJoin;
    public UILabel normalTipToJoin;

    public override void Init()
    {

        refreshOnShowAlways = true;
        KLocalConfig.Instance().CheckEnterRecordAndSend(41738);

        // Runs while popEnd is still false, so an empty raid dictionary on first init switches the
        // page to the summon tab.
        UpdateTable();
        popEnd = true;
        base.Init();
    }

    public void InitRaid(bool requestImmediate, KRaidBoss.RaidType type)
    {
        this.currentShowType = type;
        this.requestImmediate = requestImmediate;

        transform.localPosition = new Vector3(0, 2000, 0);

        KConfig.LoadRaid();
        // Union raids and other raids get different title texts.
        myJoinLabel.text = type == KRaidBoss.RaidType.Union ? KConfig.Txt("ui_raid_52") : KConfig.Txt("ui_raid_6");
        // With requestImmediate, ShowJoin fetches the list and Open is called once the reply
        // arrives, because popEnd is still false then. Otherwise the page opens now and Show
        // triggers ShowJoin.
        if (requestImmediate)
        {
            ShowJoin();
        }
        else
        {
            this.Open();
        }
    }

    public override void Show()
    {
        base.Show();
        // ShowJoin runs while the flag is still false, so it hides joinContainer. The coroutine
        // pauses at its network request, and by then the flag is true, so UpdateTable shows and
        // fills the container when the reply arrives. Later Show calls skip the request.
        if (!requestImmediate)
        {
            this.ShowJoin();
            requestImmediate = true;
        }
    }

    public void ShowSummon()
    {
        this.summonContainer.SetActive(true);
        this.joinContainer.SetActive(false);
        this.ShowBoss();
    }

    public void ShowJoin()
    {
        this.summonContainer.SetActive(false);
        // Shown only when requestImmediate is set. Otherwise it stays hidden until a later
        // UpdateTable.
        this.joinContainer.SetActive(requestImmediate);
        guildContainer.SetActive(false);
        normalContainer.SetActive(false);
        // Exactly one of the guild and normal containers is left active, chosen by type.
        GameObject container = currentShowType == KRaidBoss.RaidType.Union ? guildContainer : normalContainer;
        container.gameObject.SetActive(true);
        StartCoroutine(RequireUpdateList());
    }

    // callbacks:收到回复消息接口的回调
    public IEnumerator RequireUpdateList(System.Action callback = null)
    {
        raidTable.GetComponent<UITable>().Reposition();

        var h = new Hashtable();
        // The server gets 1 for Union raids and 0 for every other type.
        h["type"] = currentShowType == KRaidBoss.RaidType.Union ? 1 : 0;
        var connector = new KConnectorApi();
        yield return connector.Request("logic.sagaHandler.listSaga", h);
        KResponse<LitJson.JsonData> resp = connector.LastResponse();

        // On a non-200 reply the coroutine stops here: the raids are left as they were, the page
        // is neither opened nor refreshed, and the callback is not invoked.
        if (resp.code != 200)
        {
            yield break;
        }

        int count = 0;
        List<int> sagaIds = new List<int>();
        // If sagaList is missing or not an array, sagaIds stays empty and every local raid is
        // removed below.
        if (KPersist.ContainsKey(resp.data, "sagaList") && resp.data["sagaList"].IsArray)
        {
            count = resp.data["sagaList"].Count;
            for (int i = 0; i < resp.data["sagaList"].Count; i++)
            {
                int sagaId = KPersist.AsInt(resp.data["sagaList"][i]["sagaId"]);

                sagaIds.Add(sagaId);

                // Known sagaIds are updated in place. New ones are built from the JSON and stored
                // under their own sagaId.
                if (KPlayer.Instance().raids.ContainsKey(sagaId))
                {
                    KPlayer.Instance().raids[sagaId].UpdateWithJson(resp.data["sagaList"][i]);
                }
                else
                {
                    KRaid r = new KRaid(resp.data["sagaList"][i]);
                    KPlayer.Instance().raids.Add(r.sagaId, r);
                }
            }
        }

        // Remove those local Raids that's not in sagaIds
        List<int> removes = new List<int>();
        // Keys are collected first, because removing from a Dictionary while enumerating it throws
        // InvalidOperationException.
        foreach (var raid in KPlayer.Instance().raids)
        {
            if (!sagaIds.Contains(raid.Value.sagaId))
            {
                removes.Add(raid.Key);
            }
        }
        foreach (int sagaId in removes)
        {
            KPlayer.Instance().raids.Remove(sagaId);
        }

        // Passes true for non-Union raids and false for Union raids.
        KPlayer.Instance().UpdateRaidHintCount(currentShowType == KRaidBoss.RaidType.Union ? false : true);

        // The first successful reply before Init opens the page. Later replies only rebuild the
        // tables.
        if (popEnd == false)
        {
            Open();
        }
        else
        {
            UpdateTable();
        }
        // Invoked only after a successful reply, once the tables have been opened or rebuilt.
        if (callback != null)
        {
            callback();
        }
    }

    void AddToTable(KRaid r, bool joined = false)
    {
        KRaidItem item;
        if (currentShowType == KRaidBoss.RaidType.Union)
        {
            // Union raids use the large raidItem prefab in the single raidTable. Other raids use
            // pfRaidItemSmall in joinTable or tojoinTable, depending on joined.
            item = NGUITools.AddChild(raidTable, raidItem).GetComponent<KRaidItem>();
        }
        else
        {
            item = NGUITools.AddChild(joined ? this.joinTable.gameObject : this.tojoinTable.gameObject, pfRaidItemSmall).GetComponent<KRaidItem>();
        }
        item.InitWithRaid(r, joined);

        UIDragScrollView dragScrollView = item.gameObject.AddComponent<UIDragScrollView>();
        // The scroll view is taken from the item's grandparent, so each table must sit directly
        // under a UIScrollView object, or dragging on items will not scroll.
        dragScrollView.scrollView = item.transform.parent.parent.GetComponent<UIScrollView>();

    }

    /// <summary>
    /// 初始化已参与、待参与 UITable
    /// </summary>
    void UpdateTable()
    {
        // Before Init completes, an empty raid list sends the user to the summon tab instead of an
        // empty join list.
        if (!popEnd && KPlayer.Instance().raids.Count == 0)
        {
            SummonTabClicked();
            return;
        }

        if (requestImmediate)
        {
            // The join container is not forced on while the summon tab is showing.
            if (!this.summonContainer.activeSelf)
                joinContainer.SetActive(true);
        }
        else
        {
            joinContainer.SetActive(false);
            return;
        }

        KRaid.GroupRaids();
        List<KRaid> joinedList = new List<KRaid>();

        if (this.currentShowType == KRaidBoss.RaidType.Union)
        {
            // Object.Destroy takes effect only at the end of the frame, so childCount and the
            // indexes stay stable during the loop. Children tagged RaidLabel are kept.
            for (var i = 0; i < raidTable.transform.childCount; i++)
            {
                if (raidTable.transform.GetChild(i).tag != "RaidLabel")
                    GameObject.Destroy(raidTable.transform.GetChild(i).gameObject);
            }

            joinedLabel.gameObject.transform.parent = raidTable.transform;

            foreach (var r in KPlayer.Instance().raids)
            {
                // For grouped bosses, only the last raid of each group is listed.
                if (r.Value.boss.groupCount > 0 && r.Value.group != null && !r.Value.IsLastInGroup())
                {
                    continue;
                }
                joinedList.Add(r.Value);
            }

            // Order: finished raids (Over, or won in the group) whose bonus is unclaimed come
            // first; raids with CanShowDetail false come next, newest recordTime first and zero
            // recordTime last; then the remaining raids, with rewarded or bonus-claimed ones last.
            // Remaining ties go by recordTime, then by smaller TimeLeft. Example: an Over raid
            // with an unclaimed bonus against an active raid returns -1, so it goes first.
            joinedList.Sort(
            (KRaid x, KRaid y) =>
            {
                bool xWin = x.HasWinInGroup();
                bool yWin = y.HasWinInGroup();
                if (x.status == KRaid.RaidStat.Over || xWin)
                {
                    // When both are finished, unclaimed sorts before claimed. Two finished raids
                    // with the same claim state compare equal.
                    if (y.status == KRaid.RaidStat.Over || yWin)
                        return x.isGetBonusInGroup() == y.isGetBonusInGroup() ? 0 : (x.isGetBonusInGroup() ? 1 : -1);
                }
                if (x.status == KRaid.RaidStat.Over || xWin)
                {
                    if (!x.isGetBonusInGroup())
                        return -1;
                }
                if (y.status == KRaid.RaidStat.Over || yWin)
                {
                    if (!y.isGetBonusInGroup())
                        return 1;
                }
                //both not joined
                if (!x.CanShowDetail && !y.CanShowDetail)
                {
                    if (x.recordTime != 0 && y.recordTime != 0)
                        return x.recordTime > y.recordTime ? -1 : 1;
                    if (x.recordTime == 0 && y.recordTime != 0)
                        return 1;
                    if (y.recordTime == 0 && x.recordTime != 0)
                        return -1;
                    return 0;
                }
                if (!x.CanShowDetail)
                    return -1;
                if (!y.CanShowDetail)
                    return 1;

                if (x.status == KRaid.RaidStat.Rewarded || x.isGetBonusInGroup())
                {
                    if (y.status == KRaid.RaidStat.Rewarded || y.isGetBonusInGroup())
                        return 0;
                }
                if (y.status == KRaid.RaidStat.Rewarded || y.isGetBonusInGroup())
                {
                    return -1;
                }
                if (x.status == KRaid.RaidStat.Rewarded || x.isGetBonusInGroup())
                {
                    return 1;
                }
                if (x.recordTime != 0 && y.recordTime != 0)
                    return x.recordTime > y.recordTime ? -1 : 1;
                if (x.recordTime == 0 && y.recordTime != 0)
                    return 1;
                if (y.recordTime == 0 && x.recordTime != 0)
                    return -1;
                return x.TimeLeft < y.TimeLeft ? -1 : 1;
            }
            );

            foreach (var r in joinedList)
            {
                AddToTable(r);
            }

            // This tip is shown only when the player has no raids at all.
            tipJoin.gameObject.SetActive(KPlayer.Instance().raids.Count == 0);
            toJoinLabel.gameObject.SetActive(false);

            raidTable.GetComponent<UITable>().Reposition();
        }
        else
        {
            // Both small tables are emptied before being refilled. Destruction is deferred, so the
            // index loop stays valid.
            for (var i = 0; i < joinTable.transform.childCount; i++)
            {
                GameObject.Destroy(joinTable.transform.GetChild(i).gameObject);
            }
            for (var i = 0; i < tojoinTable.transform.childCount; i++)
            {
                GameObject.Destroy(tojoinTable.transform.GetChild(i).gameObject);
            }

            List<KRaid> originalDesList = new List<KRaid>();
            int realJoinedCount = 0;

            //if regular saga already active, keep show join.
            HashSet<int> activeGroupCount = new HashSet<int>();
            foreach (var r in KPlayer.Instance().raids)
            {
                if (r.Value.boss.groupCount > 0 && r.Value.joined)
                    activeGroupCount.Add(r.Value.groupId);
            }
            foreach (var r in KPlayer.Instance().raids)
            {
                if (r.Value.boss.groupCount > 0 && r.Value.group != null && !r.Value.IsLastInGroup())
                {
                    continue;
                }
                // Joined raids go to originalDesList and joinTable. In this branch joinedList
                // collects the raids not yet joined, which go to tojoinTable.
                if (r.Value.joined || (r.Value.boss.groupCount > 0 && activeGroupCount.Contains(r.Value.groupId)))
                {
                    realJoinedCount++;
                    originalDesList.Add(r.Value);
                }
                else
                    joinedList.Add(r.Value);
            }


            // Same ordering as the Union sort, except that ties among raids without detail, and
            // the final fallback, compare recordTime only, newest first.
            originalDesList.Sort(
            (KRaid x, KRaid y) =>
            {
                if (x.status == KRaid.RaidStat.Over || x.HasWinInGroup())
                {
                    if (y.status == KRaid.RaidStat.Over || y.HasWinInGroup())
                        return x.isGetBonusInGroup() == y.isGetBonusInGroup() ? 0 : (x.isGetBonusInGroup() ? 1 : -1);
                }
                if (x.status == KRaid.RaidStat.Over || x.HasWinInGroup())
                {
                    if (!x.isGetBonusInGroup())
                        return -1;
                }
                if (y.status == KRaid.RaidStat.Over || y.HasWinInGroup())
                {
                    if (!y.isGetBonusInGroup())
                        return 1;
                }
                //both not joined
                if (!x.CanShowDetail && !y.CanShowDetail)
                {
                    return x.recordTime > y.recordTime ? -1 : 1;
                }
                if (!x.CanShowDetail)
                    return -1;
                if (!y.CanShowDetail)
                    return 1;

                if (x.status == KRaid.RaidStat.Rewarded || x.isGetBonusInGroup())
                {
                    if (y.status == KRaid.RaidStat.Rewarded || y.isGetBonusInGroup())
                        return 0;
                }
                if (y.status == KRaid.RaidStat.Rewarded || y.isGetBonusInGroup())
                {
                    return -1;
                }
                if (x.status == KRaid.RaidStat.Rewarded || x.isGetBonusInGroup())
                {
                    return 1;
                }
                return x.recordTime > y.recordTime ? -1 : 1;
            }
            );
            foreach (var r in originalDesList)
            {
                AddToTable(r, true);
            }

            // realJoinedCount matches the number of raids in originalDesList, so the tip appears
            // when the joined table is empty.
            normalTipJoin.gameObject.SetActive(realJoinedCount == 0);
            normalTipToJoin.gameObject.SetActive(joinedList.Count == 0);

            // Raids still to join are listed in order of least time left first.
            joinedList.Sort((KRaid x, KRaid y) =>
            {
                return x.TimeLeft < y.TimeLeft ? -1 : 1;
            }
            );
            foreach (var r in joinedList)
            {
                AddToTable(r, false);
            }
            // Repositioning after all items are added lays out both tables with their new
            // children.
            joinTable.GetComponent<UITable>().Reposition();
            tojoinTable.GetComponent<UITable>().Reposition();
        }
    }


    /// <summary>
    /// 初始化 召唤入侵界面
    /// </summary>
    void ShowBoss()
    {
        if (currentShowType == KRaidBoss.RaidType.Union)
        {
            // The gold count is red once it reaches guildMaxGold and green below it, using NGUI
            // [rrggbb]...[-] color tags. Example: gold 500 of max 500 shows red.
            guildGoldLabel.text = KConfig.Txt("ui_guild_22") + (KPlayer.Instance().guild.gold >= KPlayer.Instance().guild.guildMaxGold ? " [ff0000]" : " [00d000]") + KPlayer.Instance().guild.gold + "[-][00d000]/" + KPlayer.Instance().guild.guildMaxGold + "[-]";
        }
        else
        {
            // Non-Union raids show no gold line.
            guildGoldLabel.text = string.Empty;
        }


        // The boss grid is built only once. Later calls only refresh the status of each existing
        // item.
        if (grid.transform.childCount == 0)
        {
            //00,11 确保全局入侵总是优先的
            foreach (var ra in KConfig.raidBoss)
            {
                if ((currentShowType == KRaidBoss.RaidType.Union && ra.Value.type != KRaidBoss.RaidType.Union)
                    || (currentShowType != KRaidBoss.RaidType.Union && ra.Value.type == KRaidBoss.RaidType.Union)) // 如果当前显示的是帮会入侵，那么跳过非帮会入侵的boss(反之一样)
                    continue;

                // An event boss that is not available now is still listed if it starts within 12
                // hours (43200 s). It is skipped if it starts later or has already ended.
                if (ra.Value.opEvent != null)
                {
                    DateTime startTime, endTime;
                    if (!ra.Value.opEvent.IsAvailableNow(out startTime, out endTime))
                    {
                        if ((startTime - KUtil.NowServerDateTime()).TotalSeconds > 12 * 3600)
                            continue;
                        if (endTime < KUtil.NowServerDateTime())
                            continue;

                    }

                    // Among grouped event bosses, only the one with groupIndex 1 gets a summon
                    // entry.
                    if (ra.Value.groupCount > 0 && ra.Value.groupIndex != 1)// saga summon page,(obliviate template skip)
                        continue;
                }
                KUIRaidBossItem item = NGUITools.AddChild(grid.gameObject, this.prefabRaidBossItem).GetComponent<KUIRaidBossItem>();
                item.InitWithRaidBoss(ra.Value, this.SummonClicked);
                // The name decides the order under alphabetic sorting: event bosses get prefix "0"
                // and others "1". Example: an event boss with sortId 7 is "07" and sorts before
                // "13". Because the comparison is by string, "110" also sorts before "12".
                item.name = (ra.Value.opEvent != null ? "0" : "1") + ra.Value.sortId;
            }
            grid.sorting = UIGrid.Sorting.Alphabetic;
            grid.Reposition();
            summonScroll.ResetPosition();
            // The summon list cannot be dragged when all items fit in view.
            summonScroll.disableDragIfFits = true;
        }
        else
        {
            for (var i = 0; i < grid.transform.childCount; i++)
            {
                KUIRaidBossItem item = grid.transform.GetChild(i).GetComponent<KUIRaidBossItem>();
                item.UpdateStatus();
            }
        }
    }

    /// <summary>
    /// 召唤 Boss
    /// </summary>
    public void SummonClicked(KUIRaidBossItem item)
    {
        // 如果已经召唤这个Boss
        if (KPlayer.Instance().raids != null)
        {
            // If the boss already has a live raid, the raid detail opens instead of a new summon.
            foreach (var r in KPlayer.Instance().raids)
            {
                if (item.boss.groupCount > 0)
                {
                    // For grouped bosses, a raid matches when it shares the item boss's opEvent id
                    // and has status 0. It opens if its group has a joined member, or any member
                    // when the boss is a Union boss.
                    if (r.Value.boss.opEvent != null && r.Value.boss.opEvent.id == item.boss.opEvent.id && r.Value.status == 0)
                    {
                        foreach (var rr in r.Value.group)
                        {
                            if (rr != null)
                            {
                                if (item.boss.type == KRaidBoss.RaidType.Union || rr.joined == true)
                                {
                                    KMainUI.OpenRaidDetail(r.Value, true);
                                    return;
                                }
                            }
                        }
                    }
                }
                else if (r.Value.boss == item.boss && !r.Value.CanSummon)
                {
                    KMainUI.OpenRaidDetail(r.Value, true);
                    return;
                }
            }
        }

        // 检查权限
        if (item.boss.type == KRaidBoss.RaidType.Union)
        {
            // Only guild members with the SummonRaid authority may summon a Union boss. Others get
            // a floating message.
            if (!KGuild.PlayerHaveAuthority(KGuild.Authority.SummonRaid))
            {
                KMainUI.CreateFloatMsg(KConfig.Txt("ui_guild_21"));
                return;
            }
        }

        // The confirm popup goes under the UI root, using the guild variant for Union bosses.
        // SummonSuccess is passed as the callback for a completed summon.
        var confirm = NGUITools.AddChild(KMainUI.UIRoot().gameObject,
                                         item.boss.type == KRaidBoss.RaidType.Union ? this.pfGuildConfirm : this.prefabConfirm)
                                    .GetComponent<KPopSummonConfirm>();
        confirm.Open();
        confirm.InitWithBoss(item.boss, this.SummonSuccess);
    }

    /// <summary>
    /// Runs after a summon: refreshes the guild gold for Union raids, opens the new raid's detail,
    /// and updates the boss grid's item statuses. The grid is already built, so ShowBoss takes the
    /// refresh path.
    /// </summary>
    void SummonSuccess(KRaid r)
    {
        if (currentShowType == KRaidBoss.RaidType.Union)
        {
            guildGoldLabel.text = KConfig.Txt("ui_guild_22") + (KPlayer.Instance().guild.gold >= KPlayer.Instance().guild.guildMaxGold ? " [ff0000]" : " [00d000]") + KPlayer.Instance().guild.gold + "[-][00d000]/" + KPlayer.Instance().guild.guildMaxGold + "[-]";
        }
        KMainUI.OpenRaidDetail(r, true);

        ShowBoss();
    }

    /// <summary>
    /// Switches tab styles: the highlighted tab gets the wider 164x72 sprite at x 483, a
    /// highlighted label and a white default color. The other tab gets 130x68 at x 491 with a gray
    /// default color.
    /// </summary>
    void HighlightTab(UIButton hightlight, UIButton unhighlight)
    {
        hightlight.normalSprite = "UI_Button_09";
        var sprite = hightlight.gameObject.GetComponent<UISprite>();
        sprite.width = 164;
        sprite.height = 72;

        hightlight.transform.localPosition = new Vector3(483, hightlight.transform.localPosition.y);
        KUtil.HilightLabel(hightlight.transform.GetChild(0).GetComponent<UILabel>());
        hightlight.transform.GetChild(0).localPosition = new Vector3(11, 0, 0);
        hightlight.defaultColor = Color.white;

        unhighlight.normalSprite = "UI_Button_08";
        sprite = unhighlight.gameObject.GetComponent<UISprite>();
        sprite.width = 130;
        sprite.height = 68;

        unhighlight.transform.localPosition = new Vector3(491, unhighlight.transform.localPosition.y);
        unhighlight.transform.GetChild(0).GetComponent<UILabel>().color = Color.white;
        unhighlight.transform.GetChild(0).localPosition = new Vector3(-4, 0, 0);
        unhighlight.defaultColor = Color.gray;
    }

    /// <summary>
    /// Shows the summon panel and styles the summon tab as active.
    /// </summary>
    public void SummonTabClicked()
    {
        this.ShowSummon();
        HighlightTab(this.summonTabButton, this.joinTabButton);
    }

    /// <summary>
    /// Shows the join panel, which starts a new list request, and styles the join tab as active.
    /// </summary>
    public void JoinTabClicked()
    {
        this.ShowJoin();
        HighlightTab(this.joinTabButton, this.summonTabButton);
    }

    public override void Close()
    {
        base.Close();
        // After a Union raid page closes, an underlying guild page refreshes its index info.
        if (currentShowType == KRaidBoss.RaidType.Union && KUIPage.navigator.Peek() is KPageGuild)
        {
            (KUIPage.navigator.Peek() as KPageGuild).UpdateIndexInfo();
        }

        // The page now on top of the navigator is refreshed: an upgrade page refreshes at once,
        // and a guild page is flagged to refresh its quests.
        if (KUIPage.navigator.Count > 0)
        {
            if (KUIPage.navigator.Peek() is KPageUpgrade)
            {
                KPageUpgrade p = KUIPage.navigator.Peek() as KPageUpgrade;
                p.RefreshOnShow();
            }
            else if (KUIPage.navigator.Peek() is KPageGuild)
            {
                KPageGuild p = KUIPage.navigator.Peek() as KPageGuild;
                p.refreshQuest = true;
            }
        }
    }
}
