/// <summary>
/// One use of an active skill: the source, the skill, both formations, a per-effect result slot and
/// the attack total taken at construction. FindTargetCells fills results one effect at a time.
/// KExplotion reads those results, resolves positions through EffectTargetFormation and uses
/// sourceSkillFuryAdded to grant launch fury once. missileCurve 0 targets by character position
/// index, and other curves by grid cells.
/// </summary>
public class KSkillLaunch
{
	public KCharacterController source;

	public KActiveSkill skill;

	public KFormation selfForm;

	public KFormation enemyForm;

	public KSkillEffectResult[] results;

	public int sourceAtk;

	public bool sourceSkillFuryAdded;

	public KSkillLaunch(KCharacterController source)
	{
		this.source = source;
	}

	public KSkillLaunch(KCharacterController source, KActiveSkill skill, KFormation selfForm, KFormation enemyForm)
	{
		this.source = source;
		this.skill = skill;
		this.selfForm = selfForm;
		this.enemyForm = enemyForm;
		sourceSkillFuryAdded = false;
		// One slot per effect, each null until FindTargetCells runs for it.
		results = new KSkillEffectResult[skill.effects.Length];
		int atk;
		// damageType 0 takes the Att_AD total and any other type the Att_MD total, read once here.
		if (skill.damageType == 0)
		{
			atk = source.character.Att_AD.Total();
		}
		else
		{
			atk = source.character.Att_MD.Total();
		}
		sourceAtk = atk;
	}

	/// <summary>
	/// Chosen by the first effect alone.
	/// </summary>
	public KFormation MissileTargetFormation()
	{
		if (skill.effects[0].opponentTarget)
		{
			return enemyForm;
		}
		return selfForm;
	}

	public KFormation EffectTargetFormation(int effectIndex)
	{
		// Falls back to selfForm when the effect list or entry is null.
		if (skill.effects != null && skill.effects[effectIndex] != null)
		{
			if (skill.effects[effectIndex].opponentTarget)
			{
				return enemyForm;
			}
			return selfForm;
		}
		return selfForm;
	}

	/// <summary>
	/// Stores a new result in results[effectIndex] and returns its cells; null means no target.
	/// Under missileCurve 0 a stored result is returned as is. Other curves recompute on every
	/// call, replacing the stored result.
	/// </summary>
	public int[] FindTargetCells(int effectIndex)
	{
		KSkillEffect effect = skill.effects[effectIndex];
		bool byCharacter = true;
		if (skill.missileCurve == 0)
		{
			if (results[effectIndex] != null)
			{
				return results[effectIndex].targetCells;
			}
		}
		else
		{
			byCharacter = false;
		}
		KSkillEffectResult result = new KSkillEffectResult();
		results[effectIndex] = result;
		KFormation formation;
		if (effect.opponentTarget)
		{
			formation = enemyForm;
		}
		else
		{
			formation = selfForm;
		}
		// sameTarget copies the previous effect's cells and returns null if it had none;
		// results[effectIndex - 1] must already exist.
		if (effectIndex > 0 && effect.sameTarget)
		{
			if (results[effectIndex - 1].targetCells == null)
			{
				return null;
			}
			result.targetCells = (int[])results[effectIndex - 1].targetCells.Clone();
			if (!byCharacter)
			{
				result.UpdateGridCells(formation.SideIndex);
			}
			return result.targetCells;
		}
		// The first effect of a curve-0 skill with attackRange 0 needs the source in column 2
		// minus its formation's frontEmptyColCount()[0]. With a count of 1, only column 1 can
		// launch.
		if (skill.missileCurve == 0 && effectIndex == 0 && skill.attackRange == 0)
		{
			bool inFront = false;
			int[] selfFront = selfForm.frontEmptyColCount();
			if (source.character.formationColumn == 2 - selfFront[0])
			{
				inFront = true;
			}
			if (!inFront)
			{
				return null;
			}
		}
		// A friendly single-target effect with targetSel 0 targets the source itself.
		if (!effect.opponentTarget && effect.targetType == 1 && effect.targetSel == 0)
		{
			if (byCharacter)
			{
				result.SetTargetSingle(source);
			}
			else
			{
				result.SetGridTargetSingle(source.side, source.character.formationRow, source.character.formationColumn);
			}
			return result.targetCells;
		}
		System.Random random = new System.Random();
		int row = 2;
		int column = 2;
		if (effect.targetType == 1 || effect.targetType == 2)
		{
			int[] front = formation.frontEmptyColCount();
			// A count that puts this outside 0..2 returns null. targetPos 0 takes the formation's
			// random column, 3 the column of the previous effect's first cell, and 5 a uniform
			// 0..2; other values keep this column.
			int frontColumn = 2 - front[0];
			if (frontColumn > 2 || frontColumn < 0)
			{
				return null;
			}
			int randomColumn = formation.GetRandomColumn();
			column = frontColumn;
			switch (effect.targetPos)
			{
			case 0:
				column = randomColumn;
				break;
			case 2:
				column = frontColumn;
				break;
			case 3:
				if (effectIndex > 0 && results[effectIndex - 1].targetCells != null && results[effectIndex - 1].targetCells.Length > 0)
				{
					int[] position = KFormation.PosIndexToRowCol(results[effectIndex - 1].targetCells[0]);
					if (position != null)
					{
						column = position[1];
					}
				}
				break;
			case 5:
				column = random.Next(0, 3);
				break;
			}
		}
		int[] cells = null;
		if (effect.targetType == 1)
		{
			KCharacterController target = null;
			int[] values;
			KCharacterController[] candidates;
			// targetPos 5 collects up to nine living characters from the whole formation in
			// dictionary order; otherwise the candidates are the living characters in the three
			// rows of the chosen column.
			if (effect.targetPos == 5)
			{
				values = new int[9];
				candidates = new KCharacterController[9];
				int count = 0;
				foreach (System.Collections.Generic.KeyValuePair<int, KCharacterController> pair in formation.IdCharacterDict)
				{
					if (pair.Value.character.hp.Value > 0)
					{
						candidates[count] = pair.Value;
						count++;
					}
				}
			}
			else
			{
				values = new int[3];
				candidates = new KCharacterController[3];
				for (int r = 0; r < 3; r++)
				{
					int characterId = formation.Grids[r, column];
					if (characterId != 0 && formation.IdCharacterDict[characterId].character.hp.Value > 0)
					{
						candidates[r] = formation.IdCharacterDict[characterId];
					}
				}
			}
			// The lowest score wins. targetSel 1 gives random 1..9, 3 the attribute total and 4
			// its negation so the highest wins, and any other value the grid distance. A zero
			// becomes 1 so that 0 marks an empty slot. Grid mode gives each slot a random 1..99
			// whether occupied or not.
			for (int i = 0; i < candidates.Length; i++)
			{
				if (byCharacter)
				{
					if (candidates[i] != null)
					{
						switch (effect.targetSel)
						{
						case 1:
							values[i] = random.Next(1, 10);
							break;
						case 2:
							values[i] = KFormation.DistanceInGrid(source.character.posx, source.character.posy, candidates[i].character.posx, candidates[i].character.posy);
							break;
						case 3:
							values[i] = candidates[i].character.GetAttrWithIndex(effect.targetSelVar).Total();
							break;
						case 4:
							values[i] = 0 - candidates[i].character.GetAttrWithIndex(effect.targetSelVar).Total();
							break;
						default:
							values[i] = KFormation.DistanceInGrid(source.character.posx, source.character.posy, candidates[i].character.posx, candidates[i].character.posy);
							break;
						}
						if (values[i] == 0)
						{
							values[i] = 1;
						}
					}
					else
					{
						values[i] = 0;
					}
				}
				else
				{
					switch (effect.targetSel)
					{
					case 1:
						values[i] = random.Next(1, 100);
						break;
					default:
						values[i] = random.Next(1, 100);
						break;
					}
				}
			}
			// The scan runs from the last slot down with strict less-than, so ties keep the higher
			// index. For scores {3, 0, 3}, slot 2 is taken first, slot 1 is empty and slot 0 does
			// not beat 3, so slot 2 wins.
			int best = candidates.Length - 1;
			for (int i = candidates.Length - 1; i >= 0; i--)
			{
				if (byCharacter)
				{
					if (candidates[i] != null)
					{
						if (target == null || values[i] != 0 && values[i] < values[best])
						{
							target = candidates[i];
							best = i;
						}
					}
				}
				else if (values[i] < values[best])
				{
					best = i;
				}
			}
			if (!byCharacter)
			{
				if (effect.targetPos == 5)
				{
					// Only the row is taken here; the column stays the one chosen above.
					int[] position = KFormation.PosIndexToRowCol(best + 1);
					row = position[0];
				}
				else
				{
					row = best;
				}
			}
			if (byCharacter)
			{
				result.SetTargetSingle(target);
			}
			else
			{
				result.SetGridTargetSingle(formation.SideIndex, row, column);
			}
			return result.targetCells;
		}
		// Area types: 2 takes the chosen column, 3 the whole formation and 4 the source's row.
		if (effect.targetType == 2)
		{
			cells = formation.GetTargetCellsCol(column);
		}
		else if (effect.targetType == 3)
		{
			cells = formation.GetTargetCellsAll();
		}
		else if (effect.targetType == 4)
		{
			cells = formation.GetTargetCellsRow(source.character.formationRow);
		}
		// excludePre drops cells the previous effect targeted: {1, 2, 3} with previous {2} becomes
		// {1, 3}. If all are dropped, the result is an empty array, not null.
		if (cells != null && effectIndex > 0 && effect.excludePre && results[effectIndex - 1].targetCells != null)
		{
			int[] previous = results[effectIndex - 1].targetCells;
			int excludedCount = 0;
			bool[] excluded = new bool[cells.Length];
			for (int i = 0; i < cells.Length; i++)
			{
				excluded[i] = false;
				for (int j = 0; j < previous.Length; j++)
				{
					if (cells[i] == previous[j])
					{
						excluded[i] = true;
						excludedCount++;
						break;
					}
				}
			}
			if (excludedCount > 0)
			{
				int[] remaining = new int[cells.Length - excludedCount];
				int next = 0;
				for (int i = 0; i < cells.Length; i++)
				{
					if (!excluded[i])
					{
						remaining[next] = cells[i];
						next++;
					}
				}
				cells = remaining;
			}
		}
		result.targetCells = cells;
		// Grid cells are derived only for curves other than 0 and only when cells exist.
		if (cells != null && !byCharacter)
		{
			result.UpdateGridCells(formation.SideIndex);
		}
		return cells;
	}
}
