/*
 * Holds one raid as reported by the server and links raids that belong to multi-part bosses.
 * UpdateWithJson fills the fields from a server object and takes the boss definition from
 * KConfig.raidBoss; status values follow RaidStat. GroupRaids collects raids sharing a groupId
 * into arrays ordered by boss.groupIndex, then counts for each raid how many unclaimed rewards lie
 * before and after it in its group. The static coroutines ask the server for raid counts and
 * neighbouring saga ids.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using LitJson;

public class KRaid
{
    /// <summary>
    /// Values of status: 0 while the raid runs, 3 when it is over.
    /// </summary>
    public static class RaidStat
    {
        public const int Open = 0;
        public const int Calculating = 1;
        public const int Shutdowned = 2;
        public const int Over = 3;
        public const int ShutdownEnd = 4;
        public const int STATUS_NOT_SUMMONED = 5;
        public const int WAITING_PLAYER = 6;
        public const int Rewarded = 7;
    }

    /// <summary>
    /// Cheer buff targets: the attribute indices of KCharacter.GetAttrWithIndex (0 AD, 1 MD,
    /// 2 ADefence, 3 MDefence).
    /// </summary>
    public enum BuffTarget { MAIN_HERO, FRENZY_GIRLS, SUPPORT_HEROES, HERO }

    public KRaidBoss boss;
    public int sagaId;
    public int summonPlayerId;
    public string summonPlayerName;
    public int bossId;
    public float progress;
    public int joinedCount;
    public int timeEnd;
    public bool joined;
    public bool win;
    public int status;
    public bool isGetBonus;
    public int guildId;

    public JsonData bonusList;

    public int summonFriendStatus;

    public bool shutdown;

    public int recordTime;
    public int attackMagic;
    public int atkMagicTime;
    public int defenceMagic;
    public int defMagicTime;
    public bool canStartMagic;
    public JsonData magicRecords;

    public KBuff[] cheerBuffs;

    public int maxDamage = -1;
    public int totalDamage = -1;

    public bool requesedtAllInfo;
    public int myRank = -1;
    public int totalRank = -1;
    public JsonData contriRankData;

    /// <summary>
    /// Raids of the same group by groupIndex, one array shared by all members; set by GroupRaids
    /// and null for ungrouped raids.
    /// </summary>
    public KRaid[] group;
    /// <summary>
    /// Unclaimed rewards earlier and later in the group, set by UpdateRewardCount.
    /// </summary>
    public int prevRewardCount;
    public int nextRewardCount;
    public int groupId;
    public int boolGroupFinished;

    public KRaid(JsonData json)
    {
        UpdateWithJson(json);
    }

    public KRaid()
    {
    }

    /// <summary>
    /// The keys from sagaId to status are read without a presence check; the rest are optional and
    /// keep their previous values when absent, so calling this on an existing raid merges the
    /// update.
    /// </summary>
    public void UpdateWithJson(JsonData json) {
        sagaId = json["sagaId"].AsInt();
        summonPlayerId = json["summonPlayerId"].AsInt();
        summonPlayerName = json["summonPlayerName"].ToString();
        bossId = json["bossId"].AsInt();
        boss = KConfig.raidBoss[bossId];
        progress = json["progress"].AsFloat();
        joinedCount = json["joinedCount"].AsInt();
        joined = json["joined"].AsBool();
        isGetBonus = json["isGetBonus"].AsInt() != 0;
        win = json["win"].AsBool();
        status = json["status"].AsInt();
        if (json.ContainsKey("guildId")) {
            guildId = json["guildId"].AsInt();
        }

        // Only a string date is converted, to seconds since 1970-01-01; for example "1970-01-02
        // 00:00:00" gives 86400. An int value is not read.
        if (json.ContainsKey("recordTime") && !json["recordTime"].IsInt) {
            recordTime = (int)((DateTime.Parse(json["recordTime"].ToString()) - new DateTime(1970, 1, 1)).TotalSeconds);
        }
        // Each magic level and its time are read together; the time key has no check of its own.
        if (json.ContainsKey("attackMagic")) {
            attackMagic = json["attackMagic"].AsInt();
            atkMagicTime = json["atkMagicTime"].AsInt();
        }
        if (json.ContainsKey("defenceMagic")) {
            defenceMagic = json["defenceMagic"].AsInt();
            defMagicTime = json["defMagicTime"].AsInt();
        }
        if (json.ContainsKey("magicRecords") && json["magicRecords"].IsArray) {
            magicRecords = json["magicRecords"];
        }
        if (json.ContainsKey("canStartMagic")) {
            canStartMagic = json["canStartMagic"].AsBool();
        }
        if (json.ContainsKey("deadLine")) {
            timeEnd = json["deadLine"].AsInt();
        }

        if (json.ContainsKey("bonusList")) {
            bonusList = json["bonusList"];
        }

        if (json.ContainsKey("groupId")) {
            groupId = json["groupId"].AsInt();
        }

        if (json.ContainsKey("boolGroupFinished") && json["boolGroupFinished"] != null) {
            boolGroupFinished = json["boolGroupFinished"].AsInt();
        }
    }

    public int TimeLeft
    {
        get
        {
            // Seconds until the deadline; negative once it has passed.
            return timeEnd - KUtil.NowServerTimestamp();
        }
    }

    public bool CanShowDetail
    {
        get
        {
            return status != (int)RaidStat.STATUS_NOT_SUMMONED && status != (int)RaidStat.WAITING_PLAYER;
        }
    }

    public bool NeedUpdate
    {
        get
        {
            return status != (int)RaidStat.Over && status != (int)RaidStat.ShutdownEnd;
        }
    }

    public bool CanSummon
    {
        get
        {
            bool can;
            // Union raids can be summoned whenever the raid is not Open; other raids are blocked
            // only while the player has joined an Open one.
            if (boss.type == KRaidBoss.RaidType.Union)
            {
                can = status != 0;
            }
            else
            {
                can = !(joined && status == 0);
            }
            return can;
        }
    }

    public void InitBuffs()
    {
        if (attackMagic <= 0 && defenceMagic <= 0)
        {
            cheerBuffs = null;
            return;
        }

        // Attack fills the next two slots for the main hero and frenzy girls, and defence the next
        // two for support heroes and hero, each with the level divided by 100. For example,
        // attackMagic 0 and defenceMagic 150 put factor 1.5 in slots 0 and 1 and leave slots 2 and
        // 3 null.
        cheerBuffs = new KBuff[4];
        int index = 0;
        if (attackMagic > 0) {
            cheerBuffs[index] = new KBuff(0);
            cheerBuffs[index].modifier = new KAttributeModifier(0, attackMagic / 100.0f);
            cheerBuffs[index++].attribute = (int)BuffTarget.MAIN_HERO;

            cheerBuffs[index] = new KBuff(0);
            cheerBuffs[index].modifier = new KAttributeModifier(0, attackMagic / 100.0f);
            cheerBuffs[index++].attribute = (int)BuffTarget.FRENZY_GIRLS;
        }
        if (defenceMagic > 0) {
            cheerBuffs[index] = new KBuff(0);
            cheerBuffs[index].modifier = new KAttributeModifier(0, defenceMagic / 100.0f);
            cheerBuffs[index++].attribute = (int)BuffTarget.SUPPORT_HEROES;

            cheerBuffs[index] = new KBuff(0);
            cheerBuffs[index].modifier = new KAttributeModifier(0, defenceMagic / 100.0f);
            cheerBuffs[index].attribute = (int)BuffTarget.HERO;
        }
    }

    /// <summary>
    /// Coroutine that refreshes the player's normal and guild raid counts and redraws the header if
    /// one exists; a non-200 reply changes nothing.
    /// </summary>
    public static IEnumerator RequireAllRaid() {
        KConnectorApi api = new KConnectorApi();
        yield return api.Request("logic.sagaHandler.statusTip", null);
        KResponse<JsonData> rs = api.LastResponse();

        if (rs.code != 200) {
            yield break;
        }

        if (rs.data.ContainsKey("normalSagaTip")) {
            KPlayer.Instance().raidCountEnv = rs.data["normalSagaTip"].AsInt();
        }
        if (rs.data.ContainsKey("guildSagaTip")) {
            KPlayer.Instance().raidCountMixed = rs.data["guildSagaTip"].AsInt();
        }
        if (KMainUI.Instance().uiHeader != null) {
            KMainUI.Instance().uiHeader.UpdateRaidCount();
        }
    }

    /// <summary>
    /// The forward pass sets prevRewardCount to the number of claimable raids (status 3, joined,
    /// bonus not taken) before each slot; the backward pass sets nextRewardCount to those after it.
    /// Claimable, unclaimable, claimable gives prev 0,1,1 and next 1,1,0. Null slots are skipped.
    /// </summary>
    public static void UpdateRewardCount(KRaid[] group) {
        if (group == null) {
            return;
        }

        int rewardCount = 0;
        for (int i = 0; i < group.Length; ++i) {
            if (group[i] != null) {
                group[i].prevRewardCount = rewardCount;
                if (group[i].status == 3 && group[i].joined && !group[i].isGetBonus) {
                    rewardCount += 1;
                }
            }
        }

        rewardCount = 0;
        for (int i = group.Length - 1; i >= 0; --i) {
            if (group[i] != null) {
                group[i].nextRewardCount = rewardCount;
                if (group[i].status == 3 && group[i].joined && !group[i].isGetBonus) {
                    rewardCount += 1;
                }
            }
        }
    }

    public static void GroupRaids() {
        // Only raids whose boss has groupCount above zero are grouped, and their old group links
        // are cleared first.
        List<KRaid> arr = new List<KRaid>(KPlayer.Instance().raids.Count);
        foreach (KeyValuePair<int, KRaid> kvp in KPlayer.Instance().raids) {
            if (kvp.Value.boss.groupCount  > 0) {
                arr.Add(kvp.Value);
                kvp.Value.group = null;
            }
        }
        // Sorting by groupId puts each group's raids side by side, so a change of groupId during
        // the walk starts a new group.
        arr.Sort((KRaid x, KRaid y) => { return x.groupId.CompareTo(y.groupId) ; });

        int groupId = -1;
        for (int i = 0; i < arr.Count; ++i) {
            if (groupId != arr[i].groupId) {
                // The array size comes from the first raid's boss, and each raid goes in slot
                // groupIndex - 1, so groupIndex is 1-based and must not exceed groupCount.
                KRaid[] raidGroup = new KRaid[arr[i].boss.groupCount];
                raidGroup[arr[i].boss.groupIndex - 1] = arr[i];
                arr[i].group = raidGroup;
                groupId = arr[i].groupId;

                // A new group means the previous one is complete, so its reward counts are
                // computed now; the last group is handled after the loop.
                if (i != 0) {
                    UpdateRewardCount(arr[i-1].group);
                }
            } else {
                arr[i].group = arr[i-1].group;
                arr[i].group[arr[i].boss.groupIndex - 1] = arr[i];
            }
        }

        if (arr.Count > 0 && arr[arr.Count-1].group != null) {
            UpdateRewardCount(arr[arr.Count-1].group);
        }
    }

    /// <summary>
    /// In a group, the bonus counts as taken only if no claimable raid comes before this one.
    /// </summary>
    public bool isGetBonusInGroup() {
        if (boss.groupCount > 0) {
            return isGetBonus && prevRewardCount == 0;
        }
        return isGetBonus;
    }

    public bool IsLastInGroup() {
        if (group == null) {
            return true;
        }
        // groupIndex is 1-based, so the scan starts at the slot after this raid's own.
        for (int i = boss.groupIndex; i < group.Length; ++i) {
            if (group[i] != null) {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Type 0 sends this saga id as minId, type 1 as maxId, and any other type sends neither; union
    /// raids are looked up by guild, others by summoner. The action gets the reply data and the
    /// type, and is skipped on a non-200 reply.
    /// </summary>
    public System.Collections.IEnumerator SearchCurActSagaId(int type, Action<JsonData, int> action) {
        KConnectorApi api = new KConnectorApi();
        Hashtable h = new Hashtable();
        string apiRoute = "logic.sagaHandler.searchCurActSagaId";
        if (boss.type != KRaidBoss.RaidType.Union) {
            h["playerId"] = summonPlayerId;
        } else {
            h["guildId"] = guildId;
        }
        h["actId"] = boss.opEvent.id;
        if (type == 0) {
            h["minId"] = sagaId;
        } else if (type == 1) {
            h["maxId"] = sagaId;
        }

        yield return api.Request(apiRoute, h);
        KResponse<JsonData> res = api.LastResponse();

        if (res.code != 200) {
            yield break;
        }
        if (action != null) {
            action(res.data, type);
        }
    }

    public bool HasWinInGroup()
    {
        // True when any raid in the group has status 3 (Over); false for ungrouped raids.
        if (boss.groupCount > 0 && group != null) {
            foreach (var raid in group) {
                if (raid != null && raid.status == 3) {
                    return true;
                }
            }
            return false;
        }
        return false;
    }
}
