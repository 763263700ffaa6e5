/*
 * Defines buff types and the timed buff instances that battle code puts on characters. KBuffType
 * holds per-id settings stored in KConfig.buffTypes. A KBuff template is loaded from a skill
 * effect's JSON, sized to a level by ApplyLevel, then copied per skill launch with CopyFor so that
 * launch points at the source. The copy is started on a controller, ticks through CheckTick and
 * ApplyPeriodic, times out through CountDown or IsExpired, and is undone by End. Copies are
 * shallow, so they share the template's modifier object.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using LitJson;
using System.Text.RegularExpressions;
using UnityEngine;

public class KBuffType
{
	public int id;
	public string name;
	public string extraText;
	public bool canAccumulate = false;
	public float accumulateMethod;
	public bool canAction = true;
	public int cancelOn;
	public bool targetFriend = false;
	public bool asTarget = true;
	public bool overwrite;
	public int param1;
	public int param2;
	public int attribute = -1;
	public float paramValue;
	public int valueAdd;
	public float valueMul;
	public int effectId;

	/// <summary>
	/// id, attribute, var and bufEId are taken only when stored as integers, and varMul only when
	/// stored as a double. Otherwise the field initializers remain, such as attribute -1.
	/// </summary>
	public KBuffType(JsonData data)
	{
		if (KPersist.ContainsKey(data, "id") && data["id"].IsInt)
		{
			id = KPersist.AsInt(data["id"]);
		}
		if (KPersist.ContainsKey(data, "name"))
		{
			name = data["name"].ToString();
		}
		canAccumulate = KPersist.AsBool(data["canAccumulate"]);
		accumulateMethod = KPersist.AsFloat(data["accMethod"]);
		canAction = KPersist.AsBool(data["canAction"]);
		asTarget = KPersist.AsBool(data["asTarget"]);
		canAccumulate = KPersist.AsBool(data["canAccumulate"]);
		cancelOn = KPersist.AsInt(data["cancelOn"]);
		targetFriend = KPersist.AsBool(data["targetFriend"]);
		overwrite = KPersist.AsBool(data["overwrite"]);
		if (KPersist.ContainsKey(data, "attribute") && data["attribute"].IsInt)
		{
			attribute = KPersist.AsInt(data["attribute"]);
		}
		if (KPersist.ContainsKey(data, "var") && data["var"].IsInt)
		{
			valueAdd = KPersist.AsInt(data["var"]);
		}
		if (KPersist.ContainsKey(data, "varMul") && data["varMul"].IsDouble)
		{
			valueMul = KPersist.AsFloat(data["varMul"]);
		}
		if (KPersist.ContainsKey(data, "bufEId") && data["bufEId"].IsInt)
		{
			effectId = KPersist.AsInt(data["bufEId"]);
		}
	}

	public static KBuffType Lookup(int buffTypeId)
	{
		if (KConfig.buffTypes.ContainsKey(buffTypeId))
		{
			return KConfig.buffTypes[buffTypeId];
		}
		return null;
	}

	/// <summary>
	/// IsDamageOverTime, IsHealOverTime and IsShield compare the type's attribute with 22, 21 and
	/// 23, and ApplyStart, ApplyPeriodic and End choose their branches from them.
	/// </summary>
	public bool IsDamageOverTime()
	{
		if (attribute == 22)
		{
			return true;
		}
		return false;
	}

	public bool IsHealOverTime()
	{
		if (attribute == 21)
		{
			return true;
		}
		return false;
	}

	public bool IsShield()
	{
		if (attribute == 23)
		{
			return true;
		}
		return false;
	}

	/// <summary>
	/// ApplyLevel falls back to these values when the buff carries none of its own.
	/// </summary>
	public bool HasModifier()
	{
		if (valueAdd != 0 || valueMul != 0f)
		{
			return true;
		}
		return false;
	}

	public static KBuffType GetById(int buffTypeId) {
		return Lookup(buffTypeId);
	}
}

public class KBuff : ICloneable
{
	public KBuffType buffType;
	public float chance;
	public float duration;
	public float startTime;
	public float endTime;
	public float remainingTime;
	public float tickTimer;
	public int attribute = -1;
	public int valueAdd;
	public float valueAddGrowth;
	public float valueMul;
	public float valueMulGrowth;
	public float[] eachMemberMul;
	public int damageType;
	public int param;
	public float frequency;
	public KAttributeModifier modifier = null;
	public KSkillLaunch launch;
	public int stackCount;
	public float value;
	public float baseValue;
	public static class Category { public const int Guild = 0; }

	public KBuff(int damageType)
	{
		this.damageType = damageType;
		attribute = -1;
	}

	/// <summary>
	/// Start adds this to remainingTime, so CountDown finishes slightly after the duration.
	/// </summary>
	private static readonly float TickMargin = 0.1f; //less than the update time period
	/// <summary>
	/// Both timers start here: endTime in game time for IsExpired and remainingTime for CountDown.
	/// tickTimer starts at a full period, so the first periodic tick comes one frequency after
	/// Start.
	/// </summary>
	public void Start(KCharacterController controller)
	{
		startTime = Time.time;
		endTime = startTime + duration;
		remainingTime = duration + TickMargin; //ahead a little
		tickTimer = frequency;
		ApplyStart(controller);
		controller.characterView.addBuffEffect(buffType.effectId);
	}

	public bool IsExpired()
	{
		if (duration > 0 && UnityEngine.Time.time > endTime)
		{
			return true;
		}
		return false;
	}

	/// <summary>
	/// A duration of zero or less never counts down, and IsExpired treats it the same way, so the
	/// buff lasts until removed.
	/// </summary>
	public bool CountDown(float deltaTime)
	{
		if (duration > 0)
		{
			remainingTime -= deltaTime;
			if (remainingTime <= 0)
			{
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Time past zero is dropped when the timer resets. Example: frequency 1 with steps of 0.4
	/// ticks on the third step at -0.2, then restarts at 1. A frequency of zero or less never
	/// ticks.
	/// </summary>
	public bool CheckTick(float deltaTime)
	{
		if (frequency > 0)
		{
			tickTimer -= deltaTime;
			if (tickTimer <= 0)
			{
				tickTimer = frequency;
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// A shield replaces any earlier one with hp * rate / 1000 + flat, clamped at 0. Attribute 24
	/// adds to fury in the same way, also clamped at 0. Any other attribute gets the modifier
	/// added, and End subtracts it again.
	/// </summary>
	private void ApplyStart(KCharacterController controller)
	{
		if (modifier != null)
		{
			if (buffType.IsShield())
			{
				controller.character.shield.Value = (int)((controller.character.hp.Value * (float)modifier.rate.Value / 1000)) + modifier.flat.Value;
				if (controller.character.shield.Value < 0)
				{
					controller.character.shield.Value = 0;
				}
				return;
			}
			else if (attribute == 24)
			{
				controller.character.fury.Value += (int)((controller.character.fury.Value * (float)modifier.rate.Value / 1000)) + modifier.flat.Value;
				if (controller.character.fury.Value < 0)
				{
					controller.character.fury.Value = 0;
				}
			}
			else
			{
				KAttribute attr = controller.character.GetAttrWithIndex(attribute);
				if (attr != null && modifier != null)
				{
					attr.modifier.Plus(modifier);
				}
			}
		}
	}

	/// <summary>
	/// launch must be set through CopyFor, because both branches use launch.sourceAtk. Damage goes
	/// through CalcReducedValue against the target's defense for this damageType. A kill by a
	/// living source on the other side gives that source fury. Each tick writes a log entry: type 0
	/// for damage, 1 for healing.
	/// </summary>
	public void ApplyPeriodic(KCharacterController target)
	{
		if (modifier != null)
		{
			if (buffType.IsDamageOverTime())
			{
				int damage;
				int defense;
				if (damageType == 0)
				{
					defense = target.character.Att_ADefence.Total();
				}
				else
				{
					defense = target.character.Att_MDefence.Total();
				}
				damage = KActiveSkill.CalcReducedValue(launch.sourceAtk, defense, modifier);
				if (target.DamageHp(damageType, damage, false, false).isKill && launch.source.character.hp.Value > 0 && launch.source.side != target.side)
				{
					launch.source.character.AddFuryWithKill();
				}
				WriteBuffLog(Time.realtimeSinceStartup, buffType.effectId, false, 0, launch.source.character.id, target.character.id, damage, target.character.hp.Value, launch.source.character.fury.Value);
			}
			else if (buffType.IsHealOverTime())
			{
				target.RestoreHp(KActiveSkill.CalcModifiedValue(launch.sourceAtk, modifier));
				WriteBuffLog(Time.realtimeSinceStartup, buffType.effectId, false, 1, launch.source.character.id, target.character.id, KActiveSkill.CalcModifiedValue(launch.sourceAtk, modifier), target.character.hp.Value, launch.source.character.fury.Value);
			}
		}
	}

	public void End(KCharacterController controller)
	{
		if (buffType.IsShield())
		{
			controller.character.shield.Value = 0;
		}
		else
		{
			KAttribute attr = controller.character.GetAttrWithIndex(attribute);
			if (attr != null && modifier != null)
			{
				attr.modifier.Minus(modifier);
			}
		}
		// The visual effect is removed and the end is logged only when no other buff of the same
		// type remains, so overlapping buffs keep it visible.
		if (!controller.character.hasBuffOfTypeExceptOne(buffType.id, this))
		{
			WriteBuffLog(Time.realtimeSinceStartup, buffType.effectId, true, 2, launch.source.character.id, controller.character.id, 0, controller.character.hp.Value, launch.source.character.fury.Value);
			controller.characterView.removeBuffEffect(buffType.effectId);
		}
	}

	/// <summary>
	/// Rows without an id are skipped. If the type lookup returns null, ApplyLevel leaves modifier
	/// unset.
	/// </summary>
	public void LoadData(JsonData data, int level) {
		if (data["id"] == null) {
			return;
		}
		buffType = KBuffType.Lookup(KPersist.AsInt(data["id"]));
		IDictionary dict = data;
		if (dict.Contains("chance")&& data["chance"] != null) {
			chance = KPersist.AsFloat(data["chance"]);
		}
		if (dict.Contains("duration")&& data["duration"] != null) {
			duration = KPersist.AsFloat(data["duration"]);
		}
		if (dict.Contains("frequency")&& data["frequency"] != null) {
			frequency = KPersist.AsFloat(data["frequency"]);
		}
		if (dict.Contains("attribute")&& data["attribute"] != null) {
			attribute = KPersist.AsInt(data["attribute"]);
		}
		if (dict.Contains("var")&& data["var"] != null) {
			valueAdd = KPersist.AsInt(data["var"]);
		}
		if (dict.Contains("varGro")&& data["varGro"] != null) {
			valueAddGrowth = KPersist.AsFloat(data["varGro"]);
		}
		if (dict.Contains("varMul")&& data["varMul"] != null) {
			valueMul = KPersist.AsFloat(data["varMul"]);
		}
		if (dict.Contains("varMulGro")&& data["varMulGro"] != null) {
			valueMulGrowth = KPersist.AsFloat(data["varMulGro"]);
		}
		if (dict.Contains("eachMemberMul") && data["eachMemberMul"] != null) {
			ParseEachMemberMul(data["eachMemberMul"].ToString());
		}
		ApplyLevel(level);
	}

	public bool HasOwnModifier() {
		if (valueAdd != 0 || valueAddGrowth != 0f || valueMul != 0f || valueMulGrowth != 0f) {
			return true;
		}
		return false;
	}

	/// <summary>
	/// The buff's own values take priority over the type's. Example: var 100 with growth 20 and
	/// varMul 0.1 with growth 0.05 at level 3 give flat 100 + 2 * 20 = 140 and rate 0.1 + 2 * 0.05
	/// = 0.2. Without a positive level, a type and a non-negative attribute, modifier keeps its
	/// previous value.
	/// </summary>
	public void ApplyLevel(int level)
	{
		if (level > 0 && buffType != null && attribute >= 0)
		{
			if (HasOwnModifier())
			{
				modifier = new KAttributeModifier((int)((float)valueAdd + (float)(level - 1) * valueAddGrowth), valueMul + (float)(level - 1) * valueMulGrowth);
			}
			else if (buffType.HasModifier())
			{
				modifier = new KAttributeModifier(buffType.valueAdd, buffType.valueMul);
			}
		}
	}

	public object ShallowCopy()
	{
		return this.MemberwiseClone();
	}

	/// <summary>
	/// Only launch is replaced; the copy shares every other reference, including modifier and
	/// eachMemberMul, with the template.
	/// </summary>
	public KBuff CopyFor(KSkillLaunch skillLaunch)
	{
		KBuff copy = (KBuff)this.ShallowCopy();
		copy.launch = skillLaunch;
		return copy;
	}

	public void WriteBuffLog(float time, int effectId, bool isEnd, int logType, int sourceId, int targetId, int value, int targetHp, int sourceSpeed)
	{
		KBuffData entry = new KBuffData(time, effectId, isEnd, logType, sourceId, targetId, value, targetHp, sourceSpeed);
		KBattleController.getInstance().battleLog.WriteLog(entry);
	}

	/// <summary>
	/// Needs at least three comma-separated numbers, the first an integer: "1,0.5,2" gives [1, 0.5,
	/// 2].
	/// </summary>
	public void ParseEachMemberMul(string text)
	{
		if (text == string.Empty)
		{
			return;
		}
		string[] parts = Regex.Split(text, ",", RegexOptions.IgnoreCase);
		eachMemberMul = new float[3];
		eachMemberMul[0] = (float)int.Parse(parts[0]);
		eachMemberMul[1] = float.Parse(parts[1]);
		eachMemberMul[2] = float.Parse(parts[2]);
	}

	/// <summary>
	/// The methods from here on only forward to the methods above.
	/// </summary>
	public void begin(KCharacterController controller) {
		Start(controller);
	}
	private void StartEffect(KCharacterController controller) {
		ApplyStart(controller);
	}
	public void periodicalEffect(KCharacterController target) {
		ApplyPeriodic(target);
	}
	public void Remove(KCharacterController controller) {
		End(controller);
	}
	public void InitWithJson(JsonData data, int level) {
		LoadData(data, level);
	}
	public void UpdateWithLv(int level) {
		ApplyLevel(level);
	}
	public object Clone() {
		return ShallowCopy();
	}
	public KBuff Create(KSkillLaunch skillLaunch) {
		return CopyFor(skillLaunch);
	}
	public void parseMemberMul(string text) {
		ParseEachMemberMul(text);
	}
}
