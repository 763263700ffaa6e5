/*
 * Shows the guild-battle map: six area nodes, a header for the current phase and a countdown.
 * InitMap lays out the nodes and either fetches the battle index first, with the page parked
 * off-screen, or opens straight away. RequireIndexInfoDone stores the response in the guild's
 * current or last battle, switching to the last one when there is no current schedule, then calls
 * UpdateStatus. UpdateStatus redraws the labels, the current/last tab sprites and every node, and
 * the nodes' callbacks open the join, formation and battle pages. Update ticks the countdown,
 * checks live matches for completion and asks for the index again once a phase has run out.
 * showingLast decides which battle all of these read.
 */
using UnityEngine;
using System;
using System.Collections.Specialized;
using LitJson;

public class KPageGuildBattleMap : KUIPage
{
    public UILabel titleLabel;
    public UILabel leftTimeLabel;
    public UILabel statusLabel;
    public UILabel descriptionLabel;
    public GameObject nodesContainer;
    public UIButton currentButton;
    public UIButton lastButton;
    public GameObject pfJoinConfirm;
    public GameObject pfPrepareForm;
    public GameObject pfGuildBattle;
    public GameObject pfGuildMapNode;
    public GameObject tipBtn;
    public GameObject chatBtn;

    public UILabel tipLabel;

    /// <summary>
    /// Six nodes created in InitMap; node i shows area id i + 1.
    /// </summary>
    public KUIGuildBattleNode[] mapNodes;

    /// <summary>
    /// When nonzero, UpdateStatus reopens the battle page for this area once the battle matching
    /// replaySceduleId is loaded, then sets it back to 0.
    /// </summary>
    public int restoreArea = 0;

    /// <summary>
    /// Chooses between guild.lastGuildBattle (true) and guild.guildBattle (false).
    /// </summary>
    public bool showingLast;
    /// <summary>
    /// Set by Open, so RequireIndexInfoDone opens the page only once.
    /// </summary>
    bool popEnd;
    /// <summary>
    /// Set when the phase end has passed or a new index request is pending; UpdateStatus clears it
    /// while the phase is still running.
    /// </summary>
    bool stopUpdate;

    public KPageGuildBattleMap()
    {
    }

    public void InitMap(bool requireInfo)
    {
        tipLabel.text = KConfig.Txt("ui_guildbt_104");
        // Sizes the tip background to the label width plus 4 and its height plus 10, with a
        // minimum height of 80; a 40-high label gives 80.
        tipLabel.transform.GetChild(0).GetComponent<UISprite>().SetDimensions(tipLabel.width + 4, Mathf.Max(tipLabel.height + 10, 80));
        showHeaderBar = false;
        mapNodes = new KUIGuildBattleNode[6];
        // Nodes 0 to 2 sit at y 184 and nodes 3 to 5 at y -82, with x -390, 0 and 390 in each row.
        // They stay hidden until UpdateStatus.
        int x = -390;
        int y = 184;
        for (int i = 0; i < 6; i++)
        {
            mapNodes[i] = NGUITools.AddChild(nodesContainer, pfGuildMapNode).GetComponent<KUIGuildBattleNode>();
            mapNodes[i].transform.localPosition = new Vector3(x, y, 0);
            x += 390;
            if (i == 2)
            {
                y = -82;
                x = -390;
            }
            mapNodes[i].gameObject.SetActive(false);
        }
        // The chat button moves under the first node of the bottom row so it follows that node.
        chatBtn.transform.parent = mapNodes[3].transform;
        if (requireInfo)
        {
            transform.localPosition = new Vector3(999999.0f, 999999.0f, 0.0f);
            // The current showingLast is passed along and comes back as originShowing, so a null
            // response can restore it.
            StartCoroutine(KPlayer.Instance().guild.RequireBattleIndex(0, RequireIndexInfoDone, showingLast));
        }
        else
        {
            Open();
        }
    }

    public override void Open()
    {
        // Brings the page back from its parked position and records that it has opened.
        transform.localPosition = Vector3.zero;
        popEnd = true;
        base.Open();
    }

    /// <summary>
    /// A null response only restores showingLast; nothing is redrawn.
    /// </summary>
    public void RequireIndexInfoDone(JsonData data, bool originShowing)
    {
        if (data == null)
        {
            //服务器还未不到该联盟战状态
            showingLast = originShowing;
            return;
        }
        // No scheduleId but a positive lastScheduleId means there is no current battle. The page
        // switches to the last one and requests index 1, and this callback runs again with that
        // data.
        if (!KPersist.ContainsKey(data, "scheduleId") && KPersist.ContainsKey(data, "lastScheduleId") && KPersist.AsInt(data["lastScheduleId"]) > 0)
        {
            //显示上次的
            showingLast = true;
            StartCoroutine(KPlayer.Instance().guild.RequireBattleIndex(1, RequireIndexInfoDone, true));
            return;
        }
        // The battle that receives the data depends on showingLast when the response arrives; the
        // battle object is created if it is missing.
        if (showingLast)
        {
            if (KPlayer.Instance().guild.lastGuildBattle == null)
            {
                KPlayer.Instance().guild.lastGuildBattle = new KGuildBattle();
            }
            KPlayer.Instance().guild.lastGuildBattle.UpdataWithJson(data);
        }
        else
        {
            if (KPlayer.Instance().guild.guildBattle == null)
            {
                KPlayer.Instance().guild.guildBattle = new KGuildBattle();
            }
            KPlayer.Instance().guild.guildBattle.UpdataWithJson(data);
        }
        if (!popEnd)
        {
            Open();
        }
        UpdateStatus();
    }

    public void UpdateStatus()
    {
        KGuildBattle battle = showingLast ? KPlayer.Instance().guild.lastGuildBattle : KPlayer.Instance().guild.guildBattle;
        // Both range ends are shifted by the server timezone offset before conversion, and their
        // month and day fill the title.
        DateTime timeBegin = KUtil.UnixTimestampToDateTime(battle.timeRangeStart - KUtil.GetServerTimezoneOffset());
        DateTime timeEnd = KUtil.UnixTimestampToDateTime(battle.timeRangeEnd - KUtil.GetServerTimezoneOffset());
        // A scheduleNumber of 0 gets a fixed title instead of the numbered date range.
        if (battle.scheduleNumber != 0)
        {
            titleLabel.text = string.Format(KConfig.Txt("ui_guildbt_12"), battle.scheduleNumber, timeBegin.Month, timeBegin.Day, timeEnd.Month, timeEnd.Day);
        }
        else
        {
            titleLabel.text = KConfig.Txt("ui_guildbt_116");
        }

        // isClosed wins over any status. Otherwise status 1 shows the members needed to join, 2
        // editing, 3 waiting for the next phase, 4 live, and 0 ended.
        if (battle.isClosed)
        {
            statusLabel.text = KConfig.Txt("ui_guildbt_11");
            descriptionLabel.text = string.Empty;
        }
        else if (battle.statusType == 1)
        {
            statusLabel.text = KConfig.Txt("ui_guildbt_3");
            descriptionLabel.text = string.Format(KConfig.Txt("ui_guildbt_5"), battle.joinNeedMemberCount);
        }
        else if (battle.statusType == 2)
        {
            statusLabel.text = KConfig.Txt("ui_guildbt_4");
            descriptionLabel.text = KConfig.Txt("ui_guildbt_6");
        }
        else if (battle.statusType == 3)
        {
            statusLabel.text = KConfig.Txt("ui_guildbt_54");
            DateTime formTime = battle.NextStatusBeginDateTime;
            // The weekday text key is 56 plus DayOfWeek, so Sunday gives ui_guildbt_56 and
            // Saturday gives ui_guildbt_62.
            descriptionLabel.text = string.Format(KConfig.Txt("ui_guildbt_55"), KConfig.Txt("ui_guildbt_" + (56 + (int)formTime.DayOfWeek)), formTime.Hour, formTime.Minute);
            // In status 3 the guild formation list is fetched once if it isn't loaded yet, with no
            // callback.
            if (battle.guildFormations == null)
            {
                StartCoroutine(battle.ListFormationInfo(-1, -1, null));
            }
        }
        else if (battle.statusType == 4)
        {
            if (!battle.liveEnd)
            {
                statusLabel.text = KConfig.Txt("ui_guildbt_64");
            }
            else
            {
                statusLabel.text = KConfig.Txt("ui_guildbt_114");
            }
            descriptionLabel.text = KConfig.Txt("ui_guildbt_65");
        }
        else if (battle.statusType == 0)
        {
            statusLabel.text = KConfig.Txt("ui_guildbt_114");
            descriptionLabel.text = KConfig.Txt("ui_guildbt_65");
        }

        // The tab being shown gets the plain button sprite and the other tab gets the outlined
        // one.
        currentButton.pressedSprite = currentButton.normalSprite = currentButton.hoverSprite = showingLast ? "UI_Button_07_line_2" : "UI_Button";
        lastButton.pressedSprite = lastButton.normalSprite = lastButton.hoverSprite = !showingLast ? "UI_Button_07_line_2" : "UI_Button";
        // If the phase end has already passed, Update does nothing and the countdown is cleared.
        if (battle.statusEnd >= KUtil.NowServerTimestamp())
        {
            stopUpdate = false;
        }
        else
        {
            stopUpdate = true;
            leftTimeLabel.text = string.Empty;
        }
        for (int i = 0; i < mapNodes.Length; i++)
        {
            mapNodes[i].gameObject.SetActive(true);
            mapNodes[i].InitWithBattleAndIndex(battle, i + 1, JoinClicked, ReadyClicked, BattleClicked, FinishClicked);
        }

        // If the replay battle is the current one, its area opens now. If it is the last one while
        // the current is shown, ShowLastClicked switches views and this method runs again,
        // directly or after the request, with restoreArea still set, so the area opens on that
        // second pass.
        if (restoreArea != 0)
        {
            if (KPlayer.Instance().guild.guildBattle != null && KGuildBattle.replaySceduleId == KPlayer.Instance().guild.guildBattle.scheduleId)
            {
                BattleClicked(restoreArea);
                restoreArea = 0;
            }
            else if (KPlayer.Instance().guild.lastGuildBattle != null && KGuildBattle.replaySceduleId == KPlayer.Instance().guild.lastGuildBattle.scheduleId)
            {
                if (!showingLast)
                {
                    ShowLastClicked();
                    return;
                }
                else
                {
                    BattleClicked(restoreArea);
                    restoreArea = 0;
                }
            }
        }
    }

    void Update()
    {
        if (stopUpdate)
        {
            return;
        }
        KGuildBattle battle = showingLast ? KPlayer.Instance().guild.lastGuildBattle : KPlayer.Instance().guild.guildBattle;
        if (battle == null)
        {
            return;
        }
        if (battle.isClosed)
        {
            leftTimeLabel.text = string.Empty;
            return;
        }
        // Can go negative once the phase has ended; only the displayed value is clamped.
        int leftTime = battle.statusEnd - KUtil.NowServerTimestamp();
        string leftTimeString = KUtil.CountDownString(Math.Max(leftTime, 0));
        if (battle.statusType == 1)
        {
            leftTimeLabel.text = KConfig.Txt("ui_guildbt_1") + " " + leftTimeString;
        }
        else if (battle.statusType == 2)
        {
            leftTimeLabel.text = KConfig.Txt("ui_guildbt_2") + " " + leftTimeString;
        }
        else if (battle.statusType == 3)
        {
            leftTimeLabel.text = KConfig.Txt("ui_guildbt_63") + " " + leftTimeString;
        }
        else if (battle.statusType == 4)
        {
            leftTimeLabel.text = string.Empty;
            for (int i = 0; i < mapNodes.Length; i++)
            {
                mapNodes[i].UpdateStatus();
            }
            // The live phase is marked ended when every area with a nonzero finalMatchRoundId can
            // start the round after it. For example, final round 5 with CanStartRound(6) true
            // counts as done. Areas with no info or final round 0 don't block.
            if (!battle.liveEnd && battle.areaInfo != null)
            {
                bool allEnd = true;
                var e = ((IOrderedDictionary)battle.areaInfo).GetEnumerator();
                while (e.MoveNext())
                {
                    JsonData areaInfo = e.Value != null ? (JsonData)e.Value : null;
                    if (areaInfo != null)
                    {
                        int curFinalRoundId = KPersist.ContainsKey(areaInfo, "finalMatchRoundId") ? KPersist.AsInt(areaInfo["finalMatchRoundId"]) : 0;
                        if (curFinalRoundId != 0 && !battle.CanStartRound(curFinalRoundId + 1))
                        {
                            allEnd = false;
                            break;
                        }
                    }
                }
                if (allEnd)
                {
                    statusLabel.text = statusLabel.text = KConfig.Txt("ui_guildbt_114");
                    battle.liveEnd = true;
                }
            }
        }
        // More than one second past the phase end in any nonzero status: switch to the current
        // battle, stop ticking and request index 0. The previous showingLast is passed along so a
        // null response restores it.
        if (battle.statusType != 0 && leftTime < -1)
        {
            //已经完成，发送请求
            bool tmp = showingLast;
            showingLast = false;
            stopUpdate = true;
            StartCoroutine(KPlayer.Instance().guild.RequireBattleIndex(0, RequireIndexInfoDone, tmp));
        }
    }

    /// <summary>
    /// Does nothing unless the last battle is shown. If the current battle's time range is over, it
    /// is fetched again, passing true so a null response returns to the last view.
    /// </summary>
    public void ShowCurrentClicked()
    {
        if (showingLast)
        {
            if (KPlayer.Instance().guild.guildBattle == null)
            {
                KMainUI.CreateFloatMsg(KConfig.Txt("ui_guildbt_105"));
                return;
            }
            showingLast = false;
            if (KUtil.NowServerTimestamp() > KPlayer.Instance().guild.guildBattle.timeRangeEnd)
            {
                StartCoroutine(KPlayer.Instance().guild.RequireBattleIndex(0, RequireIndexInfoDone, true));
            }
            else
            {
                UpdateStatus();
            }
        }
    }

    /// <summary>
    /// Does nothing unless the current battle is shown. It refuses when the current schedule number
    /// is 1 or less, and fetches the last battle only the first time.
    /// </summary>
    public void ShowLastClicked()
    {
        if (!showingLast)
        {
            KGuild guild = KPlayer.Instance().guild;
            if (guild.guildBattle.scheduleNumber <= 1)
            {
                KMainUI.CreateFloatMsg(KConfig.Txt("ui_guildbt_10"));
                return;
            }
            showingLast = true;
            if (guild.lastGuildBattle == null)
            {
                StartCoroutine(guild.RequireBattleIndex(1, RequireIndexInfoDone, false));
            }
            else
            {
                UpdateStatus();
            }
        }
    }

    public void JoinClicked(int areaId)
    {
        KPopGuildBattleJoin popup = NGUITools.AddChild(KMainUI.UIRoot().gameObject, pfJoinConfirm).GetComponent<KPopGuildBattleJoin>();
        popup.InitWithArea(areaId);
        popup.Open();
    }

    /// <summary>
    /// Always opens the formation page for the current battle, even while the last one is shown.
    /// </summary>
    public void ReadyClicked()
    {
        KPageGuildBattleFormation page = NGUITools.AddChild(KMainUI.UIRoot().gameObject, pfPrepareForm).GetComponent<KPageGuildBattleFormation>();
        page.InitPage(KPlayer.Instance().guild.guildBattle);
    }

    /// <summary>
    /// areaId is 1-based and indexes finalStatus. For other guilds' areas this enters watch mode
    /// and clears the final state. A finalStatus of -1 marks the round finished, and a positive
    /// value sets liveLoop so only the last match plays. For the joined area the same rule applies
    /// only when the live final round equals liveRound.
    /// </summary>
    public void BattleClicked(int areaId)
    {
        KGuildBattle battle = showingLast ? KPlayer.Instance().guild.lastGuildBattle : KPlayer.Instance().guild.guildBattle;
        if (areaId != battle.joinedAreaId)
        {
            battle.playMyGuildBattle = false;
            battle.ClearForFinal();
            if (battle.finalStatus[areaId - 1] == -1)
            {
                battle.liveRoundFinished = true;
            } else if (battle.finalStatus[areaId - 1] > 0)
            {
                //已经打完了,就看最后一场
                battle.liveLoop = battle.finalStatus[areaId - 1];
            }
        }
        else
        {
            battle.playMyGuildBattle = true;
            if (battle.liveFinalMatchRoundId == battle.liveRound)
            {
                if (battle.finalStatus[areaId - 1] == -1)
                {
                    battle.liveRoundFinished = true;
                }
                else if (battle.finalStatus[areaId - 1] > 0)
                {
                    //已经打完了,就看最后一场
                    battle.liveLoop = battle.finalStatus[areaId - 1];
                }
            }
        }
        battle.enterAreaId = areaId;
        KPageGuildBattle page = NGUITools.AddChild(KMainUI.UIRoot().gameObject, pfGuildBattle).GetComponent<KPageGuildBattle>();
        page.InitPage(battle, areaId);
    }

    void FinishClicked()
    {

    }

    bool isPressed;

    /// <summary>
    /// Global press hook: the tip panel, the label's parent, is shown while the tip button is held
    /// and hidden on release.
    /// </summary>
    void longPressed(GameObject obj, bool state)
    {
        if (obj == tipBtn.gameObject)
        {
            isPressed = state;
            if (isPressed)
            {
                tipLabel.transform.parent.gameObject.SetActive(true);
            }
            else
            {
                tipLabel.transform.parent.gameObject.SetActive(false);
            }
        }
    }

    public void Start()
    {
        // Subscribed on Start and removed in OnDestroy so the static event never calls a destroyed
        // page.
        UICamera.onPress += longPressed;
    }

    public void OnDestroy()
    {
        UICamera.onPress -= longPressed;
    }

    public void OpenChatRoom()
    {
        KPageChatRoom.OpenChatRoom(2);
    }
}
