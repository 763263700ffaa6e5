/*
 * Holds one active skill's settings, merged from several KConfig JSON tables, and computes its
 * combat rolls and amounts. Build picks the rows from the skill, parameter and per-model action
 * tables and hands them to LoadData, then may add animation timings. IsHit, IsCritical and
 * IsParried give clamped chances to KProbability.judge. CalcDamage and CalcRestore turn attacker
 * and target attributes into amounts, using the effect at the given index of effects. Description
 * text has its $s{...}$ placeholders filled from those effects.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using LitJson;
using System.Text.RegularExpressions;


public class KActiveSkill : KSkill {
	public int furyCost; // consume fury
	
	public int releaseEffectId; // effect released
	public int singEffectId; // effect singing
	public int hitEffectId; // effect blasted
	public GameObject releaseEffect;
	public GameObject missileEffect;
	public GameObject hitObject;
	public AudioClip releaseSound;
	public AudioClip hitSound;

	public int singAnimation = 1; // animation singing
	public float singTime; // time from now( Time.time ) to launch the skill

	public int attackAnimation = 1; // animation attack 
	public float releaseTime; // time from now( Time.time ) to apply effects

	public float missileTime;
	public float missileSpeed = 15.0f; // missile speed, unit per second
	public int releaseBreak;
	public int missileEffectId;
	public int missileCurve; // curve for MissileEffect
	
	public float hitOffset; // time for blasted effect
	public int attackRange;
	public int damageType; // 1 for magical damage
	
	public bool judgeHit = true; // determine whether count hit chance
	
	public int attackCount = 1; // attack count;
	public float attackInterval = 0.2f; // attack count time interval

	public int releaseEffectPoint; // id of effect point released on
	public int missileEffectPoint; // id of effect poinit send missile
	
	public int effectType;

	public float animTotalTime = 0; // total animation time
	public float animSingTime = 0; // sing timecost
	public float animAttackTime = 0; // time from attack to blazed
	
	/// <summary>
	/// Parsed in LoadData; every effectIndex parameter below indexes this array. It stays null when
	/// the JSON lists no effects.
	/// </summary>
	public KSkillEffect[] effects;
	
	public int releaseSkillId; // releaser skill id
	public int hitSkillId; // blazer skill id
	
	public float performanceTime = 0;

	/// <summary>
	/// Returns a skill with only id and level set when skillKey is absent from activeSkillData.
	/// </summary>
	public static KActiveSkill Build(int skillId, int level, int modelId)
	{
		KActiveSkill skill = new KActiveSkill();
		skill.id = skillId;
		skill.lv = level;
		string skillKey = skillId.ToString();
		int paramId = skillId;
		// When a model is given, ids between 20000 and 40000 (exclusive) drop their ten-thousands
		// digit to find the parameter row: 23005 becomes 23005 - 2 * 10000 = 3005.
		if (modelId > 0 && paramId > 20000 && paramId < 40000)
		{
			paramId -= (int)(paramId * 0.0001f) * 10000;
		}
		string paramKey = paramId.ToString();
		string modelKey = modelId.ToString();
		if (((IDictionary)KConfig.activeSkillData).Contains(skillKey))
		{
			JsonData paramData = null;
			if (((IDictionary)KConfig.activeSkillParamData).Contains(paramKey))
			{
				paramData = KConfig.activeSkillParamData[paramKey];
			}
			JsonData actData = null;
			// Action rows are keyed by model and parameter row joined with "+"; a missing row
			// passes null and the animation defaults stay.
			if (((IDictionary)KConfig.skillActData).Contains(modelKey + "+" + paramKey))
			{
				actData = KConfig.skillActData[modelKey + "+" + paramKey];
			}
			skill.LoadData(KConfig.activeSkillData[skillKey], paramData, actData);
			if (KConfig.useSkillAnimationTime)
			{
				skill.LoadAnimationTime(KConfig.skillAnimationData, paramKey, modelKey);
			}
		}
		return skill;
	}

	/// <summary>
	/// A cost of zero or less makes the skill always affordable.
	/// </summary>
	public bool HasEnoughFury(int fury) {
		if (furyCost <= 0 || fury >= furyCost) {
			return true;
		}
		return false;
	}

	/// <summary>
	/// Chance is 0.8, plus atan of the hit-minus-dodge gap scaled by the target level and divided
	/// by 1.58, plus 2% per level the attacker is above the target. Example: equal levels and equal
	/// hit and dodge give atan(0) = 0, so 0.8. The result is then kept within 0.15..0.95.
	/// </summary>
	public bool IsHit(int effectIndex, KCharacter attacker, KCharacter target) {
		float chance = (float)(Mathf.Atan((float)(attacker.Att_Hit.Total() + effects[effectIndex].addHitRate - target.Att_Dodge.Total()) / (float)((target._heroLvl + 15) * 40)) / 1.58f + (attacker._heroLvl - target._heroLvl) * 2f * 0.01f + 0.8f);
		if (chance > 0.95f)
		{
			chance = 0.95f;
		}
		else if (chance < 0.15f)
		{
			chance = 0.15f;
		}
		if (attacker.battleDebug != null)
		{
			KDebug.BattleDebugLog(attacker.Name() + " HIT " + attacker.Att_Hit.Total().ToString() + " launch skill " + this.id.ToString() + " toward " + target.Name() + " DODGE " + target.Att_Hit.Total().ToString() + " Hit chance " + chance.ToString());
		}
		return KProbability.judge(chance);
	}

	/// <summary>
	/// Same shape as IsHit with base 0.03, a divisor of (target level + 15) * 80, 0.8% per level of
	/// difference and a 0.01..0.6 clamp.
	/// </summary>
	public bool IsCritical(int effectIndex, KCharacter attacker, KCharacter target) {
		float chance = (float)(Mathf.Atan((float)(attacker.Att_Critical.Total() + effects[effectIndex].addCriChance - target.Att_AntiCritical.Total()) / (float)((target._heroLvl + 15) * 80)) / 1.58f + (attacker._heroLvl - target._heroLvl) * 0.8f * 0.01f + 0.03f);
		if (chance > 0.6f) {
			chance = 0.6f;
		}
		else if (chance < 0.01f) {
			chance = 0.01f;
		}
		if (attacker.battleDebug != null) {
			KDebug.BattleDebugLog(attacker.Name() + " CRITICAL " + attacker.Att_Critical.Total().ToString() + " launch skill " + this.id.ToString() + " toward " + target.Name() + " ANTICRITICAL " + target.Att_AntiCritical.Total().ToString() + " Critical chance " + chance.ToString());
		}
		return KProbability.judge(chance);
	}
	
	/// <summary>
	/// The formula is taken from the target's side: parry minus anti-parry, scaled by the
	/// attacker's level, 0.6% per level the target is above, base 0.03, clamped to 0..0.4.
	/// </summary>
	public bool IsParried(KCharacter attacker, KCharacter target) {
		float chance = (float)(Mathf.Atan((float)(target.Att_Parry.Total() - attacker.Att_AntiParry.Total()) / (float)((attacker._heroLvl + 15) * 100)) / 1.58f + (target._heroLvl - attacker._heroLvl) * 0.6f * 0.01f + 0.03f);
		if (chance > 0.4f)
		{
			chance = 0.4f;
		}
		else if (chance < 0f)
		{
			chance = 0f;
		}
		if (target.battleDebug != null)
		{
			KDebug.BattleDebugLog(attacker.Name() + " ANTIPARRY " + attacker.Att_AntiParry.Total().ToString() + " launch skill " + this.id.ToString() + " toward " + target.Name() + " PARRY " + target.Att_Parry.Total().ToString() + " Parry chance " + chance.ToString());
		}
		return KProbability.judge(chance);
	}

	/// <summary>
	/// KBuff also uses this for damage over time. The gap is kept between 3% of attack and the
	/// whole attack, then scaled by the modifier's per-mille rate plus its flat part. Example:
	/// attack 1000, defense 800, rate 1500, flat 50 gives 200 (inside 30..1000), then 200 * 1500 /
	/// 1000 + 50 = 350. Integer math truncates fractions.
	/// </summary>
	public static int CalcReducedValue(int attack, int defense, KAttributeModifier modifier)
	{
		int value = attack - defense;
		int min = attack * 3 / 100;
		int max = attack;
		if (value < min){
			value = min;
		}
		else if (value > max)
		{
			value = max;
		}
		return value * (modifier.rate.Value) / 1000 + modifier.flat.Value;
	}

	/// <summary>
	/// The same per-mille scaling without the defense step; KBuff uses it for healing over time.
	/// </summary>
	public static int CalcModifiedValue(int value, KAttributeModifier modifier)
	{
		return value * (modifier.rate.Value) / 1000 + modifier.flat.Value;
	}

	public int CalcDamage(int effectIndex, KCharacter attacker, KCharacter target, bool critical, bool parried, KFormation formation) {
		int damage, attack, defense;
		// damageType 0 selects the physical attack and defense pair; any other value selects the
		// magical pair.
		if (damageType == 0)
		{
			attack = attacker.Att_AD.Total();
			defense = target.Att_ADefence.Total();
		}
		else
		{
			attack = attacker.Att_MD.Total();
			defense = target.Att_MDefence.Total();
		}
		damage = CalcReducedValue(attack, defense, effects[effectIndex].dmgModifier);
		if (attacker.battleDebug != null) {
			KDebug.Log("Base Damage " + damage.ToString());
		}
		// Flat critical and parry amounts go in before the multipliers below, so those multipliers
		// scale them too.
		if (critical) {
			damage += attacker.Att_CriticalDamage.modifier.flat.Value;
		}
		if (parried) {
			damage -= target.Att_ParryDamage.modifier.flat.Value;
		}
		// The multiplier is in per mille: 1000, plus ten times the KProbability.number(50, 60)
		// roll, plus the attacker's bonus rate. A roll of 55 with no bonus gives 1550, or 1.55x.
		if (critical) {
			damage = damage * (1000 + KProbability.number(50, 60) * 1000 / 100 + attacker.Att_CriticalDamage.modifier.rate.Value) / 1000;
		}
		if (parried) {
			// With a zero target rate a parry halves damage (500 / 1000).
			damage = damage * (500 - target.Att_ParryDamage.modifier.rate.Value) / 1000;
		}
		damage = damage * (1000 + attacker.Att_DamageIncrease.modifier.rate.Value + target.Att_DamageTaken.modifier.rate.Value) / 1000;
		if (effects[effectIndex].debAddDmg != 0) {
			// Each target buff whose type id matches adds debAddDmgMul of the current damage, so
			// several matching buffs compound.
			foreach (KBuff buff in target.buffs) {
				if (buff.buffType.id == effects[effectIndex].debAddDmg) {
					damage += (int)((float)damage * effects[effectIndex].debAddDmgMul);
				}
			}
		}
		// eachEnemyMul[0] picks the count: 0 uses the formation's alive count, 1 its dead count,
		// and any other value adds nothing. Example: 3 alive with a factor of 0.1 multiplies
		// damage by 1.3.
		if (effects[effectIndex].eachEnemyMul != null && formation != null)
		{
			float bonus = 0f;
			if (effects[effectIndex].eachEnemyMul[0] == 0f)
			{
				bonus = (float)formation.AliveCount() * effects[effectIndex].eachEnemyMul[1];
			}
			else if (effects[effectIndex].eachEnemyMul[0] == 1f)
			{
				bonus = (float)formation.DeadCount() * effects[effectIndex].eachEnemyMul[1];
			}
			damage = (int)((float)damage * (1 + bonus));
		}
		// The floor of 1 comes before extraDmg, which is added on top without clamping.
		if (damage < 1)
		{
			damage = 1;
		}
		if (attacker.battleDebug != null)
		{
			KDebug.Log("Damage " + damage.ToString());
		}
		return damage + effects[effectIndex].extraDmg;
	}

	/// <summary>
	/// Restore depends only on the caster's attack for the skill's damage type, scaled by
	/// resModifier, and is never negative.
	/// </summary>
	public int CalcRestore(int effectIndex, KCharacter caster, KCharacter target) {
		int attack;
		if (damageType == 0) {
			attack = caster.Att_AD.Total();
		}
		else {
			attack = caster.Att_MD.Total();
		}
		int result;
		int baseValue = attack;
		result = CalcModifiedValue(baseValue, effects[effectIndex].resModifier);
		if (result <= 0) {
			result = 0;
		}
		return result;
	}

	/// <summary>
	/// Each field is set only when its key is present and non-null, so missing keys keep the
	/// initializer defaults. damageType must be read before effects are built, because each
	/// KSkillEffect is constructed with it.
	/// </summary>
	public void LoadData(JsonData skillData, JsonData paramData, JsonData actData) {
		IDictionary skillDict = skillData;
		if (KPersist.ContainsKey(skillData, "fury")) {
			furyCost = KPersist.AsInt(skillData["fury"]);
		}
		if (skillDict.Contains("icon") && skillData["icon"] != null) {
			iconId = KPersist.AsInt(skillData["icon"]);
		}
		if (skillDict.Contains("releaseBreak") && skillData["releaseBreak"] != null) {
			releaseBreak = KPersist.AsInt(skillData["releaseBreak"]);
		}
		if (skillDict.Contains("atkRange") && skillData["atkRange"] != null) {
			attackRange = KPersist.AsInt(skillData["atkRange"]);
		}
		if (skillDict.Contains("dmgType") && skillData["dmgType"] != null) {
			damageType = KPersist.AsInt(skillData["dmgType"]);
		}
		if (skillDict.Contains("judgeHit") && skillData["judgeHit"] != null) {
			judgeHit = KPersist.AsBool (skillData["judgeHit"]);
		}
		if (skillDict.Contains("attackCount") && skillData["attackCount"] != null) {
			attackCount = KPersist.AsInt(skillData["attackCount"]);
		}
		if (skillDict.Contains("interval") && skillData["interval"] != null) {
			attackInterval = KPersist.AsFloat(skillData["interval"]);
		}
		if (skillDict.Contains("effectType") && skillData["effectType"] != null) {
			effectType = KPersist.AsInt(skillData["effectType"]);
		}
		if (skillDict.Contains("relSId") && skillData["relSId"] != null) {
			releaseSkillId = KPersist.AsInt(skillData["relSId"]);
		}
		if (skillDict.Contains("hitSId") && skillData["hitSId"] != null) {
			hitSkillId = KPersist.AsInt(skillData["hitSId"]);
		}
		// paramData and actData are null when Build found no row, and their fields then stay
		// unchanged.
		if (paramData != null) {
			IDictionary paramDict = paramData;
			if (paramDict.Contains("singEId")&& paramData["singEId"] != null) {
				singEffectId = KPersist.AsInt(paramData["singEId"]);
			}
			if (paramDict.Contains("releaseEId")&& paramData["releaseEId"] != null) {
				releaseEffectId = KPersist.AsInt(paramData["releaseEId"]);
			}
			if (paramDict.Contains("missileEId")&& paramData["missileEId"] != null) {
				missileEffectId = KPersist.AsInt(paramData["missileEId"]);
			}
			if (paramDict.Contains("missileTime")&& paramData["missileTime"] != null) {
				missileTime = KPersist.AsFloat(paramData["missileTime"]);
			}
			if (paramDict.Contains("hitEId")&& paramData["hitEId"] != null) {
				hitEffectId = KPersist.AsInt(paramData["hitEId"]);
			}
			if (paramDict.Contains("hitOffset")&& paramData["hitOffset"] != null) {
				hitOffset = KPersist.AsFloat(paramData["hitOffset"]);
			}
			if (paramDict.Contains("speed")&& paramData["speed"] != null) {
				missileSpeed = KPersist.AsFloat(paramData["speed"]);
			}
			if (paramDict.Contains("curve")&& paramData["curve"] != null) {
				missileCurve = KPersist.AsInt(paramData["curve"]);
			}
		}
		if (actData != null) {
			IDictionary actDict = actData;
			if (actDict.Contains("actSing") && actData["actSing"] != null) {
				singAnimation = KPersist.AsInt(actData["actSing"]);
			}
			if (actDict.Contains("singTime") && actData["singTime"] != null) {
				singTime = KPersist.AsFloat(actData["singTime"]);
			}
			if (actDict.Contains("actAtk") && actData["actAtk"] != null) {
				attackAnimation = KPersist.AsInt(actData["actAtk"]);
			}
			if (actDict.Contains("releaseTime") && actData["releaseTime"] != null) {
				releaseTime = KPersist.AsFloat(actData["releaseTime"]);
			}
			if (actDict.Contains("releaseEPoint")&& actData["releaseEPoint"] != null) {
				releaseEffectPoint = KPersist.AsInt(actData["releaseEPoint"]);
			}
			if (actDict.Contains("missileEPoint")&& actData["missileEPoint"] != null) {
				missileEffectPoint = KPersist.AsInt(actData["missileEPoint"]);
			}
		}
		// Effects are parsed at the current lv, so lv must be set before this runs.
		if (skillData["effects"] != null && skillData["effects"].Count > 0) {
			effects = new KSkillEffect[skillData["effects"].Count];
			for (int i = 0; i < skillData["effects"].Count; i++) {
				effects[i] = new KSkillEffect(damageType);
				effects[i].ParseJson(skillData["effects"][i], lv);
			}
		}
	}

	/// <summary>
	/// All three timings come from the same "model+param" row; if the row is missing they stay 0.
	/// </summary>
	public void LoadAnimationTime(JsonData animationData, string paramKey, string modelKey) {
		IDictionary animationDict = animationData;
		string key = modelKey + "+" + paramKey;
		if (animationDict.Contains(key) && animationData[key] != null) {
			animTotalTime = KPersist.AsFloat(animationData[key]["timeTotal"]);
			animSingTime = KPersist.AsFloat(animationData[key]["timeSing"]);
			animAttackTime = KPersist.AsFloat(animationData[key]["timeAttack"]);
		}
	}

	/// <summary>
	/// After the base class updates the level, the new level is applied to every parsed effect.
	/// </summary>
	public override void SetLv(int level) {
		base.SetLv(level);
		foreach (KSkillEffect effect in effects) {
			effect.ApplyLv(level);
		}
	}

	public bool IsUsable() {
		if (lv > 0 && effects != null && effects.Length > 0) {
			return true;
		}
		return false;
	}

	/// <summary>
	/// Group 1 is the kind, group 2 the effect index and group 3 the key. An index past the end, an
	/// unmatched kind or an unknown key yields "-". Example: "$s{e0:dmgMul}$" with a rate of -0.25
	/// gives "25%", since signs are dropped.
	/// </summary>
	private string FormatValue(Match match)
	{
		string text = "-";
		int index = int.Parse(match.Groups[2].Value);
		KSkillEffect effect;
		if (index < effects.Length)
		{
			effect = effects[index];
		}
		else
		{
			return text;
		}
		string kind = match.Groups[1].Value.ToLower();
		string key;
		switch (kind)
		{
		case "e":
			key = match.Groups[3].Value.ToLower();
			switch (key)
			{
			case "dmginc":
				text = Math.Abs(effect.dmgModifier.flat.Value).ToString();
				break;
			case "dmgmul":
				text = (Mathf.Abs(effect.dmgModifier.Rate) * 100f).ToString() + "%";
				break;
			case "extradmg":
				text = Math.Abs(effect.extraDmg).ToString();
				break;
			case "resinc":
				text = Math.Abs(effect.resModifier.flat.Value).ToString();
				break;
			case "resmul":
				text = (Mathf.Abs(effect.resModifier.Rate) * 100f).ToString() + "%";
				break;
			}
			break;
		case "b":
			// Buff placeholders read only the effect's first buff, and only when its modifier
			// exists.
			if (effect.buffs != null && effect.buffs[0] != null && effect.buffs[0].modifier != null)
			{
				key = match.Groups[3].Value.ToLower();
				switch (key)
				{
				case "var":
					text = Math.Abs(effect.buffs[0].modifier.flat.Value).ToString();
					break;
				case "varmul":
					text = (Mathf.Abs(effect.buffs[0].modifier.Rate) * 100f).ToString() + "%";
					break;
				}
			}
			break;
		}
		return text;
	}

	protected override string FormatDescription(string description)
	{
		// Matches placeholders such as $s{b1:var}$, in either case.
		string pattern = "\\$s\\{([e,b])(\\d+):(\\w+)\\}\\$";
		Regex regex = new Regex(pattern, RegexOptions.IgnoreCase);
		return regex.Replace(description, new MatchEvaluator(FormatValue));
	}

	/// <summary>
	/// Create, InitWithJson, InitSkillAnimationWithJson, LvUp, ValueTxt and FillDescription each
	/// forward to the matching method above without adding logic.
	/// </summary>
	public static KActiveSkill Create(int skillId, int level, int modelId) {
		return Build(skillId, level, modelId);
	}
	public void InitWithJson(JsonData skillData, JsonData paramData, JsonData actData) {
		LoadData(skillData, paramData, actData);
	}
	public void InitSkillAnimationWithJson(JsonData animationData, string paramKey, string modelKey) {
		LoadAnimationTime(animationData, paramKey, modelKey);
	}
	public override void LvUp(int level) {
		SetLv(level);
	}
	private string ValueTxt(Match match) {
		return FormatValue(match);
	}
	protected virtual string FillDescription(string description) {
		return FormatDescription(description);
	}
}
