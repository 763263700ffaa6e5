/*
 * Holds the game's global settings as static fields: feature switches, server settings and the
 * data tables read from JSON files through KResManager.LoadJsonData. LoadConfigForStartup is a
 * coroutine that loads the tables in a fixed order. It moves a UISlider forward and yields one
 * frame between steps, then sets the thread culture and a flag so that later calls do nothing.
 * Text loading depends on call order: InitTexts creates the texts dictionary and the tips list,
 * and LoadTexts then adds to them. Txt and Msg return the key itself when no text is found. Raid
 * bosses and help texts are loaded on their first request.
 */
using System;
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System.Globalization;
using LitJson;
/// <summary>
/// 游戏配置.
/// </summary>
public class KConfig
{
    // 抽卡的价格类型 (KPopupGachaResult.UpdatePageType: 1 金币, 2 魂, 3 道具)
    public enum PriceType { TP_GOLD = 1, TP_SOUL, TP_ITEM }

    // 抽卡活动的类型 (gachaType)
    public enum GachaType { TP_NORMAL_GACHA, TP_STEP_GACHA }

    #region consts

    public const int DataVersionCode = 11;

    public const string  chinaServiceURL   = @"http://service.example/m.php";
    public const string  xianggangURL = @"http://gate.example/m.php";
    
    public const int chinaGameAppId = 0;
    public const string chinaGameAppKey = "YOUR_CHINA_GAME_APP_KEY";

    public const int XuanwuGameAppId = 0;
    public const string XuanwuGameAppKey = "YOUR_XUANWU_GAME_APP_KEY";

    /// <summary>
    /// Identifiers for local notifications. All values in this block are distinct from one another.
    /// </summary>
    public const int NotificationIdUpgradeSocialBuilding = 41658;
    public const int NotificationIdStamina = 41659;
    public const int NotificationIdRaidDaily = 41683;
    public const int NotificationIdRestingDiamondFullRecovery = 41685;
    public const int NotificationIdActionPointFullRecovery = 41686;
    public const int NotificationIdSnsProduction = 41689;
    public const int NotificationIdResearchDiamond = 41691;
    public const int NotificationIdVipDiamond = 41693;
    public const int NotificationIdShopExp = 41695;
    public const int NotificationIdForgeProgress = 41697;
    public const int NotificationIdDungeonChest = 41699;
    public const int NotificationIdForgeDiamond = 41701;
    public const int NotificationIdStoryQuestTeach = 41702;
    public const int NotificationIdQuestDaily = 41716;
    public const int NotificationIdAdventureExp = 41718;
    public const int NotificationIdArena = 41720;
    public const int NotificationIdArenaDaily = 41722;
    public const int NotificationIdSnsHumanRessource = 41724;
    public const int NotificationIdForgeExecutiveSkill = 41726;
    public const int NotificationIdSnsTroubleHint = 41728;
    public const int NotificationIdDungeonContribution = 41730;
    public const int NotificationIdDungeonDaily = 41732;
    public const int NotificationIdDungeonBox = 41735;
    public const int NotificationIdForgeExchangeStyle = 41736;
    public const int NotificationIdMaze = 41738;
    public const int NotificationIdPickUp = 45808;
    public const int NotificationIdPickUpEquip = 45809;
    public const int NotificationIdPickUpExchangeTiket = 45810;
    public const int NotificationIdPickUpExchangeHero = 45811;
    public const int NotificationIdActivityNormalQuestDaily = 45812;
    public const int NotificationIdActivityNormalQuestExtra = 45813;
    public const int NotificationIdMagicTreasureAction = 45814;

    #endregion //consts

    #region datafile-data

    public static string bannerURL;
    //找回密码地址
    public static string forgetPwdURL;

    public static string appStoreURL;
    public static string googlePlayURL;

    /// <summary>
    /// Holds playerExp.json as read by LoadPlayerData.
    /// </summary>
    public static JsonData playerData;

    /// <summary>
    /// Keyed by each template's own id, not by the JSON key. Filled by LoadHeroTemplates.
    /// </summary>
    public static Dictionary<int, KHeroTemplate> heroTemplates;
    public static Dictionary<int, KCharacterTemplate> enemyTemplates;
    public static Dictionary<int,KBuffType> buffTypes;
    public static JsonData activeSkillData;
    public static JsonData activeSkillParamData;
    public static JsonData skillActData;
    public static JsonData pSkillData;
    public static JsonData skillBuffData;
    public static JsonData skillAnimationData;
    public static JsonData enemyData;
    public static JsonData heroSkillData;
    public static JsonData heroRankData;
    public static JsonData heroRankGoldData;
    public static JsonData heroClassLvData;
    public static JsonData heroExpData;
    public static JsonData itemData;
    public static JsonData equipData;
    public static JsonData raidReward;
    /// <summary>
    /// LoadEquipments replaces this with an empty dictionary, and nothing in this class adds to it.
    /// </summary>
    public static Dictionary<int,KEquipTemplate> equipTemplates = null;
    public static JsonData storyData;
    public static JsonData equipBuildQuestData;
    public static JsonData equipRequiredLvUpData;
    public static JsonData equipUpgradeData;
    public static JsonData itemDropPreviewData;
    public static JsonData signData;
    public static JsonData guildLvUpData;
    public static JsonData guildAuthorityData;
    
    /// <summary>
    /// message文本库.
    /// </summary>
    public static Dictionary<string, string> messages;
    
    /// <summary>
    /// 自由文本库.
    /// </summary>
    public static Dictionary<string,string> texts;

    public static Dictionary<int,string> helpTitleText;
    public static Dictionary<int,string> helpContentText;

    public static List<KOpEvent> opEvents;

    public static List<KNews> newsList;

    /// <summary>
    /// Stays null until LoadRaid builds it. The startup load sets it back to null so that the next
    /// LoadRaid reads the file again.
    /// </summary>
    public static SortedDictionary<int,KRaidBoss> raidBoss = null;

    /// <summary>
    /// 记录等级上限 rankid 对应 rankLv;
    /// </summary>
    public static Dictionary<int, int> maxRankLvOfRanks;

    public static List<string> sysScrollMsgs;
    public static List<string> tips;
    public static List<KBanner> homeBanners;
    #endregion //datafile-data

    #region norm-data

    /// <summary>
    /// Set only at the very end of LoadConfigForStartup. Once it is true, that coroutine loads
    /// nothing and ends at once.
    /// </summary>
    public static bool _startUpConfigLoaded = false;
    public static bool showTutorial = true;

    public static bool vipEnable = true;
    public static bool useAssetDB = true;

    public static bool useRealSkillData = true;

    public static bool useWriteLog = true;
    public static bool unlockAllSkills = false;
    public static bool showBossOnAllMaps = false;
    public static bool unlockAllMap = false;

    public static bool selectAgeEnable = false;
    public static bool purchaseNoticeEnable = false;
    /// <summary>
    /// SetFunctionForNation compares this with chinaServiceURL to decide the purchase-test and
    /// battle-log switches.
    /// </summary>
    public static string serviceURL = chinaServiceURL;

    /// <summary>
    /// Follows Unity's debug-build flag, so it defaults to false in release builds.
    /// </summary>
    public static bool logFile = Debug.isDebugBuild;

    public static bool enableGiftCode = true;
    public static bool enableReview = true;
    public static bool enableChat = true;
    public static bool enablePurchaseTest = false;
    public static bool enableHideHero = false;
    public static bool enableLobi = true;
    public static bool enableBattleDebugLog = true;
    public static bool useSkillAnimationTime = false;
    public static bool enableReward = false;
    public static bool enableLatestMessage = false;
    public static bool enablePvp3 = false;
    public static bool enableGuildBattle = false;
    #endregion //norm-data

    public static bool inMaintenance = false;

    /// <summary>
    /// Picks the suffix of every localized file name and the culture set by SetCultureInfo. Change
    /// it before loading texts.
    /// </summary>
    public static Language language = Language.jp;
    public static bool forceUpgrade = false;
    public static string webURL = @"http://service.example/";
    public static string gateHost = "gate.example";
    public static int gatePort = 3000;
    public static string supportMail = "support@service.example";

    public static int reviewBonus = 100;
    public static int questMopUpPrice = 2;
    public static int raidMopUpPrice = 2;
    
    /// <summary>
    /// 根据语言类型设置功能开关
    /// </summary>
    public static void SetFunctionForNation() {
		// Only jp and sc change switches here. Any other language keeps whatever values the fields
		// already hold.
		switch (KConfig.language) {
		case Language.jp:
			KConfig.vipEnable = false;
			KConfig.selectAgeEnable = true;
			KConfig.purchaseNoticeEnable = true;
			KConfig.enableHideHero = true;
			KConfig.enableLobi = true;
			break;
		case Language.sc:
			KConfig.vipEnable = true;
			KConfig.selectAgeEnable = false;
			KConfig.purchaseNoticeEnable = false;
			KConfig.enableHideHero = false;
			KConfig.enableLobi = false;
			break;
		}

		// Any service URL other than chinaServiceURL turns purchase testing on. The battle debug
		// log is only ever turned off here, never back on.
		if (KConfig.serviceURL == KConfig.chinaServiceURL) {
			KConfig.enablePurchaseTest = false;
			KConfig.enableBattleDebugLog = false;
		} else {
			KConfig.enablePurchaseTest = true;
		}
    }
    
    public static Dictionary<int, KHeroTemplate> HeroTemplates()
    {
        return heroTemplates;
    }

    /// <summary>
    /// 加载配置.
    /// </summary>
    public static IEnumerator LoadConfigForStartup(UISlider progress)
    {
        //游戏配置
        

        if (!_startUpConfigLoaded)
        {
            //英雄列表
            progress.value = 0.015f;
            // Each yield hands control back to Unity for one frame, so the slider redraws before
            // the next load step runs. progress must be non-null on this path.
            yield return null;

            // Hero templates load first. Every later step reads its own files independently of the
            // ones before it.
            LoadHeroTemplates();
            progress.value = 0.03f;
            yield return null;

            //技能列表
            LoadSkills();
            progress.value = 0.08f;
            yield return null;

            //道具列表
            LoadItemData();
            progress.value = 0.1f;
            yield return null;

            //装备列表
            LoadEquipments();
            progress.value = 0.13f;
            yield return null;

            //公会 升级 数据
            guildLvUpData = KResManager.LoadJsonData("guildLvUp.json");
            progress.value = 0.16f;
            yield return null;

            //道具掉落预览单位列表
            LoadItemDropPreviewData();
            progress.value = 0.18f;
            yield return null;

            //玩家等级经验
            LoadPlayerData();
            progress.value = 0.2f;
            yield return null;

            //消息文本
            LoadMessages();
            progress.value = 0.22f;
            yield return null;

            //自由文本
            LoadTexts(true);
            progress.value = 0.25f;
            yield return null;
            // The first call loaded only textBase and this one loads every other text file. Both
            // calls need texts and tips to exist already, as InitTexts creates them.
            LoadTexts(false);
            progress.value = 0.3f;
            yield return null;

            //敌方，用于剧情历战
            LoadEnemies();
            progress.value = 0.33f;
            yield return null;

            //英雄经验表
            LoadHeroExpData();
            progress.value = 0.35f;
            yield return null;

            //剧情历战
            KQuestMap.LoadBasicData();
            progress.value = 0.4f;
            yield return null;

            //剧情
            LoadStory();
            progress.value = 0.42f;
            yield return null;
            // Loaded without an extra yield, so the slider stays at 0.42 until the flag is set.
            LoadOpEvents();
            LoadEquipRequiredLvUpData();
            // These tables are cleared rather than loaded at startup. For raidBoss this makes
            // LoadRaid rebuild the table on its next call.
            KConfig.equipUpgradeData = null;
            KConfig.equipBuildQuestData = null;
            KConfig.raidBoss = null;
            KConfig.guildAuthorityData = null;
            KConfig.raidReward = null;
            KVipBenefits.Destroy();

            // Changes the culture of the current thread only, which affects later number and date
            // formatting done on that thread.
            SetCultureInfo();

            // If any step throws, the coroutine stops before this line and the flag stays false,
            // so the next call starts over from the first step.
            _startUpConfigLoaded = true;
        }
    }
    
    public static void LoadPlayerData()
    {
        playerData = KResManager.LoadJsonData("playerExp.json");
    }

    public static void LoadHeroTemplates()
    {
        // Each call builds a new dictionary, dropping any templates loaded earlier.
        heroTemplates = new Dictionary<int, KHeroTemplate>();
        
        KHeroTemplate hero;
        // Casting the JsonData object to IOrderedDictionary walks its entries in file order. The
        // JSON key is ignored and hero.id becomes the key, so two heroes with the same id make Add
        // throw.
        foreach( DictionaryEntry item in (System.Collections.Specialized.IOrderedDictionary)KResManager.LoadJsonData( "hero.json" ) )
        {
            hero = new KHeroTemplate((JsonData)item.Value);
            heroTemplates.Add( hero.id, hero );
        }

        int id;
        foreach( DictionaryEntry item in (System.Collections.Specialized.IOrderedDictionary)KResManager.LoadJsonData( "heroParam.json" ) ) {
			// Each heroParam row is attached to its hero by id and stored under its classLv. Rows
			// whose id has no loaded template are skipped.
			id = KPersist.AsInt(((JsonData)item.Value)["id"]);
			if (heroTemplates.ContainsKey(id)) {
				heroTemplates[id].heroAttrs.Add(KPersist.AsInt(((JsonData)item.Value)["classLv"]),new KHeroTempAttrs((JsonData)item.Value));
            }
        }

        heroRankGoldData = KResManager.LoadJsonData("heroRankGold.json");
        maxRankLvOfRanks = new Dictionary<int, int>();
        foreach( DictionaryEntry item in (System.Collections.Specialized.IOrderedDictionary)heroRankGoldData) {
            // Keys have the form "rank+level". Given the keys "3+10", "3+20" and "3+15", rank 3
            // ends up at 20. Keys that do not split into two integers are ignored.
            string[] rLv = item.Key.ToString().Split(new char[]{'+'});
            int r, lv;
            if (rLv != null && rLv.Length == 2 && int.TryParse(rLv[0], out r) && int.TryParse(rLv[1], out lv)) {
                if (maxRankLvOfRanks.ContainsKey(r)) {
                    if (maxRankLvOfRanks[r] < lv) {
                        maxRankLvOfRanks[r] = lv;
                    }
                } else {
                    maxRankLvOfRanks.Add(r, lv);
                }
            }
        }

        heroClassLvData = KResManager.LoadJsonData("heroClassLv.json");

        heroRankData = KResManager.LoadJsonData("heroRank.json");
        heroSkillData = KResManager.LoadJsonData("heroSkill.json");

    }

	public static void LoadEquipments()
	{
		equipData = KResManager.LoadJsonData("equipment.json");
        // Starts empty on every load.
        equipTemplates = new Dictionary<int, KEquipTemplate>();
	}

    public static void LoadSkills()
    {
        // Buff types are keyed by their own id, so a duplicate id makes Add throw. The same file
        // is stored again as raw JSON in skillBuffData below.
        buffTypes = new Dictionary<int, KBuffType>();
        KBuffType type;
        foreach( DictionaryEntry item in (System.Collections.Specialized.IOrderedDictionary)KResManager.LoadJsonData( "skillBuffType.json" ) ) {
            type = new KBuffType( (JsonData)item.Value );
            buffTypes.Add( type.id, type );
        }

        activeSkillData = KResManager.LoadJsonData("skill.json");
        activeSkillParamData = KResManager.LoadJsonData("skillParam.json");
        skillActData = KResManager.LoadJsonData("skillAct.json");
        pSkillData = KResManager.LoadJsonData("pSkill.json");
        skillBuffData = KResManager.LoadJsonData("skillBuffType.json");
        // When the switch is off, skillAnimationData keeps its previous value, which is null
        // unless it was set earlier.
        if (useSkillAnimationTime) {
            skillAnimationData = KResManager.LoadJsonData("SkillAnimationConfig.json");
        }
    }

    public static void LoadEnemies()
    {
        enemyData = KResManager.LoadJsonData("enemy.json");

        // Templates are built from the same JsonData that enemyData keeps, keyed by each enemy's
        // id.
        enemyTemplates = new Dictionary<int, KCharacterTemplate>();
        KCharacterTemplate enemy;
        foreach( DictionaryEntry item in (System.Collections.Specialized.IOrderedDictionary)enemyData ) {
            enemy = new KCharacterTemplate((JsonData)item.Value);
            enemyTemplates.Add( enemy.id, enemy );
        }
    }

    public static void LoadMessages()
    {
        messages = new Dictionary<string, string>();
        var internalLanguage = "message";
        // Builds the message file name from the language, so jp reads messageJa.json. Languages
        // without a case fall back to messageCn.json.
        switch (KConfig.language) {
        case Language.sc:
            internalLanguage += "Cn";
            break;
        case Language.tc:
            internalLanguage += "Tw";
            break;
        case Language.en:
            internalLanguage += "En";
            break;
        case Language.jp:
            internalLanguage += "Ja";
            break;
        default:
            internalLanguage += "Cn";
            break;
        }
        foreach (DictionaryEntry item in (System.Collections.Specialized.IOrderedDictionary)KResManager.LoadJsonData(internalLanguage+".json")) {
            // The dictionary is recreated above, so repeated calls replace the messages rather
            // than merge them.
            messages.Add(item.Key.ToString(),item.Value.ToString());
        }
    }

    /// <summary>
    /// Reads the world data file, downloaded with the other tables: the addresses of the banners, the
    /// password page and the stores. Then loads the texts as LoadTexts does.
    /// </summary>
    public static void ReadWorldDataFile(bool skipBase)
    {
        JsonData world = KResManager.LoadJsonData("world.json");
        bannerURL = (string)world["bannerURL"];
        forgetPwdURL = (string)world["forgetPwdURL"];
        appStoreURL = (string)world["appStoreURL"];
        googlePlayURL = (string)world["googlePlayURL"];
        LoadTexts(skipBase);
    }

    public static void LoadTexts(bool skipBase)
    {
        // The textTips entries go into the tips list and every other file goes into texts.
        string[] fileBases = new string[]{"textBase","textHero","textQuest","textItem","textSkill","textStory","textGuild","textTips","textGacha"};
        string lang;
        switch (KConfig.language) {
        case Language.sc:
            lang = "_sc";
            break;
        case Language.tc:
            lang = "_tc";
            break;
        case Language.en:
            lang = "_en";
            break;
        case Language.jp:
            lang = "_jp";
            break;
        default:
            lang = "_sc";
            break;
        }
        foreach (string fileBase in fileBases) {
            // With skipBase set to true only textBase loads. With false every file except textBase
            // loads.
            if (skipBase && fileBase != "textBase" || !skipBase && fileBase == "textBase") {
                continue;
            }
            // Names are base plus language suffix, for example textHero with _jp gives
            // textHero_jp.json. Unknown languages use _sc.
            foreach (DictionaryEntry item in (System.Collections.Specialized.IOrderedDictionary)KResManager.LoadJsonData(fileBase + lang + ".json")) {
                var key = item.Key.ToString();
                if (fileBase == "textTips") {
                    // Only the values are kept, as a list, so calling this again appends duplicate
                    // tips.
                    tips.Add(item.Value.ToString());
                } else {
                    // Assigning by indexer overwrites, so a key that appears in a later file wins
                    // over the same key in an earlier file.
                    texts[key] = item.Value.ToString();
                }
            }
        }
    }

	public static void LoadItemData()
	{
		itemData = KResManager.LoadJsonData("item.json");
	}

    public static void LoadItemDropPreviewData()
    {
		itemDropPreviewData = KResManager.LoadJsonData("itemQuestDropPreview.json");
    }

    public static string Txt(string s)
    {
        // Falls back to the key itself when texts is null, the key is absent, or its text is
        // empty. For example, Txt("ui_unlock_1") with no entry returns "ui_unlock_1".
        if (texts != null && texts.ContainsKey(s) && texts[s] != string.Empty) {
            return texts[s];
        }
        return s;
    }

    public static void LoadRaid()
    {
        // Builds the table only while it is null, so it is built once per reset.
        if (raidBoss == null) {
            raidBoss = new SortedDictionary<int,KRaidBoss>();
            var raidCount = 0;
            foreach (DictionaryEntry item in (System.Collections.Specialized.IOrderedDictionary)KResManager.LoadJsonData("raidBoss.json")) {
                var boss = new KRaidBoss((JsonData)item.Value);
                raidBoss.Add(boss.bossId,boss);
                // Counts Union-type bosses whose id is at most 50000 and that have no opEvent, and
                // stores the count in KGuild.RaidCount. A repeated bossId makes
                // SortedDictionary.Add throw.
                if (boss.bossId <= 50000 && boss.type == KRaidBoss.RaidType.Union && boss.opEvent == null) {
                    ++raidCount;
                }
            }
            KGuild.RaidCount = raidCount;
        }
    }

    public static string Msg(string s)
    {
        // Unlike Txt, an empty message is returned as it is instead of falling back to the key.
        if (messages != null && messages.ContainsKey(s)) {
            return messages[s];
        }
        return s;
    }

    public static void LoadHeroExpData()
    {
        heroExpData = KResManager.LoadJsonData("heroExp.json");
    }

    public static void LoadStory()
    {
        // Only jp has its own story file. Every other language reads story.json.
        switch (KConfig.language) {
        case Language.jp:
            storyData = KResManager.LoadJsonData("story_jp.json");
            break;
        default:
            storyData = KResManager.LoadJsonData("story.json");
            break;
        }
    }

    public static void LoadEquipRequiredLvUpData()
    {
        equipRequiredLvUpData = KResManager.LoadJsonData("equipRequiredLvUp.json");
    }

    public static void LoadOpEvents()
    {
        opEvents = new List<KOpEvent>();
        foreach (DictionaryEntry item in (System.Collections.Specialized.IOrderedDictionary)KResManager.LoadJsonData("activity.json")) {
            var activity = new KOpEvent((JsonData)item.Value);
            // Activities whose type is "quest" are left out of opEvents.
            if (activity.type != "quest") {
                opEvents.Add(activity);
            }
        }
    }

    public static string HeroSay(int heroId,int num)
    {
        // Counts the keys say_{hero}_{num}_1, _2 and so on until one is missing, so count ends one
        // past the last existing index. With _1 to _3 present, count is 4 and
        // KProbability.number(1, 3) chooses. With only _1 present, or none, _1 is used. When none
        // exist, Txt returns the key itself.
        int count = 1;
        string key = "say_" + heroId.ToString() + "_" + num.ToString() + "_" + count.ToString();
        // Unlike Txt, this reads texts directly, so texts must already be created.
        while (texts.ContainsKey(key)) {
            ++count;
            key = "say_" + heroId.ToString() + "_" + num.ToString() + "_" + count.ToString();
        }
        if (count > 2) {
            count = KProbability.number(1,count-1);
        } else {
            count = 1;
        }
        key = "say_" + heroId.ToString() + "_" + num.ToString() + "_" + count.ToString();
        return Txt(key);
    }

    public static void InitTexts()
    {
        // Replaces texts, which discards any texts loaded earlier. If the resource is missing it
        // returns before tips is created.
        texts = new Dictionary<string, string>();
        var res = Resources.Load("Texts/InternalText") as TextAsset;
        if (res == null) {
            return;
        }
        string internalL;
        // Only sc and jp have their own section. Every other language, tc included, reads the en
        // section.
        switch (KConfig.language) {
        case Language.sc:
            internalL = "sc";
            break;
        case Language.jp:
            internalL = "jp";
            break;
        default:
            internalL = "en";
            break;
        }
        foreach (DictionaryEntry item in (System.Collections.Specialized.IOrderedDictionary)JsonMapper.ToObject(res.text)[internalL]) {
            // Keys are stored with the prefix internal_, so callers of Txt must pass the prefixed
            // key.
            var key = "internal_" + item.Key.ToString();
            texts[key] = item.Value.ToString();
        }
        tips = new List<string>();
    }

    public static void SetCultureInfo()
    {
        // en and any language without a case leave the thread culture unchanged.
        switch(KConfig.language) {
        case Language.sc:
            Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("zh-CN");
            break;
        case Language.tc:
            Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("zh-TW");
            break;
        case Language.jp:
            Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("ja-JP");
            break;
        default:
            break;
        }
    }

    public static bool ShouldUploadFile(string fileName)
    {
        // Video files are never included. A localized JSON file is included only for the current
        // language when the language is sc or jp. For example, with sc, textHero_jp.json gives
        // false and messageCn.json gives true. For other languages every localized file is
        // included, as is any other file.
        if (fileName.EndsWith(".mp4")) {
            return false;
        } else if (fileName.EndsWith(".json")) {
            if (fileName.EndsWith("_en.json") || fileName.EndsWith("_jp.json") || fileName.EndsWith("_sc.json") || fileName.EndsWith("_tc.json")
                || fileName.EndsWith("En.json") || fileName.EndsWith("Ja.json") || fileName.EndsWith("Cn.json") || fileName.EndsWith("Tw.json")) {
                switch (KConfig.language) {
                case Language.sc:
                    if (fileName.EndsWith("_sc.json") || fileName.EndsWith("Cn.json")) {
                        return true;
                    }
                    return false;
                case Language.jp:
                    if (fileName.EndsWith("_jp.json") || fileName.EndsWith("Ja.json")) {
                        return true;
                    }
                    return false;
                default:
                    break;
                }
                return true;
            } else {
                return true;
            }
        } else {
            return true;
        }
    }

    public static string GetOneTip()
    {
        // Returns an empty string when there are no tips. Otherwise it picks an index with
        // KProbability.number(0, Count-1) and passes that tip through Txt.
        if (tips == null || tips.Count == 0) {
            return string.Empty;
        }
        return Txt(tips[KProbability.number(0,tips.Count-1)]);
    }

    /// <summary>
    /// Texture cache keyed by path. The first texture stored for a path is kept and later ones for
    /// the same path are ignored.
    /// </summary>
    private static Dictionary<string,Texture2D> _loadedBanner;
    public static void AddLoadedBannerTexture(string p, Texture2D t)
    {
        if (_loadedBanner == null) {
            _loadedBanner = new Dictionary<string,Texture2D>();
        }
        if (!_loadedBanner.ContainsKey(p)) {
            _loadedBanner.Add(p,t);
        }
    }

    /// <summary>
    /// Returns null when nothing has been stored for the path.
    /// </summary>
    public static Texture2D GetLoadedBannerTexutre(string path)
    {
        if (_loadedBanner != null && _loadedBanner.ContainsKey(path)) {
            return _loadedBanner[path];
        }
        return null;
    }

    public static void LoadHelpTexts()
    {
        // Loads the help texts only while helpTitleText is null, so later calls do nothing.
        if (helpTitleText == null) {
            helpTitleText = new Dictionary<int,string>();
            helpContentText = new Dictionary<int, string>();
            string fileBase = "textHelp";
            string lang;
            switch (KConfig.language) {
            case Language.sc:
                lang = "_sc";
                break;
            case Language.tc:
                lang = "_tc";
                break;
            case Language.en:
                lang = "_en";
                break;
            case Language.jp:
                lang = "_jp";
                break;
            default:
                lang = "_sc";
                break;
            }
            foreach (DictionaryEntry item in (System.Collections.Specialized.IOrderedDictionary)KResManager.LoadJsonData(fileBase + lang + ".json")) {
                var key = item.Key.ToString();
                // Keys are expected to look like helpTt_12 or helpCont_12. The part after the
                // first '_' is parsed as the id, and int.Parse throws if that part is not a
                // number. For a repeated id the first text is kept. Keys that contain neither word
                // are ignored.
                var fords = key.Split(new char[]{'_'});
                var id = int.Parse(fords[1]);
                if (key.Contains("helpTt")) {
                    if (!helpTitleText.ContainsKey(id)) {
                        helpTitleText.Add(id, item.Value.ToString());
                    }
                } else if (key.Contains("helpCont")) {
                    if (!helpContentText.ContainsKey(id)) {
                        helpContentText.Add(id, item.Value.ToString());
                    }
                }
            }
        }
    }
}
