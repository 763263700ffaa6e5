/*
 * Keeps client-side state for discovery nodes in two static registries, one for discovery type 0
 * and one for type 1, each keyed by node id. Server JSON enters through UpdateNodeInfos, then
 * UpdateNodeInfo, which finds or creates the node and lets UpdateWithJson copy the fields across.
 * GetTaskHeros turns those fields into an opposing roster. The roster comes either from the
 * rival's heroes and equipment or from quest wave monsters. It is cached per node, with hp and
 * fury reapplied on every call. The hp totals, the lock check and the needed-hero count all read
 * the same fields, so UpdateWithJson must run before any of them.
 */
using System;
using System.Collections.Generic;

public class KDiscoveryNode
{
    /// <summary>
    /// Registry for discovery type 0, keyed by node id. CreateNodeWithId also puts nodes of any
    /// type other than 0 or 1 here. CleanNodesInfo empties it.
    /// </summary>
    public static Dictionary<string, KDiscoveryNode> myCurrentNodes = new Dictionary<string, KDiscoveryNode>();
    /// <summary>
    /// Registry for discovery type 1, keyed by node id. CleanGuildNodesInfo empties it.
    /// </summary>
    public static Dictionary<string, KDiscoveryNode> guildCurrentNodes = new Dictionary<string, KDiscoveryNode>();
    /// <summary>
    /// Hp consumed per hero id. UpdateWithJson merges new entries into it, so ids absent from a
    /// later update keep their old value. A value of -1 marks an unparsable entry and leads to zero
    /// hp in GetTaskHeros and GetTaskHerosTotalHp.
    /// </summary>
    public Dictionary<int, KEInt> consumeHp = new Dictionary<int, KEInt>();
    public Dictionary<int, KEInt> emFury = new Dictionary<int, KEInt>();
    /// <summary>
    /// Heroes read from the "heroes" array by UpdateUseHerosInfo, keyed by hero id. Missing ids are
    /// replaced with negative ones.
    /// </summary>
    public Dictionary<int, KCharacter> taskUsingHeros = new Dictionary<int, KCharacter>();
    public Dictionary<int, List<KeyValuePair<int, int>>> taskHerosStatus = new Dictionary<int, List<KeyValuePair<int, int>>>();
    public int discoveryType;
    public LitJson.JsonData nodeData;
    public string nodeId;
    public int nodeStatus;
    public int nodeType;
    public LitJson.JsonData nodeBonus;
    public LitJson.JsonData rivalData;
    public int taskLockExplireTime;
    public string taskLockPlayerName;
    public int taskLockPlayerAvatar;
    public int taskLockPlayerId;
    public int taskHeroCount = 0;
    public int guildBoxReceiverId = 0;
    public int taskQuestId;
    public int taskUsingHeroId;
    public int taskStartTime;
    public int taskFinishTime;
    public List<KeyValuePair<int, int>> taskStatus;
    /// <summary>
    /// Roster cache filled once by GetTaskHeros. Nothing in this class resets it, so later
    /// UpdateWithJson calls do not rebuild the roster.
    /// </summary>
    private Dictionary<int, KCharacter> taskHeros = null;
    /// <summary>
    /// Cached result of GetTaskNeedHeroCount. Zero means not yet resolved.
    /// </summary>
    private int taskNeedHeroCount = 0;
    /// <summary>
    /// Walks every key/value pair of a JSON object and updates or creates the matching node. Null
    /// or non-object input is ignored.
    /// </summary>
    public static void UpdateNodeInfos(int dType, LitJson.JsonData nodesData)
    {
        if (nodesData != null && nodesData.IsObject)
        {
            foreach (System.Collections.DictionaryEntry nodeInfoItem in (System.Collections.Specialized.IOrderedDictionary)nodesData)
            {
                UpdateNodeInfo(nodeInfoItem.Key.ToString(), dType, (LitJson.JsonData)nodeInfoItem.Value);
            }
        }
    }
    public static void UpdateNodeInfo(string nId, int dType, LitJson.JsonData nodeData)
    {
        // GetNodeWithId finds nothing for a dType other than 0 or 1. In that case CreateNodeWithId
        // runs and reuses or fills the type-0 registry.
        KDiscoveryNode dNode = GetNodeWithId(nId, dType);
        if (dNode == null)
        {
            dNode = CreateNodeWithId(nId, dType);
        }
        // The update runs again even on a fresh node, because CreateNodeWithId is called without
        // data. Its own UpdateWithJson call then returns at the null check.
        dNode.UpdateWithJson(nId, dType, nodeData);
    }
    public static KDiscoveryNode CreateNodeWithId(string nId, int dType = 0, LitJson.JsonData nodeData = null)
    {
        Dictionary<string, KDiscoveryNode> cNodeDic = null;
        if (dType == 0)
        {
            cNodeDic = myCurrentNodes;
        }
        else if (dType == 1)
        {
            cNodeDic = guildCurrentNodes;
        }
        else
        {
            cNodeDic = myCurrentNodes;
        }
        // An existing node is returned unchanged, and nodeData is ignored in that case.
        if (cNodeDic.ContainsKey(nId))
        {
            return cNodeDic[nId];
        }
        else
        {
            KDiscoveryNode dNode = new KDiscoveryNode();
            // With null nodeData this returns at once, so nodeId and discoveryType keep their
            // defaults until a later UpdateWithJson call sets them.
            dNode.UpdateWithJson(nId, dType, nodeData);
            cNodeDic[nId] = dNode;
            return dNode;
        }
    }
    /// <summary>
    /// Returns null when the id is absent, and also for any dType other than 0 or 1.
    /// </summary>
    public static KDiscoveryNode GetNodeWithId(string nId, int dType = 0)
    {
        if (dType == 0)
        {
            if (myCurrentNodes.ContainsKey(nId))
            {
                return myCurrentNodes[nId];
            }
        }
        else if (dType == 1)
        {
            if (guildCurrentNodes.ContainsKey(nId))
            {
                return guildCurrentNodes[nId];
            }
        }
        return null;
    }
    public static void CleanNodesInfo()
    {
        myCurrentNodes.Clear();
    }
    public static void CleanGuildNodesInfo()
    {
        guildCurrentNodes.Clear();
    }
    /// <summary>
    /// A node counts as unlocked only because it is present in the registry for its type. Its
    /// fields are not consulted.
    /// </summary>
    public static bool CheckNodeIsUnlock(string questId, int dType = 0)
    {
        KDiscoveryNode tNode = GetNodeWithId(questId, dType);
        if (tNode != null)
        {
            return true;
        }
        return false;
    }
    /// <summary>
    /// Treats status 2 or 3 as cleared. As a side effect, a cleared node of type 3 that has an
    /// entry in KGuildDiscoveryTools.heroInUse is queued through AddNodeToUpdate with 2.
    /// </summary>
    public static bool CheckNodeIsClear(string questId, int dType = 0)
    {
        if (CheckNodeIsUnlock(questId, dType) == true)
        {
            KDiscoveryNode tNode = GetNodeWithId(questId, dType);
            if (tNode != null)
            {
                int tStatus = tNode.nodeStatus;
                if (tStatus == 2 || tStatus == 3)
                {
                    if (tNode.nodeType == 3 && KGuildDiscoveryTools.heroInUse.ContainsKey(tNode.nodeId) == true)
                    {
                        KGuildDiscoveryTools.AddNodeToUpdate(tNode.nodeId, 2);
                    }
                    return true;
                }
            }
        }
        return false;
    }
    /// <summary>
    /// Fields whose key is absent keep their previous value, except the four lock fields, which
    /// reset to 0 or null. The rival-derived fields below read rivalData, which may still hold the
    /// rival object from an earlier update when this data has no "rival" key.
    /// </summary>
    public void UpdateWithJson(string nId, int dType, LitJson.JsonData nodeData)
    {
        if (nodeData == null)
        {
            return;
        }
        nodeId = nId;
        discoveryType = dType;
        if (KPersist.ContainsKey(nodeData, "taskType") == true)
        {
            nodeType = KPersist.AsInt(nodeData["taskType"]);
        }
        if (KPersist.ContainsKey(nodeData, "status") == true)
        {
            nodeStatus = KPersist.AsInt(nodeData["status"]);
        }
        if (KPersist.ContainsKey(nodeData, "consumeHp") == true)
        {
            foreach (System.Collections.DictionaryEntry consumeHpItem in (System.Collections.Specialized.IOrderedDictionary)nodeData["consumeHp"])
            {
                // Keys must parse as integers or int.Parse throws. An unparsable value only
                // becomes -1.
                int cId = int.Parse(consumeHpItem.Key.ToString());
                int cValue = 0;
                if (int.TryParse(consumeHpItem.Value.ToString(), out cValue) == false)
                {
                    cValue = -1;
                }
                consumeHp[cId] = new KEInt(cValue);
            }
        }

        if (KPersist.ContainsKey(nodeData, "emFury") == true)
        {
            foreach (System.Collections.DictionaryEntry emFuryItem in (System.Collections.Specialized.IOrderedDictionary)nodeData["emFury"])
            {
                int cId = int.Parse(emFuryItem.Key.ToString());
                // Unlike consumeHp, a non-integer fury value makes int.Parse throw.
                int cValue = int.Parse(emFuryItem.Value.ToString());
                emFury[cId] = new KEInt(cValue);
            }
        }
        if (KPersist.ContainsKey(nodeData, "rival") == true)
        {
            rivalData = nodeData["rival"];
        }
        if (KPersist.ContainsKey(nodeData, "bonusList") == true)
        {
            nodeBonus = nodeData["bonusList"];
        }
        if (KPersist.ContainsKey(nodeData, "lockPAvatar") == true)
        {
            taskLockPlayerAvatar = KPersist.AsInt(nodeData["lockPAvatar"]);
        }
        else
        {
            taskLockPlayerAvatar = 0;
        }
        if (KPersist.ContainsKey(nodeData, "lockExplireTime") == true)
        {
            taskLockExplireTime = KPersist.AsInt(nodeData["lockExplireTime"]);
        }
        else
        {
            taskLockExplireTime = 0;
        }
        if (KPersist.ContainsKey(nodeData, "lockPId") == true)
        {
            taskLockPlayerId = KPersist.AsInt(nodeData["lockPId"]);
        }
        else
        {
            taskLockPlayerId = 0;
        }
        if (KPersist.ContainsKey(nodeData, "lockPName") == true)
        {
            taskLockPlayerName = nodeData["lockPName"].ToString();
        }
        else
        {
            taskLockPlayerName = null;
        }

        if (KPersist.ContainsKey(nodeData, "heroes") == true)
        {
            UpdateUseHerosInfo(nodeData["heroes"]);
        }
        if (KPersist.ContainsKey(nodeData, "heroCount") == true)
        {
            taskHeroCount = KPersist.AsInt(nodeData["heroCount"]);
        }
        if (KPersist.ContainsKey(nodeData, "guildReceiverId") == true)
        {
            guildBoxReceiverId = KPersist.AsInt(nodeData["guildReceiverId"]);
        }
        if (KPersist.ContainsKey(rivalData, "heroId") == true)
        {
            taskUsingHeroId = KPersist.AsInt(rivalData["heroId"]);
        }
        // taskStatus is rebuilt only when "task" is an array. Each element becomes an (id, ok)
        // pair, and a missing id or ok defaults to 0.
        if (KPersist.ContainsKey(rivalData, "task") == true && rivalData["task"].IsArray == true)
        {
            taskStatus = new List<KeyValuePair<int, int>>();
            for (int i = 0; i < rivalData["task"].Count; i++)
            {
                int nowCondition = 0;
                int nowStatus = 0;
                if (KPersist.ContainsKey(rivalData["task"][i], "id") == true)
                {
                    nowCondition = KPersist.AsInt(rivalData["task"][i]["id"]);
                }
                if (KPersist.ContainsKey(rivalData["task"][i], "ok") == true)
                {
                    nowStatus = KPersist.AsInt(rivalData["task"][i]["ok"]);
                }
                taskStatus.Add(new KeyValuePair<int, int>(nowCondition, nowStatus));
            }
        }
        if (KPersist.ContainsKey(rivalData, "questId") == true)
        {
            taskQuestId = KPersist.AsInt(rivalData["questId"]);
        }
        // Type-0 data carries a relative remaining time, which is converted to an absolute server
        // timestamp. For example, finishRemainTime 300 at server time 1000 gives taskFinishTime
        // 1300. Type-1 data already holds an absolute finishTime.
        if (discoveryType == 0)
        {
            if (KPersist.ContainsKey(rivalData, "startTime") == true)
            {
                taskStartTime = KPersist.AsInt(rivalData["startTime"]);
            }
            if (KPersist.ContainsKey(rivalData, "finishRemainTime") == true)
            {
                taskFinishTime = KPersist.AsInt(rivalData["finishRemainTime"]) + KUtil.NowServerTimestamp();
            }
        }
        else if (discoveryType == 1)
        {
            if (KPersist.ContainsKey(nodeData, "startTime") == true)
            {
                taskStartTime = KPersist.AsInt(nodeData["startTime"]);
            }
            if (KPersist.ContainsKey(nodeData, "finishTime") == true)
            {
                taskFinishTime = KPersist.AsInt(nodeData["finishTime"]);
            }
        }
    }
    /// <summary>
    /// Builds the roster once, on the first call. Every call, cached or not, then resets each
    /// member's hp and fury from nodeStatus, consumeHp and emFury. The caller receives the cached
    /// dictionary itself.
    /// </summary>
    public Dictionary<int, KCharacter> GetTaskHeros()
    {
        if (taskHeros == null)
        {
            taskHeros = new Dictionary<int, KCharacter>();
            // Rival-player nodes of type 1 or 2 in discovery type 0 get real heroes from
            // rivalData.
            if (nodeType == 1 && discoveryType == 0
                || nodeType == 2 && discoveryType == 0)
            {
                KPlayer rivalPlayer = new KPlayer();
                Dictionary<int, KCharacter> rivalHeroDic = new Dictionary<int, KCharacter>();
                if (KPersist.ContainsKey(rivalData, "heroList") == true && rivalData["heroList"].IsArray == true)
                {
                    KCharacter tHero = null;
                    for (int i = 0; i < rivalData["heroList"].Count; i++)
                    {
                        tHero = new KCharacter();
                        tHero.InitWithJson(rivalData["heroList"][i]);
                        tHero.RefreshData();
                        // Dictionary.Add throws if two heroes share a heroId. The same holds for
                        // equipId below.
                        rivalHeroDic.Add(tHero.heroId, tHero);
                    }
                }
                // The heroes are attached to rivalPlayer before the equipment loop, so each
                // ApplyEffect call can reach them through the player.
                rivalPlayer.heroes = rivalHeroDic;
                SortedDictionary<int, KEquipment> rivalEquipDic = new SortedDictionary<int, KEquipment>();
                if (KPersist.ContainsKey(rivalData, "equipList") == true && rivalData["equipList"] != null)
                {
                    // Forces equipList to be treated as a JSON array before it is indexed.
                    rivalData["equipList"].SetJsonType(LitJson.JsonType.Array);
                    for (int i = 0; i < rivalData["equipList"].Count; i++)
                    {
                        KEquipment tmpEquip = new KEquipment(rivalData["equipList"][i]);
                        rivalEquipDic.Add(tmpEquip.equipId, tmpEquip);
                        tmpEquip.ApplyEffect(rivalPlayer);
                    }
                }
                if (KPersist.ContainsKey(rivalData, "buffList") == true && rivalData["buffList"].IsObject == true)
                {
                    if (KPersist.ContainsKey(rivalData["buffList"], "guildBless") == true)
                    {
                        rivalPlayer.AddBlessBuff(rivalData["buffList"]["guildBless"]);
                    }
                }
                taskHeros = rivalHeroDic;
            }
            else if (nodeType == 4 && discoveryType == 0
                || (nodeType == 1 && discoveryType == 1)
                || (nodeType == 4 && discoveryType == 1))
            {
                if (taskQuestId > 0)
                {
                    LitJson.JsonData tmp = null;
                    // The discovery quest table is checked first. Otherwise the regular quest
                    // table and its chapter wave data are used.
                    if (KQuestMap.discoveryQuests.ContainsKey(taskQuestId) == true)
                    {
                        KQuestMap.LoadDiscoveryChapterWaveData();
                        tmp = KQuestMap.GetDiscoveryWaveDataForQuest(KQuestMap.discoveryQuests[taskQuestId]);
                    }
                    else
                    {
                        KQuestMap.LoadChapterWaveData(KQuestMap.quests[taskQuestId].chapterId);
                        tmp = KQuestMap.GetWaveDataForQuest(KQuestMap.quests[taskQuestId]);
                    }
                    List<KFormation> fList = new List<KFormation>();
                    int nowWave = 0;
                    int nowRow = 0;
                    int nowCol = 0;
                    // Each monster gets its own negative id (-1, -2, …). That id is written into
                    // the formation grid and used as its key in monsterList and taskHeros.
                    int cPlayerTeam = -1;
                    KCharacter cHero = null;
                    Dictionary<int, KCharacter> monsterList = new Dictionary<int, KCharacter>();
                    for (int i = 0; i < tmp.Count; i++)
                    {
                        nowWave = KPersist.AsInt(tmp[i]["wave"]);
                        // Rows become zero-based and columns are mirrored. For example, col 1 maps
                        // to 2 and col 3 maps to 0.
                        nowRow = KPersist.AsInt(tmp[i]["row"]) - 1;
                        nowCol = 2 - (KPersist.AsInt(tmp[i]["col"]) - 1);
                        // Formations are appended until there are as many as the entry's wave
                        // number. The entry is always placed in the last formation in the list.
                        while (fList.Count < nowWave)
                        {
                            fList.Add(new KFormation(1));
                        }
                        fList[fList.Count - 1].MonsterCol = 1;
                        fList[fList.Count - 1].Grids[nowRow, nowCol] = cPlayerTeam;
                        cHero = new KCharacter(cPlayerTeam);
                        cHero.InitAsEnemyWithJson(tmp[i]);
                        monsterList.Add(cPlayerTeam, cHero);
                        cPlayerTeam--;
                    }
                    // Only the last formation survives, so only the monsters placed in it reach
                    // taskHeros. For example, with waves 1 and 2, just the wave-2 monsters remain.
                    while (fList.Count > 1)
                    {
                        fList.RemoveAt(0);
                    }
                    KFormation nowFormation = fList[0];
                    // Scans the 3x3 grid column by column and skips cells holding 0. Each
                    // remaining cell's negative id selects its monster.
                    for (int i = 0; i < 3; i++)
                    {
                        for (int j = 0; j < 3; j++)
                        {
                            cPlayerTeam = nowFormation.Grids[j, i];
                            if (cPlayerTeam == 0)
                            {
                                continue;
                            }
                            cHero = monsterList[cPlayerTeam];
                            taskHeros[cPlayerTeam] = monsterList[cPlayerTeam];
                        }
                    }
                }
            }
            //当有被动技能会被动所有人时，update一下属性。不然 计算会出错
            foreach (KeyValuePair<int, KCharacter> heroItem in taskHeros)
            {
                KPassiveSkill tPassiveSkill = heroItem.Value.passiveSkills[0];
                if (tPassiveSkill != null && tPassiveSkill.IsEffective() == true)
                {
                    foreach (int col in tPassiveSkill.targets)
                    {
                        KAttribute[] nowAttr = null;
                        // Target 0 means the hero itself and 100 means every roster member. -100
                        // is skipped. Any other value selects the members whose type equals that
                        // value.
                        if (col == 0)
                        {
                            nowAttr = new KAttribute[] { heroItem.Value.GetAttrWithIndex(tPassiveSkill.attribute) };
                        }
                        else if (col == 100)
                        {
                            nowAttr = new KAttribute[taskHeros.Count];
                            int tNowId = 0;
                            foreach (KeyValuePair<int, KCharacter> addHeroItem in taskHeros)
                            {
                                nowAttr[tNowId] = addHeroItem.Value.GetAttrWithIndex(tPassiveSkill.attribute);
                                tNowId++;
                            }
                        }
                        else if (col == -100)
                        {
                            continue;
                        }
                        else
                        {
                            // The array is sized to the whole roster, so slots beyond the matched
                            // members stay null and are skipped by the null check below.
                            nowAttr = new KAttribute[taskHeros.Count];
                            int tNowId = 0;
                            foreach (KeyValuePair<int, KCharacter> addHeroItem in taskHeros)
                            {
                                if (addHeroItem.Value.type == col)
                                {
                                    nowAttr[tNowId] = addHeroItem.Value.GetAttrWithIndex(tPassiveSkill.attribute);
                                    tNowId++;
                                }
                            }
                        }

                        if (nowAttr != null)
                        {
                            for (int i = 0; i < nowAttr.Length; i++)
                            {
                                if (nowAttr[i] != null && tPassiveSkill.modifier != null)
                                {
                                    nowAttr[i].modifier.Plus(tPassiveSkill.modifier);
                                }
                            }
                        }
                    }
                }
            }
        }
        foreach (KeyValuePair<int, KCharacter> heroItem in taskHeros)
        {
            KCharacter nowHero = heroItem.Value;
            // Members start at full max hp only while nodeStatus is 0, and at 0 otherwise.
            if (nodeStatus == 0)
            {
                nowHero.hp.Value = nowHero.Att_Max_Hp.Total();
            }
            else
            {
                nowHero.hp.Value = 0;
            }
            //consume hp处理
            if (consumeHp != null && consumeHp.ContainsKey(nowHero.heroId) == true)
            {
                int consumeForHp = consumeHp[nowHero.heroId].Value;
                // A consumed amount of -1 or a non-zero status leaves 0 hp. Otherwise hp is max
                // minus consumed, for example 1000 − 250 = 750.
                if (consumeForHp < 0 || nodeStatus != 0)
                {
                    nowHero.hp.Value = 0;
                }
                else
                {
                    nowHero.hp.Value = nowHero.Att_Max_Hp.Total() - consumeForHp;
                }
            }
            // Fury comes from emFury except on type-4 nodes. Without an entry, or on a type-4
            // node, it is 0.
            if (emFury != null && emFury.ContainsKey(nowHero.heroId) == true && nodeType != 4)
            {
                int consumeFormFury = emFury[nowHero.heroId].Value;
                nowHero.fury.Value = consumeFormFury;
            }
            else
            {
                nowHero.fury.Value = 0;
            }
        }
        return taskHeros;
    }
    /// <summary>
    /// Calling GetTaskHeros also builds the roster if needed and resets every member's hp and fury.
    /// </summary>
    public int GetTaskHerosTotalMaxHp()
    {
        int tmpMaxHpAll = 0;
        KCharacter tmpHero = null;
        foreach (KeyValuePair<int, KCharacter> heroItem in GetTaskHeros())
        {
            tmpHero = heroItem.Value;
            tmpMaxHpAll += tmpHero.Att_Max_Hp.Total();
        }
        return tmpMaxHpAll;
    }
    /// <summary>
    /// Repeats GetTaskHeros' hp rules without reading the heroes' hp fields. For example, status 0
    /// with two members at 1000 max, one of them with 400 consumed, gives 1000 + 600 = 1600.
    /// </summary>
    public int GetTaskHerosTotalHp()
    {
        int tmpHpAll = 0;
        KCharacter tmpHero = null;
        int tmpHp = 0;
        foreach (KeyValuePair<int, KCharacter> heroItem in GetTaskHeros())
        {
            tmpHero = heroItem.Value;
            tmpHp = 0;
            if (nodeStatus == 0)
            {
                tmpHp = tmpHero.Att_Max_Hp.Total();
            }
            if (consumeHp != null && consumeHp.ContainsKey(tmpHero.heroId) == true)
            {
                int consumeForHp = consumeHp[tmpHero.heroId].Value;
                if (consumeForHp < 0 || nodeStatus != 0)
                {
                    tmpHp = 0;
                }
                else
                {
                    tmpHp -= consumeForHp;
                }
            }
            tmpHpAll += tmpHp;
        }
        return tmpHpAll;
    }
    /// <summary>
    /// The node counts as locked only while a lock name is set and the expiry is strictly after
    /// server time. An expiry equal to the current time counts as unlocked.
    /// </summary>
    public bool CheckIsLock()
    {
        if (taskLockPlayerName == null)
        {
            return false;
        }
        if (taskLockExplireTime <= KUtil.NowServerTimestamp())
        {
            return false;
        }
        return true;
    }
    /// <summary>
    /// Non-array input is ignored. Entries are merged into taskUsingHeros and taskHerosStatus, so
    /// heroes from earlier updates stay in both.
    /// </summary>
    public void UpdateUseHerosInfo(LitJson.JsonData heroListJson)
    {
        if (heroListJson.IsArray == true)
        {
            for (int i = 0; i < heroListJson.Count; i++)
            {
                KCharacter uHero = new KCharacter();
                uHero.InitWithJson(heroListJson[i]);
                if (uHero.heroId == 0)
                {
                    // A zero heroId becomes -(index + 1). For example, index 0 becomes -1 and
                    // index 2 becomes -3, which keeps such entries from overwriting one another.
                    uHero.heroId = -1 * i - 1;
                }
                if (KPersist.ContainsKey(heroListJson[i], "playerName") == true)
                {
                    uHero.heroPlayerName = heroListJson[i]["playerName"].ToString();
                }
                taskUsingHeros[uHero.heroId] = uHero;
                if (KPersist.ContainsKey(heroListJson[i], "task") == true)
                {
                    List<KeyValuePair<int, int>> taskList = new List<KeyValuePair<int, int>>();
                    // Each task element becomes an (id, ok) pair, and a missing field defaults to
                    // 0.
                    for (int taskIndex = 0; taskIndex < heroListJson[i]["task"].Count; taskIndex++)
                    {
                        int nowCondition = 0;
                        int nowStatus = 0;
                        if (KPersist.ContainsKey(heroListJson[i]["task"][taskIndex], "id") == true)
                        {
                            nowCondition = KPersist.AsInt(heroListJson[i]["task"][taskIndex]["id"]);
                        }
                        if (KPersist.ContainsKey(heroListJson[i]["task"][taskIndex], "ok") == true)
                        {
                            nowStatus = KPersist.AsInt(heroListJson[i]["task"][taskIndex]["ok"]);
                        }
                        taskList.Add(new KeyValuePair<int, int>(nowCondition, nowStatus));
                    }
                    taskHerosStatus[uHero.heroId] = taskList;
                }
            }
        }
    }
    /// <summary>
    /// Caches only a non-zero result, so a count that resolves to 0 is looked up again on the next
    /// call.
    /// </summary>
    public int GetTaskNeedHeroCount()
    {
        if (taskNeedHeroCount == 0)
        {
            if (rivalData != null)
            {
                // Type-2 nodes read rival.task.condition.count and type-3 nodes read rival.count.
                // Other types go straight to the fallback.
                if (nodeType == 2)
                {
                    if (KPersist.ContainsKey(rivalData, "task") == true && KPersist.ContainsKey(rivalData["task"], "condition") == true && KPersist.ContainsKey(rivalData["task"]["condition"], "count") == true)
                    {
                        taskNeedHeroCount = KPersist.AsInt(rivalData["task"]["condition"]["count"]);
                    }
                }
                else if (nodeType == 3)
                {
                    if (KPersist.ContainsKey(rivalData, "count") == true)
                    {
                        taskNeedHeroCount = KPersist.AsInt(rivalData["count"]);
                    }
                }
            }
            if (taskNeedHeroCount == 0)
            {
                // The fallback uses the grade currently held in
                // KGuildDiscoveryTools.discoveryGrade. The cached value is not refreshed if that
                // grade changes later.
                taskNeedHeroCount = KGuildDiscoveryTools.GetMaxNeedHeroCount(nodeType, KGuildDiscoveryTools.discoveryGrade);
            }
        }
        return taskNeedHeroCount;
    }
}
