/*
 * Holds one hero's or enemy's battle state: level, class and rank values kept in KEInt wrappers, a
 * set of KAttribute stats, current hp, shield and fury, skills in fixed slots, and active buffs. A
 * character is filled by SummonWithTemplateId, InitWithJson, InitAsOtherHeadWithJson or
 * InitAsEnemyWithJson. The first two run UpdateAttributes, which derives primary stats from the
 * template's class growth table and then secondary stats plus rank crystal bonuses from config
 * tables. Battle code calls initBuffForBattle and initForBattle, then uses decreaseHp, restoreHp,
 * the fury methods and GetNextActiveSkill. Level, class and rank changes re-run the attribute
 * steps and UpdateSkills, and the equip coroutines change equipment only after the server answers
 * 200.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using LitJson;

public class KCharacter
{
	public const int CLASS_LV_MAX = 7;

	public const int CLASS_LV_CANCOLOR = 6;

	public const int HP_MAX = 1000;

	public const float MOVE_SPEED = 2.2f;

	public int id;

	public int heroId;

	public KHeroTemplate heroTemplate;

	public int type;

	/// <summary>
	/// Read through _heroLvl, which has no setter; only SummonWithTemplateId, the three Init*Json
	/// methods and SetExp write it directly.
	/// </summary>
	private KEInt level;

	private KEInt classLv;

	private KEInt classLvPlus;

	private KEInt rank;

	private KEInt rankLv;

	/// <summary>
	/// Power received from the server; while it is zero or below, _heroPower computes a value from
	/// current attributes instead.
	/// </summary>
	private KEInt power;

	public string status;

	public int appearCamera;

	/// <summary>
	/// Set by initByData; while true, initForBattle leaves hp, fury, shield, buffs, locked target
	/// and skill cursor as they are.
	/// </summary>
	public bool isInitedByData;

	public int exp;

	public string deadType;

	public float atkBegin;

	public int immunity;

	public int[] nimType;

	/// <summary>
	/// Copied from the enemy config "interrupt" field in InitAsEnemyWithJson; any nonzero value
	/// makes IsStunnedBy return false.
	/// </summary>
	public int isInterruptFromJson;

	public bool isRuntimeCharacter;

	public bool isBossFromJson;

	/// <summary>
	/// Set by InitAsEnemyWithJson so initForBattle keeps the fury sent in the JSON instead of
	/// resetting it to Att_InitFury.
	/// </summary>
	public bool isEnemyFromServer;

	public KAttribute Att_Str;

	public KAttribute Att_Con;

	public KAttribute Att_Dex;

	public KAttribute Att_Int;

	public KAttribute Att_Max_Hp;

	/// <summary>
	/// Current hp; decreaseHp keeps it at 0 or above and restoreHp keeps it at or below
	/// Att_Max_Hp.Total().
	/// </summary>
	public KEInt hp;

	/// <summary>
	/// Absorbs damage before hp in decreaseHp; AddShield raises it with no upper limit.
	/// </summary>
	public KEInt shield;

	public KAttribute Att_Max_Fury;

	/// <summary>
	/// Current fury; AddFury and restoreFury cap it at Att_Max_Fury.Total(), which isFullFury
	/// depends on because it tests for exact equality.
	/// </summary>
	public KEInt fury;

	public KAttribute Att_AD;

	public KAttribute Att_ADefence;

	public KAttribute Att_MD;

	public KAttribute Att_MDefence;

	public KAttribute Att_Speed;

	public KAttribute Att_Hit;

	public KAttribute Att_Critical;

	public KAttribute Att_Dodge;

	public KAttribute Att_Parry;

	public KAttribute Att_Stun;

	public KAttribute Att_AntiCritical;

	public KAttribute Att_AntiParry;

	public KAttribute Att_AntiStun;

	public KAttribute Att_Silence;

	public KAttribute Att_AntiSilence;

	public KAttribute Att_Fury;

	public KAttribute Att_InitFury;

	// Modifier of the extra damage dealt on a critical hit.
	public KAttribute Att_CriticalDamage;

	// Modifier of the damage blocked when a hit is parried.
	public KAttribute Att_ParryDamage;

	// Rate added to all damage this character deals.
	public KAttribute Att_DamageIncrease;

	// Rate added to all damage this character takes.
	public KAttribute Att_DamageTaken;

	// Set to any object to write this character's hit, critical and damage rolls to the battle debug log.
	public object battleDebug;

	public int fortitude;

	public int antiblockFort;

	public int posx;

	// Row of the battlefield grid the character stands on; posx is its line.
	public int posy;

	public int heroIndexOnTeam;

	// Cell in the formation: index within the rank (Grids[formationRow, formationColumn]) and the rank.
	public int formationRow;

	public int formationColumn;

	// Skill cast when the character dies (KCharacterView.LaunchDeadSkill); null when it has none.
	public KActiveSkill[] deadSkills;

	// Name of the player who owns a hero lent to a discovery task.
	public string heroPlayerName;

	public bool isMaxLevel;

	public bool isLevelUp;

	public bool isnewhero;

	/// <summary>
	/// Id of the character passed to a successful isChangeGroundWithCharacter call; 0 means no
	/// lock.
	/// </summary>
	private int lockedTargetId;

	/// <summary>
	/// Slot arrays sized by Init: four active slots, one must-kill slot and one passive slot;
	/// IsActiveSkillUnlocked numbers them 0–3, 4 and 5.
	/// </summary>
	public KPassiveSkill[] passiveSkills;

	public KActiveSkill[] activeSkills;

	public KActiveSkill[] mustKillSkills;

	public List<KEquipSkill> equipSkills;

	/// <summary>
	/// Position in atkSeq for GetNextActiveSkill; reset to 0 by Init and initForBattle.
	/// </summary>
	private int nextActiveSkillIdx;

	public List<KBuff> buffs;

	/// <summary>
	/// Ten item ids read from JSON keys pos1 to pos10; InitCrystalAttributeModify applies only ids
	/// from 20000 to 29999, so 0 marks an empty entry.
	/// </summary>
	public int[] CRSTL_NUM;

	public List<KEquipment> equips;

	/// <summary>
	/// Server timestamp set at summon time or parsed from the JSON "recordTime" field.
	/// </summary>
	public int mTimestampForServerPower;

	public bool bUpdatePowerIgnoreServer;

	/// <summary>
	/// Each entry is an index into activeSkills, tried in order by GetNextActiveSkill;
	/// SetHeroTemplate or the enemy config replaces this default.
	/// </summary>
	private int[] atkSeq = new int[]
	{
		1,
		2,
		1,
		1,
		3
	};

	/// <summary>
	/// Both constructors run Init, so every KEInt, attribute and collection exists before any
	/// setter or Init*Json method touches it.
	/// </summary>
	public KCharacter(int id)
	{
		this.id = id;
		this.Init();
	}

	public KCharacter()
	{
		this.Init();
	}

	public int _heroLvl
	{
		get
		{
			return this.level.Value;
		}
	}

	public int _heroRank
	{
		get
		{
			return this.rank.Value;
		}
		set
		{
			this.rank.Value = value;
		}
	}

	public int _rankLv
	{
		get
		{
			return this.rankLv.Value;
		}
		set
		{
			this.rankLv.Value = value;
		}
	}

	public int _classLv
	{
		get
		{
			return this.classLv.Value;
		}
		set
		{
			this.classLv.Value = value;
		}
	}

	public int _classLvPlus
	{
		get
		{
			return this.classLvPlus.Value;
		}
		set
		{
			this.classLvPlus.Value = value;
		}
	}

	/// <summary>
	/// Example: with power 0 the getter computes a value from stats; after the setter stores 5000,
	/// the getter returns 5000 until power is set back to 0 or below.
	/// </summary>
	public int _heroPower
	{
		get
		{
			if (this.power.Value > 0)
			{
				return this.power.Value;
			}
			return this.__claculateHeroPower();
		}
		set
		{
			this.power.Value = value;
		}
	}

	/// <summary>
	/// Reads heroLvMax from the playerData row keyed by the player's current level; that row must
	/// exist.
	/// </summary>
	public static int GetHeroLvMinForAccountRank()
	{
		int playerUnlockHeroRankLv = KPersist.AsInt(KConfig.playerData[KPlayer.Instance().level.ToString()]["heroLvMax"]);
		return playerUnlockHeroRankLv;
	}

	/// <summary>
	/// Scans later account levels for the first whose heroLvMax exceeds the current cap, or returns
	/// -1. Example: level 10 with cap 30, row 11 with cap 30, row 12 with cap 35 returns 12. Rows
	/// without the key are skipped, and keys at or above playerData.Count are never reached.
	/// </summary>
	public static int GetAccountRankLvGreaterWhenLvMax()
	{
		int playerUnlockHeroRankLv = KCharacter.GetHeroLvMinForAccountRank();
		for (int i = KPlayer.Instance().level + 1; i < KConfig.playerData.Count && i >= 0; i++)
		{
			if (KPersist.ContainsKey(KConfig.playerData, i.ToString()) && KPersist.ContainsKey(KConfig.playerData[i.ToString()], "heroLvMax"))
			{
				int playerUnlockHeroRankLvNext = KPersist.AsInt(KConfig.playerData[i.ToString()]["heroLvMax"]);
				if (playerUnlockHeroRankLvNext > playerUnlockHeroRankLv)
				{
					return i;
				}
			}
		}
		return -1;
	}

	/// <summary>
	/// Replaces every attribute and the hp, shield and fury values with new zero objects, which
	/// drops all modifiers; any reference held elsewhere still points to the discarded objects.
	/// </summary>
	private void InitAttributes()
	{
		this.Att_Str = new KAttribute(0, true);
		this.Att_Con = new KAttribute(0, true);
		this.Att_Dex = new KAttribute(0, true);
		this.Att_Int = new KAttribute(0, true);
		this.Att_Max_Hp = new KAttribute(0, true);
		this.hp = new KEInt(0);
		this.shield = new KEInt(0);
		this.Att_Max_Fury = new KAttribute(0, true);
		this.fury = new KEInt(0);
		this.Att_AD = new KAttribute(0, true);
		this.Att_ADefence = new KAttribute(0, true);
		this.Att_MD = new KAttribute(0, true);
		this.Att_MDefence = new KAttribute(0, true);
		this.Att_Speed = new KAttribute(0, true);
		this.Att_Hit = new KAttribute(0, true);
		this.Att_Critical = new KAttribute(0, true);
		this.Att_Dodge = new KAttribute(0, true);
		this.Att_Parry = new KAttribute(0, true);
		this.Att_Stun = new KAttribute(0, true);
		this.Att_AntiCritical = new KAttribute(0, true);
		this.Att_AntiParry = new KAttribute(0, true);
		this.Att_AntiStun = new KAttribute(0, true);
		this.Att_Silence = new KAttribute(0, true);
		this.Att_AntiSilence = new KAttribute(0, true);
		this.Att_Fury = new KAttribute(0, true);
		this.Att_InitFury = new KAttribute(0, true);
		this.Att_CriticalDamage = new KAttribute(0, true);
		this.Att_ParryDamage = new KAttribute(0, true);
		this.Att_DamageIncrease = new KAttribute(0, true);
		this.Att_DamageTaken = new KAttribute(0, true);
	}

	private void Init()
	{
		this.level = new KEInt(0);
		this.classLv = new KEInt(0);
		this.classLvPlus = new KEInt(0);
		this.rank = new KEInt(0);
		this.rankLv = new KEInt(0);
		this.power = new KEInt(0);
		this.InitAttributes();
		this.passiveSkills = new KPassiveSkill[1];
		this.activeSkills = new KActiveSkill[4];
		this.mustKillSkills = new KActiveSkill[1];
		this.equipSkills = new List<KEquipSkill>(6);
		this.buffs = new List<KBuff>();
		this.CRSTL_NUM = new int[10];
		this.equips = new List<KEquipment>(6);
		this.nextActiveSkillIdx = 0;
	}

	/// <summary>
	/// Builds skills at level 1 from the heroSkillData row keyed "heroId+classLv" (hero 12 at class
	/// 3 reads "12+3"). A slot is filled only when its entry is an int and the rank unlocks it; any
	/// other slot keeps what it held.
	/// </summary>
	private void LoadSkillsOnSummon()
	{
		string heroIdAndClassID = this.heroId.ToString() + "+" + this._classLv.ToString();
		int defaultSkillLv = 1;
		string key;
		for (int i = 0; i < this.activeSkills.Length; i++)
		{
			key = "skill" + (i + 1).ToString();
			if (KPersist.ContainsKey(KConfig.heroSkillData, heroIdAndClassID) && KPersist.ContainsKey(KConfig.heroSkillData[heroIdAndClassID], key) && KConfig.heroSkillData[heroIdAndClassID][key].IsInt && this.IsActiveSkillUnlocked(i))
			{
				this.activeSkills[i] = KActiveSkill.Build(KPersist.AsInt(KConfig.heroSkillData[heroIdAndClassID][key]), defaultSkillLv, this.heroId);
			}
		}
		if (KPersist.ContainsKey(KConfig.heroSkillData, heroIdAndClassID) && KPersist.ContainsKey(KConfig.heroSkillData[heroIdAndClassID], "mkSkill") && KConfig.heroSkillData[heroIdAndClassID]["mkSkill"].IsInt && this.IsActiveSkillUnlocked(4))
		{
			this.mustKillSkills[0] = KActiveSkill.Build(KPersist.AsInt(KConfig.heroSkillData[heroIdAndClassID]["mkSkill"]), defaultSkillLv, this.heroId);
		}
		if (KPersist.ContainsKey(KConfig.heroSkillData, heroIdAndClassID) && KPersist.ContainsKey(KConfig.heroSkillData[heroIdAndClassID], "pSkill") && KConfig.heroSkillData[heroIdAndClassID]["pSkill"].IsInt && this.IsActiveSkillUnlocked(5))
		{
			this.passiveSkills[0] = KPassiveSkill.Create(KPersist.AsInt(KConfig.heroSkillData[heroIdAndClassID]["pSkill"]), defaultSkillLv, this.heroId);
		}
	}

	/// <summary>
	/// _quality becomes the rank and _power the rank level. Template and levels are set before
	/// LoadSkillsOnSummon because the skill row key and unlock checks read classLv and rank, and
	/// UpdateAttributes needs heroTemplate. bUpdatePowerIgnoreServer is true here, while
	/// InitWithJson sets it false.
	/// </summary>
	public static KCharacter SummonWithTemplateId(int _templateId, int _lv = 1, int _quality = 0, int _power = 0, int _classLv = 1)
	{
		KCharacter hero = new KCharacter();
		hero.SetHeroTemplate(KConfig.heroTemplates[_templateId]);
		hero.level.Value = _lv;
		hero._heroRank = _quality;
		hero._rankLv = _power;
		hero._classLv = _classLv;
		hero.LoadSkillsOnSummon();
		hero.UpdateAttributes();
		hero.mTimestampForServerPower = KUtil.NowServerTimestamp();
		hero.bUpdatePowerIgnoreServer = true;
		return hero;
	}

	/// <summary>
	/// atkSeq now refers to the template's own array object, so changing its entries here would
	/// also change the template.
	/// </summary>
	public void SetHeroTemplate(KHeroTemplate _template)
	{
		this.heroId = _template.id;
		this.heroTemplate = _template;
		this.type = this.heroTemplate.type;
		this.atkBegin = this.heroTemplate.atkBegin;
		this.atkSeq = this.heroTemplate.atkSeq;
	}

	/// <summary>
	/// Runs only for heroes in the player's collection. It adds guild level buffs, then guild bless
	/// buffs after the expiry check, then raid cheer buffs in raid battles, as modifiers on the
	/// attributes the buffs index.
	/// </summary>
	public void initBuffForBattle()
	{
		if (KPlayer.Instance().heroes.ContainsKey(this.id))
		{
			if (KPlayer.Instance().guildLvBuffs != null)
			{
				foreach (KBuff current in KPlayer.Instance().guildLvBuffs)
				{
					this.GetAttrWithIndex(current.attribute).modifier.Add(current.modifier);
				}
			}
			KPlayer.Instance().CheckGuildBlessBuffExpired();
			if (KPlayer.Instance().guildBuffs != null)
			{
				foreach (KBuff current2 in KPlayer.Instance().guildBuffs)
				{
					this.GetAttrWithIndex(current2.attribute).modifier.Add(current2.modifier);
				}
			}
			if (KPageFormation.battleType == KPageFormation.BattleType.raid)
			{
				KRaid raid = KPlayer.Instance().raids[KPageFormation.sagaId];
				if (raid.cheerBuffs != null)
				{
					foreach (KBuff current3 in raid.cheerBuffs)
					{
						if (current3 == null)
						{
							// Cheer buffs after the first null entry are ignored.
							break;
						}
						this.GetAttrWithIndex(current3.attribute).modifier.Add(current3.modifier);
					}
				}
			}
		}
	}

	/// <summary>
	/// For characters not filled by initByData: hp is set to max, fury to the initial value unless
	/// it came from server JSON, and shield, buffs, target lock and skill cursor are cleared.
	/// </summary>
	public void initForBattle()
	{
		if (!this.isInitedByData)
		{
			this.hp.Value = this.Att_Max_Hp.Total();
			if (!this.isEnemyFromServer)
			{
				this.fury.Value = this.Att_InitFury.Total();
			}
			this.shield.Value = 0;
			this.buffs.Clear();
			this.lockedTargetId = 0;
			this.nextActiveSkillIdx = 0;
		}
	}

	/// <summary>
	/// Clamps the given values to the given maxima (hpValue 1200 with maxHp 1000 gives hp 1000),
	/// then stores the maxima as base values and marks the character so initForBattle skips it.
	/// </summary>
	public void initByData(int hpValue, int furyValue, int maxHp, int maxFury)
	{
		this.hp.Value = ((hpValue <= maxHp) ? hpValue : maxHp);
		this.fury.Value = ((furyValue <= maxFury) ? furyValue : maxFury);
		this.Att_Max_Hp.baseValue.Value = maxHp;
		this.Att_Max_Fury.baseValue.Value = maxFury;
		this.isInitedByData = true;
	}

	public bool isFullFury()
	{
		return this.fury.Value == this.Att_Max_Fury.Total();
	}

	/// <summary>
	/// Fury scales with the share of max hp lost, giving 600 for a hit equal to max hp, clamped to
	/// 6..600. Example: max hp 5000 and a hit of 1000 give 600*1000/5000 = 120; a hit of 20 gives
	/// 2, raised to 6. Att_Max_Hp.Total() must be nonzero.
	/// </summary>
	public void AddFuryWithDmg(int _hurtvalue)
	{
		int increaseValue = 600 * _hurtvalue / this.Att_Max_Hp.Total();
		if (increaseValue > 600)
		{
			increaseValue = 600;
		}
		if (increaseValue < 6)
		{
			increaseValue = 6;
		}
		this.AddFury(increaseValue);
	}

	/// <summary>
	/// A temporary attribute is built from 105 plus Att_Fury's base (set to 0 by
	/// UpdateSecondaryAttrsBase) with Att_Fury's modifier added, so fury bonuses change the gain
	/// per cast without altering Att_Fury itself.
	/// </summary>
	public void AddFuryWithSkillLaunch()
	{
		KAttribute att = new KAttribute(105 + this.Att_Fury.baseValue.Value, true);
		att.modifier.Add(this.Att_Fury.modifier);
		this.AddFury(att.Total());
	}

	public void AddFuryWithKill()
	{
		this.AddFury(288);
	}

	private void AddFury(int _increaseValue)
	{
		this.fury.Value += _increaseValue;
		if (this.fury.Value > this.Att_Max_Fury.Total())
		{
			this.fury.Value = this.Att_Max_Fury.Total();
		}
	}

	/// <summary>
	/// Shield absorbs first. Shield 300 with damage 500 leaves shield 0, removes 200 hp and returns
	/// 200; shield 800 with damage 500 leaves 300 and returns 0. The return value is the amount
	/// before hp is floored at 0, so it can exceed the hp actually lost. Damage of 0 or below
	/// changes nothing and is returned unchanged.
	/// </summary>
	public int decreaseHp(int atkCharacterId, int damageValue)
	{
		int hurtResultValue = damageValue;
		if (damageValue > 0)
		{
			if (this.shield.Value > 0)
			{
				if (this.shield.Value >= damageValue)
				{
					hurtResultValue = 0;
					this.shield.Value -= damageValue;
				}
				else
				{
					hurtResultValue = damageValue - this.shield.Value;
					this.shield.Value = 0;
				}
			}
			this.hp.Value -= hurtResultValue;
			if (this.hp.Value <= 0)
			{
				this.hp.Value = 0;
			}
		}
		return hurtResultValue;
	}

	/// <summary>
	/// Values of 0 or below are ignored; the result is capped at the current max hp.
	/// </summary>
	public void restoreHp(int incValue)
	{
		if (incValue > 0)
		{
			this.hp.Value += incValue;
			if (this.hp.Value > this.Att_Max_Hp.Total())
			{
				this.hp.Value = this.Att_Max_Hp.Total();
			}
		}
	}

	/// <summary>
	/// Negative amounts count as 0; the shield has no upper limit.
	/// </summary>
	public void AddShield(int value)
	{
		int increaseValue;
		if (value < 0)
		{
			increaseValue = 0;
		}
		else
		{
			increaseValue = value;
		}
		this.shield.Value += increaseValue;
	}

	public void restoreFury(int incValue)
	{
		if (incValue > 0)
		{
			this.fury.Value += incValue;
			if (this.fury.Value > this.Att_Max_Fury.Total())
			{
				this.fury.Value = this.Att_Max_Fury.Total();
			}
		}
	}

	public int getBaseCritical()
	{
		return KBattleController.HITLVCLASSINC + this._heroLvl;
	}

	public int getCriticalVariance()
	{
		return this._heroLvl + 5;
	}

	public int getBaseOriticalRate()
	{
		return this._heroLvl + 5;
	}

	/// <summary>
	/// Walks atkSeq from the cursor, wrapping to 0, and returns the first non-null usable skill,
	/// leaving the cursor just after it. At most atkSeq.Length unusable entries are skipped before
	/// it returns null. With the default {1,2,1,1,3} and slot 2 unusable, successive calls give
	/// slots 1, 1, 1, 3, 1.
	/// </summary>
	public KActiveSkill GetNextActiveSkill()
	{
		KActiveSkill castSkill = null;
		int nextActiveSkillIdxLastTime = 0;
		while (nextActiveSkillIdxLastTime < this.atkSeq.Length)
		{
			if (this.nextActiveSkillIdx >= this.atkSeq.Length)
			{
				this.nextActiveSkillIdx = 0;
			}
			castSkill = this.activeSkills[this.atkSeq[this.nextActiveSkillIdx]];
			if (castSkill != null && castSkill.IsUsable())
			{
				this.nextActiveSkillIdx++;
				break;
			}
			castSkill = null;
			this.nextActiveSkillIdx++;
			nextActiveSkillIdxLastTime++;
		}
		return castSkill;
	}

	/// <summary>
	/// Slot 0 must hold a skill here, because it is read without the null test that isCanSpawn
	/// makes.
	/// </summary>
	public KActiveSkill getNextMustKillSkill()
	{
		if (this.mustKillSkills[0].IsUsable())
		{
			return this.mustKillSkills[0];
		}
		return null;
	}

	/// <summary>
	/// Unlike hasBuffOfType, this does not check expiry, so an expired buff whose type forbids
	/// action still blocks action until it is removed from the list.
	/// </summary>
	public bool canSelfAction()
	{
		bool __returnValue = true;
		foreach (KBuff current in this.buffs)
		{
			if (!current.buffType.canAction)
			{
				__returnValue = false;
				break;
			}
		}
		return __returnValue;
	}

	public KBuff hasBuffOfType(int _type)
	{
		foreach (KBuff current in this.buffs)
		{
			if (current.buffType.id == _type && !current.IsExpired())
			{
				return current;
			}
		}
		return null;
	}

	/// <summary>
	/// Excludes the given buff by reference and counts expired buffs too; a null buff list gives
	/// false.
	/// </summary>
	public bool hasBuffOfTypeExceptOne(int _type, KBuff buffException)
	{
		bool isFound = false;
		if (this.buffs != null)
		{
			foreach (KBuff current in this.buffs)
			{
				if (current != buffException && current.buffType.id == _type)
				{
					isFound = true;
				}
			}
		}
		return isFound;
	}

	/// <summary>
	/// Primary stats must come first because every secondary formula reads the Str, Con, Dex and
	/// Int totals.
	/// </summary>
	private void UpdateAttributes()
	{
		this.UpdatePrimaryAttrsBase();
		this.UpdateSecondaryAttrsBase();
	}

	/// <summary>
	/// Returns early when heroId has no template, leaving level, rank, skills and stats as they
	/// were.
	/// </summary>
	public void InitWithJson(JsonData _heroJson)
	{
		if (_heroJson["id"] != null)
		{
			this.id = KPersist.AsInt(_heroJson["id"]);
		}
		if (_heroJson["heroId"] != null)
		{
			this.heroId = KPersist.AsInt(_heroJson["heroId"]);
		}
		if (KConfig.heroTemplates.ContainsKey(this.heroId))
		{
			this.SetHeroTemplate(KConfig.heroTemplates[this.heroId]);
		}
		else
		{
			return;
		}
		if (_heroJson["level"] != null)
		{
			this.level.Value = KPersist.AsInt(_heroJson["level"]);
		}
		if (_heroJson["exp"] != null)
		{
			this.exp = KPersist.AsInt(_heroJson["exp"]);
		}
		if (_heroJson["rank"] != null)
		{
			this._heroRank = KPersist.AsInt(_heroJson["rank"]);
		}
		if (_heroJson["rankLv"] != null)
		{
			this._rankLv = KPersist.AsInt(_heroJson["rankLv"]);
		}
		if (_heroJson["classLv"] != null)
		{
			this._classLv = KPersist.AsInt(_heroJson["classLv"]);
		}
		if (KPersist.ContainsKey(_heroJson, "classLvPlus") && _heroJson["classLvPlus"] != null)
		{
			this._classLvPlus = KPersist.AsInt(_heroJson["classLvPlus"]);
		}
		if (KPersist.ContainsKey(_heroJson, "recordTime") && _heroJson["recordTime"] != null)
		{
			DateTime energyRecordDate;
			if (DateTime.TryParse(_heroJson["recordTime"].ToString(), out energyRecordDate))
			{
				this.mTimestampForServerPower = KUtil.DateTimeToServerUnixTimestamp(energyRecordDate);
			}
		}
		// Power loaded from saved data is not marked to ignore the server, unlike a freshly
		// summoned hero.
		this.bUpdatePowerIgnoreServer = false;
		// Skill slot 0 takes the hero level as its skill level; the other slots read skillNLv from
		// the JSON.
		string heroIdAndClassID = this.heroId.ToString() + "+" + this._classLv.ToString();
		for (int i = 0; i < 4; i++)
		{
			string key = "skill" + (i + 1).ToString();
			if (KPersist.ContainsKey(KConfig.heroSkillData, heroIdAndClassID) && KPersist.ContainsKey(KConfig.heroSkillData[heroIdAndClassID], key) && KConfig.heroSkillData[heroIdAndClassID][key].IsInt && this.IsActiveSkillUnlocked(i))
			{
				string key2 = "skill" + (i + 1).ToString() + "Lv";
				int lv = KPersist.AsInt(_heroJson[key2]);
				if (i == 0)
				{
					lv = this.level.Value;
				}
				this.activeSkills[i] = KActiveSkill.Build(KPersist.AsInt(KConfig.heroSkillData[heroIdAndClassID][key]), lv, this.heroId);
			}
		}
		if (KPersist.ContainsKey(KConfig.heroSkillData, heroIdAndClassID) && KPersist.ContainsKey(KConfig.heroSkillData[heroIdAndClassID], "mkSkill") && KConfig.heroSkillData[heroIdAndClassID]["mkSkill"].IsInt && this.IsActiveSkillUnlocked(4))
		{
			this.mustKillSkills[0] = KActiveSkill.Build(KPersist.AsInt(KConfig.heroSkillData[heroIdAndClassID]["mkSkill"]), KPersist.AsInt(_heroJson["mkskillLv"]), this.heroId);
		}
		if (KPersist.ContainsKey(KConfig.heroSkillData, heroIdAndClassID) && KPersist.ContainsKey(KConfig.heroSkillData[heroIdAndClassID], "pSkill") && KConfig.heroSkillData[heroIdAndClassID]["pSkill"].IsInt && this.IsActiveSkillUnlocked(5))
		{
			this.passiveSkills[0] = KPassiveSkill.Create(KPersist.AsInt(KConfig.heroSkillData[heroIdAndClassID]["pSkill"]), KPersist.AsInt(_heroJson["pskillLv"]), this.heroId);
		}
		// Only positive ids are copied, so a missing or zero posN keeps the previous CRSTL_NUM
		// entry.
		for (int j = 0; j < 10; j++)
		{
			string jsonKey = "pos" + (j + 1).ToString();
			if (KPersist.ContainsKey(_heroJson, jsonKey) && _heroJson[jsonKey] != null && KPersist.AsInt(_heroJson[jsonKey]) > 0)
			{
				this.CRSTL_NUM[j] = KPersist.AsInt(_heroJson[jsonKey]);
			}
		}
		// Crystal modifiers from CRSTL_NUM are not applied here; InitCrystalAttributeModify does
		// that, for example from RefreshData.
		this.UpdateAttributes();
	}

	/// <summary>
	/// Fills identity, levels and power from JSON but does not compute attributes, so stats stay at
	/// zero and _heroPower returns the JSON power when it is positive. Skills load at level 1.
	/// Without a matching template, heroTemplate stays null and Name returns the id.
	/// </summary>
	public void InitAsOtherHeadWithJson(JsonData otherHeroJson)
	{
		if (KPersist.ContainsKey(otherHeroJson, "id") && otherHeroJson["id"] != null)
		{
			this.id = KPersist.AsInt(otherHeroJson["id"]);
		}
		if (KPersist.ContainsKey(otherHeroJson, "heroId") && otherHeroJson["heroId"] != null)
		{
			this.heroId = KPersist.AsInt(otherHeroJson["heroId"]);
		}
		if (KPersist.ContainsKey(otherHeroJson, "level") && otherHeroJson["level"] != null)
		{
			this.level.Value = KPersist.AsInt(otherHeroJson["level"]);
		}
		if (KPersist.ContainsKey(otherHeroJson, "rank") && otherHeroJson["rank"] != null)
		{
			this._heroRank = KPersist.AsInt(otherHeroJson["rank"]);
		}
		if (KPersist.ContainsKey(otherHeroJson, "rankLv") && otherHeroJson["rankLv"] != null)
		{
			this._rankLv = KPersist.AsInt(otherHeroJson["rankLv"]);
		}
		if (KPersist.ContainsKey(otherHeroJson, "classLv") && otherHeroJson["classLv"] != null)
		{
			this._classLv = KPersist.AsInt(otherHeroJson["classLv"]);
		}
		if (KPersist.ContainsKey(otherHeroJson, "classLvPlus") && otherHeroJson["classLvPlus"] != null)
		{
			this._classLvPlus = KPersist.AsInt(otherHeroJson["classLvPlus"]);
		}
		if (KPersist.ContainsKey(otherHeroJson, "power") && otherHeroJson["power"] != null)
		{
			this._heroPower = KPersist.AsInt(otherHeroJson["power"]);
		}
		// The template is applied after the ids are read, and LoadSkillsOnSummon runs last because
		// it needs heroId, classLv and rank.
		if (KConfig.heroTemplates.ContainsKey(this.heroId))
		{
			this.SetHeroTemplate(KConfig.heroTemplates[this.heroId]);
		}
		this.LoadSkillsOnSummon();
	}

	/// <summary>
	/// Stats come straight from the JSON rather than from growth tables; classLv defaults to 1, max
	/// fury is fixed at 1000, and speed is scaled by 100, so 2.2 becomes 220.
	/// </summary>
	public virtual void InitAsEnemyWithJson(JsonData characterJson)
	{
		this.isEnemyFromServer = true;
		if (((IDictionary)characterJson).Contains("characterId"))
		{
			this.heroId = KPersist.AsInt(characterJson["characterId"]);
		}
		if (((IDictionary)characterJson).Contains("isBoss") && KPersist.AsBool(characterJson["isBoss"]))
		{
			this.isBossFromJson = true;
		}
		if (((IDictionary)characterJson).Contains("lv"))
		{
			this.level.Value = KPersist.AsInt(characterJson["lv"]);
		}
		if (((IDictionary)characterJson).Contains("rank"))
		{
			this.rank.Value = KPersist.AsInt(characterJson["rank"]);
		}
		if (((IDictionary)characterJson).Contains("rankLv"))
		{
			this.rankLv.Value = KPersist.AsInt(characterJson["rankLv"]);
		}
		if (((IDictionary)characterJson).Contains("classLv"))
		{
			this.classLv.Value = KPersist.AsInt(characterJson["classLv"]);
		}
		else
		{
			this.classLv.Value = 1;
		}
		if (KPersist.ContainsKey(characterJson, "classLvPlus") && characterJson["classLvPlus"] != null)
		{
			this._classLvPlus = KPersist.AsInt(characterJson["classLvPlus"]);
		}
		this.Att_Max_Hp.baseValue.Value = KPersist.AsInt(characterJson["maxHp"]);
		this.Att_Max_Fury.baseValue.Value = 1000;
		if (((IDictionary)characterJson).Contains("fury"))
		{
			this.fury.Value = KPersist.AsInt(characterJson["fury"]);
		}
		this.Att_AD.baseValue.Value = KPersist.AsInt(characterJson["physicalAttack"]);
		this.Att_ADefence.baseValue.Value = KPersist.AsInt(characterJson["physicalDefence"]);
		this.Att_MD.baseValue.Value = KPersist.AsInt(characterJson["magicalAttack"]);
		this.Att_MDefence.baseValue.Value = KPersist.AsInt(characterJson["magicalDefence"]);
		this.Att_Speed.baseValue.Value = (int)(KPersist.AsFloat(characterJson["speed"]) * 100f);
		this.Att_Hit.baseValue.Value = KPersist.AsInt(characterJson["hit"]);
		this.Att_Critical.baseValue.Value = KPersist.AsInt(characterJson["critical"]);
		this.Att_Dodge.baseValue.Value = KPersist.AsInt(characterJson["dodge"]);
		this.Att_Parry.baseValue.Value = KPersist.AsInt(characterJson["parry"]);
		if (((IDictionary)characterJson).Contains("antiCritical"))
		{
			this.Att_AntiCritical.baseValue.Value = KPersist.AsInt(characterJson["antiCritical"]);
		}
		if (((IDictionary)characterJson).Contains("antiParry"))
		{
			this.Att_AntiParry.baseValue.Value = KPersist.AsInt(characterJson["antiParry"]);
		}
		LitJson.JsonData monsterJson;
		// Ids below 1000 use the hero's class 1 skill row and its template; other ids read type,
		// attack start, death type and optional fields from enemyData.
		if (this.heroId < 1000)
		{
			monsterJson = KConfig.heroSkillData[this.heroId.ToString() + "+1"];
			this.SetHeroTemplate(KConfig.heroTemplates[this.heroId]);
		}
		else
		{
			monsterJson = KConfig.enemyData[this.heroId.ToString()];
			IDictionary characterJsonModel = monsterJson;
			this.type = KPersist.AsInt(monsterJson["class"]);
			this.atkBegin = KPersist.AsFloat(monsterJson["atkBegin"]);
			this.deadType = monsterJson["dead"].ToString();
			if (KPersist.ContainsKey(monsterJson, "immunity") && monsterJson["immunity"] != null)
			{
				this.immunity = KPersist.AsInt(monsterJson["immunity"]);
			}
			if (KPersist.ContainsKey(monsterJson, "appearCamera") && monsterJson["appearCamera"] != null)
			{
				this.appearCamera = KPersist.AsInt(monsterJson["appearCamera"]);
			}
			// "3;5" gives {3,5}; empty pieces stay 0, so "3;" gives {3,0}. int.Parse throws on any
			// non-numeric piece.
			if (KPersist.ContainsKey(monsterJson, "nimType") && monsterJson["nimType"] != null && monsterJson["nimType"].ToString() != string.Empty)
			{
				string[] nimtype = monsterJson["nimType"].ToString().Split(new char[]
				{
					';'
				});
				this.nimType = new int[nimtype.Length];
				for (int i = 0; i < nimtype.Length; i++)
				{
					if (nimtype[i] != string.Empty)
					{
						this.nimType[i] = int.Parse(nimtype[i]);
					}
				}
			}
			if (KPersist.ContainsKey(monsterJson, "interrupt") && monsterJson["interrupt"] != null)
			{
				this.isInterruptFromJson = KPersist.AsInt(monsterJson["interrupt"]);
			}
			// "1-2-3" gives {1,2,3}; each entry indexes activeSkills in GetNextActiveSkill.
			if (characterJsonModel.Contains("atkSeq") && monsterJson["atkSeq"] != null)
			{
				string[] atkseqList = monsterJson["atkSeq"].ToString().Split(new char[]
				{
					'-'
				});
				this.atkSeq = new int[atkseqList.Length];
				for (int j = 0; j < atkseqList.Length; j++)
				{
					this.atkSeq[j] = int.Parse(atkseqList[j]);
				}
			}
		}
		// A skill is built only when both the config skill id and the JSON level for it are
		// positive.
		for (int k = 0; k < 4; k++)
		{
			string key = "skill" + (k + 1).ToString();
			if (monsterJson[key] != null && KPersist.AsInt(monsterJson[key]) > 0 && characterJson[key + "Lv"] != null && KPersist.AsInt(characterJson[key + "Lv"]) > 0)
			{
				this.activeSkills[k] = KActiveSkill.Build(KPersist.AsInt(monsterJson[key]), KPersist.AsInt(characterJson[key + "Lv"]), this.heroId);
			}
		}
		if (monsterJson["mkSkill"] != null && KPersist.AsInt(monsterJson["mkSkill"]) > 0 && characterJson["mkSkillLv"] != null && KPersist.AsInt(characterJson["mkSkillLv"]) > 0)
		{
			this.mustKillSkills[0] = KActiveSkill.Build(KPersist.AsInt(monsterJson["mkSkill"]), KPersist.AsInt(characterJson["mkSkillLv"]), this.heroId);
		}
		if (monsterJson["pSkill"] != null && KPersist.AsInt(monsterJson["pSkill"]) > 0 && characterJson["pSkillLv"] != null && KPersist.AsInt(characterJson["pSkillLv"]) > 0)
		{
			this.passiveSkills[0] = KPassiveSkill.Create(KPersist.AsInt(monsterJson["pSkill"]), KPersist.AsInt(characterJson["pSkillLv"]), this.heroId);
		}
	}

	/// <summary>
	/// Does nothing unless the template has growth data for the current class level. When plus
	/// levels exist, each primary modifier is replaced by one flat value of classLvPlus times
	/// plusGrowthRatio (3 times 2.5 gives 7.5), which drops any earlier modifier; at plus 0,
	/// existing modifiers stay.
	/// </summary>
	private void UpdatePrimaryAttrsBase()
	{
		if (KConfig.HeroTemplates().ContainsKey(this.heroId) && KConfig.HeroTemplates()[this.heroId].heroAttrs.ContainsKey(this._classLv))
		{
			KHeroTempAttrs growthValue = KConfig.HeroTemplates()[this.heroId].heroAttrs[this._classLv];
			this.Att_Str.baseValue.Value = growthValue.Strength(this._heroLvl);
			this.Att_Con.baseValue.Value = growthValue.Constitution(this._heroLvl);
			this.Att_Dex.baseValue.Value = growthValue.Dexterity(this._heroLvl);
			this.Att_Int.baseValue.Value = growthValue.Intelligence(this._heroLvl);
			if (this._classLvPlus > 0)
			{
				float extraValue = (float)this._classLvPlus * this.heroTemplate.plusGrowthRatio;
				this.Att_Str.modifier = new KAttributeModifier(KAttributeModifierType.KAMT_VALUE, extraValue);
				this.Att_Con.modifier = new KAttributeModifier(KAttributeModifierType.KAMT_VALUE, extraValue);
				this.Att_Dex.modifier = new KAttributeModifier(KAttributeModifierType.KAMT_VALUE, extraValue);
				this.Att_Int.modifier = new KAttributeModifier(KAttributeModifierType.KAMT_VALUE, extraValue);
			}
		}
	}

	/// <summary>
	/// Example: Con total 50, quality 3 and level 10 give 50*20 + 60 + 90 = 1150 max hp base, or
	/// 1190 for types 1, 2 and 11. Every base value is rewritten from the primary totals, so
	/// earlier rank crystal bonuses do not pile up.
	/// </summary>
	private void UpdateSecondaryAttrsBase()
	{
		this.Att_Max_Hp.baseValue.Value = this.Att_Con.Total() * 20 + (this.heroTemplate.quality * 20 + (this._heroLvl - 1) * 10);
		if (this.heroTemplate.type == 1 || this.heroTemplate.type == 2 || this.heroTemplate.type == 11)
		{
			this.Att_Max_Hp.baseValue.Value += 40;
		}
		this.Att_Max_Fury.baseValue.Value = 1000;
		this.Att_Fury.baseValue.Value = 0;
		this.Att_AD.baseValue.Value = this.Att_Str.Total() * 4;
		this.Att_ADefence.baseValue.Value = this.Att_Str.Total() + this.Att_Dex.Total() + this.Att_Con.Total();
		this.Att_MD.baseValue.Value = this.Att_Int.Total() * 4;
		this.Att_MDefence.baseValue.Value = this.Att_Int.Total() + this.Att_Dex.Total() + this.Att_Con.Total();
		this.Att_Speed.baseValue.Value = 220;
		this.Att_Hit.baseValue.Value = this.Att_Dex.Total() * 4;
		this.Att_Dodge.baseValue.Value = this.Att_Dex.Total() * 4;
		this.Att_Critical.baseValue.Value = 0;
		this.Att_Parry.baseValue.Value = 0;
		this.Att_AntiCritical.baseValue.Value = 0;
		this.Att_AntiParry.baseValue.Value = 0;
		// For each rank from 0 to the current one, rows "heroId+rank+step" are read with step
		// rising from 0. A rank below the current one stops at its first missing row; the current
		// rank stops before step equals rankLv. With rank 1 and rankLv 2, rank 0 reads all its
		// rows, then "id+1+0" and "id+1+1".
		JsonData templateAttributeData = KConfig.heroRankData;
		for (int num = 0; num <= this._heroRank; num++)
		{
			int csNum = 0;
			while (num != this._heroRank || csNum != this._rankLv)
			{
				string jsonKey = this.heroId.ToString() + "+" + num.ToString() + "+" + csNum.ToString();
				if (!KPersist.ContainsKey(templateAttributeData, jsonKey) || templateAttributeData[jsonKey] == null)
				{
					break;
				}
				Dictionary<int, int> rankCrystalAttrModifierValues = new Dictionary<int, int>();
				Dictionary<int, int> rankCrystalAttrModifierRatios = new Dictionary<int, int>();
				// Flat and rate values of up to eight crystals per row are summed per attribute
				// index before they are applied.
				for (int k = 1; k <= 8; k++)
				{
					string crystalJsonKey = "crystal" + k.ToString();
					if (templateAttributeData[jsonKey][crystalJsonKey] != null && KPersist.AsInt(templateAttributeData[jsonKey][crystalJsonKey]) > 0)
					{
						int crystalItemId = KPersist.AsInt(templateAttributeData[jsonKey][crystalJsonKey]);
						KItemCrystal crystalItem = (KItemCrystal)KItem.BuildItem(crystalItemId, null, 0);
						if (crystalItem != null && crystalItem.itemType == KItem.ItemType.Crystal)
						{
							if (crystalItem.attrDict != null)
							{
								foreach (KeyValuePair<int, KAttributeModifier> attrItemRaw in crystalItem.attrDict)
								{
									int rankCrystalAttrModifierValue = (!rankCrystalAttrModifierValues.ContainsKey(attrItemRaw.Key)) ? 0 : rankCrystalAttrModifierValues[attrItemRaw.Key];
									int rankCrystalAttrModifierRatio = (!rankCrystalAttrModifierRatios.ContainsKey(attrItemRaw.Key)) ? 0 : rankCrystalAttrModifierRatios[attrItemRaw.Key];
									rankCrystalAttrModifierValues[attrItemRaw.Key] = attrItemRaw.Value.flat.Value + rankCrystalAttrModifierValue;
									rankCrystalAttrModifierRatios[attrItemRaw.Key] = attrItemRaw.Value.rate.Value + rankCrystalAttrModifierRatio;
								}
							}
						}
					}
				}
				foreach (KeyValuePair<int, int> rankCrystalAttrModifierValue2 in rankCrystalAttrModifierValues)
				{
					KAttribute attrItem = this.GetAttrWithIndex(rankCrystalAttrModifierValue2.Key);
					// Flat sums count 1.1 times, truncated: a flat sum of 45 adds 49.
					attrItem.baseValue.Value += (int)((float)rankCrystalAttrModifierValue2.Value * 1.1f);
				}
				foreach (KeyValuePair<int, int> rankCrystalAttrModifierRatio2 in rankCrystalAttrModifierRatios)
				{
					KAttribute attrItem2 = this.GetAttrWithIndex(rankCrystalAttrModifierRatio2.Key);
					// Rates are per thousand times 1.1 and apply after the flat sums, compounding
					// row by row. A base of 500 with rate 100 becomes 500*1110/1000 = 555.
					attrItem2.baseValue.Value = (int)((float)attrItem2.baseValue.Value * (1000f + (float)rankCrystalAttrModifierRatio2.Value * 1.1f) / 1000f);
				}
				csNum++;
			}
		}
	}

	/// <summary>
	/// Only for heroes in the player's collection. It rebuilds stats from scratch: new attributes,
	/// cleared equip skills and buffs, recomputed base values, crystal modifiers, then each
	/// equipment's effect applied again. The old list is detached first, so this.equips is a new
	/// empty list while ApplyEffect runs.
	/// </summary>
	public void RefreshData()
	{
		if (!KPlayer.Instance().heroes.ContainsValue(this))
		{
			return;
		}
		this.InitAttributes();
		this.equipSkills.Clear();
		this.buffs.Clear();
		this.UpdateAttributes();
		this.InitCrystalAttributeModify();
		List<KEquipment> lastEquips = this.equips;
		this.equips = new List<KEquipment>(6);
		foreach (KEquipment equipItem in lastEquips)
		{
			equipItem.ApplyEffect(KPlayer.Instance());
		}
	}

	/// <summary>
	/// Stats are recomputed only when the level rises; skill slot 0 is raised to the new level
	/// whenever it is usable and lower.
	/// </summary>
	public void SetExp(int newLevel, int _exp)
	{
		bool isLevelUp = this.level.Value < newLevel;
		this.level.Value = newLevel;
		this.exp = _exp;
		if (isLevelUp)
		{
			this.UpdatePrimaryAttrsBase();
			this.UpdateSecondaryAttrsBase();
		}
		if (this.activeSkills[0] != null && this.activeSkills[0].IsUsable() && this.activeSkills[0].lv < newLevel)
		{
			this.activeSkills[0].LvUp(newLevel);
		}
	}

	/// <summary>
	/// Class level selects both the growth table row and the skill row key, so both attribute steps
	/// and UpdateSkills follow.
	/// </summary>
	public void ClassLvUp(int newClassLv)
	{
		this._classLv = newClassLv;
		this.UpdatePrimaryAttrsBase();
		this.UpdateSecondaryAttrsBase();
		this.UpdateSkills();
	}

	public void ClassLvPlusUp(int newClassLvPlus)
	{
		this._classLvPlus = newClassLvPlus;
		this.UpdatePrimaryAttrsBase();
		this.UpdateSecondaryAttrsBase();
		this.UpdateSkills();
	}

	/// <summary>
	/// Rank does not affect primary growth, so only secondary values and rank crystals are
	/// recomputed; UpdateSkills picks up slots the new rank unlocks.
	/// </summary>
	public void RankUp(int newRank, int newrankLv)
	{
		this._heroRank = newRank;
		this._rankLv = newrankLv;
		this.UpdateSecondaryAttrsBase();
		this.UpdateSkills();
	}

	/// <summary>
	/// Maps the attribute indexes used by buffs and crystals. 13 and any value outside 0–18 return
	/// null, and the primary stats and the damage-rate attributes have no index here.
	/// </summary>
	public KAttribute GetAttrWithIndex(int Att_Index)
	{
		switch (Att_Index)
		{
		case 0:
			return this.Att_AD;
		case 1:
			return this.Att_MD;
		case 2:
			return this.Att_ADefence;
		case 3:
			return this.Att_MDefence;
		case 4:
			return this.Att_Max_Hp;
		case 5:
			return this.Att_Hit;
		case 6:
			return this.Att_Dodge;
		case 7:
			return this.Att_Critical;
		case 8:
			return this.Att_Parry;
		case 9:
			return this.Att_Silence;
		case 10:
			return this.Att_AntiCritical;
		case 11:
			return this.Att_AntiParry;
		case 12:
			return this.Att_AntiSilence;
		case 14:
			return this.Att_Stun;
		case 15:
			return this.Att_AntiStun;
		case 16:
			return this.Att_Speed;
		case 17:
			return this.Att_Fury;
		case 18:
			return this.Att_InitFury;
		}
		return null;
	}

	/// <summary>
	/// Adds derived values on top of GetAttrWithIndex: 25 is hp, 20 is hp missing from max, 23
	/// shield, 24 fury; any other unmapped index gives 0.
	/// </summary>
	public int GetAttValueWithIndex(int Att_Index)
	{
		if (Att_Index == 25)
		{
			return this.hp.Value;
		}
		if (Att_Index == 20)
		{
			return this.Att_Max_Hp.Total() - this.hp.Value;
		}
		if (Att_Index == 23)
		{
			return this.shield.Value;
		}
		if (Att_Index == 24)
		{
			return this.fury.Value;
		}
		KAttribute fmodAttribute = this.GetAttrWithIndex(Att_Index);
		if (fmodAttribute != null)
		{
			return fmodAttribute.Total();
		}
		return 0;
	}

	public KSkill SkillLvUp(int id_of_skilltemp, int newLv)
	{
		KSkill skill = this.FindSkill(id_of_skilltemp);
		if (skill == null)
		{
			return null;
		}
		skill.LvUp(newLv);
		return skill;
	}

	/// <summary>
	/// Checks active slots in order, then the must-kill slot, then the passive slot, and returns
	/// the first id match.
	/// </summary>
	public KSkill FindSkill(int _id)
	{
		for (int i = 0; i < this.activeSkills.Length; i++)
		{
			if (this.activeSkills[i] != null && this.activeSkills[i].id == _id)
			{
				return this.activeSkills[i];
			}
		}
		if (this.mustKillSkills[0] != null && this.mustKillSkills[0].id == _id)
		{
			return this.mustKillSkills[0];
		}
		if (this.passiveSkills[0] != null && this.passiveSkills[0].id == _id)
		{
			return this.passiveSkills[0];
		}
		return null;
	}

	/// <summary>
	/// True only for attack-type characters whose team index differs by exactly 1 and whose posx is
	/// within 1; on success the other character becomes the locked target. Example: indexes 2 and 3
	/// at posx 4 and 5 lock.
	/// </summary>
	public bool isChangeGroundWithCharacter(KCharacter allyCharacter)
	{
		if (this.isAttackType() && (this.heroIndexOnTeam - allyCharacter.heroIndexOnTeam == 1 || this.heroIndexOnTeam - allyCharacter.heroIndexOnTeam == -1) && (this.posx - allyCharacter.posx <= 1 && this.posx - allyCharacter.posx >= -1))
		{
			this.lockedTargetId = allyCharacter.id;
			return true;
		}
		return false;
	}

	public int GetLockedTarget()
	{
		return this.lockedTargetId;
	}

	public void ClearLockedTarget()
	{
		this.lockedTargetId = 0;
	}

	/// <summary>
	/// Returns the lock only while the formation still holds that id with hp above 0; otherwise 0,
	/// without clearing the lock.
	/// </summary>
	public int GetAliveLockedTarget(KFormation formation)
	{
		if (this.lockedTargetId != 0 && formation.IdCharacterDict.ContainsKey(this.lockedTargetId) && formation.IdCharacterDict[this.lockedTargetId].character.hp.Value > 0)
		{
			return this.lockedTargetId;
		}
		return 0;
	}

	/// <summary>
	/// Coroutine; on code 200 each equipment gets this hero's id and has its effect applied, then
	/// func is sent to go with o or a new UnityEngine.Object. Any other code changes nothing and
	/// sends no message.
	/// </summary>
	public IEnumerator EquipOn(List<KEquipment> equips, GameObject go, string func, object o = null)
	{
		KConnectorApi api = new KConnectorApi();
		Hashtable param = new Hashtable();
		string route = "logic.heroHandler.equipOn";
		List<int> equipIds = new List<int>(equips.Count);
		foreach (KEquipment equip in equips)
		{
			equipIds.Add(equip.id);
		}
		param["heroId"] = this.id;
		param["equipIds"] = equipIds;
		yield return api.Request(route, param);
		KResponse<JsonData> response = api.LastResponse();
		if (response.code == 200)
		{
			foreach (KEquipment equip2 in equips)
			{
				equip2.heroId = this.id;
				equip2.ApplyEffect(KPlayer.Instance());
			}
			if (o == null)
			{
				o = new UnityEngine.Object();
			}
			go.SendMessage(func, o, SendMessageOptions.DontRequireReceiver);
		}
	}

	/// <summary>
	/// Same request pattern as EquipOn; effects are removed only on code 200, and the message is
	/// sent only when go is not null.
	/// </summary>
	public IEnumerator EquipOff(List<KEquipment> equips, GameObject go, string func, object o = null)
	{
		KConnectorApi api = new KConnectorApi();
		Hashtable param = new Hashtable();
		List<int> equipIds = new List<int>(equips.Count);
		string route = "logic.heroHandler.equipOff";
		foreach (KEquipment equip in equips)
		{
			equipIds.Add(equip.id);
		}
		param["heroId"] = this.id;
		param["equipIds"] = equipIds;
		yield return api.Request(route, param);
		KResponse<JsonData> response = api.LastResponse();
		if (response.code == 200)
		{
			foreach (KEquipment equip2 in equips)
			{
				equip2.RemoveEffect();
			}
			if (go != null)
			{
				go.SendMessage(func, o, SendMessageOptions.DontRequireReceiver);
			}
		}
	}

	/// <summary>
	/// Rank 3 or above, or rank 2 with rank level 2 or more.
	/// </summary>
	public bool isHighRank()
	{
		return this._heroRank > 2 || (this._heroRank == 2 && this._rankLv >= 2);
	}

	/// <summary>
	/// Needs the required level, a class list containing 0 or the hero's type, and a template hero
	/// id of 0 or this hero's id.
	/// </summary>
	public bool CanEquip(KEquipment equip)
	{
		bool canEquip = false;
		if (this._heroLvl >= equip.requiredLv && (equip.equipTemplate.classes.Contains(0) || equip.equipTemplate.classes.Contains(this.heroTemplate.type)))
		{
			canEquip = equip.equipTemplate.heroId == 0 || equip.equipTemplate.heroId == this.heroId;
		}
		return canEquip;
	}

	/// <summary>
	/// Adds each crystal's modifiers to the matching attributes without resetting them, so
	/// RefreshData calls it after InitAttributes.
	/// </summary>
	public void InitCrystalAttributeModify()
	{
		for (int i = 0; i < 10; i++)
		{
			int csid = this.CRSTL_NUM[i];
			if (csid < 20000 || csid > 29999)
			{
				continue;
			}
			KItemCrystal itcs = (KItemCrystal)KItem.BuildItem(csid, null, 0);
			if (itcs.attrDict != null)
			{
				foreach (KeyValuePair<int, KAttributeModifier> attrItemRaw in itcs.attrDict)
				{
					KAttribute attrItem = this.GetAttrWithIndex(attrItemRaw.Key);
					attrItem.modifier.Add(attrItemRaw.Value);
				}
			}
		}
	}

	/// <summary>
	/// skillIndex must be 0–5. By default slots 0, 1 and 4 unlock at rank 0, slot 2 at rank 1, slot
	/// 3 at rank 2 and slot 5 at rank 3. The rank-level requirements are all 0, so reaching the
	/// rank is enough; unlockAllSkills sets every requirement to 0.
	/// </summary>
	public bool IsActiveSkillUnlocked(int skillIndex)
	{
		int[] skillUnlockRequireJobLv;
		int[] skillUnlockRequireJobLvPlus;
		if (KConfig.unlockAllSkills)
		{
			skillUnlockRequireJobLv = new int[6];
			skillUnlockRequireJobLvPlus = new int[6];
		}
		else
		{
			skillUnlockRequireJobLv = new int[]
			{
				0,
				0,
				1,
				2,
				0,
				3
			};
			skillUnlockRequireJobLvPlus = new int[6];
		}
		return this._heroRank > skillUnlockRequireJobLv[skillIndex] || (this._heroRank == skillUnlockRequireJobLv[skillIndex] && this._rankLv >= skillUnlockRequireJobLvPlus[skillIndex]);
	}

	/// <summary>
	/// Returns 0 when heroExpData has no row for the current level.
	/// </summary>
	public int getMaxExp()
	{
		if (KPersist.ContainsKey(KConfig.heroExpData, this._heroLvl.ToString()))
		{
			return int.Parse(KConfig.heroExpData[this._heroLvl.ToString()]["exp"].ToString());
		}
		return 0;
	}

	/// <summary>
	/// Adds AD or MD according to the template attack type, then weighted level, defence, hp,
	/// combat and fury terms. Usable skills in slots 1–3 add 4.5 per level, a usable must-kill
	/// skill 5 per level and an effective passive 5 per level; slot 0 is not counted.
	/// </summary>
	public int __claculateHeroPower()
	{
		float powerValue = 0f;
		if (this.heroTemplate.attackType == 0)
		{
			powerValue += (float)this.Att_AD.Total();
		}
		else
		{
			powerValue += (float)this.Att_MD.Total();
		}
		powerValue += (float)this._heroLvl * 5f + (float)this.Att_ADefence.Total() + (float)this.Att_MDefence.Total() + (float)this.Att_Max_Hp.Total() * 0.15f + (float)this.Att_Critical.Total() * 0.35f + (float)this.Att_Parry.Total() * 0.35f + (float)this.Att_Hit.Total() * 0.35f + (float)this.Att_Dodge.Total() * 0.35f + (float)this.Att_AntiCritical.Total() * 0.35f + (float)this.Att_AntiParry.Total() * 0.35f + (float)this.Att_InitFury.Total() * 1.6f + (float)this.Att_Fury.Total() * 13f;
		for (int index = 1; index < 4; index++)
		{
			if (this.activeSkills[index] != null && this.activeSkills[index].IsUsable())
			{
				powerValue += (float)this.activeSkills[index].lv * 4.5f;
			}
		}
		if (this.mustKillSkills[0] != null && this.mustKillSkills[0].IsUsable())
		{
			powerValue += (float)this.mustKillSkills[0].lv * 5f;
		}
		if (this.passiveSkills[0] != null && this.passiveSkills[0].IsEffective())
		{
			powerValue += (float)this.passiveSkills[0].lv * 5f;
		}
		return (int)powerValue;
	}

	public int calculateTransferCost()
	{
		return KHeroTemplate.getTransferCostWithQuality(this.heroTemplate.type);
	}

	/// <summary>
	/// No dodge unless the value exceeds 2% of max hp. With max hp 10000, 700 gives (700-200)/2500
	/// = 0.2 and 300 gives 0.04, raised to 0.2; there is no upper cap.
	/// </summary>
	public bool isDodge(int characterAttAtkHit)
	{
		bool isSucceed = false;
		if (characterAttAtkHit > this.Att_Max_Hp.Total() * 0.02f)
		{
			float finalrate = this.ClampMin((characterAttAtkHit - this.Att_Max_Hp.Total() * 0.02f) / (this.Att_Max_Hp.Total() * 0.25f), 0.2f);
			isSucceed = KProbability.judge(finalrate);
		}
		return isSucceed;
	}

	/// <summary>
	/// Returns the larger of the two values.
	/// </summary>
	private float ClampMin(float attackValue, float limeValue)
	{
		float actualAttackValue = attackValue;
		if (attackValue >= limeValue)
		{
			actualAttackValue = attackValue;
		}
		else
		{
			actualAttackValue = limeValue;
		}
		return actualAttackValue;
	}

	/// <summary>
	/// False only when active slot 1 holds a skill whose effectType is 1.
	/// </summary>
	public bool isAttackType()
	{
		bool isSucceed = true;
		if (this.activeSkills[1] != null && this.activeSkills[1].effectType == 1)
		{
			isSucceed = false;
		}
		return isSucceed;
	}

	/// <summary>
	/// Rank level 2 gives "name +2".
	/// </summary>
	public string Name()
	{
		if (this.heroTemplate == null)
		{
			return this.id.ToString();
		}
		if (this._rankLv > 0)
		{
			return this.heroTemplate.name + " +" + this._rankLv.ToString();
		}
		return this.heroTemplate.name;
	}

	public bool isCanSpawn()
	{
		bool isCan = false;
		if (this.mustKillSkills != null && this.mustKillSkills[0] != null && this.mustKillSkills[0].IsUsable())
		{
			isCan = true;
		}
		return isCan;
	}

	/// <summary>
	/// Sets every base value to 1 except critical, which is 0, on a character without a template.
	/// </summary>
	public void setPlayerAttribute()
	{
		this.Att_Str.baseValue.Value = 1;
		this.Att_Con.baseValue.Value = 1;
		this.Att_Dex.baseValue.Value = 1;
		this.Att_Int.baseValue.Value = 1;
		this.Att_Max_Hp.baseValue.Value = 1;
		this.hp.Value = 1;
		this.shield.Value = 1;
		this.Att_Max_Fury.baseValue.Value = 1;
		this.fury.Value = 1;
		this.Att_AD.baseValue.Value = 1;
		this.Att_ADefence.baseValue.Value = 1;
		this.Att_MD.baseValue.Value = 1;
		this.Att_MDefence.baseValue.Value = 1;
		this.Att_Speed.baseValue.Value = 1;
		this.Att_Hit.baseValue.Value = 1;
		this.Att_Critical.baseValue.Value = 0;
		this.Att_Dodge.baseValue.Value = 1;
		this.Att_Parry.baseValue.Value = 1;
		this.Att_Stun.baseValue.Value = 1;
		this.Att_AntiCritical.baseValue.Value = 1;
		this.Att_AntiParry.baseValue.Value = 1;
		this.Att_AntiStun.baseValue.Value = 1;
		this.Att_Silence.baseValue.Value = 1;
		this.Att_AntiSilence.baseValue.Value = 1;
		this.Att_Fury.baseValue.Value = 1;
		this.Att_InitFury.baseValue.Value = 1;
	}

	public static KCharacter initPlayerCharacer()
	{
		KCharacter character = new KCharacter();
		character.setPlayerAttribute();
		return character;
	}

	/// <summary>
	/// One character per slot 0–5. With default requirements, rank 1 and rank level 0 give
	/// "111010".
	/// </summary>
	public string GetUnlockSkills()
	{
		string skillsStr = string.Empty;
		for (int i = 0; i < 6; i++)
		{
			if (this.IsActiveSkillUnlocked(i))
			{
				skillsStr += "1";
			}
			else
			{
				skillsStr += "0";
			}
		}
		return skillsStr;
	}

	/// <summary>
	/// Rebuilds each unlocked slot from the current class row while keeping the old skill's level;
	/// newly unlocked slots start at 1, and locked slots keep what they hold.
	/// </summary>
	public void UpdateSkills()
	{
		string key = this.heroId.ToString() + "+" + this._classLv.ToString();
		int lv = 1;
		for (int i = 0; i < 4; i++)
		{
			string jsonKey = "skill" + (i + 1).ToString();
			if (KPersist.ContainsKey(KConfig.heroSkillData, key) && KPersist.ContainsKey(KConfig.heroSkillData[key], jsonKey) && KConfig.heroSkillData[key][jsonKey].IsInt && this.IsActiveSkillUnlocked(i))
			{
				lv = 1;
				if (this.activeSkills[i] != null)
				{
					lv = this.activeSkills[i].lv;
				}
				this.activeSkills[i] = KActiveSkill.Build(KPersist.AsInt(KConfig.heroSkillData[key][jsonKey]), lv, this.heroId);
			}
		}
		if (KPersist.ContainsKey(KConfig.heroSkillData, key) && KPersist.ContainsKey(KConfig.heroSkillData[key], "mkSkill") && KConfig.heroSkillData[key]["mkSkill"].IsInt && this.IsActiveSkillUnlocked(4))
		{
			lv = 1;
			if (this.mustKillSkills[0] != null)
			{
				lv = this.mustKillSkills[0].lv;
			}
			this.mustKillSkills[0] = KActiveSkill.Build(KPersist.AsInt(KConfig.heroSkillData[key]["mkSkill"]), lv, this.heroId);
		}
		if (KPersist.ContainsKey(KConfig.heroSkillData, key) && KPersist.ContainsKey(KConfig.heroSkillData[key], "pSkill") && KConfig.heroSkillData[key]["pSkill"].IsInt && this.IsActiveSkillUnlocked(5))
		{
			lv = 1;
			if (this.passiveSkills[0] != null)
			{
				lv = this.passiveSkills[0].lv;
			}
			this.passiveSkills[0] = KPassiveSkill.Create(KPersist.AsInt(KConfig.heroSkillData[key]["pSkill"]), lv, this.heroId);
		}
	}

	/// <summary>
	/// Compares level, then template quality, rank and rank level; on a full tie the ids are
	/// swapped so that higher template ids sort first.
	/// </summary>
	public static int CompareForHeroHeadInBag(KCharacter x, KCharacter y)
	{
		int xLv = x._heroLvl;
		int yLv = y._heroLvl;
		if (xLv == yLv)
		{
			xLv = x.heroTemplate.quality;
			yLv = y.heroTemplate.quality;
		}
		if (xLv == yLv)
		{
			xLv = x._heroRank;
			yLv = y._heroRank;
		}
		if (xLv == yLv)
		{
			xLv = x._rankLv;
			yLv = y._rankLv;
		}
		if (xLv == yLv)
		{
			yLv = x.heroTemplate.id;
			xLv = y.heroTemplate.id;
		}
		return xLv.CompareTo(yLv);
	}

	/// <summary>
	/// Computes max hp with guild buffs on index 4 added to a temporary attribute, leaving the
	/// character's own attributes unchanged.
	/// </summary>
	public int GetMaxHpWithBuffs()
	{
		KAttribute maxHp = new KAttribute(this.Att_Max_Hp.baseValue.Value, true);
		maxHp.modifier.Add(this.GetAttrWithIndex(4).modifier);
		KPlayer player = KPlayer.Instance();
		if (player.guildLvBuffs != null)
		{
			foreach (KBuff buff in player.guildLvBuffs)
			{
				if (buff.attribute == 4)
				{
					maxHp.modifier.Add(buff.modifier);
				}
			}
		}
		KPlayer.Instance().CheckGuildBlessBuffExpired();
		if (KPlayer.Instance().guildBuffs != null)
		{
			foreach (KBuff buff2 in KPlayer.Instance().guildBuffs)
			{
				if (buff2.attribute == 4)
				{
					maxHp.modifier.Add(buff2.modifier);
				}
			}
		}
		return maxHp.Total();
	}

	// Fragments needed for the next plus level, from the class level table; 999 when it has no row.
	public int ExtraStarFragment()
	{
		// Class 7 with plus 1 reads the row "heroId+9".
		string key = this.heroId.ToString() + "+" + (this._classLv + this._classLvPlus + 1).ToString();
		if (KPersist.ContainsKey(KConfig.heroClassLvData, key) && KConfig.heroClassLvData[key]["fragment"] != null)
		{
			return KPersist.AsInt(KConfig.heroClassLvData[key]["fragment"]);
		}
		return 999;
	}

	// A hit that deals damage interrupts a character whose data does not mark it as uninterruptible.
	public bool IsStunnedBy(int damage)
	{
		return damage > 0 && this.isInterruptFromJson == 0;
	}

	// A helper hero lent by a friend or guild member must be brought into the formation.
	public bool IsNeedToBring()
	{
		return KFormation.IsExtraCharacterId(this.id);
	}

	public bool isCanClassLvPlusUp()
	{
		// Requires class level 7, a template with a plus cap above 0, and a plus level below that
		// cap.
		return this._classLv >= 7 && this.heroTemplate.MaxClassLvPlus > 0 && this._classLvPlus < this.heroTemplate.MaxClassLvPlus;
	}

	/// <summary>
	/// Integer division: with plusInitRatio 100, addPlusRatePerStep 3, plusInit 20 and plus level
	/// 7, 7/3 is 2, giving 140. A step of 0 or below adds nothing.
	/// </summary>
	public int getAddAttrRatio()
	{
		int ratio = this.heroTemplate.plusInitRatio;
		if (this.heroTemplate.addPlusRatePerStep > 0)
		{
			ratio += this._classLvPlus / this.heroTemplate.addPlusRatePerStep * this.heroTemplate.plusInit;
		}
		return ratio;
	}
}
