/*
 * Client-side guild model: KGuildMember is a plain roster row, and KGuild holds one guild's state
 * parsed from server JSON. The static GetGuildInfo coroutine requests guild info, builds a KGuild
 * through CreateExisted, stores it on the KPlayer singleton, refreshes the guild level buff when
 * needed and copies per-player guild counters through UpdatePlayerInfo. CreateExisted copies the
 * battle objects from the guild currently on the player, so it must run before that guild is
 * replaced. Other members derive level-up time and cost from KConfig.guildLvUpData, check
 * permissions against guildAuthority.json by the player's guildPosition, and make further server
 * requests for members and the battle index.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using LitJson;
using UnityEngine;

public class KGuildMember
{
    public int playerId;
    public string name;
    public int lv;
    public int role;
    public int avatar;
    public int honor;
}

public class KGuild
{
    /// <summary>
    /// PlayerHaveAuthority compares these values as ints with the numbers listed in
    /// guildAuthority.json, so inserting or reordering members shifts every later value and changes
    /// which permission each config entry grants.
    /// </summary>
    public enum Authority
    {
        EditNotice,
        CheckLog,
        SeeMember,
        SummonRaid,
        SetRequirements,
        HandleApply,
        Abdicate,
        Dismiss,
        KickAssginVice,
        KickAssginElder,
        KickAssginMember,
        LvUp,                   // 公会-升级
        OpenGuildDiscovery,     // 开启GuildDiscovery定时器。
        CloseGuildDiscovery,    // 关闭GuildDiscovery定时器。
        SignInBattle,
    }

    public const int lvMax = 15;
    /// <summary>
    /// Also sent as the page size in SearchMember, so one request returns at most this many
    /// members.
    /// </summary>
    public const int MemberMax = 50;
    public const int createCost = 300;
    /// <summary>
    /// LvUpCountForRaid subtracts this from a raid id to pick its config key, so raid 1001 reads
    /// needHead1.
    /// </summary>
    public const int RaidId = 1001;
    public static int RaidCount = 5;
    public int id;
    public string name;
    public int avatar;

    public int chairmanId;
    public string chairmanName;
    public int createPlayerId;

    /// <summary>
    /// Backing field for lv; the factories write it directly so that loading a guild never triggers
    /// the level buff update in the lv setter.
    /// </summary>
    private int _lv;

    public int gold; // 公会经验
    public int guildMaxGold; //公会经验上限
    /// <summary>
    /// Compared with guildBattle.joinNeedMemberCount in CanSignInBattle; CreateNew leaves it at
    /// this default.
    /// </summary>
    public int personNumber = 1;
    public List<KGuildMember> members;
    public int status;
    public int thresholdLv;

    /// <summary>
    /// Server timestamp in seconds; lvUpProgress below is the minutes already accumulated at that
    /// moment, and CurrentProgress adds whole minutes elapsed since then.
    /// </summary>
    public int lvUpStartTime;

    public int lvUpProgress;
    // 公告
    public int noticeId;

    public string noticeContent;

    public string codeId;
    public JsonData raidStData;
    public int canApply;
    public int viceCount;
    public int elderCount;
    /// <summary>
    /// Local wall-clock end time, computed in SetLvUpStartTimeAndProgress.
    /// </summary>
    public DateTime lvUpEndTime;
    public JsonData guildBattleInfo;
    public KGuildBattle guildBattle;
    public KGuildBattle lastGuildBattle;

    private KGuild()
    {
    }

    /// <summary>
    /// Fields id, name, avatar, level, personNumber and thresholdLv are required in the JSON; every
    /// other key is optional and keeps its default when absent. Battle objects never come from the
    /// JSON; they are copied from the guild already on the player so a refresh does not lose them.
    /// </summary>
    public static KGuild CreateExisted(JsonData json)
    {
        KGuildBattle guildBattle = null;
        KGuildBattle lastGuildBattle = null;
        if (KPlayer.Instance().guild != null)
        {
            if (KPlayer.Instance().guild.guildBattle != null)
            {
                guildBattle = KPlayer.Instance().guild.guildBattle;
            }
            if (KPlayer.Instance().guild.lastGuildBattle != null)
            {
                lastGuildBattle = KPlayer.Instance().guild.lastGuildBattle;
            }
        }
        var guild = new KGuild();
        guild.guildBattle = guildBattle;
        guild.lastGuildBattle = lastGuildBattle;

        guild.id = KPersist.AsInt(json["id"]);
        guild.name = json["name"].ToString();
        guild.avatar = KPersist.AsInt(json["avatar"]);
        guild._lv = KPersist.AsInt(json["level"]);
        if (KPersist.ContainsKey(json, "guildGold")) {
            guild.gold = KPersist.AsInt(json["guildGold"]);
        }
        if (KPersist.ContainsKey(json, "guildMaxGold"))
        {
            guild.guildMaxGold = KPersist.AsInt(json["guildMaxGold"]);
        }

        guild.personNumber = KPersist.AsInt(json["personNumber"]);

        if (KPersist.ContainsKey(json, "createPlayer")) {
            guild.createPlayerId = KPersist.AsInt(json["createPlayer"]);
        }

        if (KPersist.ContainsKey(json, "chairmanId")) {
            guild.chairmanId = KPersist.AsInt(json["chairmanId"]);
        }

        if (KPersist.ContainsKey(json, "chairmanName")) {
            guild.chairmanName = json["chairmanName"].ToString();
        }

        if (KPersist.ContainsKey(json, "status")) {
            guild.status = KPersist.AsInt(json["status"]);
        }


        guild.thresholdLv = KPersist.AsInt(json["thresholdLv"]);

        // Both keys are needed because the end time uses start time and progress together; _lv is
        // already set above, which matters since the end time depends on the level.
        if (KPersist.ContainsKey(json, "lvUpStartTime") && KPersist.ContainsKey(json, "lvUpProcess")) {
            guild.SetLvUpStartTimeAndProgress(
                KPersist.AsInt(json["lvUpStartTime"]),
                KPersist.AsInt(json["lvUpProcess"]));
        }

        if (KPersist.ContainsKey(json, "codeId")) {
            guild.codeId = json["codeId"].ToString();
        }

        if (KPersist.ContainsKey(json, "canApply")) {
            guild.canApply = KPersist.AsInt(json["canApply"]);
        }

        return guild;
    }

    /// <summary>
    /// A freshly created guild starts at level 1 with zero gold; createPlayer and guildMaxGold must
    /// be present, while chairman, status and personNumber keep their defaults.
    /// </summary>
    public static KGuild CreateNew(JsonData json)
    {
        var guild = new KGuild();

        guild.id = KPersist.AsInt(json["id"]);
        guild.name = json["name"].ToString();
        guild.avatar = KPersist.AsInt(json["avatar"]);
        guild.createPlayerId = KPersist.AsInt(json["createPlayer"]);
        guild._lv = 1;
        guild.gold = 0;
        guild.guildMaxGold = KPersist.AsInt(json["guildMaxGold"]);
        return guild;
    }

    public static void UpdatePlayerInfo(JsonData json)
    {
        var player = KPlayer.Instance();

        // Missing guildId or privileges mean the player has no guild or position and are stored as
        // 0; the counters below are read unconditionally.
        player.guildId = KPersist.ContainsKey(json, "guildId") ? KPersist.AsInt(json["guildId"]) : 0;
        player.guildPosition = KPersist.ContainsKey(json, "privileges") ? KPersist.AsInt(json["privileges"]) : 0;
        player.honorPoint = KPersist.AsInt(json["honor"]);
        player.resetSerialTime = KPersist.AsInt(json["lastContributeTime"]);
        player.serialCount = KPersist.AsLong(json["todayContributeCount"]);
        player.guildTaskStartTime = KPersist.AsInt(json["lastFinishTaskTime"])+2; // 这里加2秒是为了要让客户端判断刷新的时候漏过这两秒

        if (KPersist.ContainsKey(json, "currentTask"))
        {
            player.guildTaskType = KPersist.AsInt(json["currentTask"]);
        }
        if (KPersist.ContainsKey(json, "currentTaskGrade"))
        {
            player.guildTaskGrade = KPersist.AsInt(json["currentTaskGrade"]);
        }
        // The task parameters arrive as a JSON-encoded string and are parsed only when present, a
        // string, and not the literal text "null".
        if (KPersist.ContainsKey(json, "currentTaskParams") && json["currentTaskParams"] != null && json["currentTaskParams"].IsString && json["currentTaskParams"].ToString() != "null")
        {
            player.guildTaskCondition = KPersist.ToObject(json["currentTaskParams"].ToString());
        }
        if (KPersist.ContainsKey(json, "currentTaskSt"))
        {
            player.guildTaskProgress = KPersist.AsInt(json["currentTaskSt"]);
        }
        if (KPersist.ContainsKey(json, "currentTaskStatus"))
        {
            player.guildTaskStatus = KPersist.AsInt(json["currentTaskStatus"]);
        }
        player.resetDiscountTime = KPersist.AsInt(json["lastClearCDTime"]);
        player.discountCount = KPersist.AsInt(json["todayClearCDCount"]);
        player.resetCollectTime = KPersist.AsInt(json["lastTaskRefreshTime"]);
        player.collectCount = KPersist.AsInt(json["todayTaskRefreshCount"]);
        player.guildLastBlessTime = KPersist.AsInt(json["lastBlessTime"]);
        player.lastGetOutTime = KPersist.AsInt(json["lastGetOutTime"]);
    }

    /// <summary>
    /// Roles 1 to 4 map to text keys and any other value yields an empty string; SearchMember
    /// counts role 2 as vice and role 3 as elder.
    /// </summary>
    public static string StringForRole(int role)
    {
        switch (role)
        {
            case 1:
                return KConfig.Txt("guilPos_1");
            case 2:
                return KConfig.Txt("guilPos_2");
            case 3:
                return KConfig.Txt("guilPos_3");
            case 4:
                return KConfig.Txt("guilPos_4");

            default:
                return string.Empty;
        }
    }

    public void SetLvUpStartTimeAndProgress(int lvUpStartTime, int progress)
    {
        this.lvUpStartTime = lvUpStartTime;
        this.lvUpProgress = progress;
        // Remaining seconds are start + (total - progress) * 60 - server now, added to local time
        // so clock offset between client and server cancels out. Example: start 1000, total 60,
        // progress 10, server now 2000 gives 1000 + 3000 - 2000 = 2000 seconds from now.
        lvUpEndTime = DateTime.Now.AddSeconds(lvUpStartTime + (TotalProcessForGuild() - progress) * 60 - KUtil.NowServerTimestamp());
    }

    public int ViceChairmanMaxCount(int lv)
    {
        // Level 1 allows 1, level 5 allows 2, level 15 allows 4.
        return lv / 5 + 1;
    }
    public int lv
    {
        get
        {
            return _lv;
        }
        set
        {

            // Only a rise in level refreshes the player's level buff; an equal or lower value is
            // just stored.
            if (value > _lv)
            {
                KPlayer.Instance().UpdateGuildLvBuff(value);
            }
            _lv = value;
        }
    }

    public int ElderMaxCount(int lv)
    {
        // Level 1 allows 2, level 3 allows 3, level 15 allows 7.
        return lv / 3 + 2;
    }

    /// <summary>
    /// Counts members with privileges 2 and 3 into viceCount and elderCount, then hands the raw
    /// data to action. A non-200 reply ends the coroutine without calling action and leaves the
    /// counts as they were; a non-array reply resets both counts to zero.
    /// </summary>
    public IEnumerator SearchMember(Action<JsonData> action)
    {
        var table = new Hashtable();

        table["pageSize"] = MemberMax;

        var api = new KConnectorApi();
        yield return api.Request("logic.guildHandler.searchGuildPlayer", table);

        var rs = api.LastResponse();
        if (rs.code != 200) {
            yield break;
        }

        int viceNumber = 0;
        int elderNumber = 0;

        if (rs.data.IsArray) {
            for (int i = 0; i < rs.data.Count; i++){
                switch (KPersist.AsInt(rs.data[i]["privileges"])) {
                    case 2:
                        viceNumber++;
                        break;
                    case 3:
                        elderNumber++;
                        break;
                }
            }
        }

        viceCount = viceNumber;
        elderCount = elderNumber;

        if (action != null)
        {
            action(rs.data);
        }
    }

    public static IEnumerator GetGuildInfo(Action<JsonData> action, bool isInit)
    {
        var api = new KConnectorApi();
        yield return api.Request("logic.guildHandler.getInfo", null);

        var rs = api.LastResponse();
        if (rs.code != 200) {
            yield break;
        }

        var id = 0;
        // Captured before UpdatePlayerInfo at the end overwrites guildId, so it holds the guild
        // the player belonged to before this request.
        id = KPlayer.Instance().guildId;

        if (KPersist.ContainsKey(rs.data, "nextDayTime"))
        {
            KPlayer.Instance().lastRefreshTime = KPersist.AsInt(rs.data["nextDayTime"]);
        }


        if (KPersist.ContainsKey(rs.data, "guild") && rs.data["guild"].IsObject)
        {
            var guildId = KPersist.AsInt(rs.data["guild"]["id"]);
            var guildLv = KPersist.AsInt(rs.data["guild"]["level"]);

            var guild = KGuild.CreateExisted(rs.data["guild"]);
            if (KPersist.ContainsKey(rs.data, "guildBattleInfo"))
            {
                guild.guildBattleInfo = rs.data["guildBattleInfo"];
            }
            // Must run before the new guild replaces the old one on the player; a level rise is
            // treated like initialization so the buff gets refreshed.
            if (!isInit && KPlayer.Instance().guild != null && KPlayer.Instance().guild.lv < guildLv)
            {
                isInit = true;
            }
            guild.raidStData = rs.data["guildSagaSt"];

            KPlayer.Instance().guild = guild;

            if (KPersist.ContainsKey(rs.data, "lastNotice") && KPersist.ContainsKey(rs.data["lastNotice"], "content")) {
                guild.noticeContent = rs.data["lastNotice"]["content"].ToString();
                guild.noticeId = KPersist.AsInt(rs.data["lastNotice"]["id"]);
            }

            // The buff is refreshed on first load, on a level rise, or when the player has moved
            // to a different guild.
            if (isInit || id != guildId) {
                KPlayer.Instance().UpdateGuildLvBuff(guildLv);
            }
        } else if (id != 0) {
            KPlayer.Instance().guild = null;
            RemoveGuildBuff();
            KGuildDiscoveryTools.CleanWithLogout();
        }

        UpdatePlayerInfo(rs.data["player"]); 

        if (action != null) {
            action(rs.data);
        }
    }

    public static void RemoveGuildBuff()
    {
        KPlayer.Instance().guildBuffs = null;
        KPlayer.Instance().guildLvBuffs = null;
    }


    public int LvUpCountForRaid(int id)
    {
        // Raid id 1003 gives key needHead3; a missing key for the current level returns 0.
        var str = "needHead" + (id - KGuild.RaidId + 1);
        if (KPersist.ContainsKey(KConfig.guildLvUpData[lv.ToString()], str))
        {
            return KPersist.AsInt(KConfig.guildLvUpData[lv.ToString()][str]);
        }
        else
        {
            return 0;
        }
    }

    public int LvUpCostGold()
    {
        // Reads the row keyed by the current level as a string.
        return KPersist.AsInt(KConfig.guildLvUpData[lv.ToString()]["needGold"]);
    }

    public static bool PlayerHaveAuthority(KGuild.Authority val)
    {
        // The config is loaded once on first use and cached in KConfig.
        if (KConfig.guildAuthorityData == null)
        {
            KConfig.guildAuthorityData = KResManager.LoadJsonData("guildAuthority.json");
        }

        // The row is keyed by the player's guild position as a string; a non-array authority entry
        // grants nothing.
        var authority = KConfig.guildAuthorityData[KPlayer.Instance().guildPosition.ToString()]["authority"];

        if (authority.IsArray)
        {
            for (int i = 0; i < authority.Count; i++)
            {
                if (KPersist.AsInt(authority[i]) == (int)val)
                {
                    return true;
                }
            }

        }
        return false;
    }

    // 这个计算方式参考 furnace的gain,必须经过round(),四舍五入,所以客户端改为了返回int
    // 计算到分钟,总升级时间是以分钟为单位.  
    public int TotalProcessForGuild()
    {
        // Integer casts truncate the intermediate values before rounding, so the result is always
        // a multiple of 1000. Example for lv 1: 2^1.317 is about 2.4915, 91400 times that over
        // 1000 truncates to 227, then 227000 / 40 = 5675, / 1036 * 1440 / 1000 is about 7.888,
        // rounded to 8, giving 8000 minutes. Math.Round with no mode rounds exact halves to the
        // even neighbour.
        return (int)System.Math.Round((int)(91400 * System.Math.Pow(lv + 1, 1.317) / 1000) * 10000 / 10 / 40 / (1036d) * 24 * 60 / 1000d, 0) * 1000;
    }

    // 公会升级时间是按分钟累加的（服务器逻辑）
    public int CurrentProgress
    {
        get
        {
            // Integer division drops the partial minute: start 1000, server now 1150 and progress
            // 10 give 150 / 60 = 2, so 12.
            return (KUtil.NowServerTimestamp() - lvUpStartTime) / 60 + lvUpProgress;
        }
    }

    public static int RefreshTaskGold()
    {
        // The power result is truncated before multiplying: collectDays 0 gives 100, collectDays 3
        // gives 2^1.5 of about 2.83 truncated to 2, so 200.
        return (int)Math.Pow((int)(1 + KPlayer.Instance().collectDays / 3.0f), 1.5) * 100;
    }

    public static int RefreshTaskSoul()
    {
        // discountDays 0 gives 20; discountDays 3 gives 2^1.3 of about 2.46 truncated to 2, so 40.
        return (int)Math.Pow((int)(1 + KPlayer.Instance().discountDays / 3.0f), 1.3) * 20;
    }

    public static string RequirementsString(int thresholdLv)
    {
        string result = null;
        // A threshold of 0 means no level requirement and uses the fixed text; any other value is
        // formatted into the level text.
        if (thresholdLv == 0)
        {
            result = KConfig.Txt("ui_guild_26") + "\n" + KConfig.Txt("ui_guild_24");
        }
        else
        {
            result = KConfig.Txt("ui_guild_26") + "\n" + string.Format(KConfig.Txt("ui_guild_28"), thresholdLv);
        }
        return result;
    }

    public IEnumerator SignUpBattle()
    {
        yield break;
    }

    /// <summary>
    /// Requires guildBattle to be set, since its join count is read first; the member count is
    /// checked before the authority, and floatMsg only controls whether a message is shown.
    /// </summary>
    public bool CanSignInBattle(bool floatMsg)
    {
        if (personNumber < guildBattle.joinNeedMemberCount)
        {
            if (floatMsg) {
                KMainUI.CreateFloatMsg(string.Format(KConfig.Txt("ui_guildbt_28"), guildBattle.joinNeedMemberCount), 0, 0, 0);
            }
            return false;
        }
        if (!KGuild.PlayerHaveAuthority(KGuild.Authority.SignInBattle))
        {
            if (floatMsg) {
                KMainUI.CreateFloatMsg(KConfig.Txt("ui_guild_21"), 0, 0, 0);
            }
            return false;
        }
        return true;
    }

    /// <summary>
    /// The callback receives the reply data and originShowing on both failure and success, so
    /// callers must check the data themselves.
    /// </summary>
    public IEnumerator RequireBattleIndex(int prev, Action<JsonData,bool> callback, bool originShowing)
    {
        var table = new Hashtable();

        table["prev"] = prev;

        var api = new KConnectorApi();
        yield return api.Request("logic.guildBattleHandler.index", table);

        var rs = api.LastResponse();
        if (rs.code != 200)
        {
            if (callback != null)
            {
                callback(rs.data, originShowing);
            }
            yield break;
        }

        if (callback != null)
        {
            callback(rs.data, originShowing);
        }
    }
}
