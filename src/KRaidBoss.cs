using System.Collections;
using System.Collections.Generic;
using LitJson;

/// <summary>
/// A boss of raidBoss.json. The bosses of a group have consecutive ids, the first at groupIndex 1.
/// </summary>
public class KRaidBoss
{
	public enum RaidType { General, Union, Elite, None }

	public int bossId;
	public RaidType type;
	public KOpEvent opEvent;    // actId - 活动, 没有则为null
	public string name;
	public int unlockLv;
	public int sortId;
	public int groupCount;      // 0 不是组
	public int groupIndex;
	public string groupName;
	public string groupImgName;
	public int imageId;
	public int maprefid;
	public int mapItemId;
	public int posX = int.MaxValue;  // int.MaxValue 没有位置
	public int posY;
	public int rewardLv;
	public int failReward;
	public bool canMop;
	public int appearSkill;
	public string bg1;
	public string bg2;
	public string bg3;
	public string bg4;
	public string bgEffect1;
	public string bgEffect2;
	public string bgEffect3;
	public string bgEffect4;
	public List<int> dropOverview;
	public Dictionary<int, int> needItemDict; // -100 金币
	public JsonData Rewards;
	private JsonData battle;

	public KRaidBoss(JsonData json)
	{
		bossId = KPersist.AsInt(json["id"]);
		type = (RaidType)KPersist.AsInt(json["type"]);
		if (KPersist.ContainsKey(json, "actId"))
		{
			opEvent = KConfig.opEvents.Find(e => e.id == KPersist.AsInt(json["actId"]));
		}
		name = json["name"].ToString();
		unlockLv = KPersist.AsInt(json["unlockLv"]);
		sortId = KPersist.AsInt(json["sortId"]);
		groupCount = KPersist.AsInt(json["groupCount"]);
		if (groupCount > 0)
		{
			groupIndex = KPersist.AsInt(json["groupIndex"]);
			groupName = json["groupName"].ToString();
			groupImgName = json["groupImgName"].ToString();
		}
		imageId = KPersist.AsInt(json["imageId"]);
		maprefid = KPersist.AsInt(json["maprefid"]);
		mapItemId = KPersist.AsInt(json["mapItemId"]);
		if (KPersist.ContainsKey(json, "posX"))
		{
			posX = KPersist.AsInt(json["posX"]);
			posY = KPersist.AsInt(json["posY"]);
		}
		rewardLv = KPersist.AsInt(json["rewardLv"]);
		failReward = KPersist.AsInt(json["failReward"]);
		canMop = KPersist.AsBool(json["canMop"]);
		appearSkill = KPersist.AsInt(json["appearSkill"]);
		bg1 = json["bg1"].ToString();
		bg2 = json["bg2"].ToString();
		bg3 = json["bg3"].ToString();
		bg4 = json["bg4"].ToString();
		bgEffect1 = json["bgEffect1"].ToString();
		bgEffect2 = json["bgEffect2"].ToString();
		bgEffect3 = json["bgEffect3"].ToString();
		bgEffect4 = json["bgEffect4"].ToString();
		dropOverview = new List<int>();
		for (int i = 0; i < json["dropOverview"].Count; i++)
		{
			dropOverview.Add(KPersist.AsInt(json["dropOverview"][i]));
		}
		needItemDict = new Dictionary<int, int>();
		foreach (DictionaryEntry item in (IDictionary)json["needItems"])
		{
			needItemDict.Add(int.Parse(item.Key.ToString()), KPersist.AsInt((JsonData)item.Value));
		}
		Rewards = json["rewards"];
		battle = json["battle"];
	}

	/// <summary>
	/// The enemy waves, in the form of a quest's wave data.
	/// </summary>
	public JsonData BattleJson()
	{
		return battle;
	}

	/// <summary>
	/// index is 0-based: BossAtGroupIndex(0) is the first boss of this boss's group.
	/// </summary>
	public KRaidBoss BossAtGroupIndex(int index)
	{
		return KConfig.raidBoss[bossId - groupIndex + 1 + index];
	}

	/// <summary>
	/// Named like the portraits: the last three digits of imageId.
	/// </summary>
	public string IconSpriteName()
	{
		return (imageId % 1000).ToString();
	}
}
