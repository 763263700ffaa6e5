using System;
using System.Collections;
using System.Collections.Generic;
using LitJson;
using UnityEngine;

/// <summary>
/// A hero of hero.json; its primary stats per class level come from heroParam.json (heroAttrs).
/// </summary>
public class KHeroTemplate : KCharacterTemplate
{
	public int type;            // class - 职业
	public int rarity;
	public int quality;
	public int attackType;      // 0 物理, 其他 魔法
	public int initStar;
	public int initLevel;
	public int initSkillLevel;
	public int initAwaken;
	public int MaxClassLvPlus;
	public int plusInitRatio;
	public int addPlusRatePerStep;
	public int plusInit;
	public float plusGrowthRatio;
	public bool GooglePlayExtTable;
	public bool isDummyHero;

	public Dictionary<int, KHeroTempAttrs> heroAttrs = new Dictionary<int, KHeroTempAttrs>();

	public KHeroTemplate (JsonData json) : base (json)
	{
	}

	/// <summary>
	/// class, rarity, quality, attackType and the init values are read unconditionally; the class
	/// plus values and the flags default to 0 and false.
	/// </summary>
	public override void InitProperty (JsonData json)
	{
		base.InitProperty (json);
		type = KPersist.AsInt (json ["class"]);
		rarity = KPersist.AsInt (json ["rarity"]);
		quality = KPersist.AsInt (json ["quality"]);
		attackType = KPersist.AsInt (json ["attackType"]);
		initStar = KPersist.AsInt (json ["initStar"]);
		initLevel = KPersist.AsInt (json ["initLevel"]);
		initSkillLevel = KPersist.AsInt (json ["initSkillLevel"]);
		initAwaken = KPersist.AsInt (json ["initAwaken"]);
		if (KPersist.ContainsKey (json, "MaxClassLvPlus")) {
			MaxClassLvPlus = KPersist.AsInt (json ["MaxClassLvPlus"]);
			plusInitRatio = KPersist.AsInt (json ["plusInitRatio"]);
			addPlusRatePerStep = KPersist.AsInt (json ["addPlusRatePerStep"]);
			plusInit = KPersist.AsInt (json ["plusInit"]);
			plusGrowthRatio = KPersist.AsFloat (json ["plusGrowthRatio"]);
		}
		GooglePlayExtTable = KPersist.ContainsKey (json, "GooglePlayExtTable") && KPersist.AsBool (json ["GooglePlayExtTable"]);
		isDummyHero = KPersist.ContainsKey (json, "isDummyHero") && KPersist.AsBool (json ["isDummyHero"]);
	}

	public string name
	{
		get { return KConfig.Txt ("c_" + id); }
	}

	public string brief
	{
		get { return KConfig.Txt ("hd_" + id); }
	}

	public string GetClassName ()
	{
		return KConfig.Txt ("hct_" + GetClassCategory (type));
	}

	/// <summary>
	/// Null when hero.json has no such hero.
	/// </summary>
	public static KHeroTemplate GetHeroTemplate (int id)
	{
		if (KConfig.heroTemplates.ContainsKey (id)) {
			return KConfig.heroTemplates [id];
		}
		return null;
	}

	/// <summary>
	/// The class category 1 to 4 (hct_1..4, ui_hero_05..08) of a class: its last digit, so 1 and 11
	/// are both category 1.
	/// </summary>
	public static int GetClassCategory (int type)
	{
		return type % 10;
	}

	/// <summary>
	/// No table gives a transfer cost, so a transfer is free.
	/// </summary>
	public static int getTransferCostWithQuality (int quality)
	{
		return 0;
	}
}
