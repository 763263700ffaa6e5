/*
 * Drives the live guild-battle screen, where two guilds fight on three lines, each line holding a
 * pair of formations, with a bench of waiting formations for each side and separate history and
 * rank tabs. InitPage must run first: it stores the shared KGuildBattle object and area id that
 * every other method reads, builds the widgets, and either asks the server for data or redraws
 * from cached data. RequestDone merges each server reply into that shared object, then shows the
 * final state or lets playback go on. Each frame, Update runs a per-loop clock (playNowTime) that
 * advances battle.liveLoop, redraws the lines through UpdateLines, and plays the fight, end and
 * bench animations. The methods share lineWinStatus, the bench indexes and the flags
 * waitingNextRound, battleFinished, setFInalFormDone and canPopup, and must keep them consistent.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Collections.Specialized;
using LitJson;
using UnityEngine;

public class KPageGuildBattle : KUIPage
{
    /// <summary>
    /// Holds the six field widgets that InitPage creates. Line n (1..3) uses index 2n-2 for guild1
    /// on the left (blue) and 2n-1 for guild2 on the right (red).
    /// </summary>
    KUIGuildBattleGuildFormaiton[] formations = null;

    public UISprite battleTab, historyTab, rankTab;
    public UILabel titleLabel;
    public UILabel timeLabel;
    public UILabel roundLabel;
	
	public GameObject fightContainer;
	public GameObject historyContainer;
    public GameObject rankContainer;
	
	public GameObject formationContainer;
	public GameObject bench1Container, bench2Container;
	
	public UILabel oppTipLabel;
	public UILabel fightTipLabel;
	public UIButton skipButton;
	public UISprite winSp, loseSp, myGuildSp;
	public UISprite guild1Icon, guild2Icon;
    public UIButton viewAllButton;
	
	public UILabel guild1NameLabel, guild2NameLabel;
	
	public GameObject pfGuildItem;
	public GameObject pfGuildFormation;
	public GameObject pfBattleResult;
    public GameObject pfPageBattleFormation;

	public GameObject fightAniSprite1, fightAniSprite2, fightAniSprite3;
    
    //operation results
    public UILabel winLabel, loseLabel, winStreak;
        
    public UIButton fightRewardButton;
    public GameObject rewardContainer;
    public GameObject pfHistoryItem;
    public UIScrollView historyScroll;
    public UIButton rewardButton;
    public GameObject pfPopReward;
    
    public GameObject pfRankItem;
    public UIScrollView rankScroll;
    
    public AnimationClip pvp1, pvp2;

    /// <summary>
    /// Set to true only in Init. While it is false the page has not been opened: RequestDone
    /// destroys the page on a null reply, and UpdateStatus(false) runs Update once and opens the
    /// page if canPopup allows it.
    /// </summary>
    bool popEnd = false;
    KGuildBattle battle;
    bool isRequesting = false;

    bool skipClicked = false;

    /// <summary>
    /// Seconds elapsed on the current loop's timeline. Update adds Time.deltaTime each frame, and
    /// several methods reset it to 0 to restart or hold the timeline.
    /// </summary>
    float playNowTime;
    /// <summary>
    /// Records what was last drawn, so that each draw happens once. UpdateAllLines stores
    /// battle.liveLoop here, and TimeToPlayAnimation stores liveLoop + t*10000. For example, loop 5
    /// at second 4 gives 40005.
    /// </summary>
    int playingLoop = 0;
    /// <summary>
    /// AddLoop advances battle.liveLoop only while this is false. TimeToPlayAnimation clears it
    /// when the last unfinished line has ended, so the next second 0 moves to the next loop exactly
    /// once.
    /// </summary>
    bool nowLoopStart = true;

    bool battleFinished = false;

    int areaId;
    /// <summary>
    /// Bench start indexes into each guild's raw formation array. ResetBench treats 0 as "show
    /// nothing". UpdateAllLines and SetFinalStatus overwrite these values.
    /// </summary>
    int benchSeqIndex1 = 4;
    int benchSeqIndex2 = 4;
    /// <summary>
    /// Holds one entry per line: 0 while the line is still being fought, 1 when guild1 won it, and
    /// -1 when guild1 lost it.
    /// </summary>
    int[] lineWinStatus = new int[3];
    /// <summary>
    /// Used as the lower bound of the second argument that RequestBattleInfo passes to
    /// RequireListBattleInfo.
    /// </summary>
    const int BattleLiveReqDuration = 300;
    const int BenchNum = 2;
    /// <summary>
    /// If a reply adds fewer loops than this, RequestDone sets battle.loopGet, which stops further
    /// polling from Update and InitPage.
    /// </summary>
    public const int fetchCount = 5;

    public void InitPage(KGuildBattle battle, int areaId)
    {
        this.areaId = areaId;
        this.battle = battle;
        // The page may open itself if this area was opened before or if the battle is still in
        // schedule state. hasOpened is indexed by areaId-1, so area ids start at 1. The entry is
        // marked afterwards, so only a later visit counts.
        canPopup = battle.hasOpened[areaId-1] || battle.statusType == KGuildBattle.GBStatus.schedule;
        battle.hasOpened[areaId - 1] = true;
        // The history and rank tabs appear only for the area the player's guild has joined.
        if (battle.joinedAreaId == 0 || areaId != battle.joinedAreaId)
        {
            historyTab.gameObject.SetActive(false);
            rankTab.gameObject.SetActive(false);
        }
        HideWinLoseLabel();
        // Parks the page off screen until Init moves it to the origin, so data can load before
        // anything is visible.
        transform.localPosition = new Vector3(99999, 99999, 0);

        // Builds six field widgets at scale 0.85. Even indexes are blue and sit at x=-245; odd
        // indexes are red and sit at x=192. Rows step down by 105: i=0 goes to (-245,90), i=3 to
        // (192,-15) and i=5 to (192,-120).
        formations = new KUIGuildBattleGuildFormaiton[6];
        Vector3 scale = new Vector3(0.85f, 0.85f);
        for (int i = 0; i < 6; i++)
        {
            GameObject item = NGUITools.AddChild(formationContainer, pfGuildFormation);
            item.transform.localScale = scale;
            KUIGuildBattleGuildFormaiton form = item.GetComponent<KUIGuildBattleGuildFormaiton>();
            form.SetBgColor(i % 2 == 0 ? bgBlue : bgRed);
            form.SetLabelColor(i % 2 == 0 ? labelBlue : labelRed);
            form.bgSp.gameObject.SetActive(true);
            formations[i] = form;
            form.ResetDepth();
            form.gameObject.SetActive(false);
            form.transform.localPosition = new Vector3((i%2==0)?(-245):192, 90 - 105 * (i/2));
            // Each field widget gets its own Animation holding two clips: UI_GuildPVP01 is played
            // by PlayFightAni and UI_GuildPVP02 by PlayEndAni. playAutomatically is off so neither
            // clip runs on creation.
            Animation anim = item.AddComponent<Animation>();
            anim.playAutomatically = false;
            anim.AddClip(pvp1, "UI_GuildPVP01");
            anim.AddClip(pvp2, "UI_GuildPVP02");
        }

        // The three fight sprites stay active but at alpha 0, so PlayFightAni only has to tween
        // them in.
        fightAniSprites = new GameObject[] { fightAniSprite1, fightAniSprite2, fightAniSprite3 };
        foreach (GameObject s in fightAniSprites)
        {
            s.SetActive(true);
            s.GetComponent<UISprite>().alpha = 0;
        }

        //bench
        for (int i = 0; i < BenchNum; i++)
        {
            // Creates BenchNum hidden bench widgets on each side at benchScale, coloured like
            // their side. SetInitFormations, UpdateEnemyFinalForm and ResetBench fill them later,
            // and RepositionBench stacks them.
            GameObject item = NGUITools.AddChild(bench1Container, pfGuildFormation);
            item.transform.localScale = benchScale;
            KUIGuildBattleGuildFormaiton form = item.GetComponent<KUIGuildBattleGuildFormaiton>();
            form.SetBgColor(bgBlue);
            form.SetLabelColor(labelBlue);
            item.SetActive(false);

            item = NGUITools.AddChild(bench2Container, pfGuildFormation);
            item.transform.localScale = benchScale;
            form = item.GetComponent<KUIGuildBattleGuildFormaiton>();
            form.SetBgColor(bgRed);
            form.SetLabelColor(labelRed);
            item.SetActive(false);
        }
        RepositionBench(bench1Container);
        RepositionBench(bench2Container);

        titleLabel.text = KConfig.Txt("ui_guildbt_8");
        //fight
        FightButtonClicked();

        // If playback is ahead of the fetched loops, loopCount is pulled back so the next request
        // starts at liveLoop. For example, liveLoop 12 and loopCount 10 give loopCount 11, and
        // RequestBattleInfo then asks from loop 12.
        if (areaId == battle.joinedAreaId && battle.liveLoop > battle.loopCount)
        {
            battle.loopCount = battle.liveLoop - 1;
        }

        bool needRequest = false;
        // A request is always needed for another area. For the joined area it is needed only
        // before the page is opened, during join or execute, while loops remain unfetched, and
        // when nothing is fetched yet or playback is within two loops of the fetched end.
        if (areaId != battle.joinedAreaId || (popEnd == false && (battle.statusType == KGuildBattle.GBStatus.join || battle.statusType == KGuildBattle.GBStatus.execute)
            && !battle.loopGet && (battle.loopCount == 0 || battle.liveLoop >= battle.loopCount - 2)))
            needRequest = true;
        if (needRequest)
        {
            UpdateStatus();
        }
        else
        {
            UpdateStatus(false);
            // Without a request, cached data is redrawn. If the round has finished or there is no
            // opponent, the final formations and result banners are shown without a popup, and a
            // round that is not the last one waits for the next round.
            if (battle.statusType != KGuildBattle.GBStatus.schedule && battle.joinedAreaId == areaId)
            {
                if (battle.liveRoundFinished || battle.liveGuildId2 == 0)
                {
                    if (battle.liveFormRawData != null)
                    {
                        setFInalFormDone = false;
                        SetFinalStatus();
                        PopBattleResult(false);
                        if (!battleFinished)
                        {
                            waitingNextRound = true;
                        }
                    }
                }
            }
        }
    }

    bool needEnterBattle = false;

    //temp var
    bool replayWin = true;

    /// <summary>
    /// Field widgets that a bench formation will replace after the current loop. UpdateLines fills
    /// this list on the "start" draw, PlayEndAni and BenchAni read it, and UpdateAllLines clears
    /// it.
    /// </summary>
    List<KUIGuildBattleGuildFormaiton> benchFormExchange = new List<KUIGuildBattleGuildFormaiton>(BenchNum * 3);
    /// <summary>
    /// Formation ids that come off each side's bench next loop, in line order. BenchAni uses them
    /// as the targets of its fly-in animations.
    /// </summary>
    List<int> bench1Up = new List<int>(3), bench2Up = new List<int>(3);

    /// <summary>
    /// Bench layout: slot 0 sits at y=28 and slot 1 one offset lower at y=-29. BenchAni spawns new
    /// entries at y=-86 (two offsets) or y=-143 (three offsets) and slides them up.
    /// </summary>
    Vector3 benchMember1Pos = new Vector3(0, 28);
    int benchPosOffsetY = 57;
    Vector3 benchScale = new Vector3(0.45f, 0.45f, 1f);
    Color bgBlue = new UnityEngine.Color(106 / 255.0f, 137 / 255.0f, 186 / 255.0f);
    Color bgRed = new UnityEngine.Color(185 / 255.0f, 77 / 255.0f, 77 / 255.0f);

    Vector3 hidePos = new Vector3(99999f, 99999f);
    Color labelBlue = new UnityEngine.Color(65 / 255.0f, 156 / 255.0f, 209 / 255.0f);
    Color labelRed = new UnityEngine.Color(236 / 255.0f, 87 / 255.0f, 88 / 255.0f);

    /// <summary>
    /// Guards SetFinalStatus so it rebuilds only once. Callers set this to false before calling it
    /// whenever the final view must be redrawn.
    /// </summary>
    bool setFInalFormDone = false;
    /// <summary>
    /// Restores the view from cached data. With live data it redraws the current loop; otherwise it
    /// draws the final state. It then places the result banners without a popup and enters the wait
    /// for the next round unless the battle is finished.
    /// </summary>
    void SetInitStatus()
    {
        if (battle.liveData != null)
        {
            UpdateAllLines();
        }
        else
        {
            setFInalFormDone = false;
            SetFinalStatus();
        }
        
        PopBattleResult(false);

        if (!battleFinished)
        {
            setFInalFormDone = false;
            waitingNextRound = true;
        }

        // When FinalLiveStatus reports 2 for this area and the live round is the final match
        // round, the joined area switches to the history tab.
        if (battle.FinalLiveStatus(areaId) == 2 && battle.liveRound == battle.liveFinalMatchRoundId)
        {
            if (areaId == battle.joinedAreaId)
                HistoryButtonClicked();
        }
    }

    /// <summary>
    /// Draws the end state of a round from liveFinalInfo. Without a fightInfo array it falls back
    /// to guild1's starting lineup and guild2's current lineup, and names guild2 only if guildInfo
    /// knows it.
    /// </summary>
    void SetFinalStatus()
    {
        if (setFInalFormDone)
            return;
        setFInalFormDone = true;
        if (!KPersist.ContainsKey(battle.liveFinalInfo, "fightInfo") || battle.liveFinalInfo["fightInfo"] == null || !battle.liveFinalInfo["fightInfo"].IsArray)
        {
            SetInitFormations();
            UpdateEnemyFinalForm();
            if (battle.liveGuildId2 != 0 && battle.liveGuildInfo != null && KPersist.ContainsKey(battle.liveGuildInfo, battle.liveGuildId2.ToString()))
            {
                guild2NameLabel.text = battle.liveGuildInfo[battle.liveGuildId2.ToString()]["name"].ToString();
                guild2Icon.gameObject.SetActive(true);
                guild2Icon.spriteName = "guildIcon_" + battle.liveGuildInfo[battle.liveGuildId2.ToString()]["avatar"].ToString();
            }
            else
            {
                guild2NameLabel.text = string.Empty;
                guild2Icon.gameObject.SetActive(false);
            }
            return;
        }
        HideWinLoseLabel();
        JsonData finalData = battle.liveFinalInfo;
        // Reads each line's winner from lineWinInfo keys "1" to "3": 1 if the winner is guild1, -1
        // otherwise.
        lineWinStatus[0] = finalData["lineWinInfo"]["1"].AsInt() == battle.liveGuildId1 ? 1 : -1;
        lineWinStatus[1] = finalData["lineWinInfo"]["2"].AsInt() == battle.liveGuildId1 ? 1 : -1;
        lineWinStatus[2] = finalData["lineWinInfo"]["3"].AsInt() == battle.liveGuildId1 ? 1 : -1;

        // Bench indexes start at 0 (empty). formationSeqInfo maps a guild id to a formation id,
        // and that formation's seqId minus 1 becomes the bench start. For example, formation 57
        // with seqId 5 gives benchSeqIndex1 = 4, so the bench shows raw entries 4 and 5.
        benchSeqIndex1 = benchSeqIndex2 = 0;
        JsonData formationSeqInfo = null;
        if (finalData["formationSeqInfo"] != null && finalData["formationSeqInfo"].IsObject && finalData["formationSeqInfo"].ContainsKey(battle.liveGuildId1.ToString()))
            formationSeqInfo = finalData["formationSeqInfo"][battle.liveGuildId1.ToString()];
        int benchIndex1 = formationSeqInfo != null ? formationSeqInfo.AsInt() : 0;
        if (benchIndex1 != 0)
            benchSeqIndex1 = battle.liveFormData[benchIndex1]["seqId"].AsInt() - 1;
        if (battle.liveGuildId2 != 0)
        {
            int benchIndex2 = finalData["formationSeqInfo"] != null && finalData["formationSeqInfo"].IsObject && finalData["formationSeqInfo"].ContainsKey(battle.liveGuildId2.ToString())
                ? finalData["formationSeqInfo"][battle.liveGuildId2.ToString()].AsInt() : 0;
            if (benchIndex2 != 0)
                benchSeqIndex2 = battle.liveFormData[benchIndex2]["seqId"].AsInt() - 1;
        }
        ResetBench();

        int count;
        // The loop counter doubles as the 0-based line index, so fightInfo entry k fills
        // formations 2k and 2k+1. Lines without an entry are cleared by the loop that follows.
        for (count = 0; finalData.ContainsKey("fightInfo") && finalData["fightInfo"] != null && finalData["fightInfo"].IsArray && count < finalData["fightInfo"].Count; count++)
        {
            JsonData data = finalData["fightInfo"][count];
            // If guild1 appears as guildId2, the guild, player and formation ids are swapped so
            // that side 1 is guild1. The swap is written back into the shared liveFinalInfo, so
            // later readers such as UpdateLines see the normalized order.
            if (data["guildId2"].AsInt() == battle.liveGuildId1)
            {
                data["guildId2"] = data["guildId1"].AsInt();
                data["guildId1"] = battle.liveGuildId1;
                int temp = data["playerId1"].AsInt();
                data["playerId1"] = data["playerId2"].AsInt();
                data["playerId2"] = temp;
                temp = data["formationId1"].AsInt();
                data["formationId1"] = data["formationId2"].AsInt();
                data["formationId2"] = temp;
            }
            // The third SetStatus argument marks the result: the line's winner gets 1 and the
            // loser gets 2. When guild1 lost, the right widget gets 1 and the left gets 2.
            if (lineWinStatus[count] == 1)
            {
                UpdateFormationWithData(formations[2 * count], battle.liveFormData[data["formationId1"].AsInt()], battle.livePlayerData[battle.liveFormData[data["formationId1"].AsInt()]["playerId"].ToString()], false);
                formations[2 * count].SetStatus(1, data["info"]["heroInfo"]["end"], 1);
                UpdateFormationWithData(formations[2 * count + 1], battle.liveFormData[data["formationId2"].AsInt()], battle.livePlayerData[battle.liveFormData[data["formationId2"].AsInt()]["playerId"].ToString()], false);
                formations[2 * count + 1].SetStatus(1, data["info"]["heroInfo"]["end"], 2);
                // Any fight or end clip still playing is stopped and the base scale of 0.85 is
                // restored. Otherwise an interrupted clip could leave the widget scaled or offset.
                formations[2 * count].GetComponent<Animation>().Stop();
                formations[2 * count].transform.localScale = new Vector3(0.85f, 0.85f);
                formations[2 * count + 1].GetComponent<Animation>().Stop();
                formations[2 * count + 1].transform.localScale = new Vector3(0.85f, 0.85f);
            }
            else
            {
                UpdateFormationWithData(formations[2 * count], battle.liveFormData[data["formationId1"].AsInt()], battle.livePlayerData[battle.liveFormData[data["formationId1"].AsInt()]["playerId"].ToString()], false);
                UpdateFormationWithData(formations[2 * count + 1], battle.liveFormData[data["formationId2"].AsInt()], battle.livePlayerData[battle.liveFormData[data["formationId2"].AsInt()]["playerId"].ToString()], false);
                formations[2 * count + 1].SetStatus(1, data["info"]["heroInfo"]["end"], 1);
                formations[2 * count].SetStatus(1, data["info"]["heroInfo"]["end"], 2);
                formations[2 * count].GetComponent<Animation>().Stop();
                formations[2 * count].transform.localScale = new Vector3(0.85f, 0.85f);
                formations[2 * count + 1].GetComponent<Animation>().Stop();
                formations[2 * count + 1].transform.localScale = new Vector3(0.85f, 0.85f);
            }
        }
        for (; count < 3; count++)
        {
            UpdateFormationWithData(formations[2 * count], null, null, false);
            UpdateFormationWithData(formations[2 * count + 1], null, null, false);
            formations[2 * count].GetComponent<Animation>().Stop();
            formations[2 * count].transform.localScale = new Vector3(0.85f, 0.85f);
            formations[2 * count + 1].GetComponent<Animation>().Stop();
            formations[2 * count + 1].transform.localScale = new Vector3(0.85f, 0.85f);
        }
    }

    /// <summary>
    /// Moves the page from its parked position to the origin. popEnd is set before base.Init so
    /// that UpdateStatus no longer tries to open the page a second time.
    /// </summary>
    public override void Init()
    {
        transform.localPosition = Vector3.zero;
        popEnd = true;
        base.Init();
    }

    /// <summary>
    /// Asks for loops starting at 1 when nothing is fetched, otherwise at loopCount+1. The count is
    /// at least 300. A flag of 1 is sent when formation data is missing. The area id is passed for
    /// another area or the final round, otherwise -1. For example, loopCount 7 asks from loop 8
    /// with count max(300, liveLoop-7).
    /// </summary>
    void RequestBattleInfo()
    {
        // Stays set until RequestDone clears it. Update skips prefetching and the schedule
        // countdown while it is set.
        isRequesting = true;
        StartCoroutine(battle.RequireListBattleInfo((battle.loopCount == 0) ? 1 : (battle.loopCount + 1), Math.Max(BattleLiveReqDuration, battle.liveLoop - battle.loopCount), 
            (battle.liveFormData == null) ? 1 : 0, battle.liveRound,
            (battle.joinedAreaId != areaId || battle.liveRound == battle.liveFinalMatchRoundId) ? areaId : -1, RequestDone));
    }

    //res
    void RequestDone(JsonData data)
    {
        skipClicked = false;
        // A null reply means the request failed. A page that was never opened destroys itself; an
        // open page keeps its current state.
        if (data == null)
        {
            if (!popEnd)
                Destroy(gameObject);
            return;
        }

        if (data.ContainsKey("guildInfo"))
        {
            battle.liveGuildInfo = data["guildInfo"];
        }
        // Counts the loops already held before AddLiveData, so the number of newly added loops can
        // be computed afterwards.
        int liveDataCount;
        if (battle.liveData != null)
            liveDataCount = battle.liveData.Count;
        else
            liveDataCount = 0;
        battle.AddLiveData(data["battleInfo"]);
        // Without live data, guild1's id is taken from the keys of guildInfo. If there are several
        // keys, the last one enumerated wins.
        if (battle.liveData == null && battle.liveGuildInfo != null && battle.liveGuildInfo.IsObject)
        {
            IOrderedDictionary guildDict = battle.liveGuildInfo;
            foreach(DictionaryEntry entry in guildDict)
            {
                battle.liveGuildId1 = int.Parse(entry.Key.ToString());
            }
        }
        if (data.ContainsKey("formationInfo"))
        {
            battle.SetLiveForm(data["formationInfo"]);
        }
        if (data.ContainsKey("playerInfo"))
        {
            battle.livePlayerData = data["playerInfo"];
        }
        if (data.ContainsKey("finalInfo"))
        {
            battle.liveFinalInfo = data["finalInfo"];
        }
        // The final match round id is stored in different fields for the joined area and for other
        // areas.
        if (data.ContainsKey("finalMatchRoundId"))
        {
            if (areaId == battle.joinedAreaId)
                battle.liveFinalMatchRoundId = data["finalMatchRoundId"].AsInt();
            else
                battle.liveOtherFinalMatchId = data["finalMatchRoundId"].AsInt();
        }
        if (data.ContainsKey("winnerGuildId"))
        {
            battle.liveWinnerGuildId = data["winnerGuildId"].AsInt();
        }
        // Reward info is cleared when the reply omits it, so the reward buttons follow only the
        // latest data.
        if (data.ContainsKey("rewardInfo"))
        {
            battle.rewardInfo = data["rewardInfo"];
        }
        else
        {
            battle.rewardInfo = null;
        }
        // Example: 10 loops were held and 13 are held now. addLoop is 3, loopCount grows by 3, and
        // because 3 < fetchCount loopGet is set to show that the end has been reached.
        int addLoop;
        if (battle.liveData != null)
            addLoop = battle.liveData.Count - liveDataCount;
        else
            addLoop = 0;
        battle.loopCount += addLoop;
        if (addLoop < fetchCount)
            battle.loopGet = true;
        // Decides whether the page may open itself once the data has arrived. In the joined area,
        // before the final round, it may open only when the next round it could play (the final
        // round after a loss, otherwise liveRound+1) cannot start yet.
        if (battle.liveData == null || battle.liveFormRawData.Count < 2 ||  (battle.liveRoundFinished && battle.joinedAreaId == areaId))
        {
            bool battleEnd = false;
            if (battle.joinedAreaId == areaId)
            {
                if (battle.liveWinnerGuildId != battle.liveGuildId1)
                {
                    if (battle.CanStartRound(battle.liveFinalMatchRoundId))
                        battleEnd = true;
                }
                else
                {
                    if (battle.CanStartRound(battle.liveRound + 1))
                        battleEnd = true;
                }
            }
            if (battle.joinedAreaId != areaId || battle.liveRound == battle.liveFinalMatchRoundId || !battleEnd)
                canPopup = true;
        }
        UpdateStatus(false);
        bool roundFinish = battle.liveRoundFinished;
        // With no live data or a finished round, the final view is drawn. Waiting for the next
        // round applies only to the joined area before the final round. The bench indexes reset to
        // 4 before SetFinalStatus, which may overwrite them. A popup appears only when there is no
        // live data at all.
        if (battle.liveData == null || roundFinish)
        {
            setFInalFormDone = false;
            waitingNextRound = battle.joinedAreaId == areaId && battle.liveRound != battle.liveFinalMatchRoundId;
            battle.SavePlayerLive(true);
            benchSeqIndex1 = benchSeqIndex2 = 4;
            SetFinalStatus();
            PopBattleResult(!roundFinish);
        }
        else if (!canPopup)
        {
            CheckGoBattle();
        }
        isRequesting = false;
    }

    /// <summary>
    /// Asks the battle for the next fight process. The callback starts the replay and destroys this
    /// page, so nothing here may run after it.
    /// </summary>
    void CheckGoBattle()
    {
        StartCoroutine(battle.GetNextBattleProcess(this, delegate(JsonData obj, bool arg2, bool arg3)
        {
            KGuildBattle.PlayReplay(obj, arg2, arg3);
            Destroy(gameObject);
        }, false));
    }

    /// <summary>
    /// Hides the win label, the lose label, the sibling effect object at child index 1 under each
    /// label's parent, and the streak group, by moving them to hidePos rather than deactivating
    /// them.
    /// </summary>
    void HideWinLoseLabel()
    {
        winLabel.transform.parent.localPosition = hidePos;
        winLabel.transform.parent.GetChild(1).localPosition = hidePos;
        loseLabel.transform.parent.localPosition = hidePos;
        loseLabel.transform.parent.GetChild(1).localPosition = hidePos;
        winStreak.transform.parent.localPosition = hidePos;
    }

    //status //////////////////////////////////
    void SetInitFormations()
    {
        HideWinLoseLabel();

        // The own-guild marker shows when guild1 is the viewer's guild, and in schedule state it
        // is forced on.
        if (battle.liveGuildId1 != 0)
            myGuildSp.gameObject.SetActive(battle.liveGuildId1 == KPlayer.Instance().guild.id);

        if (battle.statusType == KGuildBattle.GBStatus.schedule)
            myGuildSp.gameObject.SetActive(true);
        guild1NameLabel.text = areaId == battle.joinedAreaId ? KPlayer.Instance().guild.name : battle.liveGuildInfo[battle.liveGuildId1.ToString()]["name"].ToString();
        guild1Icon.spriteName = "guildIcon_" + KPlayer.Instance().guild.avatar;
        guild1Icon.gameObject.SetActive(true);

        guild2NameLabel.text = string.Empty;
        guild2Icon.gameObject.SetActive(false);

        JsonData formDataArray = battle.statusType == KGuildBattle.GBStatus.schedule ? battle.guildFormations["formationInfo"] : (battle.liveFormRawData.ContainsKey(battle.liveGuildId1.ToString()) ? battle.liveFormRawData[battle.liveGuildId1.ToString()] : null);
        JsonData playerDataArray = battle.statusType == KGuildBattle.GBStatus.schedule ? battle.guildFormations["playerInfo"] : battle.livePlayerData;
        if (formDataArray != null && formDataArray.IsArray && formDataArray.Count > 0)
        {
            for (int i = 0; i < 3; i++)
            {
                if (formDataArray.Count > i)
                {
                    UpdateFormationWithData(formations[2 * i], formDataArray[i], playerDataArray[formDataArray[i]["playerId"].ToString()], false);
                    formations[2 * i].SetStatus(2);
                }
                else
                    UpdateFormationWithData(formations[2 * i], null, null, false);
            }

            // Bench entries are raw indexes 3 and 4, right after the three field entries. Slots
            // with no entry are hidden. The rank label is shown only for filled slots.
            for (int i = 3; i < 3 + BenchNum; i++)
            {
                KUIGuildBattleGuildFormaiton form = bench1Container.transform.GetChild(i - 3).GetComponent<KUIGuildBattleGuildFormaiton>();
                if (formDataArray.Count > i)
                    UpdateFormationWithData(form, formDataArray[i], playerDataArray[formDataArray[i]["playerId"].ToString()], true);
                else
                    UpdateFormationWithData(form, null, null, false);
                form.SetStatus(0);
            }
        }
        else
        {
            UpdateFormationWithData(formations[0], null, null, false);
            UpdateFormationWithData(formations[2], null, null, false);
            UpdateFormationWithData(formations[4], null, null, false);
            for (int i = 3; i < 3 + BenchNum; i++)
            {
                UpdateFormationWithData(bench1Container.transform.GetChild(i - 3).GetComponent<KUIGuildBattleGuildFormaiton>(), null, null, false);
            }
        }
        UpdateFormationWithData(formations[1], null, null, false);
        UpdateFormationWithData(formations[3], null, null, false);
        UpdateFormationWithData(formations[5], null, null, false);
    }

    /// <summary>
    /// Clears every field and bench widget and both guild headers.
    /// </summary>
    void SetEmptyFormationAndBench()
    {
        HideWinLoseLabel();

        guild1NameLabel.text = guild2NameLabel.text = string.Empty;
        myGuildSp.gameObject.SetActive(false);
        guild1Icon.gameObject.SetActive(false);
        guild2Icon.gameObject.SetActive(false);

        for (int i = 0; i < 6; i++)
        {
            UpdateFormationWithData(formations[i], null, null, false);
        }
        for (int i = 0; i < BenchNum; i++)
        {
            KUIGuildBattleGuildFormaiton form = bench1Container.transform.GetChild(i).GetComponent<KUIGuildBattleGuildFormaiton>();
            UpdateFormationWithData(form, null, null, false);

            form = bench2Container.transform.GetChild(i).GetComponent<KUIGuildBattleGuildFormaiton>();
            UpdateFormationWithData(form, null, null, false);
        }
    }

    /// <summary>
    /// Mirrors SetInitFormations for guild2: it fills the odd field widgets and bench 2. It returns
    /// without changes when there is no raw formation data or no opponent.
    /// </summary>
    void UpdateEnemyFinalForm()
    {
        if (battle.liveFormRawData == null || battle.liveGuildId2 == 0)
            return;
        JsonData formDataArray = battle.liveFormRawData.ContainsKey(battle.liveGuildId2.ToString()) ? battle.liveFormRawData[battle.liveGuildId2.ToString()] : null;
        JsonData playerDataArray = battle.livePlayerData;
        if (formDataArray != null && formDataArray.IsArray && formDataArray.Count > 0)
        {
            for (int i = 0; i < 3; i++)
            {
                if (formDataArray.Count > i)
                {
                    UpdateFormationWithData(formations[2 * i + 1], formDataArray[i], playerDataArray[formDataArray[i]["playerId"].ToString()], false);
                    formations[2 * i + 1].SetStatus(2);
                }
                else
                    UpdateFormationWithData(formations[2 * i + 1], null, null, false);
            }
            for (int i = 3; i < 3 + BenchNum; i++)
            {
                KUIGuildBattleGuildFormaiton form = bench2Container.transform.GetChild(i - 3).GetComponent<KUIGuildBattleGuildFormaiton>();
                if (formDataArray.Count > i)
                    UpdateFormationWithData(form, formDataArray[i], playerDataArray[formDataArray[i]["playerId"].ToString()], true);
                else
                    UpdateFormationWithData(form, null, null,false);
                form.SetStatus(0);
            }
        }
        else
        {
            UpdateFormationWithData(formations[1], null, null, false);
            UpdateFormationWithData(formations[3], null, null, false);
            UpdateFormationWithData(formations[5], null, null, false);
            for (int i = 3; i < 3 + BenchNum; i++)
            {
                KUIGuildBattleGuildFormaiton form = bench2Container.transform.GetChild(i - 3).GetComponent<KUIGuildBattleGuildFormaiton>();
                UpdateFormationWithData(form, null, null, false);
            }
        }
    }

    /// <summary>
    /// Stacks bench widgets for one or two children: slot 0 at y=28 and slot 1 at y=-29. Any other
    /// child count leaves the positions alone.
    /// </summary>
    void RepositionBench(GameObject parent)
    {
        switch (parent.transform.childCount)
        {
            case 1:
                parent.transform.GetChild(0).localPosition = benchMember1Pos;
                break;
            case 2:
                parent.transform.GetChild(0).localPosition = benchMember1Pos;
                parent.transform.GetChild(1).localPosition = new Vector3(benchMember1Pos.x, benchMember1Pos.y - benchPosOffsetY);
                break;
        }
    }

    /// <summary>
    /// With needRequest set, it asks the server only for another area or when the live round can
    /// start. Without it, it refreshes labels, tabs and buttons from the current status.
    /// </summary>
    void UpdateStatus (bool needRequest = true)
    {
        if (needRequest)
        {
            if (battle.joinedAreaId != areaId || battle.CanStartRound(battle.liveRound))
            {
                RequestBattleInfo();
            }
        }
        else
        {
            viewAllButton.gameObject.SetActive(battle.liveGuildId1 == KPlayer.Instance().guild.id);
            if (battle.statusType == KGuildBattle.GBStatus.schedule)
            {
                DateTime statusBegin = battle.NextStatusBeginDateTime;
                // The weekday text key is 56 plus DayOfWeek, where Sunday is 0, so a Wednesday
                // start uses the key ending in 59.
                oppTipLabel.text = string.Format(KConfig.Txt("ui_guildbt_38"), KConfig.Txt("ui_guildbt_" + (56 + (int)statusBegin.DayOfWeek)), statusBegin.Hour, statusBegin.Minute);
                fightTipLabel.text = string.Format(KConfig.Txt("ui_guildbt_66"), 1);
                roundLabel.text = string.Empty;
                rankTab.gameObject.SetActive(false);
                historyTab.gameObject.SetActive(false);
                skipButton.gameObject.SetActive(false);
                winSp.gameObject.SetActive(false);
                loseSp.gameObject.SetActive(false);
                fightRewardButton.gameObject.SetActive(false);
                setFInalFormDone = false;
                SetInitFormations();
            }
            else if (battle.statusType == KGuildBattle.GBStatus.join || battle.statusType == KGuildBattle.GBStatus.execute)
            {
                timeLabel.gameObject.SetActive(false);
                 UpdateFightContainer();
                winSp.gameObject.SetActive(false);
                loseSp.gameObject.SetActive(false);

                // Only the joined area shows the fight reward button. A RewardStatus of 1 selects
                // UI_Icon05, 2 or more selects UI_Icon04, and anything lower hides the button.
                int rstatus = battle.RewardStatus();
                if (areaId == battle.joinedAreaId)
                {
                    if (rstatus >= 1)
                    {
                        if (rstatus == 1)
                        {
                            fightRewardButton.normalSprite = fightRewardButton.hoverSprite = fightRewardButton.disabledSprite = fightRewardButton.pressedSprite = "UI_Icon05";
                        }
                        else
                        {
                            fightRewardButton.normalSprite = fightRewardButton.hoverSprite = fightRewardButton.disabledSprite = fightRewardButton.pressedSprite = "UI_Icon04";
                        }
                    }
                    else
                        fightRewardButton.gameObject.SetActive(false);
                }
                else
                    fightRewardButton.gameObject.SetActive(false);

                if (battle.joinedAreaId == 0 || battle.joinedAreaId != areaId)
                {
                    historyTab.gameObject.SetActive(false);
                    rankTab.gameObject.SetActive(false);
                    roundLabel.text = KConfig.Txt("ui_guildbt_109");
                }
                else
                {
                    historyTab.gameObject.SetActive(true);
                    rankTab.gameObject.SetActive(true);
                    roundLabel.text = battle.liveRound == battle.liveFinalMatchRoundId ? KConfig.Txt("ui_guildbt_109") : string.Format(KConfig.Txt("ui_guildbt_108"), battle.liveRound);
                }
            }

            // Before the page is opened, one Update pass sets the tip labels, and then the page
            // opens itself if canPopup allows it.
            if (!popEnd)
            {
                Update();
                if (canPopup)
                {
                    Open();
                }
            }
        }
    }

    /// <summary>
    /// Alpha is reset to 1 first because fade tweens can leave a widget transparent. Null formation
    /// data hides the widget.
    /// </summary>
    void UpdateFormationWithData(KUIGuildBattleGuildFormaiton form, JsonData formData, JsonData playerData, bool showRank)
    {
        form.GetComponent<UIWidget>().alpha = 1;
        if (formData != null)
        {
            form.gameObject.SetActive(true);
            form.InitInLive(formData, playerData, showRank);
        }
        else
            form.gameObject.SetActive(false);
    }

    /// <summary>
    /// Same as the four-argument overload, except that showForm=true keeps the widget visible with
    /// its previous content when the data is null. UpdateLines uses this for the empty side of a
    /// winType entry.
    /// </summary>
    void UpdateFormationWithData(KUIGuildBattleGuildFormaiton form, JsonData formData, JsonData playerData, bool showRank, bool showForm)
    {
        form.GetComponent<UIWidget>().alpha = 1;
        if (formData != null)
        {
            form.gameObject.SetActive(true);
            form.InitInLive(formData, playerData, showRank);
        }
        else
        {
            if (!showForm)
                form.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Fills both guild headers from liveGuildInfo. The right header is cleared when there is no
    /// opponent.
    /// </summary>
    void UpdateFightContainer()
    {
        skipButton.gameObject.SetActive(true);

        oppTipLabel.text = string.Empty;

        if (battle.liveGuildId1 != 0)
        {
            guild1NameLabel.text = battle.liveGuildInfo[battle.liveGuildId1.ToString()]["name"].ToString();
            myGuildSp.gameObject.SetActive(battle.liveGuildId1 == KPlayer.Instance().guild.id);
            guild1Icon.spriteName = "guildIcon_" + battle.liveGuildInfo[battle.liveGuildId1.ToString()]["avatar"].ToString();
            guild1Icon.gameObject.SetActive(true);
        }
        if (battle.liveGuildId2 != 0)
        {
            guild2NameLabel.text = battle.liveGuildInfo[battle.liveGuildId2.ToString()]["name"].ToString();
            guild2Icon.gameObject.SetActive(true);
            guild2Icon.spriteName = "guildIcon_" + battle.liveGuildInfo[battle.liveGuildId2.ToString()]["avatar"].ToString();
        }
        else
        {
            guild2NameLabel.text = string.Empty;
            guild2Icon.gameObject.SetActive(false);
        }

        // This schedule branch does not recurse, because UpdateStatus(false) does not call this
        // method when in schedule state.
        if (battle.statusType == KGuildBattle.GBStatus.schedule)
        {
            UpdateStatus(false);
            return;
        }
    }

    /// <summary>
    /// Plays the end-of-fight effect for line index (1..3), based on which of its two widgets are
    /// in benchFormExchange. If neither is being replaced, nothing plays.
    /// </summary>
    void PlayEndAni(int index)
    {
        KUIGuildBattleGuildFormaiton winForm=null, loseForm = null;
        bool form1Exchange = benchFormExchange.Contains(formations[index * 2 - 2]);
        bool form2Exchange = benchFormExchange.Contains(formations[index * 2 - 1]);

        // If both sides are being replaced, the left side counts as the winner when its streak is
        // above 0. The streak label goes to the winner's row and the lose label to the loser's.
        // Both streaks then reset to 0.
        if (form1Exchange && form2Exchange)
        {
            if (formations[index * 2 - 2].streak > 0)
            {
                winForm = formations[index * 2 - 2];
                loseForm = formations[index * 2 - 1];
            }
            else
            {
                loseForm = formations[index * 2 - 2];
                winForm = formations[index * 2 - 1];
            }
            Animation anim = winForm.GetComponent<Animation>();
            Animation loseAnim = loseForm.GetComponent<Animation>();
            anim.Rewind();
            anim.Play("UI_GuildPVP02");
            loseAnim.Rewind();
            loseAnim.Play("UI_GuildPVP02");
            winForm.ResetDepth();
            loseForm.ResetDepth();

            winStreak.transform.localPosition = new Vector3(0, winForm.transform.localPosition.y, 0f);
            loseLabel.transform.localPosition = new Vector3(0, loseForm.transform.localPosition.y, 0f);
            loseLabel.transform.parent.GetChild(1).localPosition = loseLabel.transform.localPosition;
            // UI_GuildPVP05 plays for a widget on the right half (x > 0) and UI_GuildPVP04 for one
            // on the left.
            winStreak.transform.parent.GetComponent<Animation>().Play(winForm.transform.localPosition.x > 0 ? "UI_GuildPVP05" : "UI_GuildPVP04");
            loseLabel.transform.parent.GetComponent<Animation>().Play(loseForm.transform.localPosition.x > 0 ? "UI_GuildPVP05" : "UI_GuildPVP04");

            loseLabel.transform.parent.GetChild(1).GetComponent<Animation>().Play("UI_GuildPVPEffect");

            loseForm.streak = 0;
            winForm.streak = 0;
        }

        else if (form1Exchange || form2Exchange)
        {
            winForm = formations[index * 2 - (form1Exchange ? 1 : 2)];
            loseForm = formations[index * 2 - (form1Exchange ? 2 : 1)];

            Animation anim = winForm.GetComponent<Animation>();
            Animation loseAnim = loseForm.GetComponent<Animation>();
            anim.Rewind();
            anim.Play("UI_GuildPVP02");
            loseAnim.Rewind();
            loseAnim.Play("UI_GuildPVP02");
            winForm.ResetDepth();
            loseForm.ResetDepth();

            winLabel.transform.localPosition = new Vector3(0, winForm.transform.localPosition.y, 0f);
            winLabel.transform.parent.GetChild(1).localPosition = winLabel.transform.localPosition;
            loseLabel.transform.localPosition = new Vector3(0, loseForm.transform.localPosition.y, 0f);
            loseLabel.transform.parent.GetChild(1).localPosition = loseLabel.transform.localPosition;
            winLabel.transform.parent.GetComponent<Animation>().Play(winForm.transform.localPosition.x > 0 ? "UI_GuildPVP05" : "UI_GuildPVP04");
            loseLabel.transform.parent.GetComponent<Animation>().Play(loseForm.transform.localPosition.x > 0 ? "UI_GuildPVP05" : "UI_GuildPVP04");

            loseLabel.transform.parent.GetChild(1).GetComponent<Animation>().Play("UI_GuildPVPEffect");
            winLabel.transform.parent.GetChild(1).GetComponent<Animation>().Play("UI_GuildPVPEffect");

            loseForm.streak = 0;
        }
    }

    /// <summary>
    /// The first call adds a TweenAlpha from 1 to 0 over 0.1 s. Later calls re-enable the existing
    /// tween and replay it from the start.
    /// </summary>
    void AddFadeOut(GameObject form)
    {
        TweenAlpha ta = form.GetComponent<TweenAlpha>();
        if (ta == null)
        {
            ta = form.AddComponent<TweenAlpha>();
            ta.from = 1;
            ta.to = 0;
            ta.duration = 0.1f;
            ta.style = UITweener.Style.Once;
        }
        else
        {
            ta.enabled = true;
            ta.ResetToBeginning();
            ta.Play();
        }
    }

    /// <summary>
    /// Handles second t of the loop timeline, where totalTime is 3 per unfinished line plus 1. The
    /// playingLoop key makes each second fire once. Update passes only t = 2, 3, 5, 6, 8 or 9.
    /// </summary>
    void TimeToPlayAnimation(int t, int totalTime)
    {
        int realLoop = battle.liveLoop + t * 10000;
        if (realLoop == playingLoop)
        {
            return;
        }
        playingLoop = realLoop;

        int firstUnfinishLine = -1;
        int lastUnfinishLine = -1;
        for (int i = 0; i < 3; i++)
        {
            if (lineWinStatus[i] == 0)
            {
                if (firstUnfinishLine == -1)
                    firstUnfinishLine = i + 1;
                lastUnfinishLine = i + 1;
            }
        }
        int index = 0;
        if (t <= 3)
            index = firstUnfinishLine;
        else if (t <= 6)
            index = totalTime == 7 ? lastUnfinishLine : 2;
        else if (t <= 9)
            index = 3;

        // At a multiple of 3 the current line's slot ends. The next unfinished line's fight effect
        // starts, but only when more than one line remains.
        if (t % 3 == 0)
        {
            if (totalTime > 4)
            {
                if (t == 3)   // 1's start
                {
                    if (lineWinStatus[1] == 0) PlayFightAni(2);
                    else if (lineWinStatus[2] == 0) PlayFightAni(3);
                }
                else if (t == 6 && lineWinStatus[2] == 0 && totalTime != 7)    // 2's start
                {
                    PlayFightAni(3);
                }
            }

            // After the last unfinished line, the loop is over: both benches animate, nowLoopStart
            // is cleared, and the clock resets after 1 s so that second 0 of the next loop can
            // run.
            if (index == lastUnfinishLine)
            {
                nowLoopStart = false;
                BenchAni(bench1Up, 1);
                BenchAni(bench2Up, 2);
                Invoke("ResetBeginTime", 1f);
            }
        }
        else
        {
            // At t%3 == 2 the line is redrawn with its "end" state and the end effect plays.
            UpdateLines(index, "end");
            PlayEndAni(index);
        }
    }

    /// <summary>
    /// Called through Invoke one second after a loop ends. Resetting the clock makes Update's next
    /// intTime 0, which advances the loop.
    /// </summary>
    void ResetBeginTime()
    {
        playNowTime = 0;
    }

    /// <summary>
    /// When this is false after a data load, RequestDone jumps straight into CheckGoBattle instead
    /// of letting the page open itself.
    /// </summary>
    bool canPopup = false; // playEnd acceptable
    void CheckCanPlayNextRound()
    {
        if (battle.CheckCanPlayNextRound())
        {
            NextRoundReady();
        }
    }

    /// <summary>
    /// Set once a round has ended and the next one is awaited. While it is set, Update shows the
    /// waiting tips and checks each frame whether the next round can be played.
    /// </summary>
    bool waitingNextRound = false;

    bool canSkip = false;
    bool isShowingResult = false;
    /// <summary>
    /// During join or execute, this drives playback; during schedule, it shows the countdown. The
    /// guard order matters: an inactive fight tab, a shown result, open popups, a finished battle,
    /// an open replay prompt or a pending skip request all freeze the clock.
    /// </summary>
    void Update()
    {
        if (battle.statusType == KGuildBattle.GBStatus.join || battle.statusType == KGuildBattle.GBStatus.execute)
        {
            if (!fightContainer.activeSelf || isShowingResult || KUIPopup.popupStack.Count > 0)
                return;
            if (battleFinished)
                return;
            if (popReplay)
                return;
            if (skipClicked && isRequesting)
            {
                playNowTime = 0;
                return;
            }
            if (waitingNextRound)
            {
                // The viewer counts as the winner when there is no live data or guild1 won.
                // Winners see the next round's number; others see the eliminated text.
                bool winner = battle.liveData == null || battle.liveWinnerGuildId == battle.liveGuildId1;
                SetFinalStatus();
                if (winner)
                {
                    fightTipLabel.text = string.Format(KConfig.Txt("ui_guildbt_66"), battle.liveRound + 1);
                    oppTipLabel.text = KConfig.Txt("ui_guildbt_39");
                }
                else
                {
                    fightTipLabel.text = string.Format(KConfig.Txt("ui_guildbt_97"));
                    oppTipLabel.text = string.Empty;
                }

                canSkip = false;
                CheckCanPlayNextRound();
                return;
            }
            if (battle.liveData == null)
                return;
            // Playback has caught up with the fetched loops while more exist, so the clock is held
            // until RequestDone adds loops.
            if (battle.liveLoop > battle.loopCount && !battle.loopGet)
            {
                playNowTime = 0;
                return;
            }
            // Skipping is allowed in the joined area when the next round can start, as long as the
            // live round has not passed the final. In other areas it is allowed when the round
            // after the final can start.
            if (areaId == battle.joinedAreaId)
            {
                bool nextStatus = battle.liveRound <= battle.liveFinalMatchRoundId && battle.CanStartRound(battle.liveRound + 1);
                canSkip = nextStatus;
                fightTipLabel.text = nextStatus ? KConfig.Txt("ui_guildbt_75") : string.Format(KConfig.Txt("ui_guildbt_74"), battle.liveRound);
                oppTipLabel.text = string.Empty;
            }
            else
            {
                canSkip = battle.CanStartRound(battle.liveFinalMatchRoundId + 1);
                fightTipLabel.text = KConfig.Txt("ui_guildbt_75");
                oppTipLabel.text = string.Empty;
            }
            // The loop timeline lasts 3 s per unfinished line plus 1. Three open lines give 10 s
            // (seconds 0-9). When no line is open the value is 1, and the result is shown.
            int lineCount = 0;
            for (int i = 0; i < 3; i++)
            {
                if (lineWinStatus[i] == 0)
                    lineCount+=3;
            }
            lineCount+=1;
            if (lineCount == 1)
            {
                PopBattleResult();
                if (!battleFinished)
                {
                    waitingNextRound = true;
                    setFInalFormDone = false;
                    battle.SavePlayerLive(true);
                    playNowTime = 0;
                }
                return;
            }
            // intTime is taken before deltaTime is added. Once the clock passes lineCount-1
            // nothing further fires until ResetBeginTime sets it back to 0.
            float tempTime = playNowTime % lineCount;
            int intTime = (int)tempTime;

            playNowTime += Time.deltaTime;
            if ((int)playNowTime > lineCount - 1)
            {
                return;
            }

            if (intTime % 3 == 0 || intTime % 3 == 2)
            {
                // Second 0 advances the loop (if the last one ended), redraws every line and runs
                // PlayAnimatonAtForms. The other allowed seconds go to TimeToPlayAnimation.
                if (intTime == 0)
                {
                    AddLoop();
                    UpdateAllLines();
                    PlayAnimatonAtForms(1);
                }
                else
                    TimeToPlayAnimation(intTime, lineCount);
            }
            // Prefetches when playback is within two loops of the fetched end, unless a request is
            // already running or everything has been fetched.
            if (!isRequesting && !battle.loopGet && battle.liveLoop >= battle.loopCount - 2)
            {
                UpdateStatus();
            }
        }
        else if (battle.statusType == KGuildBattle.GBStatus.schedule)
        {
            if (!isRequesting)
            {
                // Counts down to statusEnd and shows 0 rather than a negative value. Once more
                // than one second has passed, it reloads the map and the battle.
                int timer = battle.statusEnd - KUtil.NowServerTimestamp();
                timeLabel.gameObject.SetActive(true);
                timeLabel.text = KConfig.Txt("ui_guildbt_63") + " " + KUtil.CountDownString(Math.Max(timer, 0), true);
                if (timer < -1)
                {
                    UpdateMapAndBattle();
                }
            }
        }
    }

    /// <summary>
    /// Looks for the battle map page in the navigator stack, reloads its index, and then asks for
    /// new battle data. isRequesting is set so that the countdown does not trigger again while the
    /// request runs.
    /// </summary>
    void UpdateMapAndBattle()
    {
        KUIPage[] tempPages = navigator.ToArray();
        for (int i = 0; i < tempPages.Length; i++)
        {
            if (tempPages[i] != null && tempPages[i] is KPageGuildBattleMap)
            {
                KPageGuildBattleMap map = tempPages[i] as KPageGuildBattleMap;
                isRequesting = true;
                StartCoroutine(KPlayer.Instance().guild.RequireBattleIndex(0, delegate(JsonData result, bool isOpen)
                {
                    map.RequireIndexInfoDone(result, isOpen);
                    UpdateStatus();
                }, (tempPages[i] as KPageGuildBattleMap).showingLast));
                break;
            }
        }
    }

    /// <summary>
    /// Resets the timeline and the line results and clears the live data and win streaks, then
    /// requests the next round's data.
    /// </summary>
    void NextRoundReady()
    {
        playingLoop = 0;
        waitingNextRound = false;
        playNowTime = 0;
        battle.SavePlayerLive(false);
        battle.ClearLiveData();
        lineWinStatus = new int[3];
        UpdateStatus();
        foreach (KUIGuildBattleGuildFormaiton form in formations)
        {
            form.streak = 0;
        }
    }

	/// <summary>
	/// Ends playback of the current round at once. Clearing aniList makes bench tweens still in
	/// flight only delete their moving widgets, so they do not draw new formations over the result.
	/// </summary>
	public void SkipClicked()
	{
        if (!canSkip)
        {
            KMainUI.CreateFloatMsg(KConfig.Txt("ui_guildbt_102"));
            return;
        }
        skipClicked = true;
        aniList.Clear();
        PopBattleResult();
        if (!battleFinished)
        {
            waitingNextRound = true;
            setFInalFormDone = false;
        }
        else
        {
            setFInalFormDone = false;
            SetFinalStatus();
        }
	}

    /// <summary>
    /// Shows the result banners and marks the battle finished for another area or the final round.
    /// When the raw formation data has fewer than two guild entries, the final view is forced
    /// first.
    /// </summary>
    void PopBattleResult(bool pop = true)
    {
        if (battle.liveFormRawData != null && battle.liveFormRawData.Count < 2)
        {
            setFInalFormDone = false;
            SetFinalStatus();
        }
        bool winner = battle.liveData == null || battle.liveWinnerGuildId == battle.liveGuildId1;
        playNowTime = 0;
        battleFinished = battle.joinedAreaId != areaId || battle.liveRound == battle.liveFinalMatchRoundId;
        battle.SavePlayerLive(true);
        // The win banner goes on the left (x=-129) when guild1 won and the lose banner on the
        // right (x=336); the lose banner is hidden when there is no opponent. When guild1 lost,
        // the positions are swapped.
        if (winner)
        {
            winSp.gameObject.SetActive(true);
            winSp.transform.localPosition = new Vector3(-129, 158);
            if (battle.liveGuildId2 != 0)
            {
                loseSp.transform.localPosition = new Vector3(336, 158);
                loseSp.gameObject.SetActive(true);
            }
            else
                loseSp.gameObject.SetActive(false);
        }
        else
        {
            winSp.gameObject.SetActive(true);
            loseSp.gameObject.SetActive(true);
            loseSp.transform.localPosition = new Vector3(-129, 158);
            winSp.transform.localPosition = new Vector3(336, 158);
        }
        if (battleFinished)
            skipButton.gameObject.SetActive(false);

        if (!pop)
            return;
        // With pop set, a result popup opens. isShowingResult pauses Update until the popup's
        // callback clears it.
        isShowingResult = true;
        KPopupGuildBattleResult result = NGUITools.AddChild(KMainUI.UIRoot().gameObject, pfBattleResult).GetComponent<KPopupGuildBattleResult>();
        result.InitWithBattle(battle, battle.liveGuildInfo, winner ? battle.liveGuildId1 : battle.liveGuildId2, (battle.joinedAreaId != areaId || battle.liveRound == battle.liveFinalMatchRoundId ? areaId : 0), delegate
        {            
             isShowingResult = false;
        });
        result.Open();
    }

	void PlayAnimatonAtForms(int index)
    {
	}

	/// <summary>
	/// Fills BenchNum bench slots per side, creating missing children at scale 0.6. Slot i shows
	/// raw entry benchSeqIndex + i. An index of 0 becomes 999999, so no entry exists and the slot
	/// is hidden. For example, benchSeqIndex1 = 3 shows entries 3 and 4.
	/// </summary>
	void ResetBench()
	{
		for (int i = 0; i < BenchNum; i++)
		{
			KUIGuildBattleGuildFormaiton form = null;
            if (bench1Container.transform.childCount > i)
            {
                form = bench1Container.transform.GetChild(i).GetComponent<KUIGuildBattleGuildFormaiton>();
            }
            else
            {
                form = NGUITools.AddChild(bench1Container.gameObject, pfGuildFormation).GetComponent<KUIGuildBattleGuildFormaiton>();
                form.transform.localScale = new Vector3(0.6f, 0.6f, 1f);
            }
            int tempSeq = benchSeqIndex1 == 0 ? 999999 : benchSeqIndex1 + i;
            JsonData formData = battle.liveFormRawData.ContainsKey(battle.liveGuildId1.ToString()) ? battle.liveFormRawData[battle.liveGuildId1.ToString()] : null;
			if(formData != null && formData.Count>tempSeq)
			{
                UpdateFormationWithData(form, formData[tempSeq], battle.livePlayerData[formData[tempSeq]["playerId"].ToString()], true);
				form.SetStatus(0);
			}
			else
                UpdateFormationWithData(form, null, null, false);

            if (bench2Container.transform.childCount > i)
            {
                form = bench2Container.transform.GetChild(i).GetComponent<KUIGuildBattleGuildFormaiton>();
            }
            else
            {
                form = NGUITools.AddChild(bench2Container.gameObject, pfGuildFormation).GetComponent<KUIGuildBattleGuildFormaiton>();
                form.transform.localScale = new Vector3(0.6f, 0.6f, 1f);
            }            
            tempSeq = benchSeqIndex2 == 0 ? 999999 : (benchSeqIndex2 + i);
            formData = battle.liveFormRawData.ContainsKey(battle.liveGuildId2.ToString()) ? battle.liveFormRawData[battle.liveGuildId2.ToString()] : null;
            if (formData != null && formData.Count > tempSeq)
            {
                UpdateFormationWithData(form, formData[tempSeq], battle.livePlayerData[formData[tempSeq]["playerId"].ToString()], true);
                form.SetStatus(0);
            }
            else
                UpdateFormationWithData(form, null, null, false);
		}

		RepositionBench(bench1Container);
		RepositionBench(bench2Container);
	}

    /// <summary>
    /// Position tweens from AddPosAndScale that are still running. OnBenchAniFinished updates a
    /// field widget only if its tween is still listed here.
    /// </summary>
    List<UITweener> aniList = new List<UITweener>(11);

    /// <summary>
    /// Flies bench widget go, in world space, onto field widget "to" over 0.2 s while scaling to
    /// match over 0.6 s, and fades the target out. param1 is a formation id taken from bench1Up or
    /// bench2Up and is handed to OnBenchAniFinished.
    /// </summary>
    void AddPosAndScale(GameObject go, GameObject to, int param1)
    {
        AddFadeOut(to);
        go.GetComponent<KUIGuildBattleGuildFormaiton>().rankLabel.gameObject.SetActive(false);
        TweenPosition pos = go.AddComponent<TweenPosition>();
        pos.from = go.transform.position;
        pos.worldSpace = true;
        pos.to = new Vector3(to.transform.position.x, to.transform.position.y);
        pos.duration = 0.2f;
        pos.style = UITweener.Style.Once;
        EventDelegate action = new EventDelegate(this, "OnBenchAniFinished");
        action.parameters[0] = new EventDelegate.Parameter(param1);
        action.parameters[1] = new EventDelegate.Parameter(go);
        action.parameters[2] = new EventDelegate.Parameter(to.GetComponent<KUIGuildBattleGuildFormaiton>());
		action.parameters[3] = new EventDelegate.Parameter(pos);
        pos.onFinished.Add(action);
        aniList.Add(pos);
        TweenScale scale = go.AddComponent<TweenScale>();
        scale.from = go.transform.localScale;
        scale.to = to.transform.localScale;
        scale.duration = 0.6f;
        scale.style = UITweener.Style.Once;
    }

    /// <summary>
    /// Slides a bench widget to slot 0 over 0.5 s in local space.
    /// </summary>
    void AddMoveUp(GameObject go)
    {
        TweenPosition pos = go.AddComponent<TweenPosition>();
        pos.worldSpace = false;
        pos.from = go.transform.localPosition;
        pos.to = benchMember1Pos;
        pos.duration = 0.5f;
        pos.style = UITweener.Style.Once;
    }

    /// <summary>
    /// Fades a new bench widget in from alpha 0 while sliding it to toPos over 0.5 s.
    /// </summary>
    void AddFadeInAndMoveUp(GameObject go, Vector3 toPos)
    {
        TweenPosition pos = go.AddComponent<TweenPosition>();
        pos.worldSpace = false;
        pos.from = go.transform.localPosition;
        pos.to = toPos;
        pos.duration = 0.5f;
        pos.style = UITweener.Style.Once;
        TweenAlpha alpha = go.AddComponent<TweenAlpha>();
        alpha.from = 0;
        alpha.to = 1;
        alpha.style = UITweener.Style.Once;
        alpha.duration = 0.5f;
    }

    /// <summary>
    /// Animates one side's bench at the end of a loop. bench lists the formations coming up and
    /// index is 1 for the left side or 2 for the right. forms gathers that side's exchanged field
    /// widgets in the order of benchFormExchange.
    /// </summary>
    void BenchAni(List<int> bench, int index)
    {
        if (bench.Count == 0)
            return;
        Transform parent = (index == 1) ? bench1Container.transform : bench2Container.transform;

        JsonData benchData = battle.liveFormRawData[(index == 1) ? battle.liveGuildId1.ToString() : battle.liveGuildId2.ToString()];

        KUIGuildBattleGuildFormaiton[] forms = new KUIGuildBattleGuildFormaiton[3];
        int i = 0;
        foreach (KUIGuildBattleGuildFormaiton fm in benchFormExchange)
        {
            if (index == 1)
            {
                if (fm == formations[0] || fm == formations[2] || fm == formations[4])
                    forms[i++] = fm;
            }
            else
            {
                if (fm == formations[1] || fm == formations[3] || fm == formations[5])
                    forms[i++] = fm;
            }
        }

        Color bgColor = (index == 1) ? bgBlue : bgRed;
        Color lColor = (index == 1) ? labelBlue : labelRed;

        float disScale = 0.6f;

        if (bench.Count == 1)
        {
            GameObject bench1 = parent.GetChild(0).gameObject;
            // seqId is treated as one more than the entry's raw index (SetFinalStatus subtracts
            // 1), so slot 0 holds raw entry seqId-1, slot 1 holds seqId, and the next unused entry
            // is seqId+1.
            int bench1Seq = bench1.GetComponent<KUIGuildBattleGuildFormaiton>().seqId;
            AddPosAndScale(bench1, forms[0].gameObject, bench[0]);
            AddMoveUp(parent.GetChild(1).gameObject);

            // With one formation going up, slot 0 flies to the field and slot 1 moves up. Entry
            // seqId+1 fades in at the third row and settles in slot 1 if it exists. For example,
            // seqId 4 with 6 entries passes 4+2 <= 6 and adds entry 5.
            if (bench1Seq + 2 <= benchData.Count)
            {
                //add item
                GameObject item = NGUITools.AddChild(parent.gameObject, pfGuildFormation);
                item.transform.localScale = benchScale;
                item.transform.localPosition = new Vector3(benchMember1Pos.x, benchMember1Pos.y - benchPosOffsetY * 2);
                UpdateFormationWithData(item.GetComponent<KUIGuildBattleGuildFormaiton>(), benchData[bench1Seq + 1], battle.livePlayerData[benchData[bench1Seq + 1]["playerId"].ToString()], true);
                KUIGuildBattleGuildFormaiton fm = item.GetComponent<KUIGuildBattleGuildFormaiton>();
                fm.SetStatus(0);
                fm.SetBgColor(bgColor);
                fm.SetLabelColor(lColor);
                item.GetComponent<UIWidget>().alpha = 0f;
                AddFadeInAndMoveUp(item, new Vector3(benchMember1Pos.x, benchMember1Pos.y - benchPosOffsetY));
            }
        }
        else if (bench.Count == 2)
        {
            // With two going up, both slots fly out. Entries seqId+1 and seqId+2, when present,
            // fade in and settle in slots 0 and 1.
            GameObject bench1 = parent.GetChild(0).gameObject;
            int bench1Seq = bench1.GetComponent<KUIGuildBattleGuildFormaiton>().seqId;
            GameObject bench2 = parent.GetChild(1).gameObject;
            AddPosAndScale(bench1, forms[0].gameObject, bench[0]);
            AddPosAndScale(bench2, forms[1].gameObject, bench[1]);
            if (bench1Seq + 2 <= benchData.Count)
            {
                //add item
                GameObject item = NGUITools.AddChild(parent.gameObject, pfGuildFormation);
                item.transform.localScale = benchScale;
                item.transform.localPosition = new Vector3(benchMember1Pos.x, benchMember1Pos.y - benchPosOffsetY * 2);
                UpdateFormationWithData(item.GetComponent<KUIGuildBattleGuildFormaiton>(), benchData[bench1Seq + 1], battle.livePlayerData[benchData[bench1Seq + 1]["playerId"].ToString()], true);
                KUIGuildBattleGuildFormaiton fm = item.GetComponent<KUIGuildBattleGuildFormaiton>();
                fm.SetStatus(0);
                fm.SetBgColor(bgColor);
                fm.SetLabelColor(lColor);
                item.GetComponent<UIWidget>().alpha = 0f;
                AddFadeInAndMoveUp(item, benchMember1Pos);
            }
            if (bench1Seq + 3 <= benchData.Count)
            {
                //add item
                GameObject item = NGUITools.AddChild(parent.gameObject, pfGuildFormation);
                item.transform.localScale = benchScale;
                item.transform.localPosition = new Vector3(benchMember1Pos.x, benchMember1Pos.y - benchPosOffsetY * 3);
                UpdateFormationWithData(item.GetComponent<KUIGuildBattleGuildFormaiton>(), benchData[bench1Seq + 2], battle.livePlayerData[benchData[bench1Seq + 2]["playerId"].ToString()], true);
                KUIGuildBattleGuildFormaiton fm = item.GetComponent<KUIGuildBattleGuildFormaiton>();
                fm.SetStatus(0);
                fm.SetBgColor(bgColor);
                fm.SetLabelColor(lColor);
                item.GetComponent<UIWidget>().alpha = 0;
                AddFadeInAndMoveUp(item, new Vector3(benchMember1Pos.x, benchMember1Pos.y - benchPosOffsetY));
            }
        }
        else
        {
            // With three going up, both slots fly out. Entry seqId+1 fades in over 0.3 s and flies
            // directly to the third field widget. Entries seqId+2 and seqId+3 refill slots 0 and
            // 1.
            GameObject bench1 = parent.GetChild(0).gameObject;
            int bench1Seq = bench1.GetComponent<KUIGuildBattleGuildFormaiton>().seqId;
            AddPosAndScale(bench1, forms[0].gameObject, bench[0]);
            AddPosAndScale(parent.GetChild(1).gameObject, forms[1].gameObject, bench[1]);
            if (bench1Seq + 2 <= benchData.Count)
            {
                //add item
                GameObject item = NGUITools.AddChild(parent.gameObject, pfGuildFormation);
                item.transform.localScale = benchScale;
                item.transform.localPosition = new Vector3(benchMember1Pos.x, benchMember1Pos.y - benchPosOffsetY * 2);
                UpdateFormationWithData(item.GetComponent<KUIGuildBattleGuildFormaiton>(), benchData[bench1Seq + 1], battle.livePlayerData[benchData[bench1Seq + 1]["playerId"].ToString()], true);
                KUIGuildBattleGuildFormaiton fm = item.GetComponent<KUIGuildBattleGuildFormaiton>();
                fm.SetStatus(0);
                fm.SetBgColor(bgColor);
                fm.SetLabelColor(lColor);
                item.GetComponent<UIWidget>().alpha = 0;
                TweenAlpha alpha = item.AddComponent<TweenAlpha>();
                alpha.from = 0;
                alpha.to = 1;
                alpha.style = UITweener.Style.Once;
                alpha.duration = 0.3f;

                AddPosAndScale(item, forms[2].gameObject, bench[2]);
            }

            if (bench1Seq + 3 <= benchData.Count)
            {
                //add item
                GameObject item = NGUITools.AddChild(parent.gameObject, pfGuildFormation);
                item.transform.localScale = benchScale;
                item.transform.localPosition = new Vector3(benchMember1Pos.x, benchMember1Pos.y - benchPosOffsetY * 2);
                UpdateFormationWithData(item.GetComponent<KUIGuildBattleGuildFormaiton>(), benchData[bench1Seq + 2], battle.livePlayerData[benchData[bench1Seq + 2]["playerId"].ToString()], true);
                KUIGuildBattleGuildFormaiton fm = item.GetComponent<KUIGuildBattleGuildFormaiton>();
                fm.SetStatus(0);
                fm.SetBgColor(bgColor);
                fm.SetLabelColor(lColor);
                item.GetComponent<UIWidget>().alpha = 0f;
                AddFadeInAndMoveUp(item, benchMember1Pos);
            }
            if (bench1Seq + 4 <= benchData.Count)
            {
                //add item
                GameObject item = NGUITools.AddChild(parent.gameObject, pfGuildFormation);
                item.transform.localScale = benchScale;
                item.transform.localPosition = new Vector3(benchMember1Pos.x, benchMember1Pos.y - benchPosOffsetY * 3);
                UpdateFormationWithData(item.GetComponent<KUIGuildBattleGuildFormaiton>(), benchData[bench1Seq + 3], battle.livePlayerData[benchData[bench1Seq + 3]["playerId"].ToString()], true);
                KUIGuildBattleGuildFormaiton fm = item.GetComponent<KUIGuildBattleGuildFormaiton>();
                fm.SetStatus(0);
                fm.SetBgColor(bgColor);
                fm.SetLabelColor(lColor);
                item.GetComponent<UIWidget>().alpha = 0f;
                AddFadeInAndMoveUp(item, new Vector3(benchMember1Pos.x, benchMember1Pos.y - benchPosOffsetY));
            }
        }
    }

    /// <summary>
    /// List.Remove returns true only the first time and only if SkipClicked has not cleared the
    /// list, so each tween updates its target at most once.
    /// </summary>
    bool isValidAni(object o)
    {
        UITweener t = (UITweener)o;
        return aniList.Remove(t);
    }

    /// <summary>
    /// Parameters follow the order set in AddPosAndScale: the formation id, the moving widget, the
    /// target field widget and the tween. The widget is detached before Destroy so that childCount
    /// drops at once; Unity destroys objects only at the end of the frame.
    /// </summary>
    void OnBenchAniFinished(object o1, object o2, object o3, object o4)
    {
        GameObject obj = (GameObject)o2;
        obj.transform.parent = null;
        Destroy(obj);

        if (isValidAni(o4))
        {
            KUIGuildBattleGuildFormaiton form = (KUIGuildBattleGuildFormaiton)o3;
            int seqId = (int)o1;
            // The target field widget takes on the incoming formation, looked up by id in
            // liveFormData, with status 2.
            UpdateFormationWithData(form, battle.liveFormData[seqId], battle.livePlayerData[battle.liveFormData[seqId]["playerId"].ToString()], false);
            form.SetStatus(2);
        }
    }

    //timeLine
    //tab/ container 
    void ResetTab()
    {
        // Returns all three tabs to the normal look: button sprite UI_Button_08, 130x68, label
        // centred and white.
        UISprite[] tabs = new UISprite[] { battleTab, historyTab, rankTab };
        foreach (UISprite tab in tabs)
        {
            tab.gameObject.GetComponent<UIButton>().normalSprite = "UI_Button_08";
            tab.width = 130;
            tab.height = 68;
            Transform t = tab.transform.GetChild(0);
            t.localPosition = new Vector3(0, 0, 0);
            t.GetComponent<UILabel>().color = new Color(1, 1, 1);
        }
    }

    /// <summary>
    /// The active tab grows to 164x72, uses UI_Button_09, and has its label highlighted and shifted
    /// to (11,1).
    /// </summary>
    void HighLightTab(UISprite activeTab)
    {
        activeTab.gameObject.GetComponent<UIButton>().normalSprite = "UI_Button_09";
        activeTab.width = 164;
        activeTab.height = 72;
        KUtil.HilightLabel(activeTab.transform.GetChild(0).GetComponent<UILabel>());
        activeTab.transform.GetChild(0).localPosition = new Vector3(11, 1, 0);
    }

    /// <summary>
    /// The fight tab switches locally, while history and rank switch only after a successful server
    /// reply.
    /// </summary>
    public void FightButtonClicked()
    {
	    fightContainer.gameObject.SetActive (true);
	    historyContainer.gameObject.SetActive (false);
	    rankContainer.gameObject.SetActive(false);
	    ResetTab ();
	    HighLightTab (battleTab);
    }

    public void HistoryButtonClicked()
    {
        ShowHistory();
    }

    public void RankButtonClicked()
    {
        ShowRank();
    }

    //fight
    int[] UpdateLines(int index, string statusKey = "start")
    {
        // Draws line index (1..3) for the current loop and returns the seqIds of its left and
        // right formations. A side reads 0 when empty and -1 when the code marks it as having no
        // bench follow-up. statusKey "start" or "end" selects which heroInfo snapshot is shown.
        KUIGuildBattleGuildFormaiton firstForm = formations[index * 2 - 2];
        KUIGuildBattleGuildFormaiton secondForm = formations[index * 2 - 1];
        int[] result = new int[2];
        // With no entry for this line in the current loop, the line was decided earlier. Its
        // result comes from lineWinInfo, and the final widgets come from the fightInfo entry whose
        // lineId matches.
        if (!battle.liveData[battle.liveLoop].ContainsKey(index))
        {
            if (battle.liveFinalInfo != null && battle.liveFinalInfo["lineWinInfo"].ContainsKey(index.ToString()))
            {
                lineWinStatus[index - 1] = battle.liveFinalInfo["lineWinInfo"][index.ToString()].AsInt().Equals(battle.liveGuildId1) ? 1 : -1;
            }
            // A line won by guild1 anywhere marks the right side -1, and a line lost by guild1
            // marks the left side -1. UpdateAllLines then sets that side's bench index to 0.
            if (lineWinStatus[0] == 1 || lineWinStatus[1] == 1 || lineWinStatus[2] == 1)
                result[1] = -1;
            if (lineWinStatus[0] == -1 || lineWinStatus[1] == -1 || lineWinStatus[2] == -1)
                result[0] = -1;
            if (battle.liveFinalInfo != null && battle.liveFinalInfo.ContainsKey("fightInfo") && battle.liveFinalInfo["fightInfo"] != null && battle.liveFinalInfo["fightInfo"].IsArray)
            {
                JsonData lineData = null;
                for (int i = 0; i < battle.liveFinalInfo["fightInfo"].Count; i++)
                {
                    if (battle.liveFinalInfo["fightInfo"][i]["lineId"].AsInt() == index)
                    {
                        lineData = battle.liveFinalInfo["fightInfo"][i];
                        break;
                    }
                }
                if (lineData != null)
                {
                    UpdateFormationWithData(firstForm, battle.liveFormData[lineData["formationId1"].AsInt()], battle.livePlayerData[battle.liveFormData[lineData["formationId1"].AsInt()]["playerId"].ToString()], false);
                    firstForm.SetStatus(1, lineData["info"]["heroInfo"]["end"], lineWinStatus[index - 1] == 1 ? 1 : 2);
                    UpdateFormationWithData(secondForm, battle.liveFormData[lineData["formationId2"].AsInt()], battle.livePlayerData[battle.liveFormData[lineData["formationId2"].AsInt()]["playerId"].ToString()], false);
                    secondForm.SetStatus(1, lineData["info"]["heroInfo"]["end"], lineWinStatus[index - 1] == 1 ? 2 : 1);
                }
            }
            return result;
        }

        JsonData data = battle.liveData[battle.liveLoop][index];
        if (data == null)
            return result;
        // An entry carrying winType decides the line within this loop. A side without a formation
        // keeps its old widget (showForm), and the present side's seqId is returned while the
        // other reads -1.
        if (data["info"].ContainsKey("winType"))
        {
            if (data["formationId1"].AsInt() != 0)
            {
                UpdateFormationWithData(firstForm, battle.liveFormData[data["formationId1"].AsInt()], battle.livePlayerData[data["playerId1"].ToString()], false);
                result[0] = battle.liveFormData[data["formationId1"].AsInt()]["seqId"].AsInt();
                result[1] = -1;
            }
            else
            {
                result[0] = -1;
                UpdateFormationWithData(firstForm, null, null, false, true);
            }

            if (data["formationId2"].AsInt() != 0)
            {
                UpdateFormationWithData(secondForm, battle.liveFormData[data["formationId2"].AsInt()], battle.livePlayerData[data["playerId2"].ToString()], false);
                result[1] = battle.liveFormData[data["formationId2"].AsInt()]["seqId"].AsInt();
                result[0] = -1;
            }
            else
            {
                result[1] = -1;
                UpdateFormationWithData(secondForm, null, null, false, true);
            }
            lineWinStatus[index - 1] = data["winnerGuildId"].AsInt() == battle.liveGuildId1 ? 1 : -1;
        }
        else
        {
            // In a normal fight, the widget that won records its winCount as a streak on the "end"
            // draw. On "start" the status code is 0; on "end" it is 1 for the winner and 2 for the
            // loser.
            if (data["formationId1"].AsInt() != 0)
            {
                JsonData formData = battle.liveFormData[data["formationId1"].AsInt()];
                if (statusKey != "start" && data["winnerGuildId"].AsInt() == battle.liveGuildId1 && data["info"].ContainsKey("winCount"))
                    firstForm.streak = data["info"]["winCount"].AsInt();
                UpdateFormationWithData(firstForm, formData, battle.livePlayerData[data["playerId1"].ToString()], false);
                // On the very first loop's "start" draw, only the left widget shows status 2
                // instead of the hero snapshot.
                if (battle.liveLoop == 1 && statusKey == "start")
                    firstForm.SetStatus(2);
                else
                    firstForm.SetStatus(1, data["info"]["heroInfo"][statusKey], statusKey == "start" ? 0 : (data["winnerGuildId"].AsInt() == battle.liveGuildId1 ? 1 : 2));
                result[0] = formData["seqId"].AsInt();
            }
            if (data["formationId2"].AsInt() != 0)
            {
                JsonData formData = battle.liveFormData[data["formationId2"].AsInt()];
                if (statusKey != "start" && data["winnerGuildId"].AsInt() == battle.liveGuildId2 && data["info"].ContainsKey("winCount"))
                    secondForm.streak = data["info"]["winCount"].AsInt();
                UpdateFormationWithData(secondForm, formData, battle.livePlayerData[data["playerId2"].ToString()], false);
                secondForm.SetStatus(1, data["info"]["heroInfo"][statusKey], statusKey == "start" ? 0 : (data["winnerGuildId"].AsInt() == battle.liveGuildId2 ? 1 : 2));
                result[1] = formData["seqId"].AsInt();
            }

            // On "start", when both sides are present, the next loop of the same line is read
            // ahead. The loser's widget is queued for replacement and its side's next formation is
            // queued to come up. When the next entry has type 3, the winner's side is queued the
            // same way.
            if (data["formationId1"].AsInt() != 0 && data["formationId2"].AsInt() != 0 && statusKey == "start")
            {
                JsonData nextData = null;
                if (battle.liveData.ContainsKey(battle.liveLoop + 1) && battle.liveData[battle.liveLoop + 1].ContainsKey(index))
                    nextData = battle.liveData[battle.liveLoop + 1][index];
                int winGuildId = data["winnerGuildId"].AsInt();
                if (winGuildId == battle.liveGuildId1)
                {
                    benchFormExchange.Add(secondForm);
                    if (nextData != null)
                    {
                        if (nextData["formationId2"].AsInt() != 0)
                            bench2Up.Add(nextData["formationId2"].AsInt());
                        if (nextData["type"].AsInt() == 3)
                        {
                            benchFormExchange.Add(firstForm);
                            if (nextData["formationId1"].AsInt() != 0)
                                bench1Up.Add(nextData["formationId1"].AsInt());
                        }
                    }
                }
                else
                {
                    benchFormExchange.Add(firstForm);
                    if (nextData != null)
                    {
                        if (nextData["formationId1"].AsInt() != 0)
                            bench1Up.Add(nextData["formationId1"].AsInt());
                        if (nextData["type"].AsInt() == 3)
                        {
                            benchFormExchange.Add(secondForm);
                            if (nextData["formationId2"].AsInt() != 0)
                                bench2Up.Add(nextData["formationId2"].AsInt());
                        }
                    }
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Plays the hp and fury animation toward the "end" hero snapshot on both present sides.
    /// Entries with winType play nothing.
    /// </summary>
    void FormationHpFurryAni(int index)
    {
        KUIGuildBattleGuildFormaiton firstForm = formations[index * 2 - 2];
        KUIGuildBattleGuildFormaiton secondForm = formations[index * 2 - 1];
        JsonData data = battle.liveData[battle.liveLoop][index];
        if (data == null)
            return;
        if (data["info"].ContainsKey("winType"))
        {
        }
        else
        {
            if (data["formationId1"].AsInt() != 0)
            {
                firstForm.HpFuryAni(data["info"]["heroInfo"]["end"]);
            }

            if (data["formationId2"].AsInt() != 0)
            {
                secondForm.HpFuryAni(data["info"]["heroInfo"]["end"]);
            }
        }
    }

    /// <summary>
    /// Plays the clash effect for line (1..3): raises both widgets' depth, plays UI_GuildPVP01,
    /// runs the hp animation, and plays the sound if sound effects are on. The sprite fades in over
    /// 0.1 s and fades out after 0.8 s over 0.2 s, about 1 s in total.
    /// </summary>
    void PlayFightAni(int line)
    {
        GameObject aniSprite=null;
        if (line == 1)
            aniSprite = fightAniSprite1;
        else if (line == 2)
            aniSprite = fightAniSprite2;
        else
            aniSprite = fightAniSprite3;
        TweenAlpha goTween, disapearTween;

        TweenAlpha[] ts = aniSprite.GetComponents<TweenAlpha>();
        Animation formation1Anim = formations[line * 2 - 2].GetComponent<Animation>();
        Animation formation2Anim = formations[line * 2 - 1].GetComponent<Animation>();
        formations[line * 2 - 2].IncreaseDepth();
        formations[line * 2 - 1].IncreaseDepth();
        formation1Anim.Rewind();
        formation1Anim.Play("UI_GuildPVP01");
        formation2Anim.Rewind();
        formation2Anim.Play("UI_GuildPVP01");

        FormationHpFurryAni(line);
        aniSprite.transform.GetChild(0).gameObject.SetActive(true);
        UIPlaySound playSound = aniSprite.GetComponent<UIPlaySound>();
        if (KLocalConfig.Instance().seOn)
            playSound.Play();
        // The first call adds both tweens and hooks the fade-out finish to
        // OnFightAniAplhaFinished. Later calls reuse the two existing tweens in the order
        // GetComponents returns them and replay them from the start.
        if (ts == null || ts.Length == 0)
        {
            goTween = aniSprite.AddComponent<TweenAlpha>();
            disapearTween = aniSprite.AddComponent<TweenAlpha>();
            goTween.ignoreTimeScale = false;
            disapearTween.ignoreTimeScale = false;

            goTween.from = 0;
            goTween.to = 1;
            goTween.duration = 0.1f;
            goTween.style = UITweener.Style.Once;

            disapearTween.from = 1;
            disapearTween.to = 0;
            disapearTween.delay = 0.8f;
            disapearTween.duration = 0.2f;
            disapearTween.style = UITweener.Style.Once;
            EventDelegate action = new EventDelegate(this, "OnFightAniAplhaFinished");
            action.parameters[0] = new EventDelegate.Parameter(aniSprite);
            disapearTween.onFinished.Add(action);
        }
        else
        {
            goTween = ts[0];
            goTween.enabled = true;
            disapearTween = ts[1];
            disapearTween.enabled = true;
            goTween.from = 0;
            goTween.to = 1;
            goTween.duration = 0.1f;
            goTween.style = UITweener.Style.Once;

            disapearTween.from = 1;
            disapearTween.to = 0;
            disapearTween.delay = 0.8f;
            disapearTween.duration = 0.2f;
            disapearTween.style = UITweener.Style.Once;

            goTween.ResetToBeginning();
            goTween.Play();
            disapearTween.ResetToBeginning();
            disapearTween.Play();
            aniSprite.GetComponent<UISprite>().alpha = 0;
        }
    }

    /// <summary>
    /// Runs after the fade-out and hides the sprite and its child effect object until the next
    /// clash.
    /// </summary>
    void OnFightAniAplhaFinished(object obj)
    {
        GameObject go = (GameObject)obj;
        go.GetComponent<UISprite>().alpha = 0;
        go.transform.GetChild(0).gameObject.SetActive(false);
    }

    GameObject[] fightAniSprites;

    /// <summary>
    /// Advances the live loop once per loop end and saves progress. Without the nowLoopStart guard,
    /// each frame at second 0 would skip a loop.
    /// </summary>
    void AddLoop()
    {
        if (nowLoopStart)
            return;
        nowLoopStart = true;
        battle.liveLoop++;
        battle.SavePlayerLive(false);
    }
    
    /// <summary>
    /// Redraws all three lines at the start of a loop once per liveLoop. It clears the queues of
    /// pending exchanges and incoming formations before UpdateLines refills them.
    /// </summary>
    void UpdateAllLines()
    {
        if (playingLoop == battle.liveLoop)
            return;
        foreach (KUIGuildBattleGuildFormaiton form in formations)
        {
            form.ResetDepth();
        }
        benchFormExchange.Clear();
        bench1Up.Clear();
        bench2Up.Clear();
        HideWinLoseLabel();
        playingLoop = battle.liveLoop;
        int[] line1Mem = UpdateLines(1);
        int[] line2Mem = UpdateLines(2);
        int[] line3Mem = UpdateLines(3);

        // The clash effect plays only on the first line where both sides have a formation, and
        // only while the round is still running.
        if (!battle.liveRoundFinished)
        {
            if (line1Mem[0] > 0 && line1Mem[1] > 0)
            {
                PlayFightAni(1);
            }
            else if (line2Mem[0] > 0 && line2Mem[1] > 0)
            {
                PlayFightAni(2);
            }
            else if (line3Mem[0] > 0 && line3Mem[1] > 0)
            {
                PlayFightAni(3);
            }
        }
        //bench
        int temp = 0;
        if(line1Mem[0] != -1 && line2Mem[0] != -1 && line3Mem[0] != -1)
            temp = Math.Max(line1Mem[0], Math.Max(line2Mem[0], line3Mem[0]));
        benchSeqIndex1 = temp;
        temp = 0;
        if(line1Mem[1] != -1 && line2Mem[1] != -1 && line3Mem[1] != -1)
            temp = Math.Max(line1Mem[1], Math.Max(line2Mem[1], line3Mem[1]));
        benchSeqIndex2 = temp;
        ResetBench();
    }

    /// <summary>
    /// Offers a replay of the line just tapped. This works only during live playback and only when
    /// both sides fought. popReplay pauses Update until the prompt is answered.
    /// </summary>
    void GetLineProcess(int line)
    {
        if (!waitingNextRound && battle.statusType != KGuildBattle.GBStatus.schedule && !battleFinished && battle.liveData[battle.liveLoop][line]["formationId1"].AsInt() != 0 && battle.liveData[battle.liveLoop][line]["formationId2"].AsInt() != 0)
        {
            popReplay = true;
            replayLine = line;
            replayWin = true;
            // The replay counts as a loss when the viewer is player 1 and the winner is not the
            // viewer's guild, or when guild1 is the viewer's guild and lost the line.
            if (battle.liveData[battle.liveLoop][line]["playerId1"].AsInt() == KPlayer.Instance().id && battle.liveData[battle.liveLoop][line]["winnerGuildId"].AsInt() != KPlayer.Instance().guild.id)
                replayWin = false;
            else if (battle.liveGuildId1 == KPlayer.Instance().guild.id && battle.liveData[battle.liveLoop][line]["winnerGuildId"].AsInt() != KPlayer.Instance().guild.id)
                replayWin = false;
            KPopupMessage message = KPopupMessage.Create(string.Empty, KConfig.Txt("ui_pvp_38"), true, this, "ReplayBattle", KConfig.Txt("ui_pvp_39"));
            // The prompt's first button also calls CancelReplay, so popReplay is cleared when the
            // viewer declines.
            message.buttonContainer.transform.GetChild(0).GetComponent<UIButton>().onClick.Add(new EventDelegate(this, "CancelReplay"));
        }
    }

    void CancelReplay()
    {
        popReplay = false;
    }

    bool popReplay = false;
    int replayLine;
    /// <summary>
    /// Fills the static replay fields on KGuildBattle with guild names, player names and levels
    /// from the line's data. With "reversed" present, the displayed sides are swapped.
    /// </summary>
    void ReplayBattle()
    {
        KGuildBattle.opponentName = battle.livePlayerData[battle.liveData[battle.liveLoop][replayLine]["playerId2"].ToString()]["name"].ToString();
        KGuildBattle.winGuildName = battle.liveGuildInfo[battle.liveData[battle.liveLoop][replayLine]["winnerGuildId"].ToString()]["name"].ToString();
        int loseGuildId = battle.liveData[battle.liveLoop][replayLine]["winnerGuildId"].AsInt() == battle.liveGuildId1 ? battle.liveGuildId2 : battle.liveGuildId1;
        KGuildBattle.loseGuildName = battle.liveGuildInfo[loseGuildId.ToString()]["name"].ToString();
        if (battle.liveData[battle.liveLoop][replayLine]["winnerGuildId"].AsInt() == battle.liveGuildId1)
        {
            KGuildBattle.winPlayerName = battle.livePlayerData[battle.liveData[battle.liveLoop][replayLine]["playerId1"].ToString()]["name"].ToString();
            KGuildBattle.winPlayerLv = battle.livePlayerData[battle.liveData[battle.liveLoop][replayLine]["playerId1"].ToString()]["level"].AsInt();
            KGuildBattle.losePlayerName = battle.livePlayerData[battle.liveData[battle.liveLoop][replayLine]["playerId2"].ToString()]["name"].ToString();
            KGuildBattle.losePlayerLv = battle.livePlayerData[battle.liveData[battle.liveLoop][replayLine]["playerId2"].ToString()]["level"].AsInt();
            KGuildBattle.loseGuildName = battle.liveGuildInfo[battle.liveGuildId2.ToString()]["name"].ToString();
        }
        else
        {
            KGuildBattle.winPlayerName = battle.livePlayerData[battle.liveData[battle.liveLoop][replayLine]["playerId2"].ToString()]["name"].ToString();
            KGuildBattle.winPlayerLv = battle.livePlayerData[battle.liveData[battle.liveLoop][replayLine]["playerId2"].ToString()]["level"].AsInt();
            KGuildBattle.losePlayerName = battle.livePlayerData[battle.liveData[battle.liveLoop][replayLine]["playerId1"].ToString()]["name"].ToString();
            KGuildBattle.losePlayerLv = battle.livePlayerData[battle.liveData[battle.liveLoop][replayLine]["playerId1"].ToString()]["level"].AsInt();
            KGuildBattle.loseGuildName = battle.liveGuildInfo[battle.liveGuildId1.ToString()]["name"].ToString();
        }
        if (battle.NeedPlayAreaRound())
            KGuildBattle.replayRound = battle.liveRound;
        else
            KGuildBattle.replayRound = 0;
        if (battle.liveData[battle.liveLoop][replayLine].ContainsKey("reversed"))
        {
            KGuildBattle.repGuildName1 = battle.liveGuildInfo[battle.liveGuildId2.ToString()]["name"].ToString();
            KGuildBattle.repGuildName2 = battle.liveGuildInfo[battle.liveGuildId1.ToString()]["name"].ToString();
            KGuildBattle.repPlayer1 = battle.livePlayerData[battle.liveData[battle.liveLoop][replayLine]["playerId2"].ToString()]["name"].ToString();
            KGuildBattle.repPlayer2 = battle.livePlayerData[battle.liveData[battle.liveLoop][replayLine]["playerId1"].ToString()]["name"].ToString();
        }
        else
        {
            KGuildBattle.repGuildName1 = battle.liveGuildInfo[battle.liveGuildId1.ToString()]["name"].ToString();
            KGuildBattle.repGuildName2 = battle.liveGuildInfo[battle.liveGuildId2.ToString()]["name"].ToString();
            KGuildBattle.repPlayer1 = battle.livePlayerData[battle.liveData[battle.liveLoop][replayLine]["playerId1"].ToString()]["name"].ToString();
            KGuildBattle.repPlayer2 = battle.livePlayerData[battle.liveData[battle.liveLoop][replayLine]["playerId2"].ToString()]["name"].ToString();
        }

        KReplay.isLastBattle = false;
        int tempLine = replayLine;
        int tempLoop = battle.liveLoop;
        while (true)
        {
            if (tempLine == 3)
            {
                tempLoop++;
                tempLine = 1;
            }
            else
                tempLine++;
            if (!battle.liveData.ContainsKey(tempLoop))
            {
                KReplay.isLastBattle = true;
                break;
            }
            if (battle.liveData[tempLoop].ContainsKey(tempLine) && battle.liveData[tempLoop][tempLine]["formationId1"].AsInt() != 0 && battle.liveData[tempLoop][tempLine]["formationId2"].AsInt() != 0)
                break;
        }
               
        // The area argument follows the same rule as RequestBattleInfo. The callback clears
        // popReplay, records the replayed line, and plays only if a process came back.
        StartCoroutine(KGuildBattle.GetBattleProcess(battle.scheduleId, (battle.joinedAreaId != areaId || battle.liveRound == battle.liveFinalMatchRoundId ? areaId : -1), battle.liveRound, replayLine, battle.liveData[battle.liveLoop][replayLine]["battleId"].AsInt(), delegate(JsonData obj, bool isWin, bool isMine)
        {
            popReplay = false;
            battle.liveLine = replayLine;
            if (obj != null)
            {
                KGuildBattle.PlayReplay(obj, isWin, isMine);
            }
        }, replayWin, battle.liveData[battle.liveLoop][replayLine]["playerId1"].AsInt() == KPlayer.Instance().id));
    }

    public void Line1Clicked()
    {
        GetLineProcess(1);
    }

    public void Line2Clicked()
    {
        GetLineProcess(2);
    }

    public void Line3Clicked()
    {
        GetLineProcess(3);
    }

    public void ViewAllTeamClicked()
    {
        // Opens the full formation page as a separate root child and passes it the same battle
        // object.
        KPageGuildBattleFormation live = NGUITools.AddChild(KMainUI.UIRoot().gameObject, pfPageBattleFormation).GetComponent<KPageGuildBattleFormation>();
        live.InitPage(battle);
    }

    void ShowHistory()
    {
        StartCoroutine(ListRoundInfo());
    }

    /// <summary>
    /// Loads round history. A non-200 reply leaves the current tab untouched. Rounds are sorted by
    /// roundId and written newest first, reusing existing rows. For example, rounds 1-3 put round 3
    /// in row 0.
    /// </summary>
    IEnumerator ListRoundInfo()
	{
		Hashtable paramt = new Hashtable();
        paramt["scheduleId"] = battle.scheduleId;
        KConnectorApi api = new KConnectorApi();
        yield return api.Request("logic.guildBattleHandler.listRoundInfo", paramt);
        var rs = api.LastResponse();
		if (rs.code != 200)
			yield break;
		ResetTab();
		HighLightTab(historyTab);

        //set results
        UIGrid historyGrid = historyScroll.transform.GetChild(0).GetComponent<UIGrid>();
        
        fightContainer.gameObject.SetActive(false);
        historyContainer.gameObject.SetActive(true);
        rankContainer.gameObject.SetActive(false);
		
        JsonData roundInfo = rs.data["roundInfo"];
        if (roundInfo != null && roundInfo.IsArray && roundInfo.Count > 0)
        {
            JsonData[] sortedData = new JsonData[roundInfo.Count];
            for (int i = 0; i < roundInfo.Count; i++)
            {
                sortedData[i] = roundInfo[i];
            }
            Array.Sort(sortedData, (x, y) => x["roundId"].AsInt().CompareTo(y["roundId"].AsInt()));

            int maxLen = sortedData.Length - 1;
            for (int i = maxLen; i >= 0; i--)
            {
                KUIGuildBattleHistoryItem historyItem = 
                    maxLen - i < historyGrid.transform.childCount ? 
                    historyGrid.transform.GetChild(maxLen - i).GetComponent<KUIGuildBattleHistoryItem>() :
                    NGUITools.AddChild(historyGrid.gameObject, pfHistoryItem).GetComponent<KUIGuildBattleHistoryItem>();

                historyItem.InitWithData(battle, sortedData[i], rs.data["guildInfo"]);
                historyItem.GetComponent<UIDragScrollView>().scrollView = historyScroll;
            }
            historyGrid.Reposition();
            historyScroll.ResetPosition();
        }
		// The reward section appears only when the reply carries rewardInfo. A RewardStatus above
		// 1 selects UI_Icon04; otherwise UI_Icon05 is used.
		if (rs.data.ContainsKey ("rewardInfo"))
		{
			battle.rewardInfo = rs.data["rewardInfo"];
			rewardContainer.gameObject.SetActive(true);
			int status = battle.RewardStatus ();
			if(status > 1)
			{
				rewardButton.normalSprite = rewardButton.hoverSprite = rewardButton.disabledSprite =  rewardButton.pressedSprite = "UI_Icon04";
			}
			else
			{
				rewardButton.normalSprite = rewardButton.hoverSprite = rewardButton.disabledSprite =  rewardButton.pressedSprite = "UI_Icon05";
			}
		}
		else
		{
			battle.rewardInfo = null;
			rewardContainer.gameObject.SetActive(false);
		}
    }

	/// <summary>
	/// With status 2, a message is shown. A status above 2 claims the reward, and GetRewardDone
	/// then calls this method again. With status 1, both reward buttons switch to UI_Icon05 and the
	/// reward box opens.
	/// </summary>
	public void RewardClicked()
	{
		int status = battle.RewardStatus ();
		if(status > 1)
		{
			if(status == 2)
				KMainUI.CreateFloatMsg(KConfig.Txt("ui_guildbt_51"));
			else
				StartCoroutine(battle.GetReward(GetRewardDone));
		}
		else if(status == 1)
		{
			rewardButton.normalSprite = rewardButton.hoverSprite = rewardButton.disabledSprite =  rewardButton.pressedSprite = "UI_Icon05";
			fightRewardButton.normalSprite = fightRewardButton.hoverSprite = fightRewardButton.disabledSprite =  fightRewardButton.pressedSprite = "UI_Icon05";
			KPopDailyRewardBox box = NGUITools.AddChild(KMainUI.UIRoot().gameObject, pfPopReward).GetComponent<KPopDailyRewardBox>();
			box.InitWithGuildBattleReward(battle.rewardInfo);
			box.Open();
		}
	}

	/// <summary>
	/// After a claim, it refreshes the money label of the guild page found in the navigator stack,
	/// then re-runs RewardClicked with the updated status.
	/// </summary>
	void GetRewardDone()
	{
		rewardButton.GetComponent<UISprite>().spriteName = "UI_Icon05";
        KUIPage[] tempPages = navigator.ToArray();
        for (int i = 0; i < tempPages.Length; i++)
        {
            if (tempPages[i] != null && tempPages[i] is KPageGuild)
            {
                (tempPages[i] as KPageGuild).UpdateMoneyLabel();
                break;
            }
        }
        RewardClicked();
	}

    void ShowRank()
    {
        StartCoroutine(ListRankInfo());
    }

    /// <summary>
    /// Loads the rank list. A non-200 reply leaves the current tab untouched.
    /// </summary>
    IEnumerator ListRankInfo()
    {
        Hashtable paramt = new Hashtable();
        paramt["scheduleId"] = battle.scheduleId;
        KConnectorApi api = new KConnectorApi();
        yield return api.Request("logic.guildBattleHandler.listRankInfo", paramt);
        var rs = api.LastResponse();
        if (rs.code != 200)
            yield break;
        ShowRankContinue(rs.data);
    }


    /// <summary>
    /// Switches to the rank tab and fills rows in table order, reusing existing rows and adding any
    /// that are missing. Row i gets rank i+1.
    /// </summary>
    void ShowRankContinue(JsonData data)
    {
        fightContainer.gameObject.SetActive(false);
        historyContainer.gameObject.SetActive(false);
        rankContainer.gameObject.SetActive(true);
        ResetTab();
        HighLightTab(rankTab);

        if (data != null)
        {
            UITable table = rankScroll.transform.GetChild(0).GetComponent<UITable>();
            KUIPVPRankListRect listRect = null;
            if (data["rankInfo"].IsArray)
            {
                for (int i = 0; i < data["rankInfo"].Count; i++)
                {
                    if (table.transform.childCount > i)
                        listRect = table.transform.GetChild(i).GetComponent<KUIPVPRankListRect>();
                    else
                        listRect = NGUITools.AddChild(table.gameObject, pfRankItem).GetComponent<KUIPVPRankListRect>();
                    listRect.playerRank = i + 1;
                    listRect.UpdateInWithGuildBattle(data["rankInfo"][i], data["formationInfo"], i + 1);
                }
            }
            table.Reposition();
            rankScroll.ResetPosition();
        }
    }
    
    public void OpenChatRoom()
    {
        KPageChatRoom.OpenChatRoom(2);
    }
}
