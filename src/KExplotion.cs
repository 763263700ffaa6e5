/// <summary>
/// Applies one skill launch's effects to their targets over time, then removes itself. Start
/// schedules ExecuteEffect once per skill effect at the running sum of the effect intervals, and
/// schedules destroyNow lifeTime seconds after the last one. ExecuteEffect reads target cells from
/// skillLaunch.results for the current effectIndex, resolves them to characters through the
/// effect's target formation and passes each to hitATarget. hitATarget calls ApplyEffect, which
/// rolls hit, critical and parry, changes hp, fury and buffs, and writes the effect log. Spawned
/// hit effects are collected in hitEffects so destroyHitEffect can remove them together.
/// </summary>
public class KExplotion : UnityEngine.MonoBehaviour
{
	public KSkillLaunch skillLaunch;

	/// <summary>
	/// Position in skill.effects and skillLaunch.results for the effect being run. ApplyEffect
	/// reads it too, so ApplyEffect must run inside ExecuteEffect before the increment at its end.
	/// </summary>
	private int effectIndex;

	public KCharacterController targetCharacter;

	public string battleLog;

	/// <summary>
	/// KMissile fills this for missileCurve 2 launches; ExecuteEffect destroys it once its target
	/// is reached.
	/// </summary>
	public UnityEngine.GameObject missileObject = null;

	public bool isUltimate = false;

	/// <summary>
	/// Seconds the object lives after the last scheduled effect.
	/// </summary>
	public float lifeTime = 4f;

	/// <summary>
	/// Every object created by initHitEffect, kept so they can all be destroyed at once.
	/// </summary>
	private System.Collections.Generic.List< UnityEngine.GameObject > hitEffects = new System.Collections.Generic.List<UnityEngine.GameObject>();

	/// <summary>
	/// Delays add up: intervals 0.2, 0.3 and 0.5 fire effects at 0.2, 0.5 and 1.0 s, and
	/// destruction comes at 1.0 + 4 = 5.0 s with the default lifeTime. If the battle is over or the
	/// first result has no cells, only destruction is scheduled, after lifeTime alone.
	/// </summary>
	private void Start()
	{
		float delay = 0f;
		if (!KBattleController.getInstance().isBattleFinished)
		{
			effectIndex = 0;
			// results[0] is read without a null check, so the first effect's targets must be
			// computed before this component starts.
			if (skillLaunch.results[0].targetCells != null)
			{
				if (UnityEngine.Debug.isDebugBuild)
				{
					battleLog = skillLaunch.source.character.id.ToString() + " launched " + skillLaunch.skill.Name + ". ";
				}
				KSkillEffect[] effects = skillLaunch.skill.effects;
				for (int i = 0; i < effects.Length; i++)
				{
					delay += effects[i].interval;
					Invoke("ExecuteEffect", delay);
				}
				if (UnityEngine.Debug.isDebugBuild)
				{
					Invoke("WriteLog", delay);
				}
			}
		}
		Invoke("destroyNow", lifeTime + delay);
	}

	/// <summary>
	/// Destroy takes effect at the end of the frame, so destroyHitEffect still runs and removes the
	/// hit effects at once.
	/// </summary>
	private void destroyNow()
	{
		Destroy(gameObject);
		destroyHitEffect();
	}

	/// <summary>
	/// Handles the effect at effectIndex and then moves on, except for missileCurve 2, where the
	/// index stays and the call reschedules itself every 0.02 s until a living target stands close
	/// enough to its grid point. Effect 0 skips the lookup because its results exist before Start.
	/// </summary>
	public void ExecuteEffect()
	{
		if (effectIndex > 0)
		{
			if (skillLaunch.skill == null)
			{
				return;
			}
			if (skillLaunch.skill.missileCurve == 0)
			{
				// With no targets the effect is skipped, but the index still advances so the
				// remaining scheduled calls line up with the remaining effects.
				if (skillLaunch.FindTargetCells(effectIndex) == null)
				{
					effectIndex++;
					return;
				}
			}
			else if (skillLaunch.results[effectIndex] == null)
			{
				// A missing result under missileCurve 2 keeps the index, because that curve never
				// advances it.
				if (skillLaunch.skill.missileCurve != 2)
				{
					effectIndex++;
				}
				return;
			}
		}
		KActiveSkill skill = skillLaunch.skill;
		UnityEngine.GameObject hitEffect = null;
		int effectId = skill.hitEffectId;
		// Without a loaded prefab, or with skill effects turned off, hitEffect stays null: damage
		// still applies but nothing is drawn.
		if (KBattleView.hitEffect.ContainsKey(effectId) && KLocalConfig.Instance().skillEffectOn)
		{
			hitEffect = KBattleView.hitEffect[effectId] as UnityEngine.GameObject;
		}
		KCharacterController target = null;
		// Counts targets that were alive before being hit; zero triggers the raid fallback below.
		int aliveHits = 0;
		bool retry = false;
		if (isUltimate && skill.effects[effectIndex].opponentTarget)
		{
			KBattleController.getInstance().battleView.shakeCamera();
		}
		KSkillEffectResult result = skillLaunch.results[effectIndex];
		// missileCurve 0 reads position indexes from targetCells directly. Curves 1 and 2 read
		// targetGridCells and map them through FormationToGrid back to a formation position.
		if (skill.missileCurve == 0)
		{
			for (int i = 0; i < result.targetCells.Length; i++)
			{
				target = skillLaunch.EffectTargetFormation(effectIndex).GetCharacterWithPosIndex(result.targetCells[i]);
				if (target != null && target.character.hp.Value > 0)
				{
					aliveHits++;
				}
				hitATarget(target, hitEffect);
			}
		}
		else if (skill.missileCurve == 1)
		{
			for (int i = 0; i < result.targetGridCells.Length; i++)
			{
				if (result.targetGridCells[i] != null)
				{
					KCell cell = KBattleController.getInstance().FormationToGrid(skillLaunch.EffectTargetFormation(effectIndex).SideIndex, result.targetGridCells[i].r, result.targetGridCells[i].c);
					// Cells outside the 3x3 grid have no target.
					target = null;
					if (cell.r >= 0 && cell.r <= 2 && cell.c >= 0 && cell.c <= 2)
					{
						target = skillLaunch.EffectTargetFormation(effectIndex).GetCharacterWithPosIndex(KFormation.GridToPosIndex(cell.r, cell.c));
					}
					if (target != null && target.character.hp.Value > 0)
					{
						aliveHits++;
					}
					hitATarget(target, hitEffect);
				}
			}
		}
		else if (skill.missileCurve == 2)
		{
			for (int i = 0; i < result.targetGridCells.Length; i++)
			{
				if (result.targetGridCells[i] != null)
				{
					KCell cell = KBattleController.getInstance().FormationToGrid(skillLaunch.EffectTargetFormation(effectIndex).SideIndex, result.targetGridCells[i].r, result.targetGridCells[i].c);
					target = null;
					if (cell.r >= 0 && cell.r <= 2 && cell.c >= 0 && cell.c <= 2)
					{
						target = skillLaunch.EffectTargetFormation(effectIndex).GetCharacterWithPosIndex(KFormation.GridToPosIndex(cell.r, cell.c));
					}
					if (target != null && target.character.hp.Value > 0)
					{
						// The hit lands only once the target is within 1.25 units of the stage
						// grid point of the stored cell. A farther target, or none, sets retry so
						// the check repeats.
						float distance = UnityEngine.Vector3.Distance(target.transform.position, KBattleController.getInstance().stage.grids[result.targetGridCells[i].r, result.targetGridCells[i].c]);
						if (distance <= 1.25f)
						{
							aliveHits++;
							hitATarget(target, hitEffect);
							Invoke("destroyHitEffect", 4f);
							Destroy(gameObject);
							Destroy(missileObject.gameObject);
						}
						else
						{
							retry = true;
						}
					}
					else
					{
						retry = true;
					}
				}
			}
			if (retry)
			{
				Invoke("ExecuteEffect", 0.02f);
			}
		}
		// In raid battles, if no living character was targeted on side index 1, the effect is also
		// sent to position index 8 of that formation.
		if (aliveHits == 0 && KPageFormation.battleType == KPageFormation.BattleType.raid && skillLaunch.EffectTargetFormation(effectIndex).SideIndex == 1)
		{
			hitATarget(skillLaunch.EffectTargetFormation(effectIndex).GetCharacterWithPosIndex(8), hitEffect);
		}
		if (skill.missileCurve != 2)
		{
			effectIndex++;
		}
	}

	/// <summary>
	/// Returns whether the effect hit; a target with hp at or below zero is left alone and yields
	/// false. Hit is rolled only for judged skills aimed at opponents, and every other effect hits.
	/// Damage effects roll critical and parry, apply damage and record it for the maximum-damage
	/// stats; restore effects heal instead.
	/// </summary>
	public bool ApplyEffect(KCharacterController target, UnityEngine.GameObject hitEffect)
	{
		int damage = 0;
		int heal = 0;
		bool hit = false;
		bool killed = false;
		bool hurtShown = false;
		string buffLog = string.Empty;
		int[] buffTypes = null;
		int[] buffIds = null;
		int buffCount = 0;
		KDamageResult damageResult = new KDamageResult();
		damageResult.realDmg = 0;
		damageResult.isKill = false;
		if (target.character.hp.Value > 0)
		{
			KCharacterController source = skillLaunch.source;
			KActiveSkill skill = skillLaunch.skill;
			KSkillEffect effect = skill.effects[effectIndex];
			KSkillEffectResult result = skillLaunch.results[effectIndex];
			if (skill.judgeHit && effect.opponentTarget)
			{
				result.hit = skill.IsHit(effectIndex, source.character, target.character);
			}
			else
			{
				result.hit = true;
			}
			hit = result.hit;
			if (hit)
			{
				if (effect.HasDamageModifier())
				{
					result.critical = skill.IsCritical(effectIndex, source.character, target.character);
					result.parried = skill.IsParried(source.character, target.character);
					damage = skill.CalcDamage(effectIndex, source.character, target.character, result.critical, result.parried, skillLaunch.EffectTargetFormation(effectIndex));
					RecordMaxDamage(damage, source, target);
					// killed comes from DamageHp's result and decides kill fury and whether buffs
					// are tried.
					damageResult = target.DamageHp(skill.damageType, damage, result.critical, result.parried);
					killed = damageResult.isKill;
					target.ActHit();
					// A stun breaks the target's skill and sets hurtShown, so a later hostile buff
					// does not break it a second time.
					if (target.character.IsStunnedBy(damage))
					{
						hurtShown = true;
						target.breakSkill();
					}
					else
					{
						target.hitBySkill();
					}
					target.character.AddFuryWithDmg(damage);
				}
				else if (effect.HasResistModifier())
				{
					heal = skill.CalcRestore(effectIndex, source.character, target.character);
					target.RestoreHp(heal);
				}
				// sourceSkillFuryAdded is kept on the launch, so launch fury is granted once per
				// launch across all targets and effects, and only when effectType is 0.
				if (skill.effectType == 0 && source.character.hp.Value > 0 && !skillLaunch.sourceSkillFuryAdded)
				{
					source.character.AddFuryWithSkillLaunch();
					skillLaunch.sourceSkillFuryAdded = true;
				}
				if (killed && source.character.hp.Value > 0 && source.side != target.side)
				{
					source.character.AddFuryWithKill();
				}
				// Each buff takes the next slot in order. A landed buff writes its type id, and a
				// failed roll writes 0 to buffTypes. buffIds is left at its default 0. For three
				// buffs where only the second lands, buffTypes is {0, id, 0}.
				if (!killed && effect.buffs != null)
				{
					buffTypes = new int[effect.buffs.Length];
					buffIds = new int[effect.buffs.Length];
					foreach (KBuff buff in effect.buffs)
					{
						if (KProbability.judge(buff.chance) && target.canAddBuff(buff))
						{
							target.addBuff(buff.CopyFor(skillLaunch));
							if (buff.buffType.name != null)
							{
								target.characterView.ShowLabel(KCharacterView.HitLabelType.SkillName, KConfig.Txt(buff.buffType.name), false);
							}
							if (!buff.buffType.targetFriend && !hurtShown)
							{
								target.breakSkill();
								hurtShown = true;
							}
							buffTypes[buffCount] = buff.buffType.id;
							buffIds[buffCount] = buff.buffType.id;
							buffCount++;
							if (UnityEngine.Debug.isDebugBuild)
							{
								buffLog += target.character.id.ToString() + " got buff " + buff.buffType.name + ", ";
							}
						}
						else
						{
							buffTypes[buffCount] = 0;
							buffCount++;
						}
					}
				}
				initHitEffect(target, hitEffect, result.critical, skill.hitSkillId);
			}
			else if (effect.HasDamageModifier())
			{
				damageResult = target.DamageHp(skill.damageType, 0, false, false);
			}
			// The log's effect type is 0 for damage, 1 for restore and 2 otherwise. The last two
			// log the heal value, which stays 0 for the third kind.
			if (effect.HasDamageModifier())
			{
				WriteEffectLog(result, target.character.id, hit, result.critical, damageResult.realDmg, buffTypes, target.character.hp.Value, target.character.fury.Value, source.character.id, source.character.fury.Value, 0, buffIds);
			}
			else if (effect.HasResistModifier())
			{
				WriteEffectLog(result, target.character.id, hit, result.critical, heal, buffTypes, target.character.hp.Value, target.character.fury.Value, source.character.id, source.character.fury.Value, 1, buffIds);
			}
			else
			{
				WriteEffectLog(result, target.character.id, hit, result.critical, heal, buffTypes, target.character.hp.Value, target.character.fury.Value, source.character.id, source.character.fury.Value, 2, buffIds);
			}
			if (UnityEngine.Debug.isDebugBuild)
			{
				string hitText;
				string damageText = string.Empty;
				if (hit)
				{
					hitText = "HIT ";
					damageText = "damage " + damage.ToString();
				}
				else
				{
					hitText = "MISS ";
				}
				battleLog += "[E" + effectIndex.ToString() + "]" + hitText + target.character.id.ToString() + ", " + damageText + ", " + buffLog + ". ";
			}
		}
		return hit;
	}

	public void WriteLog()
	{
	}

	/// <summary>
	/// When KConfig.useWriteLog is set, this writes one record holding exactly one result, timed
	/// with realtimeSinceStartup. Its cell is the first entry of result.targetCells, and its buff
	/// count is buffs.Length, or 0 when no buffs were tried.
	/// </summary>
	public void WriteEffectLog(KSkillEffectResult result, int targetId, bool hit, bool critical, int value, int[] buffs, int targetHp, int targetFury, int sourceId, int sourceFury, int effectType, int[] buffIds)
	{
		if (KConfig.useWriteLog)
		{
			KLogEffectData log = new KLogEffectData(UnityEngine.Time.realtimeSinceStartup, 1);
			for (int i = 0; i < 1; i++)
			{
				if (buffs != null)
				{
					log.results[i] = new KLogSingleResultData(result.targetCells[i], targetId, hit, critical, value, buffs.Length, targetHp, targetFury, sourceId, sourceFury, effectType, skillLaunch.skill.id, isUltimate);
					log.results[i].buffs = buffs;
					log.results[i].buffId = buffIds;
				}
				else
				{
					log.results[i] = new KLogSingleResultData(result.targetCells[i], targetId, hit, critical, value, 0, targetHp, targetFury, sourceId, sourceFury, effectType, skillLaunch.skill.id, isUltimate);
				}
			}
			KBattleController.getInstance().battleLog.WriteLog(log);
		}
	}

	/// <summary>
	/// Places the effect at the collider's bounds center, or 0.8 units above the target without a
	/// collider. It is turned 90° about y and shifted 0.35 units along x (+ for side 0, −
	/// otherwise), then parented to the target so it follows it.
	/// </summary>
	public void initHitEffect(KCharacterController target, UnityEngine.GameObject hitEffect, bool critical, int soundId)
	{
		if (hitEffect != null && target != null)
		{
			UnityEngine.GameObject effectObject;
			int direction = 0;
			if (target.side == 0)
			{
				direction = 1;
			}
			else
			{
				direction = -1;
			}
			effectObject = (UnityEngine.GameObject)Instantiate(hitEffect, target.transform.position + new UnityEngine.Vector3(0f, 0.8f, 0f), UnityEngine.Quaternion.identity);
			if (target.gameObject.collider != null)
			{
				effectObject.transform.position = target.gameObject.collider.bounds.center;
			}
			effectObject.transform.eulerAngles = new UnityEngine.Vector3(0f, 90f, 0f);
			effectObject.transform.position += new UnityEngine.Vector3(0.35f * direction, 0f, 0f);
			effectObject.transform.parent = target.transform;
			playHitSound(effectObject, critical, soundId);
			hitEffects.Add(effectObject);
		}
	}

	/// <summary>
	/// DestroyImmediate removes every collected effect in this same frame.
	/// </summary>
	public void destroyHitEffect()
	{
		foreach (UnityEngine.GameObject effectObject in hitEffects)
		{
			DestroyImmediate(effectObject.gameObject);
		}
	}

	/// <summary>
	/// Null targets are ignored. A target with battleMode 1 gets no effect once its stage is
	/// cleared.
	/// </summary>
	private void hitATarget(KCharacterController target, UnityEngine.GameObject hitEffect)
	{
		if (target != null)
		{
			if (target.battleMode != 1 || !target.battleController.stage.isCleared())
			{
				ApplyEffect(target, hitEffect);
			}
		}
	}

	/// <summary>
	/// With sound effects on, the effect object gets its own AudioSource playing the skill's sound,
	/// or the general hit sound when none is registered. A critical hit also plays the critical
	/// sound from a separate new GameObject.
	/// </summary>
	private void playHitSound(UnityEngine.GameObject effectObject, bool critical, int soundId)
	{
		if (KLocalConfig.Instance().seOn)
		{
			UnityEngine.AudioSource source = effectObject.AddComponent<UnityEngine.AudioSource>();
			if (KBattleView.soundEffect.ContainsKey(soundId))
			{
				source.audio.clip = KBattleView.soundEffect[soundId];
				source.Play();
			}
			else
			{
				source.audio.clip = KBattleController.getInstance().battleView.generalHitSound;
				source.Play();
			}
			if (critical)
			{
				UnityEngine.AudioSource criticalSource = new UnityEngine.GameObject().AddComponent<UnityEngine.AudioSource>();
				criticalSource.audio.clip = KBattleController.getInstance().battleView.criticalSkillSound;
				criticalSource.Play();
			}
		}
	}

	/// <summary>
	/// Keeps three battle-wide maximums with the character id behind each: maxDamage1 for ultimate
	/// damage dealt by side 0, maxDamage2 for other damage dealt by side 0, and maxDamage3 for
	/// damage taken by side 0. Only a strictly larger value replaces one, so a tie keeps the
	/// earlier holder; 500 against a stored 400 replaces it.
	/// </summary>
	public void RecordMaxDamage(int damage, KCharacterController source, KCharacterController target)
	{
		KBattleController battle = KBattleController.getInstance();
		if (source.side == 0)
		{
			if (isUltimate)
			{
				if (damage > battle.maxDamage1)
				{
					battle.maxDamage1 = damage;
					battle.maxDamageHero1 = source.character.id;
				}
			}
			else if (damage > battle.maxDamage2)
			{
				battle.maxDamage2 = damage;
				battle.maxDamageHero2 = source.character.id;
			}
		}
		if (target.side == 0 && damage > battle.maxDamage3)
		{
			battle.maxDamage3 = damage;
			battle.maxDamageHero3 = target.character.id;
		}
	}
}
