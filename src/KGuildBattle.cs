/*
 * Client-side state and server calls for a guild battle. UpdataWithJson merges the schedule status
 * payload. The coroutines request formations, battle lists, single battle processes and rewards
 * from logic.guildBattleHandler. GetNextBattleProcess walks a loop-and-line cursor through the
 * loaded battles to feed replays. Two parallel sets of live data exist, one for the player's own
 * guild and one for a final, and playMyGuildBattle picks which set the paired live properties read
 * and write, so it must be set before fetching or stepping. Battle lists arrive in pages through
 * RequireListBattleInfo and BattleInfoDefaultCallback, and the cursor is saved to KLocalConfig so
 * UpdataWithJson can restore it once.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using LitJson;

/// <summary>
/// Instance state belongs to one schedule: a change of scheduleId in UpdataWithJson wipes both live
/// data sets, while the static replay fields further down are shared by all instances.
/// </summary>
public class KGuildBattle
{
    /// <summary>
    /// Values of statusType: 0 (join) and 4 (execute) show the live battle, 3 (schedule) the fixed
    /// formations before it.
    /// </summary>
    public static class GBStatus
    {
        public const int join = 0;
        public const int schedule = 3;
        public const int execute = 4;
    }

    // 站位起始id
    public const int FormationStartId = 301;

    // 帮会战id
    public int scheduleId;
    public int scheduleNumber;  // 赛季号
    // 若scheduleId == 0 && lastScheduleId == 0 则说明系统关闭
    public int lastScheduleId;  // 最近一次有进度的帮会战id

    // timeRangeStart timeRangeEnd 是帮会战周期开始时间
    public int timeRangeStart;
    public int timeRangeEnd;

    // 线A/B/C/D/E/F 各自帮会数量（当前帮会战信息）
    public JsonData areaInfo;

    // 处于关闭的战斗线
    public List<int> lockedArea = new List<int>(6);
    /// <summary>
    /// Reward state object. RewardStatus reads its status field, and GetReward replaces it with
    /// status 1 plus the bonus list. UpdataWithJson and BattleInfoDefaultCallback both set it to
    /// null when their payload lacks rewardInfo.
    /// </summary>
    public JsonData rewardInfo;
    public int joinedAreaId; // 帮会报名后所在分支
    public int joinNeedMemberCount; // 报名所需最小帮会成员数
    public int formationCountLimit; // 成员提交站位上限

    /// <summary>
    /// CanStartRound and FinalLiveStatus compare it as literals: 4 matches GBStatus.execute and 0
    /// matches GBStatus.join.
    /// </summary>
    public int statusType;  // 对应 KGuildBattleStatus.type 的值
    public int statusBegin; // 当前处理开始时间
    public int statusEnd;   // 当前阶段预计结束时间

    public bool refreshFormation; // 帮会站位是否随着战斗进度刷新
    public int refreshFormationInterval; // 站位刷新间隔(s)

    public int roundTime; // 每轮开始间隔时间
    /// <summary>
    /// This field and the two after it are overwritten by each successful ListFormationInfo call,
    /// which also adds a seqId to each guildFormations entry.
    /// </summary>
    public JsonData myFormations;
    public JsonData guildFormations;
    public int guildFormationCount;
    public bool isClosed;
    /// <summary>
    /// Server time of the last successful ListFormationInfo response.
    /// </summary>
    public int lastUpdateFormTime;
    /// <summary>
    /// Merges a status payload field by field. An absent key keeps the old value, with two
    /// exceptions: lockedArea is always rebuilt, and rewardInfo becomes null.
    /// </summary>
    public void UpdataWithJson(JsonData data)
    {
        if (KPersist.ContainsKey(data, "scheduleNumber"))
        {
            scheduleNumber = KPersist.AsInt(data["scheduleNumber"]);
        }
        if (KPersist.ContainsKey(data, "scheduleId"))
        {
            // A change of schedule invalidates both live sets. ClearForFinal runs first, then
            // ClearLiveData resets whichever set playMyGuildBattle points to and saves loop 1 to
            // the local config.
            int oldId = scheduleId;
            scheduleId = KPersist.AsInt(data["scheduleId"]);
            if (oldId != scheduleId)
            {
                ClearForFinal();
                ClearLiveData();
            }
        }
        if (KPersist.ContainsKey(data, "lastScheduleId"))
        {
            lastScheduleId = KPersist.AsInt(data["lastScheduleId"]);
        }
        // Closed when both ids are 0 after this payload is applied; scheduleId 0 with
        // lastScheduleId 12 stays open. lastScheduleId is read before this check, so a payload
        // carrying both ids is judged on the new pair.
        if (scheduleId == lastScheduleId && lastScheduleId == 0)
        {
            isClosed = true;
        }
        else
        {
            isClosed = false;
        }
        if (KPersist.ContainsKey(data, "timeRange"))
        {
            timeRangeStart = KPersist.AsInt(data["timeRange"]["start"]);
            timeRangeEnd = KPersist.AsInt(data["timeRange"]["end"]);
        }
        if (KPersist.ContainsKey(data, "areaInfo"))
        {
            areaInfo = data["areaInfo"];
        }
        // Cleared even when the payload has no lockedArea, so an omitted key means no line is
        // locked.
        lockedArea.Clear();
        if (KPersist.ContainsKey(data, "lockedArea") && data["lockedArea"].IsArray)
        {
            for (int i = 0; i < data["lockedArea"].Count; i++)
            {
                lockedArea.Add(KPersist.AsInt(data["lockedArea"][i]));
            }
        }
        // All six lines locked also marks the system closed, overriding the id check above.
        // Duplicate ids in the list each count toward the six.
        if (lockedArea.Count == 6)
        {
            isClosed = true;
        }
        if (KPersist.ContainsKey(data, "joinedAreaId"))
        {
            joinedAreaId = KPersist.AsInt(data["joinedAreaId"]);
        }
        // The type becomes statusType and is matched against the GBStatus values. start and end
        // are server timestamps: CanStartRound measures from statusBegin and
        // NextStatusBeginDateTime uses statusEnd.
        if (KPersist.ContainsKey(data, "timeInfo"))
        {
            statusType = KPersist.AsInt(data["timeInfo"]["type"]);
            statusBegin = KPersist.AsInt(data["timeInfo"]["start"]);
            statusEnd = KPersist.AsInt(data["timeInfo"]["end"]);
        }

        if (KPersist.ContainsKey(data, "formationCountLimit"))
        {
            formationCountLimit = KPersist.AsInt(data["formationCountLimit"]);
        }

        if (KPersist.ContainsKey(data, "joinNeedMemberCount"))
        {
            joinNeedMemberCount = KPersist.AsInt(data["joinNeedMemberCount"]);
        }

        if (KPersist.ContainsKey(data, "refreshFormation"))
        {
            // Any value other than 1 turns refreshing off.
            refreshFormation = KPersist.AsInt(data["refreshFormation"]) == 1;
        }
        if (KPersist.ContainsKey(data, "refreshFormationInterval"))
        {
            refreshFormationInterval = KPersist.AsInt(data["refreshFormationInterval"]);
        }
        if (KPersist.ContainsKey(data, "roundTime"))
        {
            roundTime = KPersist.AsInt(data["roundTime"]);
        }
        if (KPersist.ContainsKey(data, "rewardInfo"))
        {
            rewardInfo = data["rewardInfo"];
        }
        else
        {
            rewardInfo = null;
        }

        // Restores the saved replay cursor only on the first call, and only when the saved guild
        // and schedule match the player's guild and the scheduleId just read. A later schedule
        // change does not read it again.
        if (!readConfig)
        {
            KLocalConfig config = KLocalConfig.Instance();
            if (config.guildBattleGuildId == KPlayer.Instance().guildId && config.guildBattleId == this.scheduleId)
            {
                this.liveLoop = config.guildBattleLoop;
                this.liveRound = config.guildBattleRound;
                this.liveRoundFinished = config.currentRoundFinished;
                this.liveLine = config.guildBattleLine;
            }
            readConfig = true;
        }
    }
    /// <summary>
    /// Picks the value for the current scheduleId from an object keyed by id rules, in key order,
    /// stopping at the first match. A key of the form a-b matches an inclusive range, a+ matches a
    /// and above, and a plain number matches exactly. The -1 entry is the fallback when nothing
    /// matches. Example: keys 1-10 and 11+ with scheduleId 12 skip the range, then 11 &lt;= 12
    /// selects the second value.
    /// </summary>
    private JsonData GetJsonValueFromConfig(JsonData config)
    {
        JsonData value = KPersist.ContainsKey(config, "-1") ? config["-1"] : null;
        foreach (System.Collections.DictionaryEntry item in (System.Collections.Specialized.IOrderedDictionary)config)
        {
            string key = item.Key.ToString();
            // Requiring the dash after position 0 keeps the -1 key out of the range branch; it
            // reaches the exact branch and parses as -1.
            if (key.IndexOf("-") > 0)
            {
                int pos = key.IndexOf("-");
                int from = int.Parse(key.Substring(0, pos));
                int to = int.Parse(key.Substring(key.IndexOf("-") + 1, key.Length - pos - 1));
                if (from <= scheduleId && scheduleId <= to)
                {
                    value = (JsonData)item.Value;
                    break;
                }
            }
            else if (key.IndexOf("+") > 0)
            {
                int from = int.Parse(key.Substring(0, key.Length - 1));
                if (from <= scheduleId)
                {
                    value = (JsonData)item.Value;
                    break;
                }
            }
            else
            {
                int from = int.Parse(key.ToString());
                if (from == scheduleId)
                {
                    value = (JsonData)item.Value;
                    break;
                }
            }
        }
        return value;
    }

    /// <summary>
    /// Counts whole weeks since the first term, numbered from 1. firstId packs a day as year*10000
    /// + month*100 + day. A nowDate 13 days later gives 13 / 7 + 1 = 2. Up to 6 days before that
    /// day truncates toward zero and still yields 1.
    /// </summary>
    public static int GetTermNum(int firstId, System.DateTime nowDate)
    {
        System.DateTime fd = new System.DateTime(firstId / 10000, firstId / 100 % 100, firstId % 100);
        double totalDays = (nowDate - fd).TotalDays;
        return (int)(totalDays) / 7 + 1;
    }

    /// <summary>
    /// Fetches one page of formations. startId and count are sent only when neither is -1;
    /// otherwise the server decides the range. On a non-200 response it ends without updating
    /// fields or calling back.
    /// </summary>
    public System.Collections.IEnumerator ListFormationInfo(int startId, int count, System.Action<JsonData> callback)
    {
        Hashtable param = new Hashtable();
        if (startId != -1 && count != -1)
        {
            param = new Hashtable();
            param["startId"] = startId;
            param["count"] = count;
        }
        param["scheduleId"] = scheduleId;
        KConnectorApi api = new KConnectorApi();
        yield return api.Request("logic.guildBattleHandler.listFormationInfo", param);
        KResponse<JsonData> rs = api.LastResponse();
        if (rs.code != 200)
        {
            yield break;
        }

        myFormations = rs.data["myFormations"];
        guildFormations = rs.data["guildFormations"];
        guildFormationCount = KPersist.AsInt(rs.data["guildFormationCount"]);
        lastUpdateFormTime = rs.serverTime;
        // Numbers the returned guild formations in place with seqId, starting at startId, or at 1
        // when startId is -1. Example: startId 21 with three entries gives 21, 22, 23.
        if ((object)guildFormations != null && (object)guildFormations["formationInfo"] != null && guildFormations["formationInfo"].IsArray)
        {
            JsonData oneForm;
            int start = startId == -1 ? 1 : startId;
            for (int i = 0; i < guildFormations["formationInfo"].Count; i++)
            {
                oneForm = guildFormations["formationInfo"][i];
                oneForm["seqId"] = start++;
            }
        }

        // The callback receives the whole response data, not just the formations stored above.
        if (callback != null)
        {
            callback(rs.data);
        }
    }

    /// <summary>
    /// One second after the current stage's end, shifted by the server timezone offset before
    /// conversion to DateTime.
    /// </summary>
    public System.DateTime NextStatusBeginDateTime
    {
        get
        {
            return KUtil.UnixTimestampToDateTime(statusEnd + 1 - KUtil.GetServerTimezoneOffset());
        }
    }

    /// <summary>
    /// Indexes a battle list by loopId, then lineId, rewriting each entry in place so the player's
    /// guild is always on side 1. The ref ids end up holding the guild pair of the last entry
    /// processed, and stay unchanged for an empty list.
    /// </summary>
    public void BattleInfoToDict(Dictionary<int, Dictionary<int, JsonData>> dic, JsonData data, ref int guildId1, ref int guildId2)
    {
        int myGuildId = KPlayer.Instance().guild.id;
        for (int i = 0; i < data.Count; i++)
        {
            int nowLoop = KPersist.AsInt(data[i]["loopId"]);
            // Guild, player and formation ids are swapped as pairs and the entry is flagged
            // reversed. GetNextBattleProcess uses that flag to show names in the server's original
            // order. winnerGuildId and other fields stay as they were.
            if (myGuildId == KPersist.AsInt(data[i]["guildId2"]))
            {
                // 正反面调整为我一直在正立面
                int id = KPersist.AsInt(data[i]["guildId1"]);
                data[i]["guildId1"] = myGuildId;
                data[i]["guildId2"] = id;
                id = KPersist.AsInt(data[i]["playerId1"]);
                data[i]["playerId1"] = KPersist.AsInt(data[i]["playerId2"]);
                data[i]["playerId2"] = id;
                id = KPersist.AsInt(data[i]["formationId1"]);
                data[i]["formationId1"] = KPersist.AsInt(data[i]["formationId2"]);
                data[i]["formationId2"] = id;
                data[i]["reversed"] = true;
            }
            guildId1 = KPersist.AsInt(data[i]["guildId1"]);
            guildId2 = KPersist.AsInt(data[i]["guildId2"]);
            if (!dic.ContainsKey(nowLoop))
            {
                dic[nowLoop] = new Dictionary<int, JsonData>();
            }
            int nowLine = KPersist.AsInt(data[i]["lineId"]);
            if (dic[nowLoop].ContainsKey(nowLine)) // 保留已有的type，避免被覆盖
            {
                int type = KPersist.AsInt(dic[nowLoop][nowLine]["type"]);
                data[i]["type"] = type;
            }
            dic[nowLoop][nowLine] = data[i];
        }
    }

    /// <summary>
    /// Merges a battle page into the live set chosen by playMyGuildBattle, creating that set on
    /// first use. Null, non-array or empty input changes nothing. C# cannot pass a property by ref,
    /// so the ref arguments name the backing fields directly, and this branch must mirror the
    /// liveGuildId1 and liveGuildId2 switch.
    /// </summary>
    public void AddLiveData(JsonData data)
    {
        if ((object)data == null || !data.IsArray || data.Count == 0)
        {
            return;
        }
        if (liveData == null)
        {
            liveData = new Dictionary<int, Dictionary<int, JsonData>>();
        }
        if (playMyGuildBattle)
        {
            BattleInfoToDict(liveData, data, ref liveMyGuildId1, ref liveMyGuildId2);
        }
        else
        {
            BattleInfoToDict(liveData, data, ref liveFinalGuildId1, ref liveFinalGuildId2);
        }
    }

    /// <summary>
    /// Flattens an object of arrays into a map keyed by formationId and skips entries whose seqId
    /// is 0. A formationId that repeats keeps the last entry seen.
    /// </summary>
    public void FormDataToDic(Dictionary<int, JsonData> dic, JsonData data)
    {
        foreach (System.Collections.DictionaryEntry lp in (System.Collections.Specialized.IOrderedDictionary)data)
        {
            JsonData value = (JsonData)lp.Value;
            for (int i = 0; i < value.Count; i++)
            {
                if (KPersist.AsInt(value[i]["seqId"]) != 0)
                {
                    dic[KPersist.AsInt(value[i]["formationId"])] = value[i];
                }
            }
        }
    }

    /// <summary>
    /// Keeps the raw formation object and replaces the indexed map, both in the set
    /// playMyGuildBattle selects.
    /// </summary>
    public void SetLiveForm(JsonData data)
    {
        liveFormRawData = data;
        liveFormData = new Dictionary<int, JsonData>();
        FormDataToDic(liveFormData, data);
    }

    public System.Collections.IEnumerator GetNextBattleProcess(MonoBehaviour mb, System.Action<JsonData, bool, bool> callback, bool increase)
    {
        // Prefetches when the cursor is within two loops of the last loaded one and no short page
        // has come back yet. It asks for five loops from loopCount + 1, or from loop 1 when
        // nothing is loaded, and requests formations only while the formation map is null. An area
        // id is sent when viewing another area or the final round; otherwise -1 makes the request
        // use the round id.
        if (liveLoop >= loopCount - 2 && !loopGet)
        {
            yield return mb.StartCoroutine(RequireListBattleInfo(loopCount == 0 ? 1 : loopCount + 1, 5,
                liveFormData == null ? 1 : 0, liveRound, joinedAreaId != enterAreaId || liveRound == liveFinalMatchRoundId ? enterAreaId : -1, BattleInfoDefaultCallback));
        }
        while (true)
        {
            if (increase)
            {
                if (liveLine == 3)
                {
                    liveLoop++;
                    liveLine = 1;
                }
                else
                {
                    liveLine++;
                }
            }
            else
            {
                increase = true;
            }
            if (liveData == null || !liveData.ContainsKey(liveLoop))
            {
                bool battleFinished = joinedAreaId != enterAreaId || liveRound == liveFinalMatchRoundId;
                if (!battleFinished && CheckCanPlayNextRound())
                {
                    ClearLiveData();
                    SavePlayerLive(false);
                    liveLine = 1;
                    yield return mb.StartCoroutine(GetNextBattleProcess(mb, callback, false));
                }
                else
                {
                    liveLoop = System.Math.Max(1, liveLoop - 1);
                    liveLine = 1;
                    SavePlayerLive(true);
                    callback(null, false, false);
                }
                yield break;
            }
            // A line counts only when both sides have a formation; missing lines and lines with a
            // 0 formation id are stepped over.
            if (liveData[liveLoop].ContainsKey(liveLine) &&
                KPersist.AsInt(liveData[liveLoop][liveLine]["formationId1"]) != 0 &&
                KPersist.AsInt(liveData[liveLoop][liveLine]["formationId2"]) != 0)
            {
                break;
            }
        }

        // replayWin stays true unless another guild won and either the player fought this battle
        // or the player's guild is on side 1. A viewer watching two other guilds always gets true.
        bool replayWin = true;
        bool isMine = false;
        if (KPersist.AsInt(liveData[liveLoop][liveLine]["playerId1"]) == KPlayer.Instance().id)
        {
            isMine = true;
            if (KPersist.AsInt(liveData[liveLoop][liveLine]["winnerGuildId"]) != KPlayer.Instance().guild.id)
            {
                replayWin = false;
            }
        }
        if (liveGuildId1 == KPlayer.Instance().guild.id && KPersist.AsInt(liveData[liveLoop][liveLine]["winnerGuildId"]) != KPlayer.Instance().guild.id)
        {
            replayWin = false;
        }
        // Winner and loser come from comparing winnerGuildId with side 1 after any swap, so they
        // follow the real result. GetBattleProcess and PlayReplay read these statics later.
        opponentName = livePlayerData[liveData[liveLoop][liveLine]["playerId2"].ToString()]["name"].ToString();
        winGuildName = liveGuildInfo[liveData[liveLoop][liveLine]["winnerGuildId"].ToString()]["name"].ToString();
        if (KPersist.AsInt(liveData[liveLoop][liveLine]["winnerGuildId"]) == liveGuildId1)
        {
            winPlayerName = livePlayerData[liveData[liveLoop][liveLine]["playerId1"].ToString()]["name"].ToString();
            winPlayerLv = KPersist.AsInt(livePlayerData[liveData[liveLoop][liveLine]["playerId1"].ToString()]["level"]);
            losePlayerName = opponentName;
            losePlayerLv = KPersist.AsInt(livePlayerData[liveData[liveLoop][liveLine]["playerId2"].ToString()]["level"]);
            loseGuildName = liveGuildInfo[this.liveGuildId2.ToString()]["name"].ToString();
        }
        else
        {
            winPlayerName = opponentName;
            winPlayerLv = KPersist.AsInt(livePlayerData[liveData[liveLoop][liveLine]["playerId2"].ToString()]["level"]);
            losePlayerName = livePlayerData[liveData[liveLoop][liveLine]["playerId1"].ToString()]["name"].ToString();
            losePlayerLv = KPersist.AsInt(livePlayerData[liveData[liveLoop][liveLine]["playerId1"].ToString()]["level"]);
            loseGuildName = liveGuildInfo[this.liveGuildId1.ToString()]["name"].ToString();
        }
        // replayRound carries the round only the first time this area and round are replayed; on
        // later replays it is 0.
        if (this.NeedPlayAreaRound())
        {
            replayRound = this.liveRound;
        }
        else
        {
            replayRound = 0;
        }

        // Display names undo the swap made in BattleInfoToDict, so a reversed entry shows the
        // server's side order.
        if (KPersist.ContainsKey(liveData[this.liveLoop][this.liveLine], "reversed"))
        {
            repGuildName1 = liveGuildInfo[this.liveGuildId2.ToString()]["name"].ToString();
            repGuildName2 = liveGuildInfo[this.liveGuildId1.ToString()]["name"].ToString();
            repPlayer1 = livePlayerData[liveData[this.liveLoop][this.liveLine]["playerId2"].ToString()]["name"].ToString();
            repPlayer2 = livePlayerData[liveData[this.liveLoop][this.liveLine]["playerId1"].ToString()]["name"].ToString();
        }
        else
        {
            repGuildName1 = liveGuildInfo[this.liveGuildId1.ToString()]["name"].ToString();
            repGuildName2 = liveGuildInfo[this.liveGuildId2.ToString()]["name"].ToString();
            repPlayer1 = livePlayerData[liveData[this.liveLoop][this.liveLine]["playerId1"].ToString()]["name"].ToString();
            repPlayer2 = livePlayerData[liveData[this.liveLoop][this.liveLine]["playerId2"].ToString()]["name"].ToString();
        }
        
        // Looks ahead on a copy of the cursor to tell KReplay whether another playable battle
        // exists in the loaded loops. A loop that is not loaded counts as the end.
        KReplay.isLastBattle = false;
        int line = this.liveLine;
        int loop = this.liveLoop;
        while (true)
        {
            if (line == 3)
            {
                loop++;
                line = 1;
            }
            else
            {
                line++;
            }
            if (!liveData.ContainsKey(loop))
            {
                KReplay.isLastBattle = true;
                break;
            }
            if (liveData[loop].ContainsKey(line) &&
                KPersist.AsInt(liveData[loop][line]["formationId1"]) != 0 &&
                KPersist.AsInt(liveData[loop][line]["formationId2"]) != 0)
            {
                break;
            }
        }
        // The process request makes the same area-or-round choice as the prefetch, with the
        // current line and this entry's battleId. The cursor is saved as unfinished after the
        // callback has run.
        yield return mb.StartCoroutine(GetBattleProcess(scheduleId, joinedAreaId != enterAreaId || liveRound == liveFinalMatchRoundId ? enterAreaId : -1,
           liveRound, liveLine, KPersist.AsInt(liveData[liveLoop][liveLine]["battleId"]), callback, replayWin, isMine));
        SavePlayerLive(false);
    }

    // 进入此战斗线的人信息、帮会信息、战局、每轮战斗双方及阵形ID
    public System.Collections.IEnumerator RequireListBattleInfo(int loopId, int loopCount, int isGetFormation, int roundId, int areaId, System.Action<JsonData> requireDone)
    {
        Hashtable param = new Hashtable();
        param["scheduleId"] = this.scheduleId;
        param["loopId"] = loopId;
        if (loopCount != -1)
        {
            param["loopCount"] = loopCount;
        }
        if (areaId != -1)
        {
            param["areaId"] = areaId;
        }
        else
        {
            param["roundId"] = roundId;
        }
        param["isGetFormation"] = isGetFormation;
        KConnectorApi api = new KConnectorApi();
        yield return api.Request("logic.guildBattleHandler.listBattleInfo", param);
        KResponse<JsonData> rs = api.LastResponse();
        if (rs.code != 200)
        {
            requireDone(null);
            yield break;
        }
        if (requireDone != null)
        {
            requireDone(rs.data);
        }
    }

    /// <summary>
    /// Default handler for a battle page: stores the parts present in the payload into the set
    /// chosen by playMyGuildBattle and updates the paging state.
    /// </summary>
    private void BattleInfoDefaultCallback(JsonData data)
    {
        if ((object)data == null)
        {
            return;
        }
        if (KPersist.ContainsKey(data, "guildInfo"))
        {
            liveGuildInfo = data["guildInfo"];
        }
        // New loops are measured by the change in loaded loop count, so loops already present in
        // liveData add nothing.
        int oldCount = liveData != null ? liveData.Count : 0;
        AddLiveData(data["battleInfo"]);
        // When no battle has loaded for this set yet, side 1 is taken from the guildInfo keys;
        // with several keys, the last in key order wins.
        if (liveData == null && (object)liveGuildInfo != null && liveGuildInfo.IsObject)
        {
            foreach (System.Collections.DictionaryEntry lp in (System.Collections.Specialized.IOrderedDictionary)liveGuildInfo)
            {
                this.liveGuildId1 = int.Parse(lp.Key.ToString());
            }
        }
        if (KPersist.ContainsKey(data, "formationInfo"))
        {
            SetLiveForm(data["formationInfo"]);
        }
        if (KPersist.ContainsKey(data, "playerInfo"))
        {
            livePlayerData = data["playerInfo"];
        }
        if (KPersist.ContainsKey(data, "finalInfo"))
        {
            liveFinalInfo = data["finalInfo"];
        }
        // The final round id goes to liveFinalMatchRoundId for the own-guild view and to
        // liveOtherFinalMatchId otherwise. These two fields are not switched by the flag
        // themselves.
        if (KPersist.ContainsKey(data, "finalMatchRoundId"))
        {
            if (playMyGuildBattle)
            {
                liveFinalMatchRoundId = KPersist.AsInt(data["finalMatchRoundId"]);
            }
            else
            {
                liveOtherFinalMatchId = KPersist.AsInt(data["finalMatchRoundId"]);
            }
        }
        if (KPersist.ContainsKey(data, "winnerGuildId"))
        {
            liveWinnerGuildId = KPersist.AsInt(data["winnerGuildId"]);
        }
        if (KPersist.ContainsKey(data, "rewardInfo"))
        {
            rewardInfo = data["rewardInfo"];
        }
        else
        {
            rewardInfo = null;
        }
        int currentCount = liveData != null ? liveData.Count : 0;
        int increateCount = currentCount - oldCount;
        loopCount += increateCount;
        // A page adding fewer than five new loops marks the list complete and stops prefetching.
        // Example: a page adding 3 loops to 5 already loaded gives loopCount 8 and sets loopGet.
        if (increateCount < 5)
        {
            loopGet = true;
        }
    }

    // 根据连接器数据直接判断当前状态
    public bool CanStartRound(int roundId)
    {
        if (this.statusType == 4) // 轮次进行中
        {
            if (roundId == 1 || (KUtil.NowServerTimestamp() - statusBegin - 1) / roundTime + 1 >= roundId)
            {
                return true;
            }
        }
        else if (this.statusType == 0) // 比赛未开始
        {
            return true;
        }
        return false;
    }

    // 恢复初始状态
    public void ClearLiveData()
    {
        liveData = null;
        liveFormData = null;
        liveFormRawData = null;
        liveGuildInfo = null;
        livePlayerData = null;
        liveGuildId1 = liveGuildId2 = 0;
        liveLoop = 1;
        loopCount = 0;
        loopGet = false;
        liveWinnerGuildId = 0;
        liveLine = 1;
        liveRoundFinished = false;

        KLocalConfig config = KLocalConfig.Instance();
        config.guildBattleLoop = liveLoop;
        config.Save();
    }

    /// <summary>
    /// Resets the final set's backing fields directly, whatever playMyGuildBattle is, and saves
    /// nothing. liveFinalMatchRoundId is not touched.
    /// </summary>
    public void ClearForFinal()
    {
        liveFinalData = null;
        liveFinalFormData = null;
        liveFormFinalRawData = null;
        liveFinalGuildInfo = null;
        liveFinalPlayerData = null;
        liveFinalGuildId1 = liveFinalGuildId2 = 0;
        liveFinalLoop = 1;
        liveOtherFinalMatchId = 0;
        loopFinalCount = 0;
        loopFinalGet = false;
        liveWinnerFinalGuildId = 0;
        liveFinalLine = 1;
        liveFinalRoundFinished = false;
    }

    // 战斗播放过程
    public static System.Collections.IEnumerator GetBattleProcess(int scheduleId, int areaId, int roundId, int lineId, int battleId, System.Action<JsonData, bool, bool> callback, bool isWin, bool isMine)
    {
        Hashtable param = new Hashtable();
        param["scheduleId"] = scheduleId;
        if (areaId != -1)
        {
            param["areaId"] = areaId;
        }
        else
        {
            param["roundId"] = roundId;
        }
        param["lineId"] = lineId;
        param["battleId"] = battleId;
        KConnectorApi api = new KConnectorApi();
        yield return api.Request("logic.guildBattleHandler.getBattleProcess", param);
        KResponse<JsonData> rs = api.LastResponse();
        if (rs.code != 200)
        {
            callback(null, false, false);
            yield break;
        }

        shareText = string.Format("({0},{1},{2},{3},{4},{5},{6})", scheduleId, areaId, roundId, lineId, battleId, winGuildName, loseGuildName);
        replaySceduleId = scheduleId;
        callback(rs.data, isWin, isMine);
    }

    /// <summary>
    /// Returns the final match round recorded for an area in areaInfo, or 0 when areaInfo is null
    /// or the area has no such key.
    /// </summary>
    public int GetFinalMatchRound(int areaId)
    {
        int round = 0;
        if ((object)areaInfo != null && KPersist.ContainsKey(areaInfo[areaId.ToString()], "finalMatchRoundId"))
        {
            round = KPersist.AsInt(areaInfo[areaId.ToString()]["finalMatchRoundId"]);
        }
        return round;
    }

    /// <summary>
    /// Returns 0, 1 or 2 for an area's final. During execute it gives 1 while the final round has
    /// started and the next has not. It gives 2 once the next round can start, when top1 or top2 is
    /// 0, or when no final round is known, and 0 while the final round cannot start yet. Status 0
    /// gives 2 and any other status 0. Example: final round 5 gives 0 with 4 rounds elapsed and 1
    /// with 5.
    /// </summary>
    public int FinalLiveStatus(int areaId)
    {
        int liveStatus = 0;
        if (statusType == 4)
        {
            int round = GetFinalMatchRound(areaId);
            if (round > 0)
            {
                if (KPersist.AsInt(areaInfo[areaId.ToString()]["top1"]) == 0 || KPersist.AsInt(areaInfo[areaId.ToString()]["top2"]) == 0)
                {
                    liveStatus = 2;
                }
                else if (CanStartRound(round))
                {
                    if (!CanStartRound(round + 1))
                    {
                        liveStatus = 1;
                    }
                    else
                    {
                        liveStatus = 2;
                    }
                }
            }
            else
            {
                liveStatus = 2;
            }
        }
        else if (statusType == 0)
        {
            liveStatus = 2;
        }
        return liveStatus;
    }

    /// <summary>
    /// Hands a fetched process to KReplay. Null data clears the battle log, and data without a
    /// non-null process changes nothing.
    /// </summary>
    public static void PlayReplay(JsonData data, bool isWin, bool isMine)
    {
        if ((object)data == null)
        {
            KReplay.battleLog = null;
            return;
        }
        if (KPersist.ContainsKey(data, "process") && (object)data["process"] != null)
        {
            string battleProcessString = data["process"].ToString();
            KPageFormation.battleType = KPageFormation.BattleType.pvp;
            // The previous isPlayingVideo value is captured before it is set, so
            // KMainUI.LoadBattle runs only when no replay was already playing. Later battles only
            // update the KReplay fields.
            bool playingBP = isPlayingVideo;
            isPlayingMine = isMine;
            isPlayingVideo = true;
            KReplay.isPlayGuildBattle = true;
            KReplay.winGuildName = winGuildName;
            KReplay.loseGuildName = loseGuildName;
            KReplay.isPlayMine = isMine;
            KReplay.battleLog = JsonMapper.ToObject(battleProcessString);
            KReplay.beChallenged = false;
            KReplay.replayType = 1;
            KReplay.isWinPvp = isWin;
            KReplay.playNextBattle = true;
            KReplay.winPlayerName = winPlayerName;
            KReplay.winPlayerLv = winPlayerLv;
            KReplay.losePlayerName = losePlayerName;
            KReplay.losePlayerLv = losePlayerLv;
            KReplay.replayRound = replayRound;
            KReplay.repGuildName1 = repGuildName1;
            KReplay.repGuildName2 = repGuildName2;
            KReplay.repPlayerName1 = repPlayer1;
            KReplay.repPlayerName2 = repPlayer2;
            if (!playingBP)
            {
                KMainUI.LoadBattle();
            }
        }
    }
    /// <summary>
    /// Chooses which of the paired backing fields the switching live properties use: true for the
    /// own-guild set, false for the final set.
    /// </summary>
    public bool playMyGuildBattle = true;
    public int liveFinalMatchRoundId;
    public int liveOtherFinalMatchId;

    private Dictionary<int, Dictionary<int, JsonData>> liveMyData, liveFinalData;
    private Dictionary<int, JsonData> liveMyFormData, liveFinalFormData;
    private JsonData liveFormMyRawData;
    private JsonData liveFormFinalRawData;
    private JsonData liveMyPlayerData, liveFinalPlayerData;
    private JsonData liveMyGuildInfo, liveFinalGuildInfo;

    private int liveMyGuildId1;
    private int liveMyGuildId2;
    private int liveFinalGuildId1;
    private int liveFinalGuildId2;

    private int liveWinnerMyGuildId;
    private int liveWinnerFinalGuildId;
    private JsonData liveMyFinalInfo, liveOtherFinalInfo;

    public bool liveMyRoundFinished;
    public bool liveFinalRoundFinished;

    /// <summary>
    /// Round being replayed; one value serves both views rather than being switched.
    /// </summary>
    public int liveRound =1;
    private int liveMyLoop = 1;
    private int liveFinalLoop = 1;
    /// <summary>
    /// Every property of this kind below follows one pattern: get and set pass through to the
    /// own-guild field when playMyGuildBattle is true, and to the final field otherwise.
    /// </summary>
    public int liveWinnerGuildId
    {
        get
        {
            return playMyGuildBattle ? this.liveWinnerMyGuildId : this.liveWinnerFinalGuildId;
        }
        set
        {
            if (playMyGuildBattle)
            {
                this.liveWinnerMyGuildId = value;
            }
            else
            {
                this.liveWinnerFinalGuildId = value;
            }
        }
    }

    public JsonData liveFinalInfo
    {
        get
        {
            return playMyGuildBattle ? this.liveMyFinalInfo : this.liveOtherFinalInfo;
        }
        set
        {
            if (playMyGuildBattle)
            {
                this.liveMyFinalInfo = value;
            }
            else
            {
                this.liveOtherFinalInfo = value;
            }
        }
    }

    // 客户端关联
    public int enterAreaId = 1; // 1~6
    public Dictionary<int, JsonData> historyData = new Dictionary<int, JsonData>();
    public bool[] hasOpened = new bool[6];
    /// <summary>
    /// Indexed by enterAreaId - 1. SavePlayerLive writes it when not replaying the own guild's
    /// regular rounds: -1 once finished, otherwise the current loop.
    /// </summary>
    public int[] finalStatus = new int[6];
    private int liveMyLine = 1;
    private int liveFinalLine = 1;

    /// <summary>
    /// Loop part of the replay cursor; liveLine holds the line part, which runs from 1 to 3.
    /// </summary>
    public int liveLoop
    {
        get
        {
            return playMyGuildBattle ? this.liveMyLoop : this.liveFinalLoop;
        }
        set
        {
            if (playMyGuildBattle)
            {
                this.liveMyLoop = value;
            }
            else
            {
                this.liveFinalLoop = value;
            }
        }
    }

    public Dictionary<int, Dictionary<int, JsonData>> liveData
    {
        get
        {
            return playMyGuildBattle ? this.liveMyData : this.liveFinalData;
        }
        set
        {
            if (playMyGuildBattle)
            {
                this.liveMyData = value;
            }
            else
            {
                this.liveFinalData = value;
            }
        }
    }

    public Dictionary<int, JsonData> liveFormData
    {
        get
        {
            return playMyGuildBattle ? this.liveMyFormData : this.liveFinalFormData;
        }
        set
        {
            if (playMyGuildBattle)
            {
                this.liveMyFormData = value;
            }
            else
            {
                this.liveFinalFormData = value;
            }
        }
    }

    public JsonData liveFormRawData
    {
        get
        {
            return playMyGuildBattle ? this.liveFormMyRawData : this.liveFormFinalRawData;
        }
        set
        {
            if (playMyGuildBattle)
            {
                this.liveFormMyRawData = value;
            }
            else
            {
                this.liveFormFinalRawData = value;
            }
        }
    }

    public JsonData livePlayerData
    {
        get
        {
            return playMyGuildBattle ? this.liveMyPlayerData : this.liveFinalPlayerData;
        }
        set
        {
            if (playMyGuildBattle)
            {
                this.liveMyPlayerData = value;
            }
            else
            {
                this.liveFinalPlayerData = value;
            }
        }
    }

    public JsonData liveGuildInfo
    {
        get
        {
            return playMyGuildBattle ? this.liveMyGuildInfo : this.liveFinalGuildInfo;
        }
        set
        {
            if (playMyGuildBattle)
            {
                this.liveMyGuildInfo = value;
            }
            else
            {
                this.liveFinalGuildInfo = value;
            }
        }
    }

    public int liveGuildId1
    {
        get
        {
            return playMyGuildBattle ? this.liveMyGuildId1 : this.liveFinalGuildId1;
        }
        set
        {
            if (playMyGuildBattle)
            {
                this.liveMyGuildId1 = value;
            }
            else
            {
                this.liveFinalGuildId1 = value;
            }
        }
    }

    public int liveGuildId2
    {
        get
        {
            return playMyGuildBattle ? this.liveMyGuildId2 : this.liveFinalGuildId2;
        }
        set
        {
            if (playMyGuildBattle)
            {
                this.liveMyGuildId2 = value;
            }
            else
            {
                this.liveFinalGuildId2 = value;
            }
        }
    }

    public int liveLine
    {
        get
        {
            return playMyGuildBattle ? this.liveMyLine : this.liveFinalLine;
        }
        set
        {
            if (playMyGuildBattle)
            {
                this.liveMyLine = value;
            }
            else
            {
                this.liveFinalLine = value;
            }
        }
    }

    public bool liveRoundFinished
    {
        get
        {
            return playMyGuildBattle ? this.liveMyRoundFinished : this.liveFinalRoundFinished;
        }
        set
        {
            if (playMyGuildBattle)
            {
                this.liveMyRoundFinished = value;
            }
            else
            {
                this.liveFinalRoundFinished = value;
            }
        }
    }

    private int loopMyCount;
    private int loopFinalCount;
    /// <summary>
    /// Number of loops loaded so far for the selected set; the next prefetch starts at this value
    /// plus one.
    /// </summary>
    public int loopCount
    {
        get
        {
            return this.playMyGuildBattle ? this.loopMyCount : this.loopFinalCount;
        }
        set
        {
            if (this.playMyGuildBattle)
            {
                this.loopMyCount = value;
            }
            else
            {
                this.loopFinalCount = value;
            }
        }
    }

    private bool loopMyGet = false;
    private bool loopFinalGet = false;
    /// <summary>
    /// Set when a page returns fewer than five new loops, after which GetNextBattleProcess stops
    /// prefetching.
    /// </summary>
    public bool loopGet
    {
        get
        {
            return this.playMyGuildBattle ? this.loopMyGet : this.loopFinalGet;
        }
        set
        {
            if (this.playMyGuildBattle)
            {
                this.loopMyGet = value;
            }
            else
            {
                this.loopFinalGet = value;
            }
        }
    }

    /// <summary>
    /// Static replay labels shared by every instance. GetNextBattleProcess fills them,
    /// GetBattleProcess reads the guild names for shareText, and PlayReplay copies them into
    /// KReplay.
    /// </summary>
    public static string opponentName;
    public static string winGuildName;
    public static string winPlayerName;
    public static int winPlayerLv;

    public static string loseGuildName;
    public static string losePlayerName;
    public static int losePlayerLv;
    public static string shareText;
    public static string repGuildName1;
    public static string repGuildName2;
    public static int replaySceduleId;
    public static int replayRound;
    public static string repPlayer1;
    public static string repPlayer2;

    /// <summary>
    /// Keys are enterAreaId * 100000 + round, so area 3 round 7 gives 300007. Entries are only
    /// added, never removed, for the life of the instance.
    /// </summary>
    private List<int> playAreaRoundRecord = new List<int>();
    private bool readConfig = false;

    public static bool isPlayingVideo = false;   // Playing the battle process
    public static bool isPlayingMine = false;       // Playing the process in which I battled in
    public bool liveEnd = false;

    /// <summary>
    /// Saves the cursor to KLocalConfig, and sets liveRoundFinished, when side 1 is the player's
    /// guild and the round is not the final match round. Otherwise it records progress for the
    /// entered area in finalStatus.
    /// </summary>
    public void SavePlayerLive(bool finished)
    {
        if (this.liveGuildId1 == KPlayer.Instance().guild.id && this.liveFinalMatchRoundId != this.liveRound)
        {
            KLocalConfig config = KLocalConfig.Instance();
            config.guildBattleGuildId = KPlayer.Instance().guild.id;
            config.guildBattleId = this.scheduleId;
            this.liveRoundFinished = config.currentRoundFinished = finished;
            config.guildBattleLoop = liveLoop;
            config.guildBattleRound = liveRound;
            config.guildBattleLine = liveLine;
            config.Save();
        }
        else
        {
            this.finalStatus[this.enterAreaId - 1] = finished ? -1 : this.liveLoop;
        }
    }

    /// <summary>
    /// Advances liveRound when possible and reports whether it did. With data loaded and a winner
    /// other than side 1, a winner id of 0 included, it jumps to the final match round if that
    /// round can start. Otherwise it tries the next round.
    /// </summary>
    public bool CheckCanPlayNextRound()
    {
        if (this.liveData != null && this.liveWinnerGuildId != this.liveGuildId1)
        {
            if (this.CanStartRound(this.liveFinalMatchRoundId))
            {
                this.liveRound = this.liveFinalMatchRoundId;
                return true;
            }
        }
        else if (this.CanStartRound(this.liveRound + 1))
        {
            this.liveRound++;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Returns true once per area and round pair, recording the pair, and false on every later
    /// call.
    /// </summary>
    public bool NeedPlayAreaRound()
    {
        int roundInfo = this.enterAreaId * 100000 + this.liveRound;
        if (this.playAreaRoundRecord.Contains(roundInfo))
        {
            return false;
        }
        this.playAreaRoundRecord.Add(roundInfo);
        return true;
    }

    /// <summary>
    /// Maps reward state to 0 when there is no reward info and 1 when status is nonzero. Status 0
    /// gives 3 if the guild level is 2 or lower, and 2 otherwise.
    /// </summary>
    public int RewardStatus()
    {
        if ((object)rewardInfo == null)
        {
            return 0;
        }
        if (KPersist.AsInt(this.rewardInfo["status"]) == 0)
        {
            return KPlayer.Instance().guild.lv <= 2 ? 3 : 2;
        }
        else
        {
            return 1;
        }
    }

    /// <summary>
    /// Claims the guild reward for the schedule. Error 31014 shows a floating message; other errors
    /// end silently without calling back. On success the guild gold is updated when the response
    /// carries it, and rewardInfo is rebuilt with status 1, so RewardStatus then returns 1.
    /// </summary>
    public System.Collections.IEnumerator GetReward(System.Action callback)
    {
        Hashtable param = new Hashtable();
        param["scheduleId"] = scheduleId;
        KConnectorApi api = new KConnectorApi();
        yield return api.Request("logic.guildBattleHandler.receiveGuildReward", param);
        KResponse<JsonData> rs = api.LastResponse();
        if (rs.code != 200)
        {
            if (rs.code == 31014)
            {
                KMainUI.CreateFloatMsg(KConfig.Txt("ui_guildbt_113"), 0, 0, 0);
            }
            yield break;
        }
        if (KPersist.ContainsKey(rs.data, "curGuildGold"))
        {
            KPlayer.Instance().guild.gold = KPersist.AsInt(rs.data["curGuildGold"]);
        }
        rewardInfo = new JsonData();
        rewardInfo["status"] = 1;
        rewardInfo["reward"] = rs.data["bonusList"];
        if (callback != null)
        {
            callback();
        }
    }
}
