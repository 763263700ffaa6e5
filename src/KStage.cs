/*
 * Builds the enemy side of a battle and lays both sides out on a three-by-six grid of world
 * positions. Awake reads the static setup (mode, waveData, p2, rival-hero data) into a list of
 * wave formations and a dictionary of enemy characters, unless a PvP replay is running. init then
 * computes the grid and spawns the first wave. Each createNextWave call advances currentWaveIndex
 * and spawns that wave's enemies. It also shifts the grid forward for later waves, places the
 * enemies and attaches their drops and quest skills. Awake reads the static fields, so they must
 * be set before this component wakes.
 */
using UnityEngine;
using System.Collections;
using LitJson;
using System.Collections.Generic;

public class KStage : MonoBehaviour
{
	public enum Mode : int
	{
		PVE = 0, PVP = 1, RAID,
	}
	public KBattleController	BattleController;

	public static Mode mode;
	public static int battleId;
	public static KQuest quest;//战役任务的信息，如额外奖励等
	public static JsonData waveDrops; //each wave drops and items
	public static JsonData bonus;//battle bonus field , gold and experince
	public static JsonData waveData; //all waves info :wave,col,row,enemy
	public static JsonData expData; //experince bonus
	public static int formationIndex; //used in pvp,selected enemy id
	public static int p2FormationIndex; //p2 - 1; opponent 

	public static KPlayer p2;
	//stage child objects
	public List<KFormation> waves;// all enemies formation for each wave and in order in the formation;
	/// <summary>
	/// Keys are the ids stored in formation grids; enemies built from waveData get -1, -2, -3 and
	/// so on, in entry order.
	/// </summary>
	public Dictionary<int, KCharacter> enemies; //all enemies (initial enemy =-1 , decresase each time)
	public static KFormation battllFormationWithHelper;//战斗时混合选择的阵容，包括随机拉来的英雄和本来自己的阵容
	public static KCharacter helperCharacter;//英雄
	/// <summary>
	/// Three rows by six columns: columns 0-2 are the player's half and 3-5 the enemy's, with
	/// column 5 lying at the enemy grid origin.
	/// </summary>
	public readonly int GRIDROWCOUNT = 3;
	public readonly int GRIDCOLCOUNT = 6;


	/// <summary>
	/// Set to -1 by CreateAllWaveFormations, so the first createNextWave lands on wave 0.
	/// </summary>
	public int currentWaveIndex;//current wave, each wave has max 9 enemies
	public Vector3[,] grids;
	//battlefiled
	public Vector3 gridsOriginInbattle;
	public Vector3 gridsOriginEnemyInBattle;
	//initialy
	public Vector3 gridsOrigin;
	public Vector3 gridsOriginEnemy;	
	/// <summary>
	/// Distance along x between the player and enemy grid origins; Awake overrides it with 8.8, or
	/// with 12 in raids.
	/// </summary>
	public float gridDistance = 9f;
	public float levelWidthX;
	public bool finishCreate;
	//raidboss
	public static KEInt raidBossHp;
	public List<KQuestSkillWave> questSkills = new List<KQuestSkillWave>();
	public KStageView stageView;
	//krivalhero
	public Vector3[,] gridsCopy;
	public static bool isRivalHero;
	public static int[,] rivalHeroFormation;
	/// <summary>
	/// When isRivalHero is set, CreateAllWaveFormations uses this as the enemy dictionary for a
	/// single wave.
	/// </summary>
	public static Dictionary<int, KCharacter> rivalHeroes = new Dictionary<int, KCharacter>(); //all enemies (initial enemy =-1 , decresase each time)


	void Awake(){
		gridDistance = 8.8f;
		if(KPageFormation.battleType == KPageFormation.BattleType.raid){
			gridDistance = 12f;
		}


		gridsOrigin = new Vector3(-20.37f, 8.4f, -42.61f);

		BattleController = KBattleController.getInstance();


		// stageInit runs before initGrids, so gridsOriginEnemyInBattle takes whatever
		// gridsOriginEnemy holds now; addPositionBattlefiled later resets both in-battle origins.
		stageInit();
		// A PvP replay returns before any formation is built, so this class leaves waves and
		// enemies unassigned.
		if(KBattleController.isPvpReplay()){
			return;
		}
		CreateAllWaveFormations();

	}

	// get the current wave as the EnemyFormation
	public KFormation EnemyFormation(){
		return waves[currentWaveIndex];
	}

	// initial grids
	public void init(){
		initGrids();
		createNextWave();
	}

 	//对战中，获取下一波的敌人
    public KFormation getNextWave()
	{
		// Returns null once the current wave is the last one, otherwise the formation at
		// currentWaveIndex.
		if( isCleared() ){
			return null;
		}
		return EnemyFormation();

	}

	/// <summary>
	/// True when currentWaveIndex is at or past the last wave: with 3 waves, index 2 gives 3 &gt;=
	/// 3.
	/// </summary>
	public bool isCleared()
	{
		bool cleared = false;
		if((currentWaveIndex +1) >= waves.Count)
		{
			cleared = true;
		}
		return cleared;
	}

	public void createNextWave()
	{
		// The index advances before the bounds check, so a call past the last wave leaves it at
		// waves.Count and does nothing else.
		currentWaveIndex += 1;
		if(currentWaveIndex >= waves.Count){
			return;
		}
		int _enemyId;
		KCharacterController eCC;
		// Only the enemy half is read, 3 rows by GRIDCOLCOUNT/2 = 3 formation columns; a zero
		// marks an empty cell.
		for( int c = 0; c < GRIDROWCOUNT; c++)
		{
			for(int r = 0; r < GRIDCOLCOUNT/2; r++)
			{
				_enemyId = waves[currentWaveIndex].Grids[c, r];
				if( _enemyId != 0)
				{
					// The id must exist in enemies; its heroId chooses the model the stage view
					// instantiates.
					eCC = stageView.instanceEnemy (enemies[_enemyId].heroId).AddComponent<KCharacterController>();
					eCC.isEnemy = true;
					initEnemyInBattle(eCC, _enemyId);

					stageView.initEnemyInStageView(eCC);

					waves[currentWaveIndex].IdCharacterDict.Add(_enemyId, eCC);
					BattleController.allCharacters.Add(eCC.character.id, eCC);
				}
			}
		}

		finishCreate = true;//must put above instances

		// No battlefield is added for the final wave.
		if(currentWaveIndex >=0 && currentWaveIndex < waves.Count -1){
			stageView.addBattleField(currentWaveIndex);
		}

		// Must run before deployEnemiesInit, because placement reads grids that this call shifts
		// forward for waves after the first.
		addPositionBattlefiled();
		
		
		deployEnemiesInit();

		initCurrentQuestSkill();
		BattleController.refreshCharacterStatus();

		// The wave counter is shown 1-based, e.g. 2 of 3 after the second call.
		if(KPageFormation.battleType == KPageFormation.BattleType.quest){
			BattleController.battleView.setWaveCountShow(currentWaveIndex +1, waves.Count);
		}
		
	}

	/// <summary>
	/// Attaches a view and binds the controller to the enemies entry for enemyId before its status
	/// and attributes are initialised.
	/// </summary>
	public void initEnemyInBattle(KCharacterController ec, int enemyId){
		ec.isEnemy = true;
		ec.characterView						= ec.gameObject.AddComponent<KCharacterView>();
		ec.character 					= enemies[enemyId];
		ec.changeStatus(ec.character.status);		
		ec.attackDelay          = 1;
		
		ec.initAttribute();
		ec.character.initForBattle();
		ec.switchByCharacterLevel = ec.character._heroLvl;
	}

	/// <summary>
	/// Re-places every enemy of the current wave on the enemy half; formation column r maps to grid
	/// column 5 - r, so r = 0 lands on column 5 and r = 2 on column 3. Ids missing from
	/// IdCharacterDict are skipped.
	/// </summary>
	public void deployEnemies(bool withClosing){

		for(int r=0;r<3;r++){
			for(int col=0;col<3;col++){
				int _id = EnemyFormation().Grids[col, r];

				if(_id != 0 && EnemyFormation().IdCharacterDict.ContainsKey(_id)){ //hasEnemy
					EnemyFormation().IdCharacterDict[_id].character.formationRow = col;//6 col of grids
					EnemyFormation().IdCharacterDict[_id].character.posx = GRIDCOLCOUNT - 1 - r;//3 row ,BGS5
					EnemyFormation().IdCharacterDict[_id].character.posy = col;//6 col of grids
					EnemyFormation().IdCharacterDict[_id].character.formationColumn = r;//3 row , BGS5
					EnemyFormation().IdCharacterDict[_id].gridColumn = GRIDCOLCOUNT - 1 - r;
					EnemyFormation().IdCharacterDict[_id].gridRow = col;
					KCharacterController _cc = EnemyFormation().IdCharacterDict[_id];
					setEnemyPosition(_cc,false,col, GRIDCOLCOUNT - 1 - r);
					
				}	
			}
		}
	}

	/// <summary>
	/// Updates only position fields, not transforms. posx is shifted by the player's front line and
	/// the enemy advance: with playerFrontLine 1 and enemyAdvance 0, r = 0 gives 5 - 0 - 1 + 0 = 4,
	/// while gridColumn stays 5.
	/// </summary>
	public void deployEnemiesDrag(){

		for(int r=0;r<3;r++){
			for(int col=0;col<3;col++){
				int _id = EnemyFormation().Grids[col, r];

				if(_id != 0 && EnemyFormation().IdCharacterDict.ContainsKey(_id)){ //hasEnemy
					EnemyFormation().IdCharacterDict[_id].character.formationRow = col;//6 col of grids
					EnemyFormation().IdCharacterDict[_id].character.posx = GRIDCOLCOUNT - 1 - r - (2-BattleController.playerFrontLine) + BattleController.enemyAdvance;//3 row ,BGS5
					EnemyFormation().IdCharacterDict[_id].character.posy = col;//6 col of grids
					EnemyFormation().IdCharacterDict[_id].character.formationColumn = r;//3 row , BGS5
					EnemyFormation().IdCharacterDict[_id].gridColumn = GRIDCOLCOUNT - 1 - r;
					EnemyFormation().IdCharacterDict[_id].gridRow = col;

				}	
			}
		}
	}
	//deploy enemies position in initial stages , including theposition and set private variables in controller
	public void deployEnemiesInit(){
		// Unlike deployEnemies, every nonzero cell is looked up in IdCharacterDict with no key
		// check, so createNextWave must already have spawned each one.
		KCharacterController eCC;
		for(int c=0;c<GRIDROWCOUNT;c++){
			for(int r=0;r<3;r++){
				int _id = EnemyFormation().Grids[r, c];

				if(_id != 0){ //hasEnemy
					eCC = EnemyFormation().IdCharacterDict[_id];
					if(eCC != null){
					// First-wave enemies start half a level width (about 8.09 units) further along
					// x and get characterState 201; later waves go straight onto their cells.
					if(currentWaveIndex == 0 ){
						setEnemyPosition(eCC, true, r ,GRIDCOLCOUNT - 1 -c);
						eCC.characterState = 201;
					}else{
						setEnemyPosition(eCC,false,r, GRIDCOLCOUNT - 1 -c);
					}
					eCC.character.formationRow = r;//6 col of grids
					eCC.character.posx = GRIDCOLCOUNT - 1 - c;//3 row ,BGS5
					eCC.character.posy = r;//6 col of grids
					eCC.character.formationColumn = c;//3 row , BGS5
					eCC.gridColumn = GRIDCOLCOUNT - 1 - c;
					eCC.gridRow = r;
					// Drop entries use a 1-based wave and row and a mirrored column: a match needs
					// col == 3 - c, so grid column c = 0 pairs with drop col 3.
					if(waveDrops != null){
						waveDrops.SetJsonType(JsonType.Array);
						for(int i = 0; i <  waveDrops.Count; i++){
							//deal with null data
							if(KPersist.AsInt(waveDrops[i]["wave"]) == (currentWaveIndex + 1)  && KPersist.AsInt(waveDrops[i]["row"]) == r + 1 && (4 - KPersist.AsInt(waveDrops[i]["col"])) == c + 1){
								eCC.dropGoldCount = KPersist.AsInt(waveDrops[i]["bonus"]["gold"]);
								int _items = 0;
								int tryInt = 0;
								// The treasure count is the sum of every item value that parses as
								// an int, e.g. values 2 and 3 give 5; values that do not parse are
								// ignored.
								foreach(DictionaryEntry kv in (System.Collections.Specialized.IOrderedDictionary)waveDrops[i]["bonus"]["items"]){
									if(int.TryParse(kv.Value.ToString(), out tryInt))
										_items += tryInt;
								}

								eCC.dropTreasureCount = _items;
							}
						}
					}
					BattleController.changeSpeed(eCC);
					}
					
				}	
			}
		}

	}

    //create all formations (waves)
	public  void CreateAllWaveFormations()
	{
		currentWaveIndex = -1;
		waves = new List<KFormation>();
		enemies = new Dictionary<int, KCharacter>();
		if(!isRivalHero){
		// PvP uses the opponent's chosen formation as the only wave and takes p2.heroes as the
		// enemy dictionary.
		if(mode == Mode.PVP && p2 != null){
			waves.Add (p2.formations[p2FormationIndex]);
			enemies = p2.heroes;
		}
		else{
			int wave;
			int row;
			int col;
			int id = -1;
			waveData.SetJsonType(JsonType.Object);
			for(int i = 0; i < waveData.Count; i++){
				wave = KPersist.AsInt(waveData[i]["wave"]);
				row = KPersist.AsInt(waveData[i]["row"]) - 1;
				// Columns are mirrored: waveData col 1 becomes 2 and col 3 becomes 0.
				col = 2 - (KPersist.AsInt(waveData[i]["col"]) - 1);

				//add wave  new KFormation(waceNum, 4)
				while(waves.Count < wave){
					waves.Add(new KFormation(1));
				}
				//set  card formation [r,c] = enemy id
				waves[waves.Count - 1].MonsterCol = 1;
				waves[waves.Count - 1].Grids[row,col] = id;
				//add to enemey list (from all new cardCharacter instances)
				KCharacter _c = new KCharacter(id);
				_c.InitAsEnemyWithJson(waveData[i]);
				enemies.Add(id, _c);
				// Ids count down from -1, so each entry gets a distinct negative key.
				id--;
			}
			
			if(KPageFormation.battleType == KPageFormation.BattleType.discovery){
				// Discovery battles keep only the final wave.
				while(waves.Count > 1){
					waves.RemoveAt(0);
				}
				KDiscoveryNode rDiscoveryNode = null;
				if(KDiscoveryTools.challengeNodeId != null){
					rDiscoveryNode = KDiscoveryNode.GetNodeWithId(KDiscoveryTools.challengeNodeId, 0);
				}else if(KGuildDiscoveryTools.challengeNodeId != null){
					rDiscoveryNode = KDiscoveryNode.GetNodeWithId(KGuildDiscoveryTools.challengeNodeId, 1);
				}
				
				if(rDiscoveryNode != null && rDiscoveryNode.consumeHp != null){
					KFormation formation = waves[0];
					for(int c = 0 ; c < 3 ; c++){
						for(int r = 0; r< 3; r++){
							int iId = formation.Grids[r,c];
							if(iId == 0)
								continue;
							
							// An enemy whose stored hp value is below zero is dropped from both
							// enemies and the formation before anything spawns.
							if(rDiscoveryNode.consumeHp.ContainsKey(iId)){
								int hpLeft = rDiscoveryNode.consumeHp[iId].Value;
								if(hpLeft < 0){
									enemies.Remove(iId);
									formation.Remove(iId);
								}
							}
						}
					}
				}
			}
		}
		}else{
			waves.Add(new KFormation(1));
			waves[waves.Count - 1].Grids = rivalHeroFormation;
			enemies = rivalHeroes;
			// The flag is cleared, so the next formation build takes the PvP or waveData path.
			isRivalHero = false;
		}
	}

    /// <summary>
    /// 初始化对战区域
    /// </summary>
    public void initGrids()
    {
        grids = new Vector3[GRIDROWCOUNT, GRIDCOLCOUNT];

        gridsOrigin = new Vector3(gridsOrigin.x, gridsOrigin.y, gridsOrigin.z);
        // The enemy origin sits gridDistance along +x from the player origin; the copy is taken
        // after drawing.
        gridsOriginEnemy = gridsOrigin + new Vector3(gridDistance, 0f, 0f);
        redrawGrids(gridsOrigin, gridsOriginEnemy);

        //copy gridsCopy to grids
        gridsCopy = new Vector3[GRIDROWCOUNT, GRIDCOLCOUNT];
        gridsCopy = copyGrids(grids);


    }

    /// <summary>
    /// stage 和对战区域相关的初始参数设置
    /// </summary>
    public void stageInit()
    {
        levelWidthX = 16.1836f;
        gridsOriginInbattle = gridsOrigin;
        gridsOriginEnemyInBattle = gridsOriginEnemy;
    }


    /// <summary>
    /// 初始化阵容位置
    /// </summary>
    public void addPositionBattlefiled()
    {
        // From the second wave on, both origins advance 7.5 units along x before redrawing; the
        // in-battle origins then restart from these values, dropping any pushGrids offset.
        if (currentWaveIndex > 0)
        {
            gridsOrigin = new Vector3(gridsOrigin.x + 7.5f, gridsOrigin.y, gridsOrigin.z);
            gridsOriginEnemy = gridsOrigin + new Vector3(gridDistance, 0f, 0f);
            redrawGrids(gridsOrigin, gridsOriginEnemy);
            //copy gridsCopy to grids
            gridsCopy = copyGrids(grids);
        }
        gridsOriginInbattle = gridsOrigin;
        gridsOriginEnemyInBattle = gridsOriginEnemy;
	}

	/// <summary>
	///  重划区域
	/// </summary>
	/// <param name="_gridsOrigin">玩家场地起始点</param>
	/// <param name="_gridsOriginEnemy">敌方场地起始点</param>
	public void redrawGrids(Vector3 _gridsOrigin, Vector3 _gridsOriginEnemy)
	{
        // Player cells step +1.67 in x per column from their origin, and enemy cells step -1.67
        // counting from column 5; each row steps -0.54 in x and -3.59 in z. On row 0, player
        // column 2 is at origin.x + 3.34 and enemy column 3 at enemyOrigin.x - 3.34, so with
        // gridDistance 8.8 the front columns are 2.12 apart.
        Vector3 ColsDirection = new Vector3(-0.54f, 0f, -3.59f);
        Vector3 RowsDirection = new Vector3(1.67f, 0f, 0f);

        Vector3 EnemyColsDirection = new Vector3(-0.54f, 0f, -3.59f);
        Vector3 EnemyRowsDirection = new Vector3(-1.67f, 0f, 0f);
		for (int r = 0; r < GRIDROWCOUNT; r++)
		{
			for (int c = 0; c < GRIDCOLCOUNT; c++)
			{
                if (c < GRIDCOLCOUNT / 2)
                    grids[r, c] = new Vector3(_gridsOrigin.x + c * RowsDirection.x + r* ColsDirection.x, _gridsOrigin.y, _gridsOrigin.z + r*ColsDirection.z);
                else
                    grids[r, c] = new Vector3(_gridsOriginEnemy.x + (GRIDCOLCOUNT - c - 1) * EnemyRowsDirection.x + r* EnemyColsDirection.x, _gridsOriginEnemy.y, _gridsOriginEnemy.z + r* EnemyColsDirection.z);
			}
		}
	}

    public void setEnemyPosition(KCharacterController cc, bool isFirst, int row, int col)
    {
        if (isFirst)
            cc.transform.position = grids[row, col] + new Vector3(levelWidthX / 2f , 0,0);
        else
            cc.transform.position = grids[row, col];
    }


    /// <summary>
    /// Direction 1 moves the player origin forward and shifts the player's grid columns; -1 moves
    /// the enemy origin toward the player; any other value only redraws from the current in-battle
    /// origins.
    /// </summary>
    public void pushGrids(float _distance, int _direction)
    {
        if (_direction == 1)
            gridsOriginInbattle = gridsOriginInbattle + new Vector3(_distance * _direction, 0f, 0f);
        else if (_direction == -1)
            gridsOriginEnemyInBattle = gridsOriginEnemyInBattle + new Vector3(_distance * _direction, 0f, 0f);
        if (_direction == 1)
            BattleController.changeCharacterGridCol(BattleController.playerFormation, _direction);
        else if (_direction == -1)
            BattleController.changeCharacterGridCol(EnemyFormation(), _direction);
        redrawGrids(gridsOriginInbattle, gridsOriginEnemyInBattle);
    }

	/// <summary>
	/// Reads only the current wave's formation.
	/// </summary>
	public int getEnemyHp(){
		int totalHpChangedRatio = 0;
		KCharacterController eCC;
		for(int r=0 ;r < 3;r++){
			for(int c=0;c<3;c++){
				int _id = EnemyFormation().Grids[c, r];
				if(_id != 0 && EnemyFormation().IdCharacterDict.ContainsKey(_id) ){
					eCC = EnemyFormation().IdCharacterDict[_id];
					// Sums the HP left of each living enemy; only enemies still in
					// enemyCC are counted.
					totalHpChangedRatio += eCC.character.hp.Value;
				}
			}
		}
		return totalHpChangedRatio;
	}

	/// <summary>
	/// Damage is the raid boss starting hp minus the hp left in the current wave, e.g. 10000 - 7500
	/// = 2500, or zero when raidBossHp is unset.
	/// </summary>
	public int getTotalRaidDamage(){
		int _damage = 0;
		if(raidBossHp != null)
			_damage = raidBossHp.Value - getEnemyHp();
		return _damage;
	}

	/// <summary>
	/// Rebuilds questSkills from the quest.skills entries whose 1-based wave matches the current
	/// wave, as new KQuestSkillWave and KQuestSkill objects with the same field values. Battle
	/// types other than quest leave the list empty.
	/// </summary>
	public void initCurrentQuestSkill(){
		if(questSkills != null)
			questSkills.Clear();
		if(KPageFormation.battleType == KPageFormation.BattleType.quest){
		if(quest.skills != null){
			foreach(KQuestSkillWave skillWave in quest.skills){
				if(skillWave.wave == (currentWaveIndex +1)){
					KQuestSkillWave ques = new KQuestSkillWave();
					ques.wave = skillWave.wave;
					ques.startTime = skillWave.startTime;
					ques.frequency = skillWave.frequency;
					ques.pos = skillWave.pos;
					ques.skills = new KQuestSkill[skillWave.skills.Length];
					for(int i = 0 ; i < skillWave.skills.Length ; i ++){
						ques.skills[i] = new KQuestSkill();
						ques.skills[i].skill = skillWave.skills[i].skill;
					}
					questSkills.Add(ques);
				}
			}
		}
		}
	}

	//krivalhero
	public Vector3[,] copyGrids(Vector3[,] _grids)
	{
		Vector3[,] _copyGrids = new Vector3[GRIDROWCOUNT, GRIDCOLCOUNT];
		for (int r = 0; r < GRIDROWCOUNT; r++)
		{
			for (int c = 0; c < GRIDCOLCOUNT; c++)
			{
				_copyGrids[r, c] = _grids[r, c];
			}
		}
		return _copyGrids;
	}

}
