/*
 * Drives how one battle character looks and sounds: its animations, the tint of its body
 * renderers, its status bars, popup labels, skill, missile and buff effects, dropped items and
 * sounds. Awake and Start return early outside the "Battle" scene. Start stores the starting
 * rotation, plays idle, collects the body-tagged children and adds an AudioSource. Most methods
 * read the sibling KCharacterController (side, hp, boss flag) and the KBattleController singleton
 * (stage grids, views, UI camera). initStatusBar must run before updateStatusBar, which reads the
 * sliders it assigns. Delayed steps such as restoring tint, hiding bars and destroying effects use
 * Invoke with method names as strings, so renaming those methods stops the calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class KCharacterView : MonoBehaviour {
	/// <summary>
	/// Chooses which popup prefab ShowLabel creates; CriticalDamage also puts a localized critical
	/// word in front of the text.
	/// </summary>
	public enum HitLabelType
	{
		// 伤害
		Damage,
		// 恢复
		Restore,
		// 暴击伤害
		CriticalDamage,
		// 应用技能名称
		SkillName,
		// 应用必杀技名称
		MustSkillName,
	}
	/// <summary>
	/// Set in Awake from the singleton, so it stays null outside the Battle scene and every method
	/// that uses it only works there.
	/// </summary>
	public KBattleController battleController;
	public bool isMagic;
	/// <summary>
	/// Vertical offset above the transform for status bars and popup labels; initStatusBar replaces
	/// it with the collider's bounds height, or 2.5 when there is no collider.
	/// </summary>
	public float height = 2.5f;
	/// <summary>
	/// Filled in Start with children tagged body, body2 or body3; hitShader, resetShader and
	/// highlightShder tint every material in this list.
	/// </summary>
	public List<GameObject> characterBody = new List<GameObject>();
	private Shader shaderVertexLit= Shader.Find ("VertexLit");
	public int pos;
	
	private bool playingSkill;
	private float pausedAnimationSpeed;
	
	public Vector3 movingDest;
	//character attack
	public GameObject statusBar;
	/// <summary>
	/// Assigned by initStatusBar: from the shared boss bar for bosses, otherwise from child 1 (hp)
	/// and child 0 (fury) of an instantiated bar.
	/// </summary>
	public UISlider hpSlider, furySlider;
	public UILabel hpSliderPercent;
	public float furyIncreaseSpeed;
	//creen show
	public GameObject iconStatusBar;
	/// <summary>
	/// Read by updateStatusBar, DestroyStatusBar and the fury border methods but never assigned in
	/// this class, so they must be set before those run.
	/// </summary>
	public UISlider iconHpSlider,iconFurySlider;
	//must skill
	public Transform mksDescription;
	/// <summary>
	/// The current fury border instance, parented under the icon fury slider's parent; it is
	/// replaced by changeFuryBorderEffect and destroyed by finishFuryBorderEffect or
	/// DestroyStatusBar.
	/// </summary>
	public GameObject furyBorderEffect;
	public int skillType;
	//admin missile
	public float missleTime;
	
	Vector3 targetStepPosition;
	
	//init Rotation for back
	public Quaternion OriginalRotation;
	public bool enableResetRotaion;
	
	//mustskill effect
	public GameObject mustkillProcessEffectPrefab;
	public enum missileRoute{ 
		line=0, //line route
		parabola=1
	};
	public missileRoute missileRouteType;
	
	//Drag Skill
	public Quaternion DragOriginalRotation;

	public KCharacterController ccSwitched;
	public KDragCharacter DragController;
	public GameObject MustSkillEffect;
	/// <summary>
	/// Set to DefaultMissileType by prepareMissilePrefab, but only when both the missile and hit
	/// effects are found.
	/// </summary>
	int SkillMissileType;
	public int DefaultMissileType;
	public float SkillMissileDuration;
	GameObject DeadAnimation;
	Dictionary<int,string> DeadAnimationName;
	/// <summary>
	/// The single live release effect; initSkillObject destroys any earlier one before making a new
	/// one, and a timer removes it after 2.2 seconds.
	/// </summary>
	public GameObject AttackEffect;
	public GameObject MissileEffect;
	public GameObject dropObject;
	public Vector3 BattleMovePosition;
	public bool isReset;
	public bool isReach;
	public float moveTimeCount;
	public bool enableMoveTimeCount;
	public float reachTime;
	public Vector3 targetPosition;
	/// <summary>
	/// Ensures a character gets at most one status bar; it is set even for virtual characters,
	/// which get none.
	/// </summary>
	private bool hasCreateStatusBar;
	private bool enableSimulateSkill;
	public AudioSource characterAudio;
	// Use this for initialization
	void Awake () {
		if(Application.loadedLevelName!="Battle")
				return;
		
		battleController= KBattleController.getInstance();
	}
	void Start(){
		if(Application.loadedLevelName!="Battle")
				return;
		
		// Captured before the character turns at all; rotateToForward and resetCharacter return to
		// this rotation.
		OriginalRotation=transform.rotation;
		idle();
	
		//get characterbody
		foreach(Transform sprites in GetComponentsInChildren<Transform>()){
			if(sprites.gameObject.tag=="body" || sprites.gameObject.tag=="body2" || sprites.gameObject.tag=="body3"){
				characterBody.Add(sprites.gameObject);
			}
		}
		
		//character attack sound
		characterAudio=gameObject.AddComponent<AudioSource>();
		characterAudio.playOnAwake=false;
		
		//Drag skill initial
		if(KBattleController.isPvpReplay()){
		
		}
		else{
			DragController=Camera.main.GetComponent<KDragCharacter>();
		}
	}
		// Update is called once per frame
	void Update () {
	}
	
	public void initStatusBar(KCharacterController _characterController){
		if(!hasCreateStatusBar){
			// Virtual characters skip bar creation but are still marked as created below, so a
			// later call cannot give them a bar.
			if(!_characterController.isVirtual){
				if(gameObject.collider!=null)
					height = gameObject.collider.bounds.size.y;
				else
					height = 2.5f;
				
				// A boss reuses the one fixed boss bar from the battle view; its name and icon
				// come from the raid selected by KPageFormation.sagaId.
				if(_characterController.character.isBossFromJson){
					statusBar=battleController.battleView.bossStatusBar;
					statusBar.active=true;
					hpSlider=statusBar.transform.FindChild("BossHp").GetComponent<UISlider>();
					furySlider=statusBar.transform.FindChild("BossFury").GetComponent<UISlider>();	
					hpSliderPercent=hpSlider.transform.FindChild("Percent").GetComponent<UILabel>();
					
					statusBar.transform.FindChild("BossName").GetChild(0).GetComponent<UILabel>().text = KPlayer.Instance().raids[KPageFormation.sagaId].boss.name;
					statusBar.transform.FindChild("BOSSIcon").GetComponent<UISprite>().spriteName = KPlayer.Instance().raids[KPageFormation.sagaId].boss.IconSpriteName();
				}
				else{
					// Non-boss characters get their own bar, picked from the prefab array by side
					// (0 or 1).
					statusBar=Instantiate(
						battleController.battleView.statusBarPrefab[_characterController.side],
						transform.position,
						Quaternion.identity) as GameObject;
					hpSlider=statusBar.transform.GetChild(1).GetComponent<UISlider>();
					furySlider=statusBar.transform.GetChild(0).GetComponent<UISlider>();
				}
				// Side 0 bars start hidden; showStatusBar can show one for half a second.
				if(_characterController.side==0){
					statusBar.active=false;
				}
				// Both bar layouts are expected to have a label at child 1, child 2; its font size
				// is set to 20.
				Transform battleLevelTransform=statusBar.transform.GetChild(1).GetChild(2);
				UILabel battleLevelLabel=battleLevelTransform.GetComponent<UILabel>();
				battleLevelLabel.fontSize=20;
			}
			hasCreateStatusBar = true;
		}
	}
	public void updateStatusBarPosition(KCharacterController _characterController){
		// Aims 0.3 units above the top at height, projects that point through the main camera to
		// screen space, then back into world space with the UI camera so the bar lines up on
		// screen.
		Vector3 statusBarPosition =  Camera.main.WorldToScreenPoint(new Vector3(transform.position.x, transform.position.y+height+0.3f, transform.position.z));
		if(statusBar!=null){
			statusBar.transform.position = battleController.battleView.uiCamera.ScreenToWorldPoint(statusBarPosition);
		}
	}
	//update status bar
	public void updateStatusBar(KCharacterController _characterController, int currentHp, int currentFury){
		// Nothing is updated while this character's object is inactive.
		if(!gameObject.active)
			return ;
		
		
		// The boss bar stays fixed on screen, so only non-boss bars are moved to follow the
		// character.
		if(!_characterController.character.isBossFromJson){
			Vector3 statusBarPosition =  Camera.main.WorldToScreenPoint(new Vector3(transform.position.x, transform.position.y+height+0.3f, transform.position.z));
			if(statusBar!=null){
				statusBar.transform.position = battleController.battleView.uiCamera.ScreenToWorldPoint(statusBarPosition);
			}
		}
		
		//own hp
		if(_characterController.side==1){ 
			if(battleController.isInHighlight){
				
			}
			
			// A negative hp or fury leaves that slider unchanged, so a caller can update just one
			// of them.
			if(currentHp>=0)
			{
				// Example: 333 of 1000 hp gives 0.333; Round(0.333 × 10000) = 3330, and dividing
				// by 100 shows "33.3%", a percentage with up to two decimals.
				float totalHp1 = (float) currentHp/(float)_characterController.character.Att_Max_Hp.Total();
				hpSlider.value=totalHp1;
				if(hpSliderPercent!=null){
					hpSliderPercent.text=(((Mathf.Round(totalHp1*10000))/100).ToString())+"%";
				}
			}
			if(currentFury>=0){
				furySlider.value= (float) currentFury/(float)_characterController.character.Att_Max_Fury.Total();
			}
		}
		//enemy hp
		else if(_characterController.side==0){
			if(currentHp>=0){
				hpSlider.value = (float)currentHp/(float)_characterController.character.Att_Max_Hp.Total();
			}
			if(currentFury>=0){
				furySlider.value=  (float) currentFury/(float)_characterController.character.Att_Max_Fury.Total();
			}
		}
		//Battle ICON status hp
		if(KPageFormation.battleType == KPageFormation.BattleType.pvp){
			if(KReplay.beChallenged && _characterController.side==1){
				if(currentHp>=0){
					iconHpSlider.value = (float)currentHp/(float)_characterController.character.Att_Max_Hp.Total();
				}
				if(currentFury>=0){
					iconFurySlider.value=  (float) currentFury/(float)_characterController.character.Att_Max_Fury.Total();
				}
			}
			else if(!KReplay.beChallenged && _characterController.side==0){
				if(currentHp>=0){
					iconHpSlider.value = (float)currentHp/(float)_characterController.character.Att_Max_Hp.Total();
				}
				if(currentFury>=0){
					iconFurySlider.value=  (float) currentFury/(float)_characterController.character.Att_Max_Fury.Total();
				}
			}
		}
		else{
			if(_characterController.side==0){
				if(currentHp>=0){
					iconHpSlider.value = (float)currentHp/(float)_characterController.character.Att_Max_Hp.Total();
				}
				if(currentFury>=0){
					iconFurySlider.value=  (float) currentFury/(float)_characterController.character.Att_Max_Fury.Total();
				}
			}
		}		
	}
	/// <summary>
	/// Hides the bar, greys out the icon and turns off its KUIBattleSkill, empties both icon
	/// sliders and removes the fury border.
	/// </summary>
	public void DestroyStatusBar(){
		statusBar.active=false;
		iconStatusBar.GetComponent<UISprite>().color=Color.grey;
		iconStatusBar.GetComponent<KUIBattleSkill>().isActive=false;
		iconHpSlider.value=0;
		iconFurySlider.value=0;
		Destroy(furyBorderEffect);
	}
	
	public void StatusBarCover(){
		// Darkens the hp bar to grey 50/255 while a must-skill highlight is active.
		hpSlider.foregroundWidget.color=new Color(50/255f,50/255f,50/255f,1f);
	}
	public void StatusBarUncover(){
		hpSlider.foregroundWidget.color=new Color(255f,255f,255f,255f);
	}
	
	//dieAnimation
	public void dieAnimation(KCharacterController characterController){
		// Only in quest and discovery battles does a dying side 1 character hide its bar and spawn
		// gold and treasure drops.
		if(KPageFormation.battleType==KPageFormation.BattleType.quest || KPageFormation.battleType==KPageFormation.BattleType.discovery){
			if(characterController.side==1){
				statusBar.SetActive(false);
			
				//drop item
				if(characterController.dropGoldCount>0){
					dropAnimation(0,characterController.dropGoldCount);
				}
				if(characterController.dropTreasureCount>0){
					dropAnimation(1,characterController.dropTreasureCount);
				}
			}
		}
		
		
		// When a "dead" clip exists, dieCharacter runs once the clip's length has passed;
		// otherwise a dead effect may be loaded from Resources "DeadEffect/<deadType>" while skill
		// effects are on, and the character dies at once.
		if(animation["dead"]){
			animation.Play("dead");
			float _animationTime=animation["dead"].length;
			Invoke("dieCharacter",_animationTime);
		}
		else{
			if(KLocalConfig.Instance().skillEffectOn){
				if(characterController.character.deadType!=null){
					GameObject deadEffect=Resources.Load("DeadEffect/"+characterController.character.deadType, typeof(GameObject)) as GameObject;
					if(deadEffect!=null){
						GameObject deadEffectInsance=Instantiate(deadEffect,transform.position, Quaternion.identity) as GameObject;
					}
				}
			}
			dieCharacter();
		}
		
		
		
		// In a PvP battle where the player was challenged, side 1 icons are cleared; in every
		// other case side 0 loses its icon bar and enemyCount goes down by one.
		if(KPageFormation.battleType == KPageFormation.BattleType.pvp && KReplay.beChallenged){
			if(characterController.side==1){
				DestroyStatusBar();
			}
		}
		else{
			if(characterController.side==0){
				battleController.enemyCount--;
				DestroyStatusBar();
			}
		}
	}
	
	/// <summary>
	/// Spawns de objects (one per call) that fly toward the UI gold or treasure counter found by
	/// tag; a dropType other than 0 or 1 leaves the prefab null, and nothing is spawned.
	/// </summary>
	public void dropAnimation(int dropType,int dropCount){
		//generate dropObject
		GameObject dropPrefab=null;
		Vector3 dropUI=Vector3.zero;
		int de=0;
		switch(dropType){
		case 0://gold
			dropPrefab=battleController.battleView.dropGold;
			// The UI counter's position is stored as a screen point from the UI camera and turned
			// back into world space by the same camera before each drop is set up.
			dropUI=battleController.battleView.uiCamera.WorldToScreenPoint(GameObject.FindWithTag("UIGold").transform.position);
			de=1;
		break;
		case 1://treasure
			dropPrefab=battleController.battleView.dropTreasure;
			dropUI=battleController.battleView.uiCamera.WorldToScreenPoint(GameObject.FindWithTag("UITreasure").transform.position);
			de=1;
		break;
		}
		
		if(dropPrefab!=null)
		{
			for(int i=0;i<de;i++)
			{
				if(dropType==0)
				{
					dropObject=Instantiate(
					dropPrefab,
					transform.position-new Vector3(0,0,0),
					Quaternion.identity) as GameObject;
					dropObject.transform.localScale=new Vector3(1,1,1);
				}
				else if(dropType==1)
				{
					
					// Treasure drops are offset randomly from the character, by up to ±0.25 in x
					// and ±0.2 in y.
					dropObject=Instantiate(
					dropPrefab,
					transform.position+new Vector3(UnityEngine.Random.Range(-2.5f,2.5f)/10,UnityEngine.Random.Range(-2.0f,2.0f)/10,0),
					Quaternion.identity) as GameObject;
					dropObject.transform.localScale=new Vector3(1,1,1);
				}
				Vector3 to=battleController.battleView.uiCamera.ScreenToWorldPoint(dropUI);
				// Particle to World
				dropObject.GetComponent<KDrop>().setInitPosition(Vector3.zero,to);
				
				if(dropType==0){
					// goldDrop holds the count for both drop types; typeDrop tells KDrop which
					// kind it is.
					dropObject.GetComponent<KDrop>().goldDrop=dropCount;
				}else{
					dropObject.GetComponent<KDrop>().goldDrop=dropCount;
				}
				
				dropObject.GetComponent<KDrop>().typeDrop=dropType;
			}
		}	
	}
	
	//animation then enemy dead
	public void dieCharacter(){
		// Outside PvP, a dying side 0 character fires its dead skill; bosses stay active after
		// death, while all other characters are deactivated.
		if(KPageFormation.battleType != KPageFormation.BattleType.pvp){
			if(gameObject.GetComponent<KCharacterController>().side==0){
				LaunchDeadSkill(gameObject.GetComponent<KCharacterController>());
			}
		}
		//boss
		if(!gameObject.GetComponent<KCharacterController>().character.isBossFromJson){
			gameObject.SetActive(false);
		}
	}
	
	//pause animation
	public void pauseAnimation(){
		// A speed of 0 freezes every animation state; cancelPauseAnimation sets each speed back to
		// 1, so any speed other than 1 that was set before is lost.
		foreach(AnimationState state in transform.animation){
			state.speed=0.0f;
		}
	}
	//cancel pause animation
	public void cancelPauseAnimation(){
		foreach(AnimationState state in transform.animation){
			state.speed=1.0f;
		}
	}
	//resort length with charactor depth
	public float distanceFromCamera(){
		// Returns 0 when there is no main camera.
		if(!Camera.main)
			return 0.0f;
		
		Vector3 distance = transform.position - Camera.main.transform.position;
		// Depth along the camera's view direction, for example an offset of (3,0,10) with forward
		// (0,0,1) gives 10; sideways offset does not count, and points behind the camera give
		// negative values.
		float dist = Vector3.Dot(distance, Camera.main.transform.forward);
		return dist;
	}
	//check if has pre battle actions, used for delay walk animation along with pre-battle actions
	public bool hasPreBattleAction(){
		return false;
	}
	//label popup
	public void ShowLabel(HitLabelType type, string dmg, bool isParry = false){
		// The parry prefix is added before the type switch, so a critical parry reads "<critical>
		// <parry> <dmg>".
		if(isParry){
			dmg=KConfig.Txt("21_parry")+" "+dmg;
		}
		
		GameObject sL;
		
		switch(type){
		case HitLabelType.Damage:
			sL=KPrefabSet.Instance().pfDmgLabel;
			break;
		case HitLabelType.Restore:
			sL=KPrefabSet.Instance().pfResLabel;
			break;
		case HitLabelType.CriticalDamage:
			sL=KPrefabSet.Instance().pfCriticalDmgLabel;
			dmg=KConfig.Txt("18_critical")+" "+dmg;
			break;
		case HitLabelType.SkillName:
			sL=KPrefabSet.Instance().pfSkillLabel;
			break;
		case HitLabelType.MustSkillName:
			sL=KPrefabSet.Instance().pfMustSkillLabel;
			break;
		default:
			sL=KPrefabSet.Instance().pfDmgLabel;
			break;
		}
		GameObject go=NGUITools.AddChild(KBattleController.getInstance().popupRoot,sL);
		// The label starts at the top of the character, shifted randomly by up to ±0.3 in x and
		// ±0.25 in y in world units.
		Vector3 top = Camera.main.WorldToScreenPoint(new Vector3(transform.position.x, transform.position.y+height,transform.position.z)+new Vector3(UnityEngine.Random.Range(-3f,3f)/10,UnityEngine.Random.Range(-2.5f,2.5f)/10,0));
		// Labels above 80% of screen height are pulled down: with a pixel height of 1000, a y of
		// 900 becomes a random value from 770 to 830.
		if(top.y>Camera.main.pixelHeight*0.8f){
			top.y=Camera.main.pixelHeight*(0.8f+UnityEngine.Random.Range(-0.03f,0.03f));
		}
		go.transform.position=KBattleController.getInstance().battleView.uiCamera.ScreenToWorldPoint(new Vector3(top.x,top.y,0));
		// The label prefab must contain a child "number" with a child "Label" holding a UILabel.
		UILabel label=go.transform.FindChild("number").transform.FindChild("Label").GetComponent<UILabel>();
		label.text=dmg;
	}
	
	
	
	//highlight a character when using mustskill
	
	public void MustSkillHighlight(){
		highlightShder();
		StatusBarCover();//mustskill high light status bar
	}
	//Character move
	//itween move path
	public void CharacterItweenMove(Vector3[] _path, float _speed, string _OnStartFunction, string _OnCompeleteFunction){
		// Moves along the path at a constant speed and turns to face the direction of travel; the
		// onstart and oncomplete strings name methods that iTween calls on this gameObject.
		Hashtable iTweenArguments = new Hashtable();
		iTweenArguments.Add("easeType", iTween.EaseType.linear);// linear, curve
		iTweenArguments.Add("speed", _speed);
		iTweenArguments.Add("loopType", "none");
		iTweenArguments.Add("delay", 0);
		iTweenArguments.Add("orienttopath", true);
		iTweenArguments.Add("onstart", _OnStartFunction);  
		iTweenArguments.Add("onstarttarget", gameObject);
		iTweenArguments.Add("oncomplete", _OnCompeleteFunction);
		iTweenArguments.Add("oncompletetarget", gameObject);
		iTweenArguments.Add("path", _path);
		iTween.MoveTo(gameObject, iTweenArguments);
	}
	
	public void CharacterMoveInit(Vector3 _destination){
		Vector3[] tempItweenPath=new Vector3[2];
		tempItweenPath[0]=transform.position;
		tempItweenPath[1]=_destination;
	}
	
	public void judgeCurrentLevel(){
		if(Application.loadedLevelName!="Battle")
				return;
	}
	public void walkToGrid(int targetRow, int targetCol,float speed){
		Vector3 tempVector3 = battleController.stage.grids[targetRow, targetCol];
			walkToPosition(tempVector3, speed);
	}
	/// <summary>
	/// Moves the character by only one frame's step, so it must be called every frame until
	/// reachPosition is true; for example, a speed of 4 with a deltaTime of 0.02 moves 0.08 units,
	/// and MoveTowards never goes past the target.
	/// </summary>
	public void walkToPosition(Vector3 _targetPosition,float speed){
		targetPosition=_targetPosition;
		if(animation && animation["walk"]){
			transform.animation.CrossFade("walk");
		}
		transform.LookAt(_targetPosition);
		transform.position = Vector3.MoveTowards(transform.position, _targetPosition, Time.deltaTime* speed);
		
	}
	//step to next position

	public void stepToPosition(){
	}
	//reach position
	public bool reachPosition(){
		// MoveTowards lands exactly on the target, so this comparison, which Unity makes with a
		// small tolerance, becomes true once the final step is taken.
		if(transform.position == targetPosition){
			return true;
		}else{
			return false;
		}
	}
	
	
	/// <summary>
	/// idle1 is preferred and plays only while hp is above 0; when idle1 exists and hp is 0,
	/// nothing plays, and "idle" is used only when there is no idle1 clip.
	/// </summary>
	public void idle(){
		if(animation!=null){
			if(animation["idle1"]!=null){//idle has 2 animations
				if(gameObject.GetComponent<KCharacterController>().character.hp.Value>0){
					transform.animation.CrossFade("idle1");
				}
			}
			else if(animation["idle"]!=null){
				transform.animation.CrossFade("idle");
				
			}
		}
	}
	
	public void idleAfterHit(){
		// Returns to idle only when no clip is playing, so a clip started after the hit is not cut
		// off.
		if(!animation.isPlaying){
			idle();
		}
	}
	
	public void idle2(){
		if(animation!=null){
			if(animation["idle2"]!=null){//idle has 2 animations
				if(gameObject.GetComponent<KCharacterController>().character.hp.Value>0){
					transform.animation.CrossFade("idle2");
				}
			}
			else if(animation["idle"]!=null){
				transform.animation.CrossFade("idle");
				
			}
		}
	}
	//rotate to forward
	public void rotateToForward(){
		transform.rotation=OriginalRotation;
		
	}
	//rotate to enemy attack
	public void rotateToTarget(KCharacterController _controller,int[] temp){
		Vector3 lookAtPoint=Vector3.zero;
		if(_controller.side==0){
			KFormation enemy=battleController.stage.EnemyFormation();
			if(enemy.Grids[temp[0],temp[1]]!=0&&battleController.allCharacters.ContainsKey(enemy.Grids[temp[0],temp[1]])){
				lookAtPoint= battleController.allCharacters[(enemy.Grids[temp[0],temp[1]])].transform.position;
			}
			else{
				lookAtPoint=new Vector3 (battleController.stage.grids[temp[0],6-temp[1]-1].x, battleController.stage.grids[temp[0],6-temp[1]-1].y, battleController.stage.grids[temp[0],6-temp[1]-1].z);
			}
		}else if(_controller.side==1){
			KFormation hero= battleController.playerFormation;
			if(hero.Grids[temp[0],temp[1]]!=0&&battleController.allCharacters.ContainsKey(hero.Grids[temp[0],temp[1]])){
				lookAtPoint= battleController.allCharacters[(hero.Grids[temp[0],temp[1]])].transform.position;
			}
			else{
				lookAtPoint=new Vector3 (battleController.stage.grids[temp[0],temp[1]].x, battleController.stage.grids[temp[0],temp[1]].y, battleController.stage.grids[temp[0],temp[1]].z);
			}
		}
		
		// A point left at exactly the origin is treated as no target, and the rotation stays
		// unchanged.
		if(lookAtPoint!=Vector3.zero){
			transform.LookAt(lookAtPoint);
		}
		
		
	}
	
	//play Skill Animation
	public void playSkillAnimation(string animationName){
		// Clip names that are not present are ignored.
		if(animation[animationName]!=null){
			transform.animation.Play(animationName);
		}
	}
	//skill instantiate total process
	public GameObject initSkillObject(int id, int type, bool isMustSkill){
		// Type 0 creates the release effect at the character; type 1 creates the missile effect.
		// When an id has no cached effect, or skill effects are off, an empty GameObject is cloned
		// instead, and any other type returns null.
		switch(type){
			case 0:	GameObject releaseEffect=null;
				if(KBattleView.releaseEffect.ContainsKey(id) && KLocalConfig.Instance().skillEffectOn){
					releaseEffect = KBattleView.releaseEffect[id] as GameObject;
				}
				else{
					releaseEffect = new GameObject();
				}
				if(releaseEffect!=null){
					if(AttackEffect!=null){
						DestroySkillObject();
					}
					AttackEffect=Instantiate(releaseEffect,transform.position,transform.rotation)as GameObject;
					// Cancelling first leaves only the newest 2.2-second destroy timer pending, so
					// an older timer cannot remove a newer effect early.
					CancelInvoke("DestroySkillObject");
					Invoke("DestroySkillObject",2.2f);
					//mustskill animation speed
					if(isMustSkill){
						foreach(Transform _transform in AttackEffect.GetComponentsInChildren<Transform>()){
							if(_transform.GetComponent<Animator>()!=null){
								_transform.GetComponent<Animator>().updateMode=AnimatorUpdateMode.UnscaledTime;
							}
							if(_transform.GetComponent<ParticleSystem>()!=null){
								_transform.gameObject.AddComponent<ParticalAnimator>();
							}
						}
					}
				}
			return AttackEffect;
			case 1:
			//missile animation
				GameObject missileAnimation=null;
				if(KBattleView.missileEffect.ContainsKey(id) && KLocalConfig.Instance().skillEffectOn){
					missileAnimation = KBattleView.missileEffect[id] as GameObject;
				}
				else{
					missileAnimation = new GameObject();
				}
				if(missileAnimation!=null){
					MissileEffect=Instantiate(missileAnimation)as GameObject;
				}
				if(isMustSkill){
					if(id!=271){//mustskill id 271 doesn't ignore time scale
						foreach (Transform _transform in MissileEffect.GetComponentsInChildren<Transform>()) {
							if(_transform.GetComponent<Animator>()!=null){
								_transform.GetComponent<Animator>().updateMode=AnimatorUpdateMode.UnscaledTime;
							}
							if(_transform.GetComponent<ParticleSystem>()!=null){
								_transform.gameObject.AddComponent<ParticalAnimator>();
							}
						}
					}
				}
			return MissileEffect;
		  default:
		    return null; 
		}
				
	}
	public void DestroySkillObject(){
		Destroy((GameObject) AttackEffect.gameObject);
	}
	//add missile effect in missileprefab
	public void prepareMissilePrefab(KActiveSkill skill,bool isMustSkill){
		GameObject missileResourceObject=null;
		GameObject hitResourceObject=null;
		//missile extract
		if(KBattleView.missileEffect.ContainsKey(skill.missileEffectId)){
			missileResourceObject = KBattleView.missileEffect[skill.missileEffectId] as GameObject;
			if(isMustSkill){
				if(skill.missileEffectId!=271){//must skill id 271
					foreach (Transform _transform in missileResourceObject.GetComponentsInChildren<Transform>()) {
						if(_transform.GetComponent<Animator>()!=null){
							_transform.GetComponent<Animator>().updateMode=AnimatorUpdateMode.UnscaledTime;
						}
						if(_transform.GetComponent<ParticleSystem>()!=null){
							_transform.gameObject.AddComponent<ParticalAnimator>();
						}
					}
				}
			}
		}
		//hit extract
		if(KBattleView.hitEffect.ContainsKey(skill.hitEffectId)){
			hitResourceObject = KBattleView.hitEffect[skill.hitEffectId] as GameObject;
			if(isMustSkill){
				foreach (Transform _transform in hitResourceObject.GetComponentsInChildren<Transform>()) {
					if(_transform.GetComponent<Animator>()!=null){
						_transform.GetComponent<Animator>().updateMode=AnimatorUpdateMode.UnscaledTime;
					}
					if(_transform.GetComponent<ParticleSystem>()!=null){
						_transform.gameObject.AddComponent<ParticalAnimator>();
					}
				}
			}
		}
		// The skill's missile and hit objects are assigned only when both lookups succeed;
		// otherwise the skill is not changed.
		if(missileResourceObject!=null && hitResourceObject!=null){
			skill.missileEffect=missileResourceObject;
			skill.hitObject=hitResourceObject;
			SkillMissileType=DefaultMissileType;
		}
	}
	//Character ANimayion
	public void AnimationWin(){
		// Plays the win clip only for a living character, then idle2 once the clip's length has
		// passed.
		if(animation["win"]!=null){
			if(gameObject.GetComponent<KCharacterController>().character.hp.Value>0){
				animation.CrossFade("win");
				Invoke("idle2",animation["win"].length);
			}
		}
	}
	public void AnimationBreakSkillHit(){
		if(animation["hit"]!=null){
			if(gameObject.GetComponent<KCharacterController>().character.hp.Value>0){
				animation.Play("hit");
				Invoke("idleAfterHit",animation["hit"].length);
			}
		}
	}
	
	/// <summary>
	/// Returns to idle, restores the rotation stored in Start and sets isReset so others can tell
	/// the reset happened.
	/// </summary>
	public void resetCharacter(){
		if(animation["idle1"]!=null){//idle has 2 animations
			if(gameObject.GetComponent<KCharacterController>().character.hp.Value>0){
				transform.animation.CrossFade("idle1");
			}
		}
		else{
			transform.animation.CrossFade("idle");
		}
		transform.rotation=OriginalRotation;
		isReset=true;
	}
	//destroy skill object
	public void destroySkillObject(){
		Destroy(AttackEffect);
	}
	
	//character projectile
	public void AnimationHit(){
		// Flashes the body white for half a second, then resetShader brings back the normal 0.59
		// grey tint.
		hitShader();
		Invoke("resetShader",0.5f);
	}
	//hit shader
	public bool isInHighlight;
	public void hitShader(){
		if(!isInHighlight && characterBody!=null){
			foreach(GameObject body in characterBody){
				if(body.renderer!=null && body.renderer.material!=null){
					body.renderer.material.SetColor("_Color",new Color(1,1,1,1));
				}
			}
		}
	}
	//reset shader
	public void resetShader(){
		if(characterBody!=null){
			foreach(GameObject body in characterBody){
				if(body.renderer!=null && body.renderer.material!=null){
					body.renderer.material.SetColor("_Color",new Color(0.59f,0.59f,0.59f,1));
				}
			}
		}
	}
	//highlight shader
	public void highlightShder(){
		// Dims every body material to 0.2 grey; resetShader's 0.59 grey ends the dim.
		if(characterBody!=null){
			foreach(GameObject body in characterBody){
				if(body.renderer!=null && body.renderer.material!=null){
					body.renderer.material.SetColor("_Color",new Color(0.2f,0.2f,0.2f,1));
				}
			}
		}
	}
	//added buff
	Dictionary<int, GameObject>buffAdded = new Dictionary<int, GameObject>();
	public GameObject characterBuffEffect;
	public void addBuffEffect(int id){
		
		GameObject buff=null;
		// A buff effect appears only when a prefab exists for the id and is not null, skill
		// effects are on, and the id is not already shown; it is parented to the character so it
		// moves with it.
		if(KBattleView.buffEffect.ContainsKey(id) && KLocalConfig.Instance().skillEffectOn && !buffAdded.ContainsKey(id) && KBattleView.buffEffect[id]!=null)
		{
			buff=Instantiate(KBattleView.buffEffect[id],transform.position,transform.rotation) as GameObject;
			buff.transform.parent = transform;
			buffAdded.Add(id,buff);
		}
	}
	public void removeBuffEffect(int id){
		if(buffAdded.ContainsKey(id)){
			Destroy(buffAdded[id]);
			buffAdded.Remove(id);
		}
	}
	//point object in character
	public Dictionary<string, Transform> ePointObjects = new Dictionary<string, Transform>();
	//create ep point
	public void initEPoint(){
		foreach(Transform sprites in GetComponentsInChildren<Transform>()){
			if(sprites.tag=="ePoint"){
				// Keys are child names, so two ePoint children with the same name, or a second
				// call, make Dictionary.Add throw.
				ePointObjects.Add(sprites.gameObject.transform.name, sprites);
			}
		}
	}
	//fury border
	public void initFuryBorderEffect(){
		// Only for a living character, the first border effect appears at once; after 0.6 seconds
		// changeFuryBorderEffect swaps it. In the battle tutorial, before the skill tutorial is
		// passed, the swap happens right away.
		if(gameObject.GetComponent<KCharacterController>().character.hp.Value>0 && battleController.battleView.furyBorderEffect1!=null){
			furyBorderEffect=NGUITools.AddChild(iconFurySlider.transform.parent.gameObject,battleController.battleView.furyBorderEffect1);
			// tutorial controll
			if(KBattleTutorial.isBattleTutorial)
			{
				if(!KBattleTutorialController.getInstance().passSkillTutorial)
				{
					changeFuryBorderEffect();
				}
				else{
					Invoke("changeFuryBorderEffect",0.6f);
				}
			}
			else
			{
				Invoke("changeFuryBorderEffect",0.6f);	//0.6f
			}
		}
	}
	public void changeFuryBorderEffect(){
		if(gameObject.GetComponent<KCharacterController>().character.hp.Value>0 && battleController.battleView.furyBorderEffect2!=null){
				Destroy(furyBorderEffect);
				// The old border is always destroyed, but the second effect replaces it only when
				// fury is full, so below full no border is shown.
				if(furySlider.value>=1.0f){
					furyBorderEffect=NGUITools.AddChild(iconFurySlider.transform.parent.gameObject,battleController.battleView.furyBorderEffect2);
				}
		}
	}
	public void finishFuryBorderEffect(){
		// Destroys the border only when the battle view has a furyBorderEffect3 prefab assigned.
		if(battleController.battleView.furyBorderEffect3!=null)
		{
			Destroy(furyBorderEffect);
		}
	}
	
	//control all sounds
	public void playSound(AudioSource source, int id, KSoundType type){
		// Plays only while sound effects are on and the id has a cached clip; the new clip
		// replaces whatever the source was playing.
		if(KLocalConfig.Instance().seOn && KBattleView.soundEffect.ContainsKey(id)){
			source.clip=KBattleView.soundEffect[id];
			source.Play();
		}
	}
	
	public void playMustSkillSound(AudioSource source){
		if(KLocalConfig.Instance().seOn){
			source.clip=battleController.battleView.mustSkillSound;
			source.Play();
		}
	}
	public void playMovingSound(AudioSource source){
		if(KLocalConfig.Instance().seOn){
			source.clip=battleController.battleView.movingSound;
			source.Play();
		}
		
	}
	public void showStatusBar(){
		statusBar.active=true;
		// Shows the bar for half a second; hideStatusBar hides it again.
		Invoke("hideStatusBar",0.5f);
	}
	//use on showStatusBar
	public void hideStatusBar(){
		statusBar.active=false;
	}
	
	public void LaunchDeadSkill(KCharacterController _controler){
		
		if(_controler.character.deadSkills!=null){
			// Only the first dead skill is used. Its target is the character's own formation cell,
			// converted with FormationToGrid using side 0, and castingState 2 is set before
			// launchSkill.
			KActiveSkill _skill=_controler.character.deadSkills[0];
			if(_skill!=null){
					_controler.PrepareMissile(_skill);
						_controler.castingState=2;
						KCell _hitPosition=KBattleController.getInstance().FormationToGrid(0,_controler.character.formationRow,_controler.character.formationColumn);
						_controler.skillTargetRow=_hitPosition.r;
						_controler.skillTargetColumn=_hitPosition.c;
						_controler.skillTargetCell=KFormation.GridToPosIndex(_controler.character.formationRow, _controler.character.formationColumn);
						_controler.launchSkill(_skill);
			}
		}
	}
	public void lookatCamera(){
		// Uses the character's own y so it only turns around the vertical axis to face camera3.
		transform.LookAt(new Vector3(battleController.battleView.camera3.transform.position.x,transform.position.y,battleController.battleView.camera3.transform.position.z));
	}
}
