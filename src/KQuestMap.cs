/*
 * Builds the quest map from JSON resources and then overlays player progress and event data
 * fetched from the server. KQuestMap.LoadBasicData fills the shared static dictionaries in a fixed
 * order: maps, then chapters (a chapter's quota needs eventMap), then quests (a quest's quota
 * needs its chapter), then discovery quests. LoadPlayerQuestData and LoadEventQuest run as
 * coroutines that write grades, quotas and events into those objects. Chapters work out their
 * cleared and new flags from their quests' grades, and wave data is loaded per chapter on demand.
 */
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Text.RegularExpressions;
using LitJson;
using UnityEngine;

/// <summary>
/// Swaps the arguments to reverse the natural order: Compare(1, 2) returns 2.CompareTo(1), which is
/// positive, so 2 sorts before 1.
/// </summary>
internal class DescendingComparer<T> : IComparer<T> where T : System.IComparable<T>
{
	public int Compare(T x, T y)
	{
		return y.CompareTo(x);
	}
}

public class KChapter
{
	public int     id;
	/// <summary>
	/// 1-based position within its map's level list, assigned by KMap.SortChapters.
	/// </summary>
	public int     index;
	public int     mapId;
	public int     unlockLv;
	public int     bossId;

	string         name;
	public int     type;

	bool           isCleared;
	public bool    isNew;

	public List<int>     quests;
	public bool     isDropLoaded;

	/// <summary>
	/// Set only for event-map chapters whose JSON has an integer chapterQuota; otherwise it stays
	/// null.
	/// </summary>
	public KQuestQuota quota;

	public int       place;

	public KOpEvent  opEvent;

	public KChapter(JsonData json)
	{
		InitWithJson(json);
		quests = new List<int>();
		isDropLoaded = false;
		isCleared = false;
		// Stays true until UpdateStatus finds a quest that is not new.
		isNew = true;
	}

	public string Name()
	{
		return name;
	}

	public string IndexStr()
	{
		// Built from id rather than index, so chapter 3005 yields "Chapter 3005".
		return "Chapter " + id.ToString();
	}

	public string Brief()
	{
		return name;
	}

	public void InitWithJson(JsonData json)
	{
		id = KPersist.AsInt(json["id"]);
		// Ids 3000–3999 share text with their base chapter: 3005 gives the key "chap_5".
		int qid = (id >= 3000 && id < 4000) ? (id - 3000) : id;

		name = KConfig.Txt("chap_" + qid);
		type = KPersist.AsInt(json["type"]);

		unlockLv = KPersist.AsInt(json["unlockLv"]);
		if (KPersist.ContainsKey(json, "bossId") && json["bossId"].IsInt)
			bossId = KPersist.AsInt(json["bossId"]);
		
		mapId = KPersist.AsInt(json["mapid"]);

		// Needs maps already loaded with the event map present, because eventMap() returns null
		// otherwise.
		if (mapId == KQuestMap.eventMap().id && KPersist.ContainsKey(json, "chapterQuota") && json["chapterQuota"].IsInt)
			quota = new KQuestQuota(KPersist.AsInt(json["chapterQuota"]));

		if (KPersist.ContainsKey(json, "place") && json["place"].IsInt)
			place = KPersist.AsInt(json["place"]);
	}

	/// <summary>
	/// Assumes both flags are true and clears each one when a quest disproves it; count reaches 2
	/// once both are false, and the scan stops. With no quests, both flags stay true.
	/// </summary>
	public void UpdateStatus()
	{
		isCleared = true;
		isNew = true;
		int count = 0;

		foreach (int qid in quests)
		{
			if (isCleared)
			{
				if (!KQuestMap.quests[qid].IsCleared())
				{
					isCleared = false;
					count++;
				}
			}

			if (isNew)
			{
				if (!KQuestMap.quests[qid].IsNew())
				{
					isNew = false;
					count++;
				}
			}

			if (count == 2)
				break;
		}
	}

	public bool IsCleared()
	{
		// Recomputes only while not cleared, so once true the result is cached and never
		// rechecked.
		if (!isCleared)
			UpdateStatus();

		return isCleared;
	}

	public bool IsUnlocked()
	{
		return IsQuestUnlocked() && IsLvUnlocked();
	}

	public bool IsLvUnlocked()
	{
		if (KConfig.unlockAllMap)
			return true;

		return KPlayer.Instance().level >= unlockLv;
	}

	public bool IsQuestUnlocked()
	{
		// Quests are sorted ascending by LoadBasicData, so this is the lowest quest id; an empty
		// list throws.
		return KQuestMap.quests[quests[0]].IsUnlocked();
	}
}

public class KQuestQuota : KQuota
{
	public KQuestQuota(int max) : base(max) {}

	/// <summary>
	/// Subtracts and clamps at zero (2 left, Use(3) leaves 0), then stamps the current server time.
	/// </summary>
	public void Use(int times)
	{
		_quota -= times;
		if (_quota < 0)
			_quota = 0;

		dt = KUtil.NowServerDateTime();
	}

	public bool HasLimit()
	{
		return MaxQuota >= 0 && true;
	}
}

public class KMap
{
	public int id;
	public int unlockLv;
	public List<int>  chaptersL1;
	public List<int>  chaptersL2;
	
	bool   isCleared;
	
	public KMap(JsonData json)
	{
		id = KPersist.AsInt(json["mapId"]);
		unlockLv = KPersist.AsInt(json["unlockLv"]);
		chaptersL1 = new List<int>();
		chaptersL2 = new List<int>();
		isCleared = false;
	}

	/// <summary>
	/// Sorts in place and numbers from 1: [12, 10, 11] gives chapter 10 index 1, 11 index 2 and 12
	/// index 3. Every id must already be in KQuestMap.chapters.
	/// </summary>
	public void SortChapters(List<int> chaps)
	{
		chaps.Sort();
		for (int i = 0; i < chaps.Count; i++)
			KQuestMap.chapters[chaps[i]].index = (i + 1);
	}
}

public class KQuestSkillWave
{
	public int wave;
	public int[] pos;
	public float startTime;
	public float frequency;
	public float chance;
	public int quota;
	public int count;
	public KQuestSkill[]  skills;
}

public class KQuestSkill
{
	public KActiveSkill skill;
	public int weight;
}

public class KQuest
{
	/// <summary>
	/// One flag per story slot; LoadPlayerQuestData sets all four once the quest has a positive
	/// grade.
	/// </summary>
	public bool[]    storyPlayed = new bool[4];

	public int       chapterId;
	public int       id;
	public string    name;
	public string    brief;
	public int       battleType;
	public float     xParam;
	public float     yParam;
	public float     zParam;
	
	public bool      main;
	public int       preId;

	public string    bg1;
	public string    bg2;
	public string    bg3;
	public string    bg4;
	public string    bgEff1;
	public string    bgEff2;
	public string    bgEff3;
	public string    bgEff4;

	public int       stamina;
	public KQuestQuota  quota;
	public KQuota    resetQuota;

	public float     raidChance;
	public int       playerExp;
	public int       heroExp;
	public int[]       mainDropItems;
	public float     hpRestore;
	public float     furyRestore;

	/// <summary>
	/// -1 means new, above 0 means cleared, and 0 means neither IsNew nor IsCleared.
	/// </summary>
	public int       grade;
	
	public int       totalCount;
	public int       dailyCount;

	public List<KQuestSkillWave> skills;

	public KQuest(JsonData json)
	{
		System.Collections.IDictionary ht = json;
		
		id       = KPersist.AsInt(json["id"]);
		// Ids 30000–39999 share text with their base quest: 30012 reads "q_12" and "qd_12".
		int qid  = GetBaseQuestId();

		name     = KConfig.Txt("q_" + qid);
		brief    = KConfig.Txt("qd_" + qid);
		battleType = KPersist.AsInt(json["battleType"]);

		if (ht.Contains("xParam") && !(json["xParam"] == null)) xParam = KPersist.AsInt(json["xParam"]);
		if (ht.Contains("yParam") && !(json["yParam"] == null)) yParam = KPersist.AsInt(json["yParam"]);
		if (ht.Contains("zParam") && !(json["zParam"] == null)) zParam = KPersist.AsInt(json["zParam"]);
		
		main     = KPersist.AsBool(json["main"]);
		preId    = KPersist.AsInt(json["preId"]);
		chapterId = KPersist.AsInt(json["chapter"]);

		stamina  = KPersist.AsInt(json["stamina"]);
		
		if (ht.Contains("raidChance") && !(json["raidChance"] == null)) raidChance= KPersist.AsFloat(json["raidChance"]);
		
		playerExp = KPersist.AsInt(json["playerExp"]);
		heroExp   = KPersist.AsInt(json["heroExp"]);
		hpRestore = KPersist.AsFloat(json["hpRestore"]);
		furyRestore = KPersist.AsFloat(json["engRestore"]);
		
		grade = -1;
		// Comma-separated ids; entries that fail TryParse leave 0, so "101,,102" gives [101, 0,
		// 102].
		string[] drops = json["dropview"].ToString().Split(',');

		mainDropItems = new int[drops.Length];
		for (int i = 0; i < drops.Length; i++) {
			if (int.TryParse (drops[i], out mainDropItems[i]))
			{
			}
		}
		
		if (ht.Contains("bg1") && !(json["bg1"] == null)) bg1  = json["bg1"].ToString();
		if (ht.Contains("bg2") && !(json["bg2"] == null)) bg2  = json["bg2"].ToString();
		if (ht.Contains("bg3") && !(json["bg3"] == null)) bg3  = json["bg3"].ToString();
		if (ht.Contains("bg4") && !(json["bg4"] == null)) bg4  = json["bg4"].ToString();

		if (ht.Contains("bgEffect1") && !(json["bgEffect1"] == null)) bgEff1  = json["bgEffect1"].ToString();
		if (ht.Contains("bgEffect2") && !(json["bgEffect2"] == null)) bgEff2  = json["bgEffect2"].ToString();
		if (ht.Contains("bgEffect3") && !(json["bgEffect3"] == null)) bgEff3  = json["bgEffect3"].ToString();
		if (ht.Contains("bgEffect4") && !(json["bgEffect4"] == null)) bgEff4  = json["bgEffect4"].ToString();

		// Only quests in type-1 chapters of the world map get a per-quest quota; all others keep
		// it null.
		if (KQuestMap.chapters.ContainsKey(chapterId))
		{
			KChapter chap = KQuestMap.chapters[chapterId];
			
			if (chap.mapId == KQuestMap.worldMap().id && chap.type == 1 && json["quota"].IsInt)
				quota = new KQuestQuota(KPersist.AsInt(json["quota"]));
		}

		if (ht.Contains ("bgSkill1") && !(json ["bgSkill1"] == null))
			AddSkills(json ["bgSkill1"].ToString ());
	}

	public int GetBaseQuestId()
	{
		return (id >= 30000 && id < 40000) ? (id - 30000) : id;
	}

	public string Name()
	{
		return name;
	}

	public string Brief()
	{
		return KUtil.ReplaceUserName(brief);
	}

	public string Brief2()
	{
		return KConfig.Txt("qd_" + GetBaseQuestId() + "_2");
	}
	
	public bool IsCleared()
	{
		return (grade > 0 && true);
	}

	public bool IsNew()
	{
		return (grade < 0 && true);
	}

	public void Clear(int grade)
	{
		this.grade = grade;
	}
	
	/// <summary>
	/// A quest needs its predecessor cleared (preId 0 means it has none). Quests in event-map and
	/// type-0 chapters then unlock at once. Type-1 chapters also need chapter id−3000 cleared, so
	/// chapter 3005 waits on chapter 5, and a missing chapter keeps the quest locked.
	/// </summary>
	public bool IsUnlocked()
	{
		bool ret = false;
			if (preId == 0 || KQuestMap.quests[preId].IsCleared())
			{
				if (KQuestMap.chapters[chapterId].mapId == 100) // event map
				{
					ret = true;
				}
				else if (KQuestMap.chapters[chapterId].type == 0)
				{
					ret = true;
				}
				else
				{
					int preChapterId = chapterId - 3000;
					
					if (KQuestMap.chapters.ContainsKey(preChapterId) && KQuestMap.chapters[preChapterId].IsCleared())
					{
						ret = true;
					}
				}
			}
		
		return ret;
	}

	public void AddSkills(string input)
	{
		// Segments are split on ';' and parsed independently, with each appending its waves to
		// skills.
		if (input == string.Empty)
			return;

		string[] segs = input.Split(';');
		foreach (string seg in segs)
		{
			ParseSkill(seg);
		}
	}
	
	private void ParseSkill(string seg)
	{
		// Collects "{a,b}" pairs such as "{1001,2}{1002,3}" and passes both numbers to
		// KActiveSkill.Build. A segment without any pair returns here, before any wave is read.
		string  filter = @"\{(\d+)\,(\d+)\}";
		Regex   reg = new Regex(filter, RegexOptions.IgnoreCase);
		MatchCollection match = reg.Matches(seg);
		if (match == null || match.Count == 0)
			return;
		
		if (skills == null)
		{
			skills = new List<KQuestSkillWave>();
		}
		
		int numSkill = match.Count;
		
		KQuestSkill[] outputSkills = new KQuestSkill[match.Count];
		
		for (int i = 0; i < match.Count; i++)
		{
			outputSkills[i] = new KQuestSkill();
			outputSkills[i].skill = KActiveSkill.Build(int.Parse(match[i].Groups[1].Value), int.Parse(match[i].Groups[2].Value), 0);
		}
		
		// Matches waves written as "(wave,start,frequency,(pos,pos,...))", for example
		// "(1,2.5,3,(0,2))". Groups 3 and 5 are the optional decimal parts, so group 4 is the
		// frequency and group 6 holds the position list.
		filter = @"\((\d+)\,(\d+(\.\d+)?)\,(\d+(\.\d+)?)\,\(((\d+\,?)+)\)\)";
		reg = new Regex(filter, RegexOptions.IgnoreCase);
		match = reg.Matches(seg);
		
		// One wave per matched group, such as "(1,2.5,3,(0,2))", which gives wave 1, start 2.5,
		// frequency 3 and pos [0, 2].
		KQuestSkillWave[] outputSkillWaves = new KQuestSkillWave[match.Count];
		for (int j = 0; j < match.Count; j++)
		{
			outputSkillWaves[j] = new KQuestSkillWave();
			outputSkillWaves[j].skills = new KQuestSkill[numSkill];
			
			outputSkillWaves[j].wave      = int.Parse(match[j].Groups[1].Value);
			outputSkillWaves[j].startTime = float.Parse(match[j].Groups[2].Value);
			outputSkillWaves[j].frequency = float.Parse(match[j].Groups[4].Value);
			
			string[] poses = match[j].Groups[6].Value.Split(',');
			
			outputSkillWaves[j].pos = new int[poses.Length];
			for (int k = 0; k < poses.Length; k++)
			{
				outputSkillWaves[j].pos[k] = int.Parse(poses[k]);
			}
			
			// Every wave from the same segment refers to this one skills array, so changing it
			// through one wave changes them all.
			outputSkillWaves[j].skills = outputSkills;
			
			skills.Add(outputSkillWaves[j]);
		}
	}
}


public class KQuestMap
{
	/// <summary>
	/// IsUnlocked tests the literal 100 rather than this constant.
	/// </summary>
	public const int eventMapId = 100;
	public static Dictionary<int, KChapter> chapters;
	public static Dictionary<int, KQuest>   quests;
	public static Dictionary<int, JsonData> chapterWaveData;
	public static Dictionary<int, KQuest>   discoveryQuests;
	public static JsonData   discoveryChapterWaveData;

	/// <summary>
	/// Null until LoadBasicData runs, and worldMap and eventMap both dereference it.
	/// </summary>
	private static Dictionary<int, KMap> maps = null;

	public static KMap worldMap()
	{
		// The world map has id 1; it is null if the data lacks it.
		if (maps.ContainsKey(1))
			return maps[1];
		return null;
	}

	public static KMap eventMap()
	{
		if (maps.ContainsKey(eventMapId))
			return maps[eventMapId];
		return null;
	}

	public static void LoadBasicData()
	{
		maps = new Dictionary<int, KMap>();
		// Iterates the top-level object's values and ignores its keys; each map is keyed by its
		// own mapId, and duplicate ids throw from Dictionary.Add.
		foreach (DictionaryEntry keyval in (IOrderedDictionary)KResManager.LoadJsonData("map.json"))
		{
			KMap map = new KMap((JsonData)keyval.Value);
			maps.Add(map.id, map);
		}

		chapters = new Dictionary<int, KChapter>();
		foreach (DictionaryEntry keyval in (IOrderedDictionary)KResManager.LoadJsonData("chapter.json"))
		{
			KChapter chap = new KChapter((JsonData)keyval.Value);
			// Chapters on an unknown map are dropped completely. Types other than 0 and 1 stay in
			// chapters but join neither list.
			if (maps.ContainsKey(chap.mapId))
			{
				if (chap.type == 0)
					maps[chap.mapId].chaptersL1.Add(chap.id);
				else if (chap.type == 1)
					maps[chap.mapId].chaptersL2.Add(chap.id);

				chapters.Add(chap.id, chap);
			}
		}

		// Sorting waits until every chapter is added so the indexes cover the full lists.
		foreach (KeyValuePair<int, KMap> item in maps)
		{
			item.Value.SortChapters(item.Value.chaptersL1);
			item.Value.SortChapters(item.Value.chaptersL2);
		}


		quests   = new Dictionary<int, KQuest>();
		foreach (DictionaryEntry keyval in (IOrderedDictionary)KResManager.LoadJsonData("chapterQuest.json"))
		{
			KQuest q = new KQuest((JsonData)keyval.Value);
			quests.Add(q.id, q);
			
			// A quest whose chapter was dropped stays in quests but belongs to no chapter's list.
			if (chapters.ContainsKey(q.chapterId))
				chapters[q.chapterId].quests.Add(q.id);
		}

		discoveryQuests = new Dictionary<int, KQuest>();
		foreach (DictionaryEntry keyval in (IOrderedDictionary)KResManager.LoadJsonData("mazeExploreQuest.json"))
		{
			// Goes through the same constructor but is never attached to a chapter.
			KQuest q = new KQuest((JsonData)keyval.Value);
			discoveryQuests.Add(q.id, q);
		}

		foreach (KeyValuePair<int, KChapter> chap in chapters)
		{
			chap.Value.quests.Sort();
		}
		
		// Starts empty and is filled on demand by LoadChapterWaveData.
		chapterWaveData = new Dictionary<int, JsonData>();
	}
	
	public static IEnumerator LoadPlayerQuestData()
	{
		KConnectorApi api = new KConnectorApi();
		yield return api.Request("logic.questHandler.listInstance", null);
		KResponse<JsonData> rs = api.LastResponse();
		// Set before the response is checked, so the defaults exist even on failure; both
		// world-map lists must be non-empty.
		KPageMap.defaultL1ChapterId = worldMap().chaptersL1[0];
		KPageMap.defaultL2ChapterId = worldMap().chaptersL2[0];
		if (rs.code == 200)
		{
			KConfig.questMopUpPrice = KPersist.AsInt(rs.data["mopUpPrice"]);

			// Forces array type so Count and indexing work even when the list is empty.
			rs.data["questList"].SetJsonType(JsonType.Array);
			for (int i = 0; i < rs.data["questList"].Count; i++)
			{
				int qid = KPersist.AsInt(rs.data["questList"][i]["questId"]);

				if (quests.ContainsKey(qid))
				{
					KQuest q = quests[qid];
					q.grade = KPersist.AsInt(rs.data["questList"][i]["grade"]);
					
					if (KPersist.ContainsKey(rs.data["questList"][i], "resetTimes"))
					{
						q.resetQuota.SetQuota(KPersist.AsInt(rs.data["questList"][i]["resetTimes"]), rs.serverTime);
					}
					
					// Only graded quests raise the defaults and maxima, so clearing quests in
					// chapters 3 and 5 leaves defaultL1ChapterId at 5.
					if (q.grade > 0)
					{
						q.storyPlayed[0] = true;
						q.storyPlayed[1] = true;
						q.storyPlayed[2] = true;
						q.storyPlayed[3] = true;

						KChapter chap = chapters[q.chapterId];
						if (chap.mapId == worldMap().id)
						{
							if (chap.type == 0)
							{
								if (chap.id > KPageMap.defaultL1ChapterId)
									KPageMap.defaultL1ChapterId = chap.id;

								if (qid > KPlayer.Instance().maxQuestId)
									KPlayer.Instance().maxQuestId = qid;
							}
							else if (chap.type == 1)
							{
								if (q.quota != null)
								{
									// challengeTimes is read only for quests that received a quota
									// in the constructor.
									q.quota.SetQuota(KPersist.AsInt(rs.data["questList"][i]["challengeTimes"]), rs.serverTime);
								}

								if (chap.id > KPageMap.defaultL2ChapterId)
									KPageMap.defaultL2ChapterId = chap.id;

								if (qid > KPlayer.Instance().maxSecretQuestId)
									KPlayer.Instance().maxSecretQuestId = qid;
							}
						}
					}
				}
			}
			
			// Reached only on a 200 response.
			KTutorialController.isNewAccount = false;
		}
		else
			yield break;
	}

	public static void UpdateAllChapterStatus()
	{
		foreach (KeyValuePair<int, KChapter> chap in chapters)
		{
			chap.Value.UpdateStatus();
		}
	}

	/// <summary>
	/// Loads each chapter once; id 7 reads "chapter7QuestWave.json".
	/// </summary>
	public static void LoadChapterWaveData(int id)
	{
		if (chapterWaveData.ContainsKey(id))
			return;

		JsonData json = KResManager.LoadJsonData("chapter" + id + "QuestWave.json");
		chapterWaveData.Add(id, json);
	}

	public static void LoadDiscoveryChapterWaveData()
	{
		if (discoveryChapterWaveData == null)
		{
			JsonData json  = KResManager.LoadJsonData ("mazeExploreWave.json");
			discoveryChapterWaveData = json;
		}
	}

	/// <summary>
	/// Returns null until LoadChapterWaveData has run for the quest's chapter; inside, the entry is
	/// keyed by the quest id as a string.
	/// </summary>
	public static JsonData GetWaveDataForQuest(KQuest q)
	{
		if (chapterWaveData.ContainsKey(q.chapterId))
			return chapterWaveData[q.chapterId][q.id.ToString()];
		
		return null;
	}

	/// <summary>
	/// Needs LoadDiscoveryChapterWaveData to have run first.
	/// </summary>
	public static JsonData GetDiscoveryWaveDataForQuest(KQuest q)
	{
		if (KPersist.ContainsKey(discoveryChapterWaveData, q.id.ToString()))
			return discoveryChapterWaveData[q.id.ToString()];
		
		return null;
	}

	/// <summary>
	/// Walks level-1 chapters in ascending id order and returns the index of the first with exactly
	/// this unlockLv, or 0 if none has it.
	/// </summary>
	public static int GetUnlockChapIndexWithPlayerLv(int lv)
	{
		foreach (int cid in worldMap().chaptersL1)
		{
			KChapter chap = chapters[cid];
			if (chap.unlockLv == lv)
				return chap.index;
		}

		return 0;
	}

	public static void ClearEventsChaptersInfo()
	{
		// Removal uses a second pass because removing from opEvents inside its own foreach would
		// break the enumeration. Only each event's first chapter loses its opEvent.
		List<KOpEvent> rm = new List<KOpEvent>();
		foreach (KOpEvent e in KConfig.opEvents)
		{
			if (e.type == "quest")
				rm.Add(e);
		}
		
		foreach (KOpEvent e in rm)
		{
			KConfig.opEvents.Remove(e);
			int chapId = e.chapters[0];
			if (chapters.ContainsKey(chapId))
				chapters[chapId].opEvent = null;
		}
	}

	public static IEnumerator LoadEventQuest(EventDelegate callback)
	{
		KConnectorApi api = new KConnectorApi();
		yield return api.Request("logic.questHandler.getActChapterInfos", null);
		KResponse<JsonData> rs = api.LastResponse();
		
		// On failure the old events stay, the timestamp is unchanged and the callback never runs.
		if (rs.code != 200)
			yield break;

		ClearEventsChaptersInfo();

		rs.data.SetJsonType(JsonType.Array);
		for (int i = 0; i < rs.data.Count; i++)
		{
			KOpEvent e = new KOpEvent();
			e.InitAsQuestWithApi(rs.data[i]);

			int chapId = KPersist.AsInt(rs.data[i]["chapterId"]);
			// Events for unknown chapters are built but neither attached nor added to opEvents.
			if (chapters.ContainsKey(chapId))
			{
				KChapter chap = chapters[chapId];
				chap.opEvent = e;
				KConfig.opEvents.Add(e);
				
				if (chap.quota != null && rs.data[i]["remainTimes"] != null)
					chap.quota.SetQuota(KPersist.AsInt(rs.data[i]["remainTimes"]), rs.serverTime);
			}
		}

		KPageMap.lastLoadEventChapTime = Time.time;
		if (callback != null)
			callback.Execute();
	}

	/// <summary>
	/// Adds the remaining quota of each event chapter that is open now, counting 99999 for chapters
	/// without a quota: quotas of 3 and none give 100002.
	/// </summary>
	public static int GetEventQuestQuotaSum()
	{
		int ret = 0;
		foreach (int cid in eventMap().chaptersL1)
		{
			KChapter chap = chapters[cid];
			System.DateTime openTime, closeTime;
			if (chap.opEvent != null && chap.opEvent.IsAvailableNow(out openTime, out closeTime))
			{
				if (chap.quota != null)
					ret += chap.quota.Quota();
				else
					ret += 99999;
			}
		}

		return ret;
	}
}
