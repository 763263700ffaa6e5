/// <summary>
/// Holds the logged-in player's state as one lazily created shared instance and keeps it in step
/// with server JSON. Login passes the stored json to InitWithJson once, which fills profile values,
/// heroes, formations, the bag, equipment, guild buffs and assorted counters. Later responses patch
/// that state through UpdateWithBattleResult, UpdateWithQuestBonus and UpdateItem, and through the
/// static HandleRewardTip hook that GetInstance subscribes to KApi.OnPreHandle. Stamina is stored
/// as a base value plus the timestamp it was set at; the current figure and its countdown are
/// worked out from those two on demand. Several read-only properties turn the fields into 0/1 hint
/// flags for the UI. Logout drops the instance and clears static flags, so the next GetInstance and
/// Login start fresh.
/// </summary>
public class KPlayer
{
	// 商店类型 (KShopTools.OpenShopWithType): 0 商店, 1 PVP, 2 公会
	public static class ShopType
	{
		public const int Court = 0;
	}

	/// <summary>
	/// Seconds of server time needed to regain one stamina point; curStamina divides elapsed time
	/// by it and StaminaCD takes the remainder.
	/// </summary>
	public const int STAMINA_UP_TIME = 360;

	//爵位
	public const byte TITLE_CEO = 1;
	public const byte TITLE_ADMIN = 2;
	public const byte TITLE_MEMBER = 3;

	/// <summary>
	/// Backing field for GetInstance; it is null until first requested and becomes null again after
	/// Logout.
	/// </summary>
	private static KPlayer instance;

	/// <summary>
	/// Login payload; Login passes it to InitWithJson, so it must be assigned before Login is
	/// called.
	/// </summary>
	public LitJson.JsonData json;

	/// <summary>
	/// Guards Login so InitWithJson runs once per session; Logout clears it.
	/// </summary>
	public static bool inited;

	public int id;

	public string inviteCode;

	public string name;

	public int avatar;

	public int level;

	public bool tutorialChanged;

	public int vipLv;

	public int exp;

	public int staminaMax;

	/// <summary>
	/// Stamina as last reported by the server; read it through curStamina, which adds regeneration
	/// since staminaUpTime.
	/// </summary>
	private int stamina;

	/// <summary>
	/// Server timestamp at which stamina was recorded; the base point for regeneration and for the
	/// countdown.
	/// </summary>
	private int staminaUpTime;

	public long gold;

	public int soul;

	public System.Collections.Generic.Dictionary<int, KCharacter> heroes;

	public System.Collections.Generic.Dictionary<int, KFormation> formations;

	public System.Collections.Generic.Dictionary<int, KItem> items;

	/// <summary>
	/// Built with a descending comparer, so enumeration starts at the highest equipment id;
	/// NewEquipCount depends on that order.
	/// </summary>
	public System.Collections.Generic.SortedDictionary<int, KEquipment> equips;

	public int currentFormationIdForAttack;

	public int currentFormationIdForDefence;

	public int currentFormationIdForDisplay;

	public int honorPoint;

	public int arenaPoint;

	public int todaySignLv;
	public int signTodayLeftCount;

	public int guideComplete;

	public int  guideStep;

	public int monthCardExpireTime;

	public System.Collections.Generic.List<KBuff> guildBuffs;

	public System.Collections.Generic.List<KBuff> guildLvBuffs;

	public int lastRefreshTime;

	public int resetSerialTime;

	public long serialCount;

	public int guildTaskStartTime;

	public int guildTaskType;

	public LitJson.JsonData guildTaskCondition;

	public int guildTaskStatus;

	public int resetDiscountTime;

	public int discountCount;

	public int resetCollectTime;

	public int collectCount;

	public int eventCount;

	public int eventStatus;

	public string signFileName;

	public int totalSignCount;

	public KQuota savedQuota;

	public int signRewardDay;

	public int signRewardLv;

	public KQuota[] savedQuotas;

	public LitJson.JsonData completeList;

	public int sagaTotalFinishCount;

	public int questFinishCount;

	public int reviewProgress;

	public int raidCountEnv;

	public int raidCountMixed;

	public int guildTaskProgress;

	public static int _initHashCode;

	public static int _finiHashCode;

	/// <summary>
	/// Holds the highest equipment id present when InitWithJson ran; NewEquipCount stops counting
	/// once it reaches this id.
	/// </summary>
	private int firstRecordTime;

	public System.Collections.Generic.Dictionary<int, KRaid> raids = new System.Collections.Generic.Dictionary<int, KRaid>();

	/// <summary>
	/// Stays -1 unless otherInfo carries finishAchCount.
	/// </summary>
	public int achievementFinishCount = -1;

	public static int reserveCount = 5;

	public static int worldId;

	public static int savedWorldId;

	public static KPlayer Instance()
	{
		return (KPlayer)KPlayer.GetInstance();
	}

	public static KPlayer GetInstance()
	{
		// The reward-tip hook is attached only when a new instance is made, not on every call.
		if ( instance == null ) {
			instance = new KPlayer();
			KApi.OnPreHandle += new KApi.Action(KPlayer.HandleRewardTip);
		}
		
		return instance;
	}


	public void Login()
	{
		// Runs only while not yet inited and json is set; a second call does nothing until Logout
		// resets inited.
		if ( !inited && json != null ) {
			InitWithJson(json);
			inited = true;
		}
	}
	public void InitWithJson(LitJson.JsonData jsonData)
	{
        // JsonData is viewed as IDictionary so Contains can test optional top-level keys without
        // indexing them.
        System.Collections.IDictionary dictionary = jsonData;
        // playerInfo and the fields read from it here are required; only honor, pvpHonor and
        // monthCardExpireTime below fall back to 0 when absent.
        id = KPersist.AsInt(jsonData["playerInfo"]["id"]);
        inviteCode = jsonData["playerInfo"]["inviteCode"].ToString();
        name = (string)jsonData["playerInfo"]["name"];
        level = KPersist.AsInt(jsonData["playerInfo"]["level"]);
        vipLv = KPersist.AsInt(jsonData["playerInfo"]["vipLv"]);
        exp = KPersist.AsInt(jsonData["playerInfo"]["exp"]);
        gold = KPersist.AsLong(jsonData["playerInfo"]["gold"]);
        soul = KPersist.AsInt(jsonData["playerInfo"]["soul"]);
        stamina = KPersist.AsInt(jsonData["playerInfo"]["stamina"]);
        staminaMax = KPersist.AsInt(jsonData["playerInfo"]["maxStamina"]);
        staminaUpTime = KPersist.AsInt(jsonData["playerInfo"]["staminaUpTime"]);
        avatar = KPersist.AsInt(jsonData["playerInfo"]["avatar"]);
        currentFormationIdForAttack = KPersist.AsInt(jsonData["playerInfo"]["curAHero"]);
        currentFormationIdForDefence = KPersist.AsInt(jsonData["playerInfo"]["curAformation"]);
        currentFormationIdForDisplay = KPersist.AsInt(jsonData["playerInfo"]["curDformation"]);

		honorPoint = KPersist.ContainsKey(jsonData["playerInfo"],"honor") ? KPersist.AsInt(jsonData["playerInfo"]["honor"]) : 0;
		arenaPoint = KPersist.ContainsKey(jsonData["playerInfo"],"pvpHonor") ? KPersist.AsInt(jsonData["playerInfo"]["pvpHonor"]) : 0;
		monthCardExpireTime = KPersist.ContainsKey(jsonData["playerInfo"],"monthCardExpireTime") ? KPersist.AsInt(jsonData["playerInfo"]["monthCardExpireTime"]) : 0;

		heroes = new System.Collections.Generic.Dictionary<int, KCharacter>();
        if (dictionary.Contains("heroList"))
        {
            // Forcing array type lets Count and index access run over the list node.
            jsonData["heroList"].SetJsonType(LitJson.JsonType.Array);

            for (int i = 0; i < jsonData["heroList"].Count; i++)
            {
                KCharacter character = new KCharacter();
                character.InitWithJson(jsonData["heroList"][i]);
                character.initBuffForBattle();
                // Heroes are keyed by instance id; Dictionary.Add throws on a repeated id.
                heroes.Add(character.id, character);
            }
        }
        formations = new System.Collections.Generic.Dictionary<int, KFormation>();
        if (dictionary.Contains("formationList") && jsonData["formationList"] != null)
        {
            jsonData["formationList"].SetJsonType(LitJson.JsonType.Array);
            for (int i = 0; i < jsonData["formationList"].Count; i++)
            {
                KFormation item = new KFormation(0);
                // Fills the grid from keys pos1 to pos9, with PosIndexToRowCol turning each
                // 1-based position into a row and column pair.
                for (int j = 1; j <= 9; j++)
                {
                    item.formationId = KPersist.AsInt(jsonData["formationList"][i]["id"]);
                    item.type = KPersist.AsInt(jsonData["formationList"][i]["type"]);

                    int[] fArr = KFormation.PosIndexToRowCol(j);
                    item.Grids[fArr[0], fArr[1]] = KPersist.AsInt(jsonData["formationList"][i]["pos" + j.ToString()]);
                }
                // Formations are keyed by type, so a later entry of the same type replaces an
                // earlier one.
                if (formations.ContainsKey(item.type))
                {
                    formations[item.type] = item;
                }
                else
                {
                    formations.Add(item.type, item);
                }
            }
        }

		items = new System.Collections.Generic.Dictionary<int, KItem>();
		if ( dictionary.Contains("itemList") && jsonData["itemList"] != null ) {
			jsonData["itemList"].SetJsonType(LitJson.JsonType.Array);
			for ( int i = 0; i < jsonData["itemList"].Count; i++ ) {
				// recordTime is passed as a string; entries for which BuildItem returns null are
				// skipped rather than stored.
				KItem item = KItem.BuildItem( KPersist.AsInt(jsonData["itemList"][i]["itemId"]), 
				                                      jsonData["itemList"][i]["recordTime"].ToString(),
				                                      KPersist.AsInt(jsonData["itemList"][i]["itemCount"]) );
				if ( item != null ) {
					items.Add(item.itemId, item);
				}
			}
		}
		
		equips = new System.Collections.Generic.SortedDictionary<int, KEquipment>(new DescendingComparer<int>());
		if ( dictionary.Contains("equipList") && jsonData["equipList"] != null ) {
			jsonData["equipList"].SetJsonType(LitJson.JsonType.Array);
			// Walks the list backwards and applies each piece's effect to this player as it is
			// added; enumeration order still comes from the descending sort by id.
			for ( int i = jsonData["equipList"].Count-1;  i >= 0; i-- ) {
				KEquipment equip = new KEquipment(jsonData["equipList"][i]);
				equips.Add(equip.id, equip);
				equip.ApplyEffect(this);
			}
		}
        // In descending order the first pair has the highest id, so the loop reads one element and
        // stops; with no equipment firstRecordTime keeps its previous value.
        foreach (System.Collections.Generic.KeyValuePair<int, KEquipment> pair in this.equips)
        {
            this.firstRecordTime = pair.Value.id;
            break;
        }
		// Guild bless buffs are read only when buffList is an object that has guildBless.
		if ( KPersist.ContainsKey(jsonData,"buffList") && jsonData["buffList"].IsObject 
		    && KPersist.ContainsKey( jsonData["buffList"], "guildBless")) {
				AddBlessBuff( jsonData["buffList"]["guildBless"] );	
		}
		if ( KPersist.ContainsKey(jsonData["playerInfo"],"guildLv") ) {
			int guildLv = KPersist.AsInt(jsonData["playerInfo"]["guildLv"]);
			// A guild level of 0 leaves guildLvBuffs untouched.
			if ( guildLv != 0 ) {
				UpdateGuildLvBuff( guildLv );
			}	
		}

		// Every quest whose chapter is known gets a fresh reset quota built from the ResetElite
		// VIP benefit.
		foreach ( System.Collections.Generic.KeyValuePair<int,KQuest> kv in KQuestMap.quests ) {
			if ( KQuestMap.chapters.ContainsKey(kv.Value.chapterId) ) {
				kv.Value.resetQuota = new KQuota( KVipBenefits.Benefit.ResetElite );
			}
		}
		if ( KPersist.ContainsKey(jsonData, "otherInfo") ) {
			//mail info
			if ( KPersist.ContainsKey(jsonData["otherInfo"], "hasNewMail") ) {
                // Login seeds both the unread count and the native count; HandleRewardTip later
                // updates only the first.
                int newMailCount = KPersist.AsInt(jsonData["otherInfo"]["hasNewMail"]);
                KMailTools.SetUnReadMailCount(newMailCount);
                KMailTools.SetUnReadMailNativeCount(newMailCount);
			}
			if (KPersist.ContainsKey(jsonData["otherInfo"], "signInfo"))
			{
				signFileName = jsonData["otherInfo"]["signInfo"]["bonusFile"].ToString();
				// Loads the sign reward table named by bonusFile into KConfig.signData, which
				// doubleSignBonus later indexes by totalSignCount.
				KConfig.signData = KResManager.LoadJsonData(signFileName + ".json");
				todaySignLv = KPersist.AsInt(jsonData["otherInfo"]["signInfo"]["todaySignLv"]);
				// totalSignCount is the length of signDays, or 0 when signDays is not an array.
				if (jsonData["otherInfo"]["signInfo"]["signDays"].IsArray)
				{
					totalSignCount = jsonData["otherInfo"]["signInfo"]["signDays"].Count;
				}
				else
				{
					totalSignCount = 0;
				}
			}
            if (KPersist.ContainsKey(jsonData["otherInfo"], "sagaCount"))
            {
                sagaTotalFinishCount = KPersist.AsInt(jsonData["otherInfo"]["sagaCount"]);
            }
			if (KPersist.ContainsKey(jsonData["otherInfo"], "questCount"))
			{
				questFinishCount = KPersist.AsInt(jsonData["otherInfo"]["questCount"]);
			}
            if (KPersist.ContainsKey(jsonData["otherInfo"], "finishAchCount"))
            {
                achievementFinishCount = KPersist.AsInt(jsonData["otherInfo"]["finishAchCount"]);
            }
			if ( KPersist.ContainsKey(jsonData["otherInfo"], "arenaRank") ) {
				if (KPersist.ContainsKey(jsonData["otherInfo"]["arenaRank"], "maxRank") ) {
					int maxRank = KPersist.AsInt(jsonData["otherInfo"]["arenaRank"]["maxRank"]);
					KPVPTools.ShareTools().SetSelfMaxRank( maxRank );
				}
				// The current rank is set only when the "rankNow" key exists.
				if (KPersist.ContainsKey(jsonData["otherInfo"]["arenaRank"], "rankNow") ) {
					int currRank = KPersist.AsInt(jsonData["otherInfo"]["arenaRank"]["rankNow"]);
					KPVPTools.ShareTools().SetSelfRank( currRank );
				}
			}
		}
		

		// guildId and review are read without a key check, so playerInfo has to carry them.
		guildId = KPersist.AsInt(jsonData["playerInfo"]["guildId"]);
		review = (byte)KPersist.AsInt(jsonData["playerInfo"]["review"]);
	}

	public void UpdateGuideStepAndGuideTime(LitJson.JsonData jsonData)
	{
		// guideStep is required; guideComplete becomes -1 when it is missing or null.
		guideStep = KPersist.AsInt(jsonData["guideStep"]);
		guideComplete = KPersist.ContainsKey(jsonData,"guideComplete") && jsonData["guideComplete"]!=null ? 
					KPersist.AsInt(jsonData["guideComplete"]) : -1;
		// A missing completion value with tutorials enabled creates the tutorial controller;
		// incomplete tutorials are refreshed either way.
		if (guideComplete == -1 && KConfig.showTutorial)
		{
			KTutorialController.Create();
		}
		KTutorialController.UpdateIncompleteTutorials();
	}

	public KFormation CurrentFormation()
	{
		if ( formations != null ) {
			// Starts from the attack formation and switches by KPageFormation.battleType; a
			// discovery battle with no challenge node in either tool falls back to kDiscovery.
			// Returns null when formations is null or holds no entry of the chosen type.
			int formationType = (int)KFormation.FormationType.kAttack;
			if ( KPageFormation.battleType == KPageFormation.BattleType.pvp ) {
				formationType = (int)KFormation.FormationType.kPVPAttack;
			}
			else if ( KPageFormation.battleType == KPageFormation.BattleType.discovery ) {
				if ( KDiscoveryTools.challengeNodeId != null ) {
					formationType = (int)KFormation.FormationType.kDiscovery;
				}
				else if ( KGuildDiscoveryTools.challengeNodeId != null ){
					formationType = (int)KFormation.FormationType.kGuildDiscovery;
				}
				else {
					formationType = (int)KFormation.FormationType.kDiscovery;//未指定探险类型，探险多个类型共用一套阵型
				}
			}
			if ( formations.ContainsKey(formationType) ) {
				return formations[formationType];
			}
		}
		return null;
	}


	
	//获得正在计算中的实时数值
	public void SetStamina(int num, int serverTimestamp)
	{
		// Replacing the base value and its timestamp together restarts regeneration from
		// serverTimestamp.
		stamina = num;
		staminaUpTime = serverTimestamp;
	}
	public int curStamina()
	{
		// At or above the cap the stored value is returned as is, so a value above staminaMax is
		// kept.
		if ( stamina >= staminaMax ) {
			return stamina;
		}
		// Integer division counts only whole intervals: stamina 10, max 20, recorded at 1000 and
		// now 1800 gives 800 / 360 = 2, so 12.
		int increase = (KUtil.NowServerTimestamp()-staminaUpTime)/STAMINA_UP_TIME;
		int sum = stamina + increase;
		if ( sum > staminaMax ) {
			sum = staminaMax;
		}
		// Keeps the result at 0 if the elapsed time is negative enough to push the sum below zero.
		if ( sum < 0 ) {
			sum = 0;
		}
		return sum;
	}
	public string StaminaCD()
	{
		if ( stamina >= staminaMax ) {
			return "00:00";
		}
		int now = KUtil.NowServerTimestamp();
		// Time left until the next point: with 800 seconds elapsed, 800 % 360 = 80 and 360 - 80 =
		// 280 seconds are shown.
		int offset = (now - staminaUpTime) %STAMINA_UP_TIME;
		offset = STAMINA_UP_TIME - offset;
		if ( offset < 0 ) {
			return "00:00";
		}
		return KUtil.CountDownString(offset, false);
	}


	public void ReceiveItem(KItem item)
	{
		if ( item == null )
			return;
		
		// A held item of the same id absorbs the incoming count; otherwise the incoming object
		// itself becomes the bag entry.
		if ( items.ContainsKey(item.itemId) && items[item.itemId]!=null ) {
			KItem haveItem = items[item.itemId];
			haveItem.AddCount(item.itemCount);
		}
		else {
			items.Add(item.itemId, item);
		}
	}
	
	public void ConsumeItem(KItem item, int num = -1)
	{
		// Any num of 0 or below, including the default -1, reduces by the whole current count.
		if ( num > 0 ) {
			item.ReduceCount(num);
		}
		else {
			item.ReduceCount(item.itemCount);
		}
	}
	
	public void updateSoul(int soulNum)
	{
		// Both adders take signed amounts, so a negative argument spends.
		soul += soulNum;
	}
	public void updateGold(long goldNum)
	{
        gold += goldNum;
	}	

	public bool UpdateItem(KItem item)
	{
		if ( item == null ) {
			return false;
		}
		
		// The incoming object replaces the stored one but keeps its usedCountFromBag; the result
		// tells whether the count rose, e.g. 3 to 5 gives true and 5 to 5 gives false.
		if ( items.ContainsKey(item.itemId) ) {
			bool increased = item.itemCount > items[item.itemId].itemCount;
			item.usedCountFromBag = items[item.itemId].usedCountFromBag;
			items[item.itemId] = item;
			return  increased;
		}

		else {
			items.Add(item.itemId, item);
		}
		
		// For an id not held before, any positive count is reported as an increase.
		return (item.itemCount > 0);
	}
	
	public void AddBlessBuff( LitJson.JsonData jsonData)
	{
		// Input that is not an array leaves the current bless buffs as they are; an array replaces
		// them all, reusing the list if it exists.
		if ( jsonData.IsArray ) {
			if ( guildBuffs == null ) {
				guildBuffs = new System.Collections.Generic.List<KBuff>(jsonData.Count);
			}
			else {
				guildBuffs.Clear();
			}
			for ( int i = 0; i < jsonData.Count; i++ )  {
				KBuff buff = new KBuff(KBuff.Category.Guild);
				buff.attribute = KPersist.AsInt(jsonData[i]["buffType"]);
				buff.modifier = new KAttributeModifier( KPersist.AsInt(jsonData[i]["addValue"]),
				                                       KPersist.AsFloat(jsonData[i]["addPercent"]));
				// A buff with expireTime lasts until two seconds after it, since
				// CheckGuildBlessBuffExpired drops it only once now exceeds endTime; without
				// expireTime it never expires.
				buff.endTime = KPersist.ContainsKey( jsonData[i],"expireTime" ) 
					? KPersist.AsInt(jsonData[i]["expireTime"]) + 2 :  int.MaxValue;

				guildBuffs.Add(buff);
			}
		}
	}
	private static void HandleRewardTip(KResponse<LitJson.JsonData> resp)
	{
		// These two codes are handled before any reward flags are read; 22010 selects text
		// ui_guild_21 and 998 selects ui_guild_123.
		if ( resp.code == 998 || resp.code == 22010 ) {
			//被踢出公会
			if ( KBattleController.isInBattleScene() ) {
				//战斗中
				string desc = null;
				if ( resp.code == 22010) {
					desc = KConfig.Txt("ui_guild_21");				
				}
				else {
					desc = KConfig.Txt("ui_guild_123");
				}
				// In battle the message goes to a popup on the main UI instead of changing pages.
				KPopupMessage.Create(string.Empty, desc, false,KMainUI.Instance(),"HasKickFromGuildInBattle");
			}
			else {
				//非战斗
				if ( resp.code == 22010)  {
					KMainUI.CreateFloatMsg(KConfig.Txt("ui_guild_21"));
				}
				else {
					KMainUI.CreateFloatMsg(KConfig.Txt("ui_guild_123"));
				}
				KMainUI.ClearPopups();
				
				// Pops pages until the top is the home or guild page or the stack is empty; a
				// guild page left on top is reset to its index view.
				while ( KUIPage.navigator.Count > 0 && !(KUIPage.navigator.Peek() is KPageHome) && !(KUIPage.navigator.Peek() is KPageGuild) ) {
					KUIPage.Back();
				}
				if ( KUIPage.navigator.Count > 0 && KUIPage.navigator.Peek() is KPageGuild ) {
					(KUIPage.navigator.Peek() as KPageGuild).InitPage(KPageGuild.ShowType.Index);
				}
			}

		}

		// Missing daily, activity, achievement and todaySignLv keys reset those fields to 0, while
		// missing guild task and special reward keys keep their last values.
		if ( resp.rewardTip != null && resp.rewardTip.IsObject ) {
			if ( KPersist.ContainsKey(resp.rewardTip, "hasDailyReward") ) {
				KPlayer.Instance().hasDailyReward = KPersist.AsInt(resp.rewardTip["hasDailyReward"]);
			}
			else {
				KPlayer.Instance().hasDailyReward = 0;
			}
			
			if ( KPersist.ContainsKey(resp.rewardTip, "hasDailyBoxReward") ) {
				KPlayer.Instance().hasActivityReward = KPersist.AsInt(resp.rewardTip["hasDailyBoxReward"]);
			}
			else {
				KPlayer.Instance().hasActivityReward = 0;
			}
			
			if ( KPersist.ContainsKey(resp.rewardTip, "hasAchReward") ) {
				KPlayer.Instance().hasAchievementReward = KPersist.AsInt(resp.rewardTip["hasAchReward"]);
			}
			else {
				KPlayer.Instance().hasAchievementReward = 0;
			}
			if ( KPersist.ContainsKey(resp.rewardTip, "todaySignLv")) {
				KPlayer.Instance().todaySignLv = KPersist.AsInt(resp.rewardTip["todaySignLv"]);
			}
			else {
				KPlayer.Instance().todaySignLv = 0;
			}
			if ( KPersist.ContainsKey(resp.rewardTip, "hasGuildTaskReward") ) {
				KPlayer.Instance().hasGuildTaskReward = KPersist.AsInt(resp.rewardTip["hasGuildTaskReward"]);
			}
			
			if ( KPersist.ContainsKey(resp.rewardTip, "hasSpeqReward") ) {
				KPlayer.Instance().hasSpeqReward = KPersist.AsInt(resp.rewardTip["hasSpeqReward"]);
			}

			if ( KPersist.ContainsKey(resp.rewardTip, "hasNewMail") && resp.rewardTip["hasNewMail"]!=null ) {
				int newMailCount = KPersist.AsInt(resp.rewardTip["hasNewMail"]);
				KMailTools.SetUnReadMailCount(newMailCount);
			}
		}
	}
	
	public bool CheckCanAddEquip()
	{
		// Capacity is 400 pieces; at 400 or more no equipment can be added.
		if ( equips.Count < 400 ) {
			return true;
		}
		return false;
	}

	public int doubleSignBonus
	{
		get
		{
			// Returns 1 when today is unsigned, or when it is signed and the table row for
			// totalSignCount has a positive vipDouble that the VIP level reaches, e.g. vipDouble 3
			// with vipLv 5; otherwise 0.
			if (todaySignLv == 0)
			{
				//今天未签到
				return 1;
			}
			else if (todaySignLv == 1)
			{
				//今天签到过
				LitJson.JsonData temp = KConfig.signData[totalSignCount.ToString()];
				int doubleLv = KPersist.AsInt(temp["vipDouble"]);
				if (doubleLv > 0 && vipLv >= doubleLv)
				{
					return 1;
				}
			}
			return 0;
		}
	}
	
	public void Logout()
	{
		// Only static state is reset; the dropped instance keeps its data, and the next
		// GetInstance builds a new one that needs json and Login again.
		instance = null;
		inited = false;
		KBattleTutorial.isBattleTutorial = false;
		_initHashCode = 0;
		_finiHashCode = 0;
		KConfig._startUpConfigLoaded = false;
		KTutorialController.Destroy();
	}


	public void SetExp(int currLevel, int needExp)
	{
		level = currLevel;
		exp = needExp;
	}

	/// <summary>
	/// The third argument becomes the stored stamina and the fourth its timestamp, after staminaMax
	/// is set to maxSta.
	/// </summary>
	public void SetExp(int currLevel, int needExp, int firstCharge, int secondCharge, int maxSta)
	{
		SetExp(currLevel, needExp);
		staminaMax = maxSta;
		SetStamina(firstCharge, secondCharge);
	}

	public int GetStaminaMax()
	{
		// Reads the cap for the current level from config rather than from the staminaMax field,
		// and expects level to be a key of playerData.
		return KPersist.AsInt(KConfig.playerData[level.ToString()]["maxStamina"]);
	}

	public int GetStaminaMaxBuy(int boughtNum)
	{
        return boughtNum;
	}
	
	public KFormation GetFormation(int formationType)
	{
		if ( formations == null ) {
			formations = new System.Collections.Generic.Dictionary<int, KFormation>();
		}
		// An existing non-null entry is returned as is; otherwise a new formation of that type is
		// created and stored.
		if ( formations.ContainsKey(formationType) && formations[formationType]!=null ) {
		}
		else {
			int enableAutoAdd = 0;
			// Comparing with the shared instance separates the logged-in player from other KPlayer
			// objects; only those others get enableAutoAdd 1.
			if ( !Equals(GetInstance()) ) {
				//非当前玩家
				enableAutoAdd = 1;
			}
			formations.Add(formationType, new KFormation(enableAutoAdd));
			formations[formationType].type = formationType;
		}
		return formations[formationType];
	}

	public void	UpdateWithQuestBonus(LitJson.JsonData jsonData,
	                                 System.Collections.Generic.List<KItem> itemList=null,
	                                 System.Collections.Generic.List<KCharacter> heroList=null,
	                                 System.Collections.Generic.List<int> hero2HeroList=null )
	{
        System.Collections.IDictionary dictionary = jsonData;
        // KBonusTools processes the whole bonus list first; the loops below only collect results
        // into the optional lists.
        KBonusTools.GetBonusWithBonusListJson(jsonData);

        KItem item;
        //items
        foreach (System.Collections.DictionaryEntry o in (System.Collections.Specialized.IOrderedDictionary)jsonData["items"])
        {
            int key;
            int num2;
            if (int.TryParse(o.Key.ToString(), out key) && int.TryParse(o.Value.ToString(), out num2))
            {
                item = KItem.BuildItem(key, KUtil.NowServerDateTime().ToString(), num2);
                if (itemList != null)
                {
                    itemList.Add(item);
                }
            }
        }

        if (dictionary.Contains("hero2Items"))
        {
            foreach (System.Collections.DictionaryEntry o in (System.Collections.Specialized.IOrderedDictionary)jsonData["hero2Items"])
            {
                int key;
                int num2;
                if (int.TryParse(o.Key.ToString(), out key) && int.TryParse(o.Value.ToString(), out num2))
                {
                    item = KItem.BuildItem(key, KUtil.NowServerDateTime().ToString(), num2);
                    if (itemList != null)
                    {
                        itemList.Add(item);
                    }
                    if (hero2HeroList != null)
                    {
                        // Reports each hero2Items key minus 1000 as a hero id, e.g. key 1005
                        // yields 5.
                        hero2HeroList.Add(key - 1000);
                    }
                }
            }
        }
        if (dictionary.Contains("heroes"))
        {
            jsonData["heroes"].SetJsonType(LitJson.JsonType.Array);
            // These defaults are set once before the loop, so a hero lacking one of the keys
            // reuses the value read for the previous hero.
            int level = 1;
            int rank = 0;
            int rankLv = 0;
            int classLv = 1;
            for (int i = 0; i < jsonData["heroes"].Count; i++)
            {
                int id = KPersist.AsInt(jsonData["heroes"][i]["id"]);
                int heroId = KPersist.AsInt(jsonData["heroes"][i]["heroId"]);
                if (KPersist.ContainsKey(jsonData["heroes"][i], "level"))
                {
                    level = KPersist.AsInt(jsonData["heroes"][i]["level"]);
                }
                if (KPersist.ContainsKey(jsonData["heroes"][i], "classLv"))
                {
                    classLv = KPersist.AsInt(jsonData["heroes"][i]["classLv"]);
                }
                if (KPersist.ContainsKey(jsonData["heroes"][i], "rank"))
                {
                    rank = KPersist.AsInt(jsonData["heroes"][i]["rank"]);
                }
                if (KPersist.ContainsKey(jsonData["heroes"][i], "rankLv"))

                {
                    rankLv = KPersist.AsInt(jsonData["heroes"][i]["rankLv"]);
                }
                // Heroes whose heroId has no template are left out; the built character takes the
                // server instance id.
                if (KConfig.heroTemplates.ContainsKey(heroId))
                {
                    KCharacter character = KCharacter.SummonWithTemplateId(heroId, level, rank,rankLv,classLv);
                    character.id = id;
                    if (heroList != null)
                    {
                        heroList.Add(character);
                    }
                }
            }
        }
    }

	public void	UpdateWithBattleResult(KQuest quest, KResponse<LitJson.JsonData> resp, 
	                                   System.Collections.Generic.List<KItem> itemList=null,
	                                   System.Collections.Generic.List<KCharacter> heroList=null,
	                                   System.Collections.Generic.List<int> hero2HeroList=null )
	{
		//update quest data
		if ( quest != null ) {
			// The quest's chapter must exist. The challenge count goes to the chapter quota for
			// event-map chapters, or to the quest quota for world-map chapters of type 1.
			KChapter chapter = KQuestMap.chapters[quest.chapterId];
			if ( chapter.mapId == KQuestMap.eventMap().id 
			    && chapter.quota!=null && resp.data["challengeTimes"] != null ) {
				//event
				chapter.quota.SetQuota(KPersist.AsInt(resp.data["challengeTimes"]), resp.serverTime);
			}
			else if ( chapter.mapId == KQuestMap.worldMap().id && chapter.type == 1 
			         && quest.quota != null && resp.data["challengeTimes"] != null ) {
				quest.quota.SetQuota(KPersist.AsInt(resp.data["challengeTimes"]), resp.serverTime);
			}
		}

		//update property
		KPlayer.Instance().SetStamina(KPersist.AsInt(resp.data["stamina"]), KPersist.AsInt(resp.data["staminaUpTime"]));


		// soul is overwritten only when present; like the stamina update above, it is written to
		// the shared instance.
		if ( KPersist.ContainsKey(resp.data, "soul") ) {
			KPlayer.Instance().soul = KPersist.AsInt(resp.data["soul"]);
		}

		//bonusList
		KPlayer.Instance().UpdateWithQuestBonus( resp.data["bonusList"], itemList, heroList, hero2HeroList );
	}

	public long serialDays
	{
		get
		{
			// Each counter reads as 0 once its reset time is more than a day (86400 seconds)
			// before lastRefreshTime: lastRefreshTime 200000 with reset time 100000 gives 0,
			// because 100000 < 113600.
			return resetSerialTime < lastRefreshTime-86400 ? 0 : serialCount;
		}
	}
	public int collectDays
	{
		get
		{
			return resetCollectTime < lastRefreshTime-86400 ? 0 : collectCount;
		}
	}
	public int discountDays
	{
		get
		{
			return resetDiscountTime < lastRefreshTime-86400 ? 0 : discountCount;
		}
	}

	public bool ShouldShowReview()
	{
		// Needs review enabled and no active tutorial; then either review 0 with no delay set, or
		// review 1 with more than a day since reviewDelayTime, plus quest 15 cleared and
		// reviewProgress at least 3.
		if ( !KConfig.enableReview || KTutorialController.IsInTutorial() ) {
			return false;
		}
		if ( (review == 0 && KLocalConfig.Instance().reviewDelayTime <= 0)
		    || (review == 1 && KUtil.NowServerTimestamp() - KLocalConfig.Instance().reviewDelayTime > 86400) ) {
			if ( KQuestMap.quests[15].IsCleared() && reviewProgress >= 3 ) {
				return true;
			}
		}
		return false;
	}

	public KItem MopUpItem()
	{
		// Returns the bag entry with item id 7, or null when it isn't held.
		if ( items.ContainsKey(7) ) {
			return items[7];
		}
		return null;
	}

	public static int GetLevelExp(int level)
	{
		if ( KPersist.ContainsKey( KConfig.playerData, level.ToString() ) ) {
			return KPersist.AsInt(KConfig.playerData[level.ToString()]["exp"]);
		}
		// Levels missing from playerData yield 1.
		return 1;
	}

	public void CheckGuildBlessBuffExpired()
	{
		if ( guildBuffs != null ) {
			// Walks backwards so RemoveAt doesn't shift entries not yet checked.
			for ( int i = guildBuffs.Count - 1; i >= 0; i-- ) {
				KBuff buff = KPlayer.Instance().guildBuffs[i];
				if ( KUtil.NowServerTimestamp() > buff.endTime ) {
					guildBuffs.RemoveAt(i);
				}
			}
		}
	}

	public void UpdateGuildLvBuff(int guildLv)
	{
		// Requires a config row for guildLv; when its buffs isn't an array the existing level
		// buffs stay. Unlike bless buffs, these get no end time.
		if ( KConfig.guildLvUpData[guildLv.ToString()]["buffs"].IsArray ) {
			LitJson.JsonData buffs = KConfig.guildLvUpData[guildLv.ToString()]["buffs"];
			if ( guildLvBuffs != null ) {
				guildLvBuffs.Clear();
			}
			else {
				guildLvBuffs = new System.Collections.Generic.List<KBuff>(buffs.Count);
			}
			for ( int i = 0; i < buffs.Count; i++ ) {
				KBuff buff = new KBuff(KBuff.Category.Guild);
				buff.attribute = KPersist.AsInt(buffs[i]["buffType"]);
				buff.modifier = new KAttributeModifier( KPersist.AsInt(buffs[i]["addValue"]),
				                                       KPersist.AsFloat(buffs[i]["addPercent"]));
				guildLvBuffs.Add(buff);
			}
		}
	}

	public System.Collections.Generic.List<int> MyHeroTemplateIdsInFormation()
	{
		System.Collections.Generic.List<int> templateIds = new System.Collections.Generic.List<int>();
		// Template ids from all formations are concatenated, so a hero in several formations
		// appears more than once.
		foreach ( System.Collections.Generic.KeyValuePair<int,KFormation> kv in formations ) {
			if ( kv.Value != null ) {
				templateIds.AddRange(kv.Value.MyHeroTemplateIds());
			}
		}
		return templateIds;
	}

	public int NewEquipCount()
	{
		int count = 0;
		// Counts new pieces from the highest id down and stops after the first piece at or below
		// firstRecordTime; with firstRecordTime 50 and ids 53, 52, 50 and 40, pieces 53, 52 and 50
		// are checked.
		foreach ( System.Collections.Generic.KeyValuePair<int,KEquipment> kv in equips ) {
			if ( kv.Value.isNew ) {
				count++;
			}
			if ( kv.Value.id <= firstRecordTime ) {
				break;
			}
		}
		return count;
	}

    public void UpdateRaidHintCount(bool includeType)
    {
        // Clears only the counter for the chosen kind before scanning. Each counter is a 0/1 flag,
        // set by any raid that is joined and open (status 0), joined and finished (status 3) with
        // bonus unclaimed, or not joined and open; boss type 0 sets raidCountEnv and other types
        // set raidCountMixed.
        if (includeType)
        {
            this.raidCountEnv = 0;
        }
        else
        {
            this.raidCountMixed = 0;
        }
        if (raids == null)
        {
            return;
        }
        foreach (System.Collections.Generic.KeyValuePair<int, KRaid> pair in this.raids)
        {
            KRaid raid = pair.Value;
            if (raid.joined)
            {
                if ((raid.status == 0) || ((raid.status == 3) && !raid.isGetBonus))
                {
                    if (raid.boss.type == 0)
                    {
                        KPlayer.Instance().raidCountEnv = 1;
                    }
                    else
                    {
                        KPlayer.Instance().raidCountMixed = 1;
                    }
                }
            }
            else if (raid.status == 0)
            {
                if (raid.boss.type == 0)
                {
                    KPlayer.Instance().raidCountEnv = 1;
                }
                else
                {
                    KPlayer.Instance().raidCountMixed = 1;
                }
            }
        }
        // The header count is refreshed only when the main UI has a header.
        if (KMainUI.Instance().uiHeader != null)
        {
            KMainUI.Instance().uiHeader.UpdateRaidCount();
        }
    }

    public void ResetSavedTimes()
    {
        // Clears cached quotas here, in the discovery tools and in the PVP tools together.
        savedQuotas = null;
        KDiscoveryTools.discoveryCanResetQuota = null;
        savedQuota = null;
        KPVPTools.ShareTools().ResetSavedTimes();
    }

    public int GuildTaskTip
    {
        get
        {
            // Returns 0 without a guild. With no task, returns 1 once 1200 seconds have passed
            // since guildTaskStartTime; with a task, returns 1 when status is 1 or, at status 0,
            // when the required count is met.
            if (guildId == 0)
            {
                return 0;
            }
            if (guildTaskType == 0 && guildTaskStartTime + 1200 < KUtil.NowServerTimestamp())
            {
                return 1;
            }
            if (guildTaskType > 0 && guildTaskStatus == 1)
            {
                return 1;
            }
            if ((guildTaskType > 0) && (guildTaskStatus == 0) && (guildTaskCondition != null) && KPersist.ContainsKey(guildTaskCondition, "count"))
            {
                int num = KPersist.AsInt(guildTaskCondition["count"]);
                // For types 4, 6 and 7 the count is checked against the bag count of the item
                // named by id; other types compare guildTaskProgress.
                if ((guildTaskType == 4) || (guildTaskType == 6) || (guildTaskType == 7))
                {
                    if (KPersist.ContainsKey(guildTaskCondition, "id"))
                    {
                        int num3;
                        int key = KPersist.AsInt(guildTaskCondition["id"]);
                        if (KPlayer.Instance().items.ContainsKey(key))
                        {
                            num3 = KPlayer.Instance().items[key].itemCount;
                        }
                        else
                        {
                            num3 = 0;
                        }
                        int num4 = num3;
                        if (num4 >= num)
                        {
                            return 1;
                        }
                    }
                }
                else if (guildTaskProgress >= num)
                {
                    return 1;
                }
            }
            return 0;
        }
    }

    public int InGuildBattleButtonTip
    {
        get
        {
            // Returns 0 unless guild battle is enabled, the player has a guild and the battle info
            // is an object; guild must then be set.
            if ( KConfig.enableGuildBattle == false || guildId == 0 || guild.guildBattleInfo == null || !guild.guildBattleInfo.IsObject ) {
                return 0;
            }
            int now = KUtil.NowServerTimestamp();
            int type = 0;
            // The phase is the key of the first time window with start < now < end, and 0 when
            // none matches. Phase 1 needs sign-in authority, phase 2 a positive joinedAreaId,
            // phase 4 always shows, and any other phase shows nothing.
            foreach( System.Collections.DictionaryEntry de in (System.Collections.Specialized.IOrderedDictionary)guild.guildBattleInfo["timeInfos"] ) {
                LitJson.JsonData timeData = (LitJson.JsonData)de.Value;
                if ( now > KPersist.AsInt(timeData["start"]) &&  now < KPersist.AsInt(timeData["end"])) {
                    type = int.Parse(de.Key.ToString());
                    break;
                }
            }
            switch( type ) {
            case 1:	//报名阶段
                return KGuild.PlayerHaveAuthority(KGuild.Authority.SignInBattle) ? 1 : 0;
            case 2:	//分组、通知阶段
                return KPersist.ContainsKey(guild.guildBattleInfo, "joinedAreaId") && KPersist.AsInt(guild.guildBattleInfo["joinedAreaId"]) > 0 ? 1 : 0;
            case 4:	//结果阶段
                return 1;
            default:
                return 0;
            }
        }
    }

	public bool HasPendingGuildTask()
	{
		// Pending means in a guild with a task whose status isn't 1.
		return guildId > 0 && guildTaskType > 0 && guildTaskStatus != 1;
	}

	public bool HasEvent()
	{
		return eventStatus > 0;
	}

	public int FindHeroInOtherFormation(int heroId, int formationType)
	{
		int result = 0;
		// Searches only the same category (discovery or guild discovery) and skips formationType
		// itself. Returns the type of the first formation holding the hero, or 0 when none does or
		// formationType is in neither category.
		if ( KFormation.IsDiscoveryCategory(formationType) ) {
			foreach ( System.Collections.Generic.KeyValuePair<int,KFormation> kv in formations ) {
				if ( KFormation.IsDiscoveryCategory(kv.Value.type) && kv.Value.type != formationType && kv.Value.ContainsId(heroId) ) {
					result = kv.Value.type;
					break;
				}
			}
		}
		else if ( KFormation.IsGuildDiscoveryCategory(formationType) ) {
			foreach ( System.Collections.Generic.KeyValuePair<int,KFormation> kv in formations ) {
				if ( KFormation.IsGuildDiscoveryCategory(kv.Value.type) && kv.Value.type != formationType && kv.Value.ContainsId(heroId) ) {
					result = kv.Value.type;
					break;
				}
			}
		}
		return result;
	}

	//ui control
	public int hasDailyReward;

	public int hasGuildTaskReward;

	public int hasSpeqReward;

	public int hasActivityReward;

	public int hasAchievementReward;
	
	public int doubleDungeonDropItem;

	public int discountDungeonStamina;
		
	public LitJson.JsonData limitFunctionData;

	public int ghostId;

	//用户公会id
	public int guildId;

	//用户爵位
	public int title;

	//是否已经评价
	public byte review;

	public KGuild guild;

	public int guildPosition;

	public int guildTaskGrade;

	public int guildQuestCurrCount;

	public int guildLastBlessTime;

	public int lastGetOutTime;

	public int staminaNeedSoul;

	public int staminaRestoreAmount;

	public LitJson.JsonData goldBuyParams;

	public LitJson.JsonData tmpGoldAwardProb;

	public bool isMaxLevel;

	public int maxQuestId;

	public int maxSecretQuestId;

	public int tutorialBattleQuestId;

	// A negative result -(index + 1) tells that no formation is stored under index yet.
	public int GetExsitedFormationIndexWithIndex(int index)
	{
		if ( formations.ContainsKey(index) ) {
			return index;
		}
		// Adding one before negating keeps index 0 apart from a found result: 0 maps to -1 and 3
		// maps to -4.
		return -1 * (index + 1);
	}

	public int heroHighestLevel
	{
		get
		{
			// Stays 0 when there are no heroes.
			int highest = 0;
			foreach ( System.Collections.Generic.KeyValuePair<int,KCharacter> kv in heroes ) {
				if ( kv.Value._heroLvl > highest ) {
					highest = kv.Value._heroLvl;
				}
			}
			return highest;
		}
	}

}
