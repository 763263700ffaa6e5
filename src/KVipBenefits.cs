/*
 * Loads VIP benefit tables from vipLv.json into a lazily created singleton, storing one list of
 * ints per VIP level indexed by Benefit. The month-card bonuses from monthCard.json are kept
 * separately, and GetAllBenefit adds them while the card is not expired. VIP level 0 is always
 * read through the key -1. Destroy drops the singleton, so the next Instance() call reloads both
 * files.
 */
using LitJson;
using System.Collections.Generic;

public class KVipBenefits
{
    private static KVipBenefits instance = null;

    public static KVipBenefits Instance()
    {
        if (instance == null)
        {
            instance = new KVipBenefits();
            instance.Init();
        }

        return instance;
    }

    /// <summary>
    /// Maps a VIP level to 14 values in the same order as the Benefit enum. Index lookups depend on
    /// that order.
    /// </summary>
    public Dictionary<int, List<int>> vipDict;

	/// <summary>
	/// This stays null while the month card is expired. GetAllBenefit clears or rebuilds it on each
	/// call.
	/// </summary>
	public Dictionary<int, int> monthDict;
	
    private void Init()
    {
        vipDict = new Dictionary<int, List<int>>();

        JsonData jd = KResManager.LoadJsonData("vipLv.json");

        if (KConfig.vipEnable)
        {
            // With VIP enabled, every JSON entry is stored under its own 'lv' field rather than
            // under its JSON key.
            foreach (System.Collections.DictionaryEntry item in (System.Collections.Specialized.IOrderedDictionary)jd)
            {
                JsonData value = item.Value as JsonData;

                int lv = KPersist.AsInt(value["lv"]);

                List<int> list = new List<int>();
                list.Add(KPersist.AsInt(value["soul"]));
                list.Add(KPersist.AsInt(value["dailyReward"]));
                list.Add(KPersist.AsInt(value["buyStamina"]));
                list.Add(KPersist.AsInt(value["buyGold"]));
                list.Add(KPersist.AsInt(value["resetInstance"]));
                list.Add(KPersist.AsInt(value["buyArenaTimes"]));
                list.Add(KPersist.AsInt(value["freeRefreshShop"]));
                list.Add(KPersist.AsInt(value["freeChallengeArena"]));
                list.Add(KPersist.AsInt(value["maxFriend"]));
                list.Add(KPersist.AsInt(value["unlockEquip"]));
                list.Add(KPersist.AsInt(value["unlockArena"]));
                // Fractional rates are scaled by 100 and truncated to int, so 0.2 is stored as 20
                // and DescriptString shows it as '+20%'.
                list.Add((int)(KPersist.AsFloat(value["sagaGoldReward"])*100));
                list.Add(KPersist.AsInt(value["mazeResetTimes"]));
                list.Add((int)(KPersist.AsFloat(value["mazeBonusRate"])*100));

                vipDict[lv] = list;
            }
        }
        else
        {
            // With VIP disabled, only the '-1' entry is read.
            JsonData value = jd["-1"];

            List<int> list = new List<int>();
            list.Add(KPersist.AsInt(value["soul"]));
            list.Add(KPersist.AsInt(value["dailyReward"]));
            list.Add(KPersist.AsInt(value["buyStamina"]));
            list.Add(KPersist.AsInt(value["buyGold"]));
            list.Add(KPersist.AsInt(value["resetInstance"]));
            list.Add(KPersist.AsInt(value["buyArenaTimes"]));
            list.Add(KPersist.AsInt(value["freeRefreshShop"]));
            list.Add(KPersist.AsInt(value["freeChallengeArena"]));
            list.Add(KPersist.AsInt(value["maxFriend"]));
            list.Add(KPersist.AsInt(value["unlockEquip"]));
            list.Add(KPersist.AsInt(value["unlockArena"]));
            list.Add((int)(KPersist.AsFloat(value["sagaGoldReward"]) * 100));
            list.Add(KPersist.AsInt(value["mazeResetTimes"]));
            list.Add((int)(KPersist.AsFloat(value["mazeBonusRate"]) * 100));

            // The single list object is shared by keys -1 and 1 to 15, and key 0 is skipped
            // because the getters map level 0 to -1.
            for (int i = -1; i <= 15; ++i)
            {
                if (i != 0) vipDict[i] = list;
            }
        }
        
        InitMonthCard();
    }
	
	public void InitMonthCard ()
	{
		// An expired card returns early and leaves monthDict unchanged.
		if(KPurchaseTools.CheckMonthCardIsExpire()){
			return ;	
		}
		
		monthDict = new Dictionary<int, int>();
        JsonData value = KResManager.LoadJsonData("monthCard.json");

        // A key missing from monthCard.json counts as 0. SagaGoldReward and MazeBonusRate are not
        // filled here, so GetAllBenefit adds nothing for them.
        monthDict[(int)Benefit.Soul] = KPersist.ContainsKey(value, "soul") ? KPersist.AsInt(value["soul"]) : 0;
        monthDict[(int)Benefit.DailyReward] = KPersist.ContainsKey(value, "dailyReward") ? KPersist.AsInt(value["dailyReward"]) : 0;
        monthDict[(int)Benefit.BuyStamina] = KPersist.ContainsKey(value, "buyStamina") ? KPersist.AsInt(value["buyStamina"]) : 0;
        monthDict[(int)Benefit.BuyGold] = KPersist.ContainsKey(value, "buyGold") ? KPersist.AsInt(value["buyGold"]) : 0;
        monthDict[(int)Benefit.ResetElite] = KPersist.ContainsKey(value, "resetInstance") ? KPersist.AsInt(value["resetInstance"]) : 0;
        monthDict[(int)Benefit.BuyArenaTimes] = KPersist.ContainsKey(value, "buyArenaTimes") ? KPersist.AsInt(value["buyArenaTimes"]) : 0;
        monthDict[(int)Benefit.FreeRefreshShop] = KPersist.ContainsKey(value, "freeRefreshShop") ? KPersist.AsInt(value["freeRefreshShop"]) : 0;
        monthDict[(int)Benefit.FreeChallengeArena] = KPersist.ContainsKey(value, "freeChallengeArena") ? KPersist.AsInt(value["freeChallengeArena"]) : 0;
        monthDict[(int)Benefit.MaxFriend] = KPersist.ContainsKey(value, "maxFriend") ? KPersist.AsInt(value["maxFriend"]) : 0;
        monthDict[(int)Benefit.UnlockEquip] = KPersist.ContainsKey(value, "unlockEquip") ? KPersist.AsInt(value["unlockEquip"]) : 0;
        monthDict[(int)Benefit.UnlockArena] = KPersist.ContainsKey(value, "unlockArena") ? KPersist.AsInt(value["unlockArena"]) : 0;
        monthDict[(int)Benefit.MazeResetTimes] = KPersist.ContainsKey(value, "mazeResetTimes") ? KPersist.AsInt(value["mazeResetTimes"]) : 0;
	}

    /// <summary>
    /// The values must keep this order, because they index the lists built in Init. BenefitMax
    /// equals the count, 14.
    /// </summary>
    public enum Benefit
    {
        Soul = 0,
        DailyReward,
        BuyStamina,
        BuyGold,
        ResetElite,
        BuyArenaTimes,
        FreeRefreshShop,
        FreeChallengeArena,
        MaxFriend,
        UnlockEquip,
        UnlockArena,
        SagaGoldReward,
        MazeResetTimes,
        MazeBonusRate,
        BenefitMax
    }

    public int GetBenefit(Benefit b)
    {
        // Uses the player's current VIP level, with 0 read as -1.
        return vipDict[KPlayer.Instance().vipLv==0 ? -1 : KPlayer.Instance().vipLv][(int)b];
    }
	
	/// <summary>
	/// 获取用户VIP属性 包括月卡获得的属性加成
	/// </summary>
	/// <param name='b'>
	/// 属性
	/// </param>
	/// <param name='vipLv'>
	/// VIP等级 不传使用用户等级 用于计算vip升级奖励
	/// </param>
	public int GetAllBenefit(Benefit b, int vipLv = -1)
	{
		int allBenefit;
		// The default -1 means the player's own level. An explicit level, such as one used for a
		// VIP upgrade preview, is read directly, again with 0 mapped to -1.
		if(vipLv == -1){
			allBenefit = GetBenefit(b);
		}else{
			allBenefit = vipDict[vipLv == 0 ? -1 : vipLv][(int)b];
		}
		
		if(KPurchaseTools.CheckMonthCardIsExpire()){
			monthDict = null;
		}else{
			if(monthDict == null){
				InitMonthCard();
			}
			// For example, a VIP BuyStamina value of 3 plus a month-card value of 2 returns 5.
			allBenefit = allBenefit + (monthDict.ContainsKey((int)b) ? monthDict[(int)b] : 0);
		}
				
		return allBenefit;
	}
	
    public static string DescriptString(Benefit b, int lv)
    {
        // The level is used as the key as given, without the 0 to -1 mapping. Soul and BenefitMax
        // fall to the default case and return an empty string, and the two unlock texts ignore the
        // value.
        string bString = Instance().vipDict[lv][(int)b].ToString();
        switch (b)
        {
            case Benefit.DailyReward: return "每日登录送扫荡道具数 +" + bString;
            case Benefit.BuyStamina: return "每日购买体力次数上限 +" + bString;
            case Benefit.BuyGold: return "每日抽取金币次数上限 +" + bString;
            case Benefit.ResetElite: return "每日重置精英关次数 +" + bString;
            case Benefit.BuyArenaTimes: return "每日竞技场免费挑战购买数 +" + bString;
            case Benefit.FreeRefreshShop: return "每日商店免费刷新次数 +" + bString;
            case Benefit.FreeChallengeArena: return "竞技场每日免费挑战次数 +" + bString;
            case Benefit.MaxFriend: return "好友上限数增加 +" + bString;
            case Benefit.UnlockEquip: return "解锁：装备强化成率100% 的水晶消费";
            case Benefit.UnlockArena: return "解锁：竞技场清除冷却时间 的水晶消费";
            case Benefit.SagaGoldReward: return "史诗挑战获得金币数提升 +" + bString + "%";
            case Benefit.MazeResetTimes: return "迷宫探险次数 +" + bString;
            case Benefit.MazeBonusRate: return "迷宫探险报酬 +" + bString + "%";
            default: return string.Empty;
        }
    }

    public static void Destroy()
    {
        // The next Instance() call builds a fresh object and reloads both JSON files.
        instance = null;
    }
}
