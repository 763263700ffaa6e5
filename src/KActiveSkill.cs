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
	
	public KSkillEffect[] effects;
	
	public int releaseSkillId; // releaser skill id
	public int hitSkillId; // blazer skill id
	
	public float performanceTime = 0;

	public static KActiveSkill Build(int skillId, int level, int modelId)
	{
		KActiveSkill skill = new KActiveSkill();
		skill.edx = skillId;
		skill.edy = level;
		string skillKey = skillId.ToString();
		int paramId = skillId;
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

	public bool HasEnoughFury(int fury) {
		if (furyCost <= 0 || fury >= furyCost) {
			return true;
		}
		return false;
	}

	public bool IsHit(int effectIndex, KCharacter attacker, KCharacter target) {
		float chance = (float)(Mathf.Atan((float)(attacker.ࡎ.ahk() + effects[effectIndex].ࡁ - target.ain.ahk()) / (float)((target.ein + 15) * 40)) / 1.58f + (attacker.ein - target.ein) * 2f * 0.01f + 0.8f);
		if (chance > 0.95f)
		{
			chance = 0.95f;
		}
		else if (chance < 0.15f)
		{
			chance = 0.15f;
		}
		if (attacker.ࢻ != null)
		{
			KDebug.BattleDebugLog(attacker.akn() + " HIT " + attacker.ࡎ.ahk().ToString() + " launch skill " + this.edx.ToString() + " toward " + target.akn() + " DODGE " + target.ࡎ.ahk().ToString() + " Hit chance " + chance.ToString());
		}
		return KProbability.judge(chance);
	}

	public bool IsCritical(int effectIndex, KCharacter attacker, KCharacter target) {
		float chance = (float)(Mathf.Atan((float)(attacker.aio.ahk() + effects[effectIndex].ࡵ - target.ࡌ.ahk()) / (float)((target.ein + 15) * 80)) / 1.58f + (attacker.ein - target.ein) * 0.8f * 0.01f + 0.03f);
		if (chance > 0.6f) {
			chance = 0.6f;
		}
		else if (chance < 0.01f) {
			chance = 0.01f;
		}
		if (attacker.ࢻ != null) {
			KDebug.BattleDebugLog(attacker.akn() + " CRITICAL " + attacker.aio.ahk().ToString() + " launch skill " + this.edx.ToString() + " toward " + target.akn() + " ANTICRITICAL " + target.ࡌ.ahk().ToString() + " Critical chance " + chance.ToString());
		}
		return KProbability.judge(chance);
	}
	
	public bool IsParried(KCharacter attacker, KCharacter target) {
		float chance = (float)(Mathf.Atan((float)(target.aip.ahk() - attacker.aiq.ahk()) / (float)((attacker.ein + 15) * 100)) / 1.58f + (target.ein - attacker.ein) * 0.6f * 0.01f + 0.03f);
		if (chance > 0.4f)
		{
			chance = 0.4f;
		}
		else if (chance < 0f)
		{
			chance = 0f;
		}
		if (target.ࢻ != null)
		{
			KDebug.BattleDebugLog(attacker.akn() + " ANTIPARRY " + attacker.aiq.ahk().ToString() + " launch skill " + this.edx.ToString() + " toward " + target.akn() + " PARRY " + target.aip.ahk().ToString() + " Parry chance " + chance.ToString());
		}
		return KProbability.judge(chance);
	}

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
		return value * (modifier.ࢳ.eik) / 1000 + modifier.ࡓ.eik;
	}

	public static int CalcModifiedValue(int value, KAttributeModifier modifier)
	{
		return value * (modifier.ࢳ.eik) / 1000 + modifier.ࡓ.eik;
	}

	public int CalcDamage(int effectIndex, KCharacter attacker, KCharacter target, bool critical, bool parried, KFormation formation) {
		int damage, attack, defense;
		if (damageType == 0)
		{
			attack = attacker.ࢅ.ahk();
			defense = target.aik.ahk();
		}
		else
		{
			attack = attacker.ail.ahk();
			defense = target.ࡑ.ahk();
		}
		damage = CalcReducedValue(attack, defense, effects[effectIndex].eet);
		if (attacker.ࢻ != null) {
			KDebug.Log("Base Damage " + damage.ToString());
		}
		if (critical) {
			damage += attacker.air.ahj.ࡓ.eik;
		}
		if (parried) {
			damage -= target.ais.ahj.ࡓ.eik;
		}
		if (critical) {
			damage = damage * (1000 + KProbability.number(50, 60) * 1000 / 100 + attacker.air.ahj.ࢳ.eik) / 1000;
		}
		if (parried) {
			damage = damage * (500 - target.ais.ahj.ࢳ.eik) / 1000;
		}
		damage = damage * (1000 + attacker.ࢫ.ahj.ࢳ.eik + target.ࡽ.ahj.ࢳ.eik) / 1000;
		if (effects[effectIndex].ࢻ != 0) {
			foreach (KBuff buff in target.ajd) {
				if (buff.buffType.id == effects[effectIndex].ࢻ) {
					damage += (int)((float)damage * effects[effectIndex].een);
				}
			}
		}
		if (effects[effectIndex].eer != null && formation != null)
		{
			float bonus = 0f;
			if (effects[effectIndex].eer[0] == 0f)
			{
				bonus = (float)formation.ࡩ() * effects[effectIndex].eer[1];
			}
			else if (effects[effectIndex].eer[0] == 1f)
			{
				bonus = (float)formation.duw() * effects[effectIndex].eer[1];
			}
			damage = (int)((float)damage * (1 + bonus));
		}
		if (damage < 1)
		{
			damage = 1;
		}
		if (attacker.ࢻ != null)
		{
			KDebug.Log("Damage " + damage.ToString());
		}
		return damage + effects[effectIndex].eem;
	}

	public int CalcRestore(int effectIndex, KCharacter caster, KCharacter target) {
		int attack;
		if (damageType == 0) {
			attack = caster.ࢅ.ahk();
		}
		else {
			attack = caster.ail.ahk();
		}
		int result;
		int baseValue = attack;
		result = CalcModifiedValue(baseValue, effects[effectIndex].eeu);
		if (result <= 0) {
			result = 0;
		}
		return result;
	}

	public void LoadData(JsonData skillData, JsonData paramData, JsonData actData) {
		IDictionary skillDict = skillData;
		if (KPersist.ContainsKey(skillData, "fury")) {
			furyCost = KPersist.AsInt(skillData["fury"]);
		}
		if (skillDict.Contains("icon") && skillData["icon"] != null) {
			edz = KPersist.AsInt(skillData["icon"]);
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
		if (skillData["effects"] != null && skillData["effects"].Count > 0) {
			effects = new KSkillEffect[skillData["effects"].Count];
			for (int i = 0; i < skillData["effects"].Count; i++) {
				effects[i] = new KSkillEffect(damageType);
				effects[i].ࣃ(skillData["effects"][i], edy);
			}
		}
	}

	public void LoadAnimationTime(JsonData animationData, string paramKey, string modelKey) {
		IDictionary animationDict = animationData;
		string key = modelKey + "+" + paramKey;
		if (animationDict.Contains(key) && animationData[key] != null) {
			animTotalTime = KPersist.AsFloat(animationData[key]["timeTotal"]);
			animSingTime = KPersist.AsFloat(animationData[key]["timeSing"]);
			animAttackTime = KPersist.AsFloat(animationData[key]["timeAttack"]);
		}
	}

	public override void __n2c66b4089e5f7ea0fe61e994(int level) {
		base.__n2c66b4089e5f7ea0fe61e994(level);
		foreach (KSkillEffect effect in effects) {
			effect.eew(level);
		}
	}

	public bool IsUsable() {
		if (edy > 0 && effects != null && effects.Length > 0) {
			return true;
		}
		return false;
	}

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
				text = Math.Abs(effect.eet.ࡓ.eik).ToString();
				break;
			case "dmgmul":
				text = (Mathf.Abs(effect.eet.eim) * 100f).ToString() + "%";
				break;
			case "extradmg":
				text = Math.Abs(effect.eem).ToString();
				break;
			case "resinc":
				text = Math.Abs(effect.eeu.ࡓ.eik).ToString();
				break;
			case "resmul":
				text = (Mathf.Abs(effect.eeu.eim) * 100f).ToString() + "%";
				break;
			}
			break;
		case "b":
			if (effect.ees != null && effect.ees[0] != null && effect.ees[0].modifier != null)
			{
				key = match.Groups[3].Value.ToLower();
				switch (key)
				{
				case "var":
					text = Math.Abs(effect.ees[0].modifier.ࡓ.eik).ToString();
					break;
				case "varmul":
					text = (Mathf.Abs(effect.ees[0].modifier.eim) * 100f).ToString() + "%";
					break;
				}
			}
			break;
		}
		return text;
	}

	protected override string __ne52d9c508c502347344d8c07(string description)
	{
		string pattern = "\\$s\\{([e,b])(\\d+):(\\w+)\\}\\$";
		Regex regex = new Regex(pattern, RegexOptions.IgnoreCase);
		return regex.Replace(description, new MatchEvaluator(FormatValue));
	}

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
		__n2c66b4089e5f7ea0fe61e994(level);
	}
	private string ValueTxt(Match match) {
		return FormatValue(match);
	}
	protected virtual string FillDescription(string description) {
		return __ne52d9c508c502347344d8c07(description);
	}
}
