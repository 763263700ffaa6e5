/*
 * Runs the scripted tutorial battle while KBattleTutorial.isBattleTutorial is set. Each frame
 * Update checks the wave index, the time remaining and hero fury to freeze the screen and open
 * quest conversations, naming FinishConversation2, FinishConversation3 or mustSkillFinger as the
 * method to resume with. After conversation 2, fingerTutorial shows an animated finger for two
 * drags in turn, counted by indexCount; when both land, skills on both sides resume. Flags such as
 * hasPauseSkill and haveCreateConversation2 make each step fire once, and hasCreateFinger1 is
 * shared by the skill and drag fingers.
 */
using UnityEngine;

public class KBattleTutorialController : MonoBehaviour {
	public KBattleController bc;
	public static bool enableDrag=false;
	public int indexCount=0;
	public GameObject UIFinger;
	public GameObject UIFingerBG;
	public GameObject UIFinger2;
	public GameObject uiFinger;
	public GameObject uiFingerBg;
	public bool hasCreateFinger1 = false;
	public bool enableMoveFinger1 = false;
	public static int targetRow;
	public static int targetCol;
	public float initTime;
	public Vector3 originalPosition;
	public Vector3 deltaDistance;
	public bool passSkillTutorial=false;
	public KUIBattleSkill battleSkill;
	public bool hasShowConversation=false;
	public static bool passDragTutorail=false;
	public bool haveCreateConversation2=false;
	public bool finishConversation2=false;
	public bool haveCreateConversation3=false;
	public KCharacterController heroZeus;
	public bool hasPauseSkill=false;
	public static KBattleTutorialController instance = null;
	// Use this for initialization
	void Start () {
		if(!KBattleTutorial.isBattleTutorial){
			// Without the tutorial flag the object is switched off, which stops its Update.
			gameObject.active = false;
		}
		bc=KBattleController.getInstance();
		// These statics outlive the instance, so each battle starts with them false.
		passDragTutorail=false;
		enableDrag=false;
	}
	
	// Update is called once per frame
	void Update () {
		if (!KBattleTutorial.isBattleTutorial) {
			return;	
		}
		// Runs before the scripted steps; while hasCreateFinger1 is set, neither the skill finger
		// nor a drag finger is created again.
		mustskillTutorial();

		//干扰
		if(!haveCreateConversation2){
			// In wave index 1, skills on both sides are disabled once timeRemaining reaches 85.04;
			// at 83.04 the screen freezes and conversation 9002 opens, if the battle has started
			// and is not paused.
			if(!hasPauseSkill && bc.stage.currentWaveIndex == 1 && bc.timeController.timeRemaining <= 85.04f && bc.isBattleStart()){
				pauseHeroSkill();
				hasPauseSkill = true;
			}
			if(bc.stage.currentWaveIndex == 1 && bc.timeController.timeRemaining <= 83.04f && bc.isBattleStart() && !bc.isPaused){
				haveCreateConversation2 = true;
				bc.freezeScreen();
				KMainUI.StartQuestConversation(90000,9002,this,"FinishConversation2");
			}
		}
		
		//移动教学

		if(finishConversation2){
			// Step 0 guides template 14 from cell (0,1) to (0,2), step 1 template 5 from (2,1) to
			// (2,2); the statics get the same target cell, while fingerTutorial uses its own
			// parameters of those names.
			if(indexCount==0){
				targetRow=0;
				targetCol=2;
				fingerTutorial(7f,14,0,1,0,2);
			}else if(indexCount==1){
				targetRow=2;
				targetCol=2;
				fingerTutorial(7f,5,2,1,2,2);
			}
		}

		//结尾对话
		if(!haveCreateConversation3){
			if(bc.stage.currentWaveIndex == 2)
			{
				// findHeroZeus is retried each frame of wave index 2 until template 27 is found;
				// the closing conversation starts when that hero's fury equals its maximum.
				if(heroZeus == null){
					findHeroZeus();
				}else if(heroZeus.character.fury.Value == heroZeus.character.Att_Max_Fury.Total() && bc.isBattleStart() && !bc.isPaused){
					haveCreateConversation3 = true;
					bc.freezeScreen();
					KMainUI.StartQuestConversation(90000,9003,this,"FinishConversation3");
				}
			}
		}
	}
	
	public void FinishConversation2(){
		bc.cancelFreezeScreen();
		finishConversation2 = true;
	}
	
	public void showTutorialFinger(Vector3 position) {
		uiFinger = NGUITools.AddChild(bc.popupRoot,UIFinger);
		uiFingerBg = NGUITools.AddChild(bc.popupRoot,UIFingerBG);
		// Maps the world position to screen pixels with the main camera, then into UI space with
		// the UI camera, so the finger sits over the grid cell.
		Vector3 temp = Camera.main.WorldToScreenPoint(position+new Vector3(0,0,0));
		uiFinger.transform.position = bc.battleView.uiCamera.ScreenToWorldPoint(temp);
		uiFingerBg.transform.position = bc.battleView.uiCamera.ScreenToWorldPoint(temp);
	}
	
	private bool finishDragPlayer(int templateId,int targetRow, int targetCol){
		if(bc.battleView.dragController.CharacterS!=null){
			// True only when the dragged character has the given template id and its drag
			// destination is the target cell; false while nothing is dragged.
			if (bc.battleView.dragController.CharacterS.character.heroId == templateId && bc.battleView.dragController.CharacterS.gridDragToRow == targetRow && bc.battleView.dragController.CharacterS.gridDragToColumn == targetCol)
			{
				return true;
			}else{
				return false;
			}
		}else{
			return false;
		}
	}

	public void fingerTutorial(float time,int templateId,int originalRow, int originalCol, int targetRow, int targetCol){
		// Example: time 7 fires once timeRemaining is at most 83; hasCreateFinger1 stops a second
		// finger for the same step.
		if(bc.stage.currentWaveIndex == 1 && bc.timeController.timeRemaining<=90f-time && bc.isBattleStart() && !hasCreateFinger1) {
			bc.freezeScreen();
			showTutorialFinger(bc.stage.grids[originalRow,originalCol]);
			hasCreateFinger1 = true;
			originalPosition = uiFinger.transform.position;
			Vector3 temp = Camera.main.WorldToScreenPoint(bc.stage.grids[targetRow,targetCol]+new Vector3(0,0,0));
			deltaDistance = bc.battleView.uiCamera.ScreenToWorldPoint(temp)-uiFinger.transform.position;
			enableMoveFinger1 = true;
			initTime = Time.realtimeSinceStartup;
			enableDrag=true;
			bc.battleView.dragController.tutorialCharacter=templateId;
		}				
		
		if(enableMoveFinger1){
			if(Time.realtimeSinceStartup-initTime>=1f){
				// Elapsed real seconds times ten, reduced below 10, makes a sweep that repeats
				// every second: after 2.35 s, 23.5 becomes 3.5 and the finger is 35% of the way;
				// realtimeSinceStartup ignores Time.timeScale.
				float traceTime=(Time.realtimeSinceStartup-initTime)*10;
				while(traceTime>=10){
					traceTime=traceTime-10;
				}
				uiFinger.transform.position = originalPosition+(traceTime*deltaDistance/10);
			}
			
			if(finishDragPlayer(templateId,targetRow,targetCol)){
				enableMoveFinger1=false;
				bc.cancelFreezeScreen();
				//destroy
				Destroy(uiFinger);
				Destroy(uiFingerBg);
				enableDrag=false;
				hasCreateFinger1 = false;
				
				indexCount++;
				
				// After the second drag indexCount is 2: dragging stays enabled, skills resume on
				// both sides and hasPauseSkill is cleared.
				if(indexCount>1)
				{
					enableDrag=true;
					passDragTutorail = true;
					continueHeroSkill();
					hasPauseSkill = false;
				}
			}
		}
	}
	
	public void mustskillTutorial(){
		//属性教学
		if(!passSkillTutorial && !hasShowConversation && !hasCreateFinger1){
			//获取cell
			battleSkill = KBattleController.getInstance().battleView.charaterStatusBar[2].GetComponent<KUIBattleSkill>();
			KCharacterController hero = bc.playerFormation.IdCharacterDict[battleSkill.id];
			if(hero.character.fury.Value >= hero.character.Att_Max_Fury.Total()){
				bc.freezeScreen();
				KMainUI.StartQuestConversation(90000,9001,this,"mustSkillFinger");
				hasShowConversation = true;
			}
		}
	}

	public void mustSkillFinger(){
		if(!hasCreateFinger1){
			uiFinger = NGUITools.AddChild(bc.popupRoot,UIFinger2);
			uiFinger.transform.position = battleSkill.transform.position;
			hasCreateFinger1 = true;
			// hasShowConversation returns to false, but hasCreateFinger1 now blocks
			// mustskillTutorial until finishMustskillTutorial clears it.
			hasShowConversation=false;
		}
	}
	
	public void finishMustskillTutorial(){
		// passSkillTutorial ends the fury check; clearing hasCreateFinger1 also lets a drag finger
		// be created.
		passSkillTutorial = true;
		hasCreateFinger1 = false;
		if(uiFinger!=null){
			DestroyImmediate(uiFinger.gameObject);
		}
		bc.isPaused=false;
	}
	
	public static KBattleTutorialController getInstance() {
		if (instance == null){
			// Looked up by the "battleTutorial" tag on the first call and cached in the static
			// field.
			instance = (KBattleTutorialController)GameObject.FindWithTag("battleTutorial").GetComponent<KBattleTutorialController>();
		}
		return instance;
	}
	
	
	public void findHeroZeus(){
		var list = bc.stage.EnemyFormation().IdCharacterDict;
		foreach(KCharacterController temp in list.Values) {
			// Each match has its skill disabled, and the last match found is kept;
			// FinishConversation3 re-enables only that one.
			if(temp.character.heroId == 27){
				heroZeus = temp;
				heroZeus.disableSkill = true;
			}
		}
		
	}
	
	public void FinishConversation3(){
		bc.cancelFreezeScreen();
		heroZeus.disableSkill = false;
	}
	
	public void pauseHeroSkill(){
		foreach(KCharacterController temp in bc.stage.EnemyFormation().IdCharacterDict.Values) {
			temp.disableSkill = true;
		}
		
		foreach(KCharacterController temp in bc.playerFormation.IdCharacterDict.Values) {
			temp.disableSkill = true;
		}
	}
	
	public void continueHeroSkill(){
		foreach(KCharacterController temp in bc.stage.EnemyFormation().IdCharacterDict.Values) {
			temp.disableSkill=false;
			// resetSkill is called after re-enabling each character on both sides.
			temp.resetSkill();
		}
		
		foreach(KCharacterController temp in bc.playerFormation.IdCharacterDict.Values) {
			temp.disableSkill=false;
			temp.resetSkill();
		}
	}
}
