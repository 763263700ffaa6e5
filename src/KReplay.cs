/*
 * Plays back a recorded PvP or guild battle on the live battle scene from a JSON log of timed
 * records. Other code fills the static fields before Start, above all battleLog and heroCharacter.
 * Start stores the instance and runs InitReplay either at once or after a two-second opening
 * panel. InitReplay spawns characters from the leading HP records, and Update then compares a log
 * clock with the next record's time and passes each due record to distributeBattleLog. Ultimate
 * skills freeze Time.timeScale for a short highlight, and a result record or the end of the log
 * brings up the result popup.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Specialized;
using System;
using LitJson;
using System.Collections.Generic;

public class KReplay : MonoBehaviour {
	
	/// <summary>
	/// Scene characters keyed by the log's character id; initCharacter fills it and later records
	/// index it directly, so records must name only ids from the leading HP records.
	/// </summary>
	public Dictionary<int, KCharacterController> heroList = new Dictionary<int, KCharacterController>();
	/// <summary>
	/// Shared character data keyed by log id; initCharacter indexes it directly, so it must hold
	/// every id the HP records name before InitReplay runs.
	/// </summary>
	public static Dictionary<int, KCharacter> heroCharacter = new Dictionary<int, KCharacter>();
	/// <summary>
	/// Skills met in skill records, keyed by skill id, so later effect records can look up the hit
	/// effect of the skill that caused them.
	/// </summary>
	public Dictionary<int, KActiveSkill> replaySkills = new Dictionary<int, KActiveSkill>();
	public static bool isWinPvp = false;
	public static bool isLastBattle = false;
	public static bool isGuildBattleFinalWin = false;
	public static bool playNextBattle = true;
	
	private static KReplay _instance;
	
	
	private bool replayFinished = false;
	public KStage stage; 
	public KBattleController battleController;
	private int playerCount;
	
	public static int replayType = 0;
	/// <summary>
	/// Ordered records, each read for its "time" and "type"; replayIndexCount walks it from the
	/// start.
	/// </summary>
	public static JsonData battleLog;
	/// <summary>
	/// When set, its "win" field decides the outcome in showFinalResult instead of the log's result
	/// record.
	/// </summary>
	public static KResponse<JsonData> apiResult;
	/// <summary>
	/// Decides which side gets HUD status bars (side 1 when true, side 0 otherwise), whether dying
	/// characters keep their status bar, and how result codes map to a win.
	/// </summary>
	public static bool beChallenged;

	public static bool isPlayGuildBattle = false;
	public static bool isPlayMine = false;

	public static string winGuildName;
	public static string loseGuildName;
	public static string winPlayerName;
	public static int winPlayerLv;
	public static string losePlayerName;
	public static int losePlayerLv;
	
	public static string repGuildName1;
	public static string repGuildName2;
	
	public static string repPlayerName1;
	public static string repPlayerName2;

	/// <summary>
	/// Above zero, Start shows the opening panel for two seconds before the replay begins.
	/// </summary>
	public static int replayRound = 0;
	
	public float currentTime;
	/// <summary>
	/// Index of the next record to play; it grows by one per due record, so at most one record is
	/// played per frame.
	/// </summary>
	public int replayIndexCount;
	public KCharacterReplay characterReplay;
	public float replayTimecount;
	public float startTime;
    private float firstTime = 0;
	private bool hasStartCount = false;
	public GameObject characterShadow;
	private bool outOfTime = false;
	public int resultIndex = 0;
	private bool enableZoomInCamera = false;
	private bool enableZoomOutCamera = false;
	public KPvpResultData _logPvpResultdData;
	
	public bool hasResult =false;
	
	public static bool inOpenLeg = false;
	private bool hasFinishOpenLeg = false;
	
	public UILabel labelPlayer1;
	public UILabel labelPlayer2;
	public GameObject PanelOpenLegPrefab;
	private KPanelOpenLeg PanelOpenLeg;

	public bool enableHighlight = false;
	public float highlightTimecount = 0;
	/// <summary>
	/// Real time when the current highlight began; Update measures from it because Time.time stands
	/// still while Time.timeScale is 0.
	/// </summary>
	public float initialHightTime = 0;
	public float highlightFinishTime;
	
	/// <summary>
	/// Clears the shared replay data and the instance, so Instance returns null until the next
	/// Start.
	/// </summary>
	public static void CleanUp() {
		heroCharacter.Clear();
		battleLog = null;
		apiResult = null;
		
		_instance = null;
	}
	
	public static KReplay Instance() {
		return _instance;
	}
	
    void Start() {
		// Set before the replay check so Instance also works in battles that are not replays.
		_instance = this;
		
		if(!KBattleController.isPvpReplay())
			return;
		
		battleController = KBattleController.getInstance();
		
		// With a round number, the panel opens now and FinishOpenLeg, invoked by name two seconds
		// later, calls InitReplay; otherwise the replay starts at once.
		if(replayRound > 0) {
			StartOpenLeg();
			Invoke("FinishOpenLeg", 2);
		}
		else
			InitReplay();
	}
	
	// Update is called once per frame
	void Update () {
		if(!KBattleController.isPvpReplay() || battleLog == null) {
			return;
		}
		
		if(battleController.isPaused)
			return;
		
		if(inOpenLeg)
			return;
		
		// The clock starts at the first event's time and adds scaled time since InitReplay: with
		// firstTime 0.5, startTime 10 and Time.time 12 it reads 2.5, so every record with time up
		// to 2.5 is due, one per frame.
		replayTimecount = this.firstTime + (Time.time-startTime);
		
		if(replayIndexCount < battleLog.Count) {
			// During a highlight no records are dispatched; elapsed real time times gameSpeed is
			// counted instead, and the highlight ends once it reaches 1, e.g. after 0.5 real
			// seconds at gameSpeed 2.
			if(enableHighlight) {
				replayTimecount = (Time.realtimeSinceStartup - initialHightTime) * battleController.gameSpeed;
				if(replayTimecount >= 1f) {
					// Moving startTime back advances the log clock by the counted highlight length
					// when normal playback resumes.
					startTime -= replayTimecount; // should be scaled correctly...
					finishReplayHighlight();
					enableHighlight = false;
					replayTimecount = 0;
				}
			}
			else {
				distributeBattleLog(battleLog, this.replayIndexCount, replayTimecount);
			}
		}
		else {    
			// Reached when the log runs out without a result record having set hasResult;
			// outOfTime lets the popup open only once.
			if(hasResult != true && replayFinished != true && !outOfTime) {
				gameObject.GetComponent<KTimeController>().PauseClock();
				if(!isPlayGuildBattle)
					KBattleController.instance.OpenResultPopup(true, false, true, false, isWinPvp, apiResult, 0, heroList);                	
				else {
					bool isGuildWin = false;
					// The guild popup counts as a win when the first shown guild is the winning
					// guild.
					if(repGuildName1 == winGuildName) isGuildWin = true;
					KBattleController.instance.OpenGuildBattleResultPop(isGuildWin,winGuildName,loseGuildName,winPlayerName,losePlayerName,winPlayerLv,losePlayerLv,isLastBattle);
				}
				outOfTime = true;
			}
		}
		
		if(enableZoomInCamera) {
			battleController.battleView.zoomCameraToBattleField();
		}
		
		if(enableZoomOutCamera) {
			battleController.battleView.zoomOut();
		}
    }
	
	private void InitStage()
	{
	}
	
	private void InitHero()
	{
	}
	
	private void InitReplay()
	{
		this.replayIndexCount = 0;
		initAllCharacters();
		battleController.battleView.showUIContainer(true);
		startTime = Time.time;
		// initAllCharacters has already consumed the HP records, so this reads the time of the
		// first event, making the log clock start right at it.
		firstTime = KPersist.AsFloat(battleLog[replayIndexCount]["time"]);

		if(apiResult != null)
			battleController.PreparePopWin(heroList);
		
		if(isPlayGuildBattle) {
			labelPlayer1.gameObject.SetActive(true);
			labelPlayer2.gameObject.SetActive(true);
			labelPlayer1.text = repGuildName1 + "\r\n" + repPlayerName1;
			labelPlayer2.text = repGuildName2 + "\r\n" + repPlayerName2;
		}
	}
	
	private void StartOpenLeg()
	{
		inOpenLeg = true;
		InitOpenLegPanel();
	}
	
	private void FinishOpenLeg()
	{
		CloseOpenLegPanel();
		inOpenLeg = false;
		InitReplay();
		
		battleController.battleView.buttonAutoSkill.GetComponent<KUIAutoSkill>().autoSkillEffect.SetActive(true);
	}
	
	private void InitOpenLegPanel()
	{
		PanelOpenLeg = NGUITools.AddChild(battleController.popupRoot, PanelOpenLegPrefab).GetComponent<KPanelOpenLeg>();
		PanelOpenLeg.Open();
		PanelOpenLeg.InitPanelOpenLeg(replayRound, repGuildName1, repGuildName2);
	}
	
	private void CloseOpenLegPanel()
	{
		PanelOpenLeg.Close();
	}
	
	/// <summary>
	/// Plays the record at _index only when _time has reached its time; if not, nothing changes and
	/// the same record is checked again next frame. The first due record calls StartCount on
	/// KTimeController once.
	/// </summary>
	private void distributeBattleLog(JsonData _battleLog, int _index, float _time)
	{
        float currentActionTime = KPersist.AsFloat(_battleLog[_index]["time"]);
        int type = KPersist.AsInt(_battleLog[_index]["type"]);
		
		if (_time >= currentActionTime) {			
			if(!hasStartCount) {
				gameObject.GetComponent<KTimeController>().StartCount();
				hasStartCount = true;
			}
			
			switch(type) {
			case 1: // TYPE_SKILL
				// A skill record zooms the camera in and selects the caster's replay component;
				// the logged cell is turned into a row and column.
				enableZoomInCamera = true;
				KLogSkillData _logSkillData = new KLogSkillData(_battleLog[_index]);
				if(heroList.ContainsKey(_logSkillData.source)) {
	            	characterReplay = heroList[_logSkillData.source].gameObject.GetComponent<KCharacterReplay>();
				}
				else
					KDebug.Log("Not found " + _logSkillData.source);
				
				int[] position = KFormation.PosIndexToRowCol(_logSkillData.cell);
				
				KActiveSkill skill = null;
				// Ultimates are searched in mustKillSkills, other skills in activeSkills; a found
				// skill is remembered in replaySkills, and only a found ultimate starts the
				// highlight.
				if(_logSkillData.isMustSkill) {	// Ultimate
					foreach(KActiveSkill s in heroList[_logSkillData.source].character.mustKillSkills) {
						if(s != null && _logSkillData.skill == s.id) {
							skill = s;
							if(!replaySkills.ContainsKey(s.id))
								replaySkills.Add(s.id, s);
						}
					}
					if(skill != null)
						startReplayHighlight(_logSkillData.source);
				}
				else {
					foreach(KActiveSkill s in heroList[_logSkillData.source].character.activeSkills) {  // Active Skill
						if(s != null && _logSkillData.skill == s.id) {
							skill = s;
							if(!replaySkills.ContainsKey(s.id))
								replaySkills.Add(s.id, s);
						}
					}
				}
				
				if(skill != null) {
					// Both conditions mean the first effect lands on side 0: a side 0 caster
					// aiming at allies or a side 1 caster aiming at opponents. Those targets use
					// the mirrored column 5 - col (logged column 1 becomes grid column 4); other
					// targets use the logged column.
					if ((heroList[_logSkillData.source].side == 0 && skill.effects[0].opponentTarget == false) ||
						(heroList[_logSkillData.source].side == 1 && skill.effects[0].opponentTarget == true)) {
						characterReplay.startReplaySkill(skill, stage.grids[position[0], 5 - position[1]],
															skill.releaseEffectId, skill.missileEffectId, skill.hitEffectId,
															skill.singAnimation, skill.singTime, skill.attackAnimation,
															skill.releaseTime, skill.missileSpeed,
															skill.hitOffset, skill.missileCurve, skill.missileTime, 
															_logSkillData.isMustSkill, skill.releaseEffectPoint, skill.missileEffectPoint);
					}
					else {
						characterReplay.startReplaySkill(skill, stage.grids[position[0], position[1]],
															skill.releaseEffectId, skill.missileEffectId, skill.hitEffectId,
															skill.singAnimation, skill.singTime, skill.attackAnimation,
															skill.releaseTime, skill.missileSpeed,
															skill.hitOffset, skill.missileCurve, skill.missileTime, 
															_logSkillData.isMustSkill, skill.releaseEffectPoint, skill.missileEffectPoint);
					}
				}
				
				characterReplay.enableReplaySkill = true;
				break;
			case 2: // TYPE_EFFECT	显示伤害结果
				KLogEffectData _logEffectData = new KLogEffectData(_battleLog[_index]);
				
				// Each result with a nonzero target is shown; targetHp at or below 0 takes the
				// death path, anything else the hit or miss path.
				foreach(KLogSingleResultData _results in _logEffectData.results) {
					if(_results.target != 0) {
						if(_results.targetHp <= 0) {
							// 播放死亡动画和攻击动画
							if(_results.hit) { // 才播放打中的效果
								if(_results.dmgType == 0) {	// 攻击伤害
									if (_results.critical) {
										heroList[_results.target].GetComponent<KCharacterView>().ShowLabel(KCharacterView.HitLabelType.CriticalDamage, _results.dmg.ToString());
									}
									else {
										heroList[_results.target].GetComponent<KCharacterView>().ShowLabel(KCharacterView.HitLabelType.Damage, _results.dmg.ToString());
									}
								}
								else if(_results.dmgType == 1) { // 治疗伤害
									heroList[_results.target].GetComponent<KCharacterView>().ShowLabel(KCharacterView.HitLabelType.Restore, _results.dmg.ToString());
								}
								
								KExplotion _explotion = new GameObject().AddComponent<KExplotion>();
								
								// A hit effect is spawned only when the skill was seen in an
								// earlier skill record and its hit effect prefab is registered in
								// KBattleView.hitEffect.
								if(replaySkills.ContainsKey(_results.skill) && KBattleView.hitEffect.ContainsKey(replaySkills[_results.skill].hitEffectId)) {
									GameObject objectHit = KBattleView.hitEffect[replaySkills[_results.skill].hitEffectId] as GameObject;
									if(objectHit)
										_explotion.initHitEffect(heroList[_results.target].GetComponent<KCharacterController>(), objectHit, _results.critical, replaySkills[_results.skill].hitSkillId);
								}
								
								if(_results.isMustSkill) {
									battleController.battleView.shakeCamera();
								}
							}
							
							if(heroList[_results.target].side != 0) {
								if(!beChallenged) {
									DestroyImmediate(heroList[_results.target].characterView.statusBar);
								}
							}
							if (heroList[_results.target].animation["hit"] != null)
								heroList[_results.target].animation.Play("hit");
							heroList[_results.target].GetComponent<KCharacterReplay>().replayDie();
							
							heroList[_results.source].characterView.updateStatusBar(heroList[_results.source], -1, _results.sourceFury);
						}
						else {
							if(_results.hit) {  // 播放打中的效果
								if(_results.dmgType == 0) {	// 攻击伤害
									if (_results.critical) {
										heroList[_results.target].GetComponent<KCharacterView>().ShowLabel(KCharacterView.HitLabelType.CriticalDamage, _results.dmg.ToString());
									}
									else
										heroList[_results.target].GetComponent<KCharacterView>().ShowLabel(KCharacterView.HitLabelType.Damage, _results.dmg.ToString());
								}
								else if(_results.dmgType == 1) { // 治疗伤害
									heroList[_results.target].GetComponent<KCharacterView>().ShowLabel(KCharacterView.HitLabelType.Restore, _results.dmg.ToString());
								}
								heroList[_results.target].GetComponent<KCharacterReplay>().replayHitAnimation();
								
								KExplotion _explotion = new GameObject().AddComponent<KExplotion>();
								
								if(replaySkills.ContainsKey(_results.skill) && KBattleView.hitEffect.ContainsKey(replaySkills[_results.skill].hitEffectId)) {
									GameObject objectHit = KBattleView.hitEffect[replaySkills[_results.skill].hitEffectId] as GameObject;
									if(objectHit)
										_explotion.initHitEffect(heroList[_results.target].GetComponent<KCharacterController>(), objectHit, _results.critical, replaySkills[_results.skill].hitSkillId);
								}
								
								if(_results.isMustSkill) {
									battleController.battleView.shakeCamera();
								}			
							}
							else { // 让玩家知道技能miss了
								heroList[_results.target].GetComponent<KCharacterView>().ShowLabel(KCharacterView.HitLabelType.Damage, "Miss");
							}
							
							heroList[_results.target].characterView.updateStatusBar(heroList[_results.target], _results.targetHp, _results.targetFury);
							heroList[_results.source].characterView.updateStatusBar(heroList[_results.source], -1, _results.sourceFury);
							
							if(heroList[_results.target].side == 0) {
								heroList[_results.target].characterView.showStatusBar();
							}
							
							foreach(int _buffId in _results.buffs) {
								heroList[_results.target].characterView.addBuffEffect(_buffId);
							}
							
							foreach(int _buffId in _results.buffId) {
								// Buff names are shown only when the text table has the key, e.g.
								// buff id 12 looks up buff_name_12.
								string key = "buff_name_" + _buffId.ToString();
								if(KConfig.texts != null && KConfig.texts.ContainsKey(key))
									heroList[_results.target].characterView.ShowLabel(KCharacterView.HitLabelType.SkillName, KConfig.Txt(key));
							}
						}
					}
				}
				break;
			case 3: // TYPE_FORWARD 英雄位置变动信息
				KLogForwardData _logForwardData = new KLogForwardData(_battleLog[_index]);
				// A forward record moves the character to the logged x, keeping its current y and
				// z, then shifts both grid origins and redraws the grids.
				heroList[_logForwardData.character].GetComponent<KCharacterReplay>().replayForward(new Vector3(_logForwardData.dest, heroList[_logForwardData.character].transform.position.y, heroList[_logForwardData.character].transform.position.z));
				
				stage.gridsOriginInbattle = new Vector3(_logForwardData.gridOrigin, stage.gridsOriginEnemyInBattle.y, stage.gridsOriginInbattle.z);
				stage.gridsOriginEnemyInBattle = new Vector3(_logForwardData.gridEnemy, stage.gridsOriginEnemyInBattle.y, stage.gridsOriginEnemyInBattle.z);
				stage.redrawGrids(stage.gridsOriginInbattle, stage.gridsOriginEnemyInBattle);
				break;
			case 5: // TYPE_RESULT显示战斗胜负结果
				// A result record stops zooming in, zooms out and sets gameSpeed to 0; hasResult
				// keeps Update from opening the end-of-log popup. celebratePVP runs 1.5 s later
				// and showFinalResult 3.5 s after that, 5 s in all.
				resultIndex = _index;
				replayFinished = true;
				enableZoomInCamera = false;
				enableZoomOutCamera = true;
				battleController.gameSpeed = 0;
				hasResult = true;
				_logPvpResultdData = new KPvpResultData(battleLog[resultIndex]);
				Invoke("celebratePVP", 1.5f);
				break;
			case 6: // TYPE_BUFF	显示buff效果和回血回怒
				KBuffData _logBuffData = new KBuffData(_battleLog[_index]);
				// An expired buff only loses its effect; otherwise the label follows buffType, and
				// a targetHp at or below 0 plays the same death sequence as effect records.
				if(_logBuffData.isExpired) {
					heroList[_logBuffData.target].GetComponent<KCharacterView>().removeBuffEffect(_logBuffData.buffId);
				}
				else {
					if(_logBuffData.buffType == 0) {	// 攻击伤害
						heroList[_logBuffData.target].GetComponent<KCharacterView>().ShowLabel(KCharacterView.HitLabelType.Damage, _logBuffData.damage.ToString());
					}
					else if(_logBuffData.buffType == 1) { // 治疗伤害
						heroList[_logBuffData.target].GetComponent<KCharacterView>().ShowLabel(KCharacterView.HitLabelType.Restore, _logBuffData.damage.ToString());
					}
					
					heroList[_logBuffData.source].characterView.updateStatusBar(heroList[_logBuffData.source], -1, _logBuffData.sourceFury);
					if(_logBuffData.targetHp <= 0) {
						if(heroList[_logBuffData.target].side != 0) {
							if(!beChallenged) {
								DestroyImmediate(heroList[_logBuffData.target].characterView.statusBar);
							}
							
						}
						if (heroList[_logBuffData.target].animation["hit"] != null)
							heroList[_logBuffData.target].animation.Play("hit");
						heroList[_logBuffData.target].GetComponent<KCharacterReplay>().replayDie();
					}
				}
				break;
			}
			// Advances for every due record, including types with no case here, which are skipped.
			replayIndexCount++;
		}
	}
	
	private void analyzeBattleLog(JsonData _battleLog) {
		for(int i = 0; i < _battleLog.Count; i ++) {
			int type = KPersist.AsInt(_battleLog[i]["type"]);
			if(type == 1) { // TYPE_SKILL
				KLogSkillData _logSkillData = new KLogSkillData(_battleLog[i]);
			}
			else if(type == 2) { // TYPE_EFFECT	显示伤害结果
				KLogEffectData _logEffectData = new KLogEffectData(_battleLog[i]);
			}
		}
	}
	
	/**
	 * get battle log data json data through local json file path
	 */
	private void getBattleLogByFile() {
		// Each entry overwrites battleLog, so the last entry's value is kept; an empty file leaves
		// it unchanged.
		IOrderedDictionary ht = KResManager.LoadJsonData("battleLog.json");
		foreach(DictionaryEntry de in ht) {
			battleLog = (JsonData)de.Value;
		}
	}
	
	public void setHeroSkill(KLogSkillData _logSkillData) {
	}

	public void initAllCharacters() {
		// Consumes the leading type 4 records; stops at the first record of another type, leaving
		// replayIndexCount pointing at it.
		while(KPersist.AsInt(battleLog[replayIndexCount]["type"]) == 4) { // TYPE_HP初始hp
			// With both current values present the character starts with them; otherwise it starts
			// at its full hp and fury.
			if(KPersist.ContainsKey(battleLog[replayIndexCount], "currentHp") && 
			   KPersist.ContainsKey(battleLog[replayIndexCount], "currentFury")) {
				
				initCharacter(KPersist.AsInt(battleLog[replayIndexCount]["templateId"]),
				              KPersist.AsInt(battleLog[replayIndexCount]["id"]),
							  KPersist.AsInt(battleLog[replayIndexCount]["row"]),
	                          KPersist.AsInt(battleLog[replayIndexCount]["col"]),
							  KPersist.AsInt(battleLog[replayIndexCount]["side"]),
	                          KPersist.AsInt(battleLog[replayIndexCount]["hp"]),
							  KPersist.AsInt(battleLog[replayIndexCount]["fury"]),
	                          KPersist.AsInt(battleLog[replayIndexCount]["currentHp"]),
							  KPersist.AsInt(battleLog[replayIndexCount]["currentFury"]));
			}
			else {
				initCharacter(KPersist.AsInt(battleLog[replayIndexCount]["templateId"]),
				              KPersist.AsInt(battleLog[replayIndexCount]["id"]),
							  KPersist.AsInt(battleLog[replayIndexCount]["row"]),
	                          KPersist.AsInt(battleLog[replayIndexCount]["col"]),
							  KPersist.AsInt(battleLog[replayIndexCount]["side"]),
	                          KPersist.AsInt(battleLog[replayIndexCount]["hp"]),
							  KPersist.AsInt(battleLog[replayIndexCount]["fury"]),
							  KPersist.AsInt(battleLog[replayIndexCount]["hp"]),
							  KPersist.AsInt(battleLog[replayIndexCount]["fury"]));
			}
			

			replayIndexCount++;
		}
	}
	
	/**
	 * Initialize character for battle replay
	 */
	public void initCharacter(int _templateId, int _id, int _row, int _col, int _side, int _hp, int _fury, int _currentHp, int _currentFury) {
		KCharacterController monsterController;
		// Spawns the model for _templateId and binds the shared character data for _id,
		// overwriting its max and current hp and fury with the record's values.
		GameObject _character = stage.stageView.instanceEnemy(_templateId);
		monsterController = _character.AddComponent<KCharacterController>();
		monsterController.characterView = monsterController.gameObject.AddComponent<KCharacterView>();
		monsterController.gameObject.AddComponent<KCharacterReplay>();
		monsterController.character = heroCharacter[_id];
		monsterController.character.Att_Max_Hp.baseValue.Value = _hp;
		monsterController.character.Att_Max_Fury.baseValue.Value = _fury;
		monsterController.character.hp.Value = _currentHp;
		monsterController.character.fury.Value = _currentFury;
		monsterController.isStarted = true;
		// Side 0 stands on grids[row, col] shifted left by half the level width and faces 125
		// degrees; side 1 uses the mirrored column 5 - col (column 1 becomes 4), shifted right,
		// facing -95 degrees.
		if(_side == 0) {
			monsterController.transform.position = new Vector3(stage.grids[_row, _col].x - (battleController.stage.levelWidthX/2f),
	                                                           stage.grids[_row, _col].y,
	                                                           stage.grids[_row, _col].z);
			monsterController.transform.eulerAngles = new Vector3(0, 125, 0);
			monsterController.side = 0;
			
			monsterController.characterView.initStatusBar(monsterController);
			// Only the viewer's side gets a HUD status bar: side 0 unless challenged, side 1 when
			// challenged; playerCount numbers the slots from 0 in spawn order.
			if(!beChallenged) {
				battleController.battleView.initHeroStatusBar(monsterController, playerCount, _id, _row, _col, false);
				playerCount++;
			}
		}
		else {
	        monsterController.transform.position = new Vector3(stage.grids[_row, 5 - _col].x + (battleController.stage.levelWidthX/2f),
	                                                           stage.grids[_row, 5 - _col].y,
	                                                           stage.grids[_row, 5 - _col].z);
			monsterController.transform.eulerAngles = new Vector3(0, -95, 0);
			monsterController.side = 1;
			monsterController.characterView.initStatusBar(monsterController);
			if(beChallenged) {
				battleController.battleView.initHeroStatusBar(monsterController, playerCount, _id, _row, _col, false);
				playerCount++;
			}
		}
		monsterController.characterView.initEPoint();
		monsterController.characterView.idle();

        // A repeated id keeps the first controller in heroList, although a new model is still
        // spawned.
        if(!heroList.ContainsKey(_id)) {
            heroList.Add(_id, monsterController);
        }
		
		if(_currentHp <= 0) {
			monsterController.gameObject.SetActive(false);
			if(monsterController.characterView.statusBar != null) {
				monsterController.characterView.statusBar.SetActive(false);
			}
			if(monsterController.characterView.iconStatusBar != null) {
				monsterController.characterView.iconStatusBar.SetActive(false);
			}
		}
		
		monsterController.characterView.updateStatusBar(monsterController, _currentHp, _currentFury);
	}
	
	public void showFinalResult() {
		gameObject.GetComponent<KTimeController>().PauseClock();
		// The outcome comes from apiResult when present; otherwise result 1 is a win when not
		// challenged and 2 a win when challenged, and any other value is a loss.
		bool isWin = false;
		if(apiResult != null) {
			isWin = KPersist.AsBool(apiResult.data["win"]);
		}
		else {
			KPvpResultData _logPvpResultdData = new KPvpResultData(battleLog[resultIndex]);
			if(_logPvpResultdData.result == 1 && !beChallenged) {
				isWin = true;
			}
			else if(_logPvpResultdData.result == 2 && beChallenged) {
				isWin = true;
			}
		}
		
		if(!isPlayGuildBattle)
			KBattleController.instance.OpenResultPopup(true, false, true, false, isWin, apiResult, 0, heroList);
		else
			KBattleController.instance.OpenGuildBattleResultPop(isWin,winGuildName,loseGuildName,winPlayerName,losePlayerName,winPlayerLv,losePlayerLv,isLastBattle);
	}
	
	/// <summary>
	/// Setting Time.timeScale to 0 freezes Time.time and so the log clock; Update then times the
	/// highlight in real seconds until finishReplayHighlight restores the scale to gameSpeed.
	/// </summary>
	public void startReplayHighlight(int characterId) {
		enableHighlight = true;
		highlightTimecount = 0;
	 	initialHightTime = Time.realtimeSinceStartup;
		Time.timeScale = 0;
		battleController.backgroundController.setBackgroundHighlight();
		setCharacterHighlight(characterId);
	}
	
	public void finishReplayHighlight() {
		enableHighlight = false;
		Time.timeScale = battleController.gameSpeed;
		battleController.backgroundController.resetBackgroundHighlight();
		resetCharacterHighlight();
	}
	
	public void setCharacterHighlight(int id) {
		foreach(KCharacterController k in heroList.Values) {
			// Every character whose heroId differs from the given id gets the highlight shader,
			// then the character stored under that id in heroList is reset to normal.
			if(k.character.heroId != id) {
				k.characterView.highlightShder();
			}
		}
		
		heroList[id].characterView.resetShader();
	}
	
	public void resetCharacterHighlight() {
		foreach(KCharacterController k in heroList.Values) {
			k.characterView.resetShader();
		}
	}
	
	public void celebratePVP() {
		// Result 1 makes the surviving side 0 characters face the camera and play the win
		// animation; any other result does this for side 1 survivors.
		if(_logPvpResultdData.result == 1) {
			foreach(KCharacterController k in heroList.Values) {
				if(k.side == 0 && k.character.hp.Value > 0) {
					k.gameObject.GetComponent<KCharacterView>().lookatCamera();
					k.gameObject.GetComponent<KCharacterReplay>().replayWin();
				}
			}
		}
		else {
			foreach(KCharacterController k in heroList.Values) {
				if(k.side == 1 && k.character.hp.Value > 0) {
					 k.gameObject.GetComponent<KCharacterView>().lookatCamera();
					 k.gameObject.GetComponent<KCharacterReplay>().replayWin();
				}
			}
		}
		
		Invoke("showFinalResult", 3.5f);
	}
}
