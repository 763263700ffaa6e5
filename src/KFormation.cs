/*
 * Keeps one side's 3x3 battle formation as character ids in Grids, with IdCharacterDict mapping
 * each id to its controller. It answers the targeting questions a battle asks: which rank is the
 * frontmost one holding a living character, which characters or cell numbers a column, row or
 * whole-grid attack covers, and how far apart two cells are. GridToPosIndex turns a cell into a
 * position number from 1 to 9, and PosIndexToRowCol turns it back. SideIndex then offsets a cell
 * onto the shared stage grid. Add and pushFormation edit only Grids, while Remove edits both Grids
 * and the dictionary.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class KFormation
{
	// 阵型类型, 即阵型的id (KPageFormation.fId)
	public enum FormationType { kAttack = 100, kPVPAttack, kDiscovery, kGuildDiscovery, kPVPDefence = 200, kPVEEliteQuestShow, kSeniorQuestShow }

	/// <summary>
	/// ColCount sizes both dimensions of Grids and bounds most loops, but many loops and
	/// GridToPosIndex also use the literal 3, so the two must agree.
	/// </summary>
	public const int ColCount = 3;
	public const int RowCount = 3;

	public int PushCount;

	public int MonsterCol;
	public int SideIndex;
	/// <summary>
	/// Cell values are character ids, with 0 meaning empty. The second index is the rank, and rank
	/// 2 is the front rank that the front-first scans start from. Methods that index
	/// IdCharacterDict with a non-zero cell need that id to be a key, or the Dictionary indexer
	/// throws KeyNotFoundException.
	/// </summary>
	public int[,] Grids;

	/// <summary>
	/// AllDie, DeadCount, AliveCount, FindTargetsAll and RemoveAllBuffs walk this dictionary rather
	/// than Grids, so an entry counts even if its id sits in no cell.
	/// </summary>
	public Dictionary<int, KCharacterController> IdCharacterDict;

	public int formationId;
	public int type;
	public int helperId;

	public KFormation(int isPlayer)
	{
		Grids = new int[ColCount, ColCount];
		for (int i = 0; i < ColCount; i++) {
			for (var j = 0; j < ColCount; j++) {
				Grids [j, i] = 0; 
			}
		}

		IdCharacterDict = new Dictionary<int, KCharacterController>();
		// FormationPosToGridPos multiplies SideIndex by 3, so side 1's cells land three stage
		// columns after side 0's.
		SideIndex = isPlayer;

	}

	/// <summary>
	/// Returns {number of front ranks with no living character, posx of the first living character
	/// found}. For example, if rank 2 is dead and rank 1 has a living character, the result is {1,
	/// its posx}. An all-dead grid gives {3, 0}.
	/// </summary>
	public int[] frontEmptyColCount()
	{
		int EmptyCol = 0;
		bool isEmptyCharacter = true;
		int posIndex = 0;
		int col;
		// The rank loop starts at the front. The first living character ends both loops, so ranks
		// behind it are never checked, and posx is read from the character data, not from the
		// cell's index.
		for (int row = ColCount - 1; row >= 0; row--) {
			for (int index = 0; index < ColCount; index++) {
				col = Grids [index, row]; 
				if (col != 0) {
					KCharacterController characterController = IdCharacterDict [col]; 
					if (characterController != null && characterController.character.hp.IntValue > 0) {
						isEmptyCharacter = false;
						posIndex = characterController.character.posx;
						break;
					}
				}
			} 

			if (isEmptyCharacter) {
				EmptyCol++;
			} else {
				break;
			}
		}
		int[] result = new int[2];
		result [0] = EmptyCol;
		result [1] = posIndex;

		return result;
	}

	public int GetRandomColumn()
	{
		return Random.Range(0, ColCount);
	}

	public static bool IsDiscoveryCategory(int type)
	{
		return type == (int)FormationType.kDiscovery;
	}

	public static bool IsPVEEliteQuestShowWithFormaionType(int type)
	{
		return type == (int)FormationType.kPVEEliteQuestShow;
	}

	public static bool IsSeniorQuestShowWithFormaionType(int type)
	{
		return type == (int)FormationType.kSeniorQuestShow;
	}

	public static bool IsGuildDiscoveryCategory(int type)
	{
		return type == (int)FormationType.kGuildDiscovery;
	}

	public int BackColIndex()
	{
		// Scans from rank 0 forward and returns the first rank holding a living character. For
		// example, rank 0 empty and rank 1 alive gives 1. A grid with no living character also
		// gives 0, the same answer as a living character in rank 0.
		int backIndex = 0;
		bool isEmptyCharacter = true;
		for (int row = 0; row < ColCount; row++) {
			for (int index = 0; index < ColCount; index++) {
				if (Grids [index, row] != 0) {
					KCharacterController characterController = IdCharacterDict [Grids [index, row]]; 
					if (characterController != null && characterController.character.hp.IntValue > 0) {
						isEmptyCharacter = false;
						backIndex = row;
						break;
					}
				}
			} 

			if (!isEmptyCharacter) {
				break;
			}
		}

		return backIndex;
	}

	public static int DistanceInGrid(int x1, int y1, int x2, int y2)
	{
		// Squared Euclidean distance with no square root, which keeps the ordering for
		// comparisons. For example, (0,0) to (2,1) gives 4 + 1 = 5.
		return (x2-x1) * (x2-x1) + (y2-y1) * (y2-y1);
	}

	public bool AllDie()
	{
		// An empty dictionary counts as all dead.
		bool isAllDie = true;
		foreach (var kv in IdCharacterDict) {

			if (kv.Value.character.hp.Value > 0) {
				isAllDie = false;
				break;
			}
		}
		return isAllDie;
	}

	public int DeadCount()
	{
		// Each dictionary entry is counted by exactly one of DeadCount and AliveCount, so the two
		// always sum to IdCharacterDict.Count.
		int restNum = 0;
		foreach (var kv in IdCharacterDict) {
			
			if (kv.Value.character.hp.Value <= 0) {
				restNum++;
			}
		}
		return restNum;
	}

	public int AliveCount()
	{
		int hitNum = 0;
		foreach (var kv in IdCharacterDict) {
			
			if (kv.Value.character.hp.Value > 0) {
				hitNum++;
			}
		}
		return hitNum;
	}

	public KCharacterController[] FindTargetsCol( int posIndex)
	{

		// Slot i holds the living character at first index i of rank posIndex, and empty or dead
		// cells leave null. A posIndex outside 0 to 2 throws IndexOutOfRangeException.
		KCharacterController[] targets = new KCharacterController[ColCount];
		for (int row = 0; row < ColCount; row++) {
			int targetId = Grids [row, posIndex];
			if (targetId!=0 && IdCharacterDict [targetId].character.hp.IntValue > 0) {
				targets [row] = IdCharacterDict [targetId];
			}
		}
		return targets;
	}
		
	public int[] GetTargetCellsCol(int posIndex)
	{
		int[] cells = new int[ColCount];
		// Puts the middle cell first, then 0 and 2, so this order differs from the slots of
		// FindTargetsCol. For posIndex 2 the result is {8, 7, 9}.
		cells [0] = GridToPosIndex(1, posIndex);
		cells [1] = GridToPosIndex(0, posIndex);
		cells [2] = GridToPosIndex(2, posIndex);
		return  cells;

	}


	//查找全部目标
	public KCharacterController[] FindTargetsAll()
	{
		// Living characters fill slots in the dictionary's enumeration order, not by grid
		// position, and slots past the living count stay null.
		KCharacterController[] targetsAll = new KCharacterController[9];

		int index = 0;
		foreach (var kv in IdCharacterDict) {
			if (index < 9 && kv.Value.character.hp.IntValue > 0) {
				targetsAll [index] = kv.Value;
				index++;
			}
		}

		return targetsAll;
	}

	//获取全部目标CellsIndex
	public int[]  GetTargetCellsAll()
	{
		int[] cells = new int[9];

		//get the central point first
		cells[0] = GridToPosIndex(1,1);
		// The loop skips cell (1,1) so it appears only once, and the full result is {5, 1, 2, 3,
		// 4, 6, 7, 8, 9}.
		int n = 1;
		for (int row = 0; row < 3; row++) {
			for (int colIndex = 0; colIndex < 3; colIndex++) {
				if (row != 1 || colIndex != 1) {
					cells [n] = GridToPosIndex(colIndex, row);
					n++;
				}
			}
		}
		return cells;

	}


	//横排攻击
	public KCharacterController[] FindTargetsRow(int row)
	{
		// Fixes the first index at row and walks all three ranks, so slot i holds the living
		// character in rank i, or null.
		KCharacterController[] targets = new KCharacterController[ColCount];
		for (int colIndex = 0; colIndex < ColCount; colIndex++) {
			if (Grids [row, colIndex] != 0 && IdCharacterDict[Grids [row, colIndex]].character.hp.IntValue > 0 ) {
				targets [colIndex] = IdCharacterDict [Grids [row, colIndex]];
			}
		}
		return targets;
	}

	public int[] GetTargetCellsRow(int row)
	{
		int[] cells = new int[ColCount];
		// Gives ranks 1, 2 and 0 in that order, so row 0 yields {4, 7, 1}. This is not the slot
		// order of FindTargetsRow.
		cells [0] = GridToPosIndex(row, 1);
		cells [1] = GridToPosIndex(row, 2);
		cells [2] = GridToPosIndex(row, 0);
		return  cells;

	}

	public int FrontPosIndex()
	{
		int targetId;
		// Uses the same front-to-back scan as frontEmptyColCount but returns the first living
		// character's posx directly, or -1 when none lives. Only ids above 0 are looked up.
		int posIndex = -1;
		for (int row = 2; row >= 0; row--) {
			for(int index = 0; index < 3; index++) {
				targetId = Grids [index, row];
				if (targetId > 0) {
					KCharacterController targetController = IdCharacterDict [targetId];
					if (targetController != null && targetController.character.hp.IntValue > 0) {

						posIndex = targetController.character.posx;
						return posIndex;
					}
				}
			}
		}
		return posIndex;
	}

	public void pushFormation()
	{
		// Moves every cell one rank toward the front (rank 1 to 2, rank 0 to 1) and clears rank 0.
		// Walking from the front back reads each source rank before it is overwritten. The old
		// front rank's ids are dropped from Grids, but IdCharacterDict is left unchanged.
		for (int row = ColCount-1; row >= 0; row--) {
			for (int index = 0; index < ColCount; index++) {
				if (row > 0) {
					Grids[index,row] = Grids[index,row-1]; 
				} else if (row == 0) {
				
					Grids[index,row] = 0; 

				}
			}
		}
	}

	static public int GridToPosIndex(int pos1, int pos2)
	{
		// Position = second index × 3 + first index + 1, which runs from 1 to 9; for example (2,
		// 1) gives 6. Any index outside 0 to 2 gives 0.
		if (pos1 >= 0 && pos1 < 3 && pos2 >= 0 && pos2 < 3) {
			return pos2 * ColCount + pos1 +1;
		}
		return 0;

	}

	static public int[] PosIndexToRowCol(int posIndex)
	{
		int[] result = null;
		// Inverse of GridToPosIndex, so 6 gives {2, 1}. Numbers outside 1 to 9 give null.
		if (posIndex >= 1 && posIndex <= 9) {
			result = new int[2];
			result[1] =  (posIndex -1) / ColCount; //column index
			result[0] =  posIndex -1 - result[1] * ColCount;	//row index
		}
		return result;
	}

	/// <summary>
	/// Fills the first free cell, starting from the front rank, and tries index 1, then 0, then 2
	/// within each rank. When isAttackType() is false the front rank is skipped. Returns {index, rank}, or
	/// null if no cell is free.
	/// </summary>
	public int[] Add(KCharacter characterData)
	{
		int row;
		int n = 2;
		if (!characterData.isAttackType()){
			n = 1; 
		}
		 
		for (int col = n; col >= 0; col--) {
			int col1;
			for (int row1 = 1; row1 >= -1; row1--) {
				if(row1 == -1){
					col1 = 2;
				}else{
					col1 = row1;
				}
				row = Grids[col1, col];
				if (row == 0) {
					// Writes only Grids and leaves IdCharacterDict as it is. The id is not checked
					// against other cells, so the same id can be placed twice. On an empty grid an
					// attack-type character gets {1, 2} and any other gets {1, 1}.
					Grids [col1,col] = characterData.id;
					return new int[2]{col1,col};

				}
			}
		}
		return null;
	}

	public bool ContainsId( int Id)
	{
		// Checks all nine cells, so with Id 0 it reports whether any cell is empty.
		for (int col = 2; col >= 0; col--) {
			for (int row = 0; row < 3; row++) {
				if (Grids [row, col] == Id) {
					return true;
				}
			}
		}
		return false;
	}

	public List<int> MyHeroTemplateIds()
	{
		List<int> ids = new List<int>();
		int charactorId;

		for (int col = 2; col >= 0; col--) {
			for (int row = 0; row < 3; row++) {
				charactorId = Grids [row, col];
				// Collects heroId for each grid id that is a key in the player's heroes, front
				// rank first, and skips ids that are not.
				if (charactorId > 0 && KPlayer.Instance().heroes.ContainsKey(charactorId)) {
					ids.Add (KPlayer.Instance().heroes [charactorId].heroId);
				}
			}
        }
		return ids;
	}

	//从队伍中删除角色
	public void Remove(int Id)
	{
		for (int col = 2; col >= 0; col--) {
			for (int row = 0; row < 3; row++) {
				// Clears every cell holding Id, not just the first, and drops the controller so
				// the dictionary walks no longer see it.
				if (Grids [row, col] == Id) {
					Grids [row, col] = 0;
					if (IdCharacterDict.ContainsKey(Id)) {
						IdCharacterDict.Remove (Id);
					}
				}
			}
        }
		
	}

	//返回队型中角色的个数
	public int CharacterCount()
	{
		int num = 0;

		for (int col = 2; col >= 0; col--) {
			for (int row = 0; row < 3; row++) {
				// Counts occupied cells with dead characters included, unlike AliveCount; a
				// repeated id counts once per cell.
				if (Grids [row, col] != 0) {
					num++;
				}
			}
		}
		return num;
	}


	//根据队型返回当前角色的所有站位
	public Hashtable ToHash()
	{
		Hashtable positions = new Hashtable();
		for (int col = 2; col >= 0; col--) {
			for (int row = 0; row < 3; row++) {
				// Keys run from "pos1" to "pos9" with the cell's id as value, 0 when empty, so all
				// nine keys are present.
				positions.Add(("pos" + GridToPosIndex(row, col)), Grids [row, col]);
			}
		}

		return positions;
	}

	//对比两个队型
	public bool SameAs(KFormation form2)
	{
		for (int col = 2; col >= 0; col--) {
			for (int row = 0; row < 3; row++) {
				// Compares Grids only and ignores SideIndex, the dictionary and the other fields.
				if (Grids [row, col] != form2.Grids [row, col]) {
					return false;
				}
			}
		}
		return true;
	}

	//打印Formation，方便调试
	public void PrintFormation(){
		for (int col = 0; col < 3; col++) {
			for (int row = 0; row < 3; row++) {
				KDebug.Log (" col " + col + " row "+ row+ " value "+ Grids[row,col]);
			}
		}
	}

	public int[] FormationPosToGridPos(int col, int row)
	{
		// For example, first index 2 on side 1 becomes stage column 5.
		return new int[2]{col+this.SideIndex*3, row};
	}

	public Vector3 GetPosWithPosIndex(int posIndex)
	{
		// PosIndexToRowCol returns null outside 1 to 9, so posIndex must lie in that range. For
		// example, 6 on side 1 becomes {2, 1}, then {5, 1}, and reads stage.grids[5, 1].
		int[] rowCol = PosIndexToRowCol(posIndex);
		rowCol = FormationPosToGridPos(rowCol[0], rowCol[1]);
		return KBattleController.getInstance().stage.grids[rowCol[0], rowCol[1]];
	}

	//通过index找到character
	public KCharacterController GetCharacterWithPosIndex(int index)
	{
		int[] rowCol = PosIndexToRowCol (index);

		// Returns null for a position outside 1 to 9, an empty cell, an id missing from the
		// dictionary, or a character at 0 hp or below.
		if (rowCol != null && Grids [rowCol [0], rowCol [1]] != 0 && IdCharacterDict.ContainsKey(Grids [rowCol [0], rowCol [1]])) {
			KCharacterController character = IdCharacterDict [Grids [rowCol [0], rowCol [1]]];

			if (character.character.hp.IntValue > 0) {
				return character;
			}
		}
		return null;
	}

	//计算队型能量
	public Hashtable GetFormationPower()
	{
		Hashtable formationPower = new Hashtable();
		for (int col = 0; col < 3; col++) {
			for (int row = 0; row < 3; row++) {
				// Each non-zero id must be a key of the player's heroes, or the indexer throws.
				// Keys are the id as a string, and a repeated id overwrites its earlier entry.
				if (Grids [row, col] != 0) {
					int id = Grids [row, col];
					KCharacter characterData = KPlayer.Instance().heroes [id];
					formationPower [id.ToString()] = characterData._heroPower;
				}
			}
		}
		return formationPower;
	}

	//查看本队最前列的相邻位置中有没有活着的角色
	public bool HasAliveNearInFrontCol(int rowIndex)
	{
		int[] row = frontEmptyColCount ();
		// Gives the frontmost rank with a living character, so two empty front ranks give 0. An
		// all-dead grid gives 2 − 3 = −1, which is clamped to 0.
		int startCol = 2 - row[0];
		if (startCol < 0) {
			startCol = 0;
		}

		// For example, a dead front rank with rank 1 alive and rowIndex 0 checks positions 0 and 1
		// of rank 1, and −1 is skipped below.
		int[] ColPos = {rowIndex - 1, rowIndex, rowIndex + 1};
		int charactorId;
		KCharacterController characterController;
		bool isAlive = false;
		foreach (int pos in ColPos) {
			if (pos >= 0 && pos < 3) {
				charactorId = Grids [pos, startCol];
				if (charactorId != 0) {
					characterController = IdCharacterDict [charactorId];
					if (characterController != null) {
						if (characterController.character.hp.Value > 0) {
							isAlive = true;
							break;
						}
					}
				}
			}
		}
		return isAlive;
	}

	//remove all Buff from character
	public void RemoveAllBuffs()
	{
		foreach (var controller in IdCharacterDict) {
			controller.Value.ClearAllBuffs();
		}
	}

	//判断角色是否在最前面有角色的一列
	public bool IsInFrontCol(int charactorId)
	{
		bool allDead = true;
		bool find = false;
		// Stops at the frontmost rank holding any non-zero id, dead or alive, and reports whether
		// charactorId is in that rank. An empty grid and an id of 0 both give false.
		for (int col = 2; col >= 0; col--) {
			for (int row = 0; row < 3; row++) {
				if (Grids [row, col] != 0) {
					allDead = false;
					if (Grids [row, col] == charactorId) {
						find = true;
					}
				}
			}
			if (!allDead) {
				break;
			}
		}

		return find;
	}	

	public static bool IsReservedId(int Id)
	{
		if (Id == 201 || Id == 202 || Id == 203) {
			return true;
		}
		return false;
	}

	public static bool IsExtraCharacterId(int characterId)
	{
		// 301 is included and 401 is not, so the range is 301 to 400.
		return characterId >= 301 && characterId < 401;
	}
}
