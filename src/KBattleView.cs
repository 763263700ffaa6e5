/*
 * Drives the battle scene's presentation: camera zoom and follow, hero spawning with shadows,
 * per-hero status bars, skill highlight effects and the wave counter. Before a battle,
 * CreateAllWaveFormations turns KStage.waveData into per-wave formations and an enemy table keyed
 * by negative ids. The coroutines AssetInitEnemyPrefab, AssetInitHeroSkill and AssetInitEnemySkill
 * read those tables to load prefabs and skill effects, moving the progress slider through the
 * bands 0–0.25, 0.25–0.65 and 0.65–0.9. Loaded assets live in static dictionaries shared by every
 * instance and across battles; clearEffects empties them and clearBattleCache trims them.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using UnityEngine;
using LitJson;

public class KBattleView : MonoBehaviour
{
	public KBattleController battleController;
	public KStage stage;
	public KDragCharacter dragController;

	/// <summary>
	/// Static, so loading state can be read without an instance; each loader coroutine overwrites
	/// it with a value inside its own band rather than adding to it.
	/// </summary>
	public static float loadingProgress = 0;
	/// <summary>
	/// Built by CreateAllWaveFormations, where index 0 is wave 1; the loaders treat a grid value of
	/// 0 as an empty cell.
	/// </summary>
	public List<KFormation> waves = null;
	/// <summary>
	/// Keyed by the same negative ids written into the wave grids: -1, -2, -3 ... in waveData
	/// order.
	/// </summary>
	public Dictionary<int, KCharacter> enemies = null;
	/// <summary>
	/// CreateAllWaveFormations sets this to -1, which is before index 0 of waves.
	/// </summary>
	public int currentWaveIndex = 0;

	public float cameraStartSize = 4.5f; //起始视角尺寸
	public float cameraEndSize = 4.2f; //结束视角尺寸
	public float cameraZoomTime = 1; //视角缩放时间
	public float cameraStartPositionY = 17f; //起始摄像机视角位置

	public float cameraEndPositionY = 16.5f;//移动时摄像机视角位置
	/// <summary>
	/// Set by initPlayer from stage.gridsOrigin; initCamera measures cameraOffsetX from it, so if
	/// initPlayer has not run, the offset is measured from the zero vector.
	/// </summary>
	private Vector3 leaderInitialPosition = new Vector3();
	public GameObject currentCamera = null;
	public GameObject camera3 = null;
	public Camera uiCamera = null;
	/// <summary>
	/// Horizontal gap between the main camera and the leader; cameraControl keeps this gap while
	/// the controller's enableMove is set.
	/// </summary>
	private float cameraOffsetX = 0.0f;
	private LineRenderer lineRenderer;
	private int lengthOfLineRenderer = 20;
	public GameObject buttonGo;
	public GameObject buttonFinish;
	public GameObject[] statusBarPrefab;
	/// <summary>
	/// One slot per hero index, filled by initHeroStatusBar; repositionHeroStatusBar skips null
	/// slots.
	/// </summary>
	public GameObject[] charaterStatusBar;
	public GameObject buttonAutoSkill;
	public GameObject buttonUISpeed; 
	public GameObject containerConversation;
	public GameObject[] UIContainer;
	public GameObject numberLabel;
	public GameObject dropGold;
	public GameObject dropTreasure;
	public GameObject highlightCamera;
	public GameObject[] currentLight;
	public GameObject[] UISpecialSkillPrefab;
	/// <summary>
	/// Counts runHighlightView calls since the last finishHighlightView; the background is created
	/// only when it is 0.
	/// </summary>
	public int UISpecialSkillCount = 0;
	private GameObject[] UISpecialSkiil = new GameObject[5];
	private GameObject UISpecialBG = null;
	public GameObject UISpecialBGprefab;
	public Vector3 UIGoldPosition = new Vector3();
	/// <summary>
	/// Target for cameraMoveAfterBattle, set by setCameraMove.
	/// </summary>
	private Vector3 cameraMoveDes = new Vector3();
	public bool alwaysShowGrids = false;
	public UISlider progressSlider;
	public GameObject characterShadow;
	public GameObject furyBorderEffect1;
	public GameObject furyBorderEffect2;
	public GameObject furyBorderEffect3;
	public UILabel waveCountShow;
	public GameObject bossStatusBar;
	public AudioClip mustSkillSound;
	public AudioClip criticalSkillSound;
	public AudioClip generalHitSound;
	public AudioClip movingSound;
	public AudioSource restoreAudio;
	public AudioClip battleMusic;
	public AudioClip bossBattleMusic;
	public GameObject bossAppearPrefab;
	public GameObject itemIconEffect;
	public GameObject iconStatusBarLeft;
	public GameObject iconStatusBarRight;
	public GameObject iconStatusBarBottom;

	/// <summary>
	/// Effect prefab caches keyed by effect id, one per skill stage (release, missile, hit, buff),
	/// filled by loadSingleSkillEffect.
	/// </summary>
	public static Dictionary<int,UnityEngine.Object> releaseEffect = new Dictionary<int, UnityEngine.Object>();
	public static Dictionary<int,UnityEngine.Object> missileEffect = new Dictionary<int, UnityEngine.Object>();
	public static Dictionary<int,UnityEngine.Object> hitEffect = new Dictionary<int, UnityEngine.Object>();
	public static Dictionary<int,UnityEngine.Object> buffEffect = new Dictionary<int, UnityEngine.Object>();

	/// <summary>
	/// Effect ids that clearBattleCache keeps in the matching dictionary; nothing in this class
	/// adds to them.
	/// </summary>
	public static List<int> releaseEffectCacheId = new List<int> ();
	public static List<int> missileEffectCacheId = new List<int> ();
	public static List<int> hitEffectCacheId = new List<int> ();
	public static List<int> buffEffectCacheId = new List<int> ();

	public static Dictionary<int,AudioClip> soundEffect = new Dictionary<int, AudioClip>();

	/// <summary>
	/// Character prefabs keyed by hero template id; instanceHero also falls back to this table for
	/// hero prefabs.
	/// </summary>
	public static Dictionary<int,UnityEngine.Object> EnemyObject = new Dictionary<int,UnityEngine.Object>();
	
	public int furyCountType = 1;

	// Use this for initialization
	void Start ()
	{
	}
	
	// Update is called once per frame
	void Update ()
	{
	}

	/// <summary>
	/// 初始化Camera
	/// </summary>
	public void initCamera(int zoomState)
	{
		zoomState = 0;
		camera3.SetActive (true);
		currentCamera = camera3;
		// Fixes the camera's x distance from the leader's start so later frames can follow the
		// leader at the same offset.
		cameraOffsetX = Camera.main.transform.position.x - leaderInitialPosition.x;
	}

	/// <summary>
	/// 初始化UI界面，主要是隐藏ui
	/// </summary>
	public void initUI()
	{
		buttonGo.SetActive (false);
	}


	public void initPlayer(KCharacterController player)
	{
		// The leader is looked up by its "Leader" tag in the scene.
		player = GameObject.FindWithTag ("Leader").GetComponent<KCharacterController>();
		player.isVirtual = true;
		player.character = KCharacter.initPlayerCharacer();
		player.isVirtual = true;
		// The leader is placed at the grid origin and that spot is recorded for initCamera's
		// offset.
		leaderInitialPosition = battleController.stage.gridsOrigin;
		(player).transform.position = leaderInitialPosition;
		player.isStarted = true;
		//全部从左进入战场
		player.battleController = KBattleController.getInstance();
	}

	public GameObject instanceHero(KFormation playerFormation, int row, int col)
	{
		GameObject hero;
		UnityEngine.GameObject heroGO;

		if (KBattleTutorial.isBattleTutorial)
		{
			// In the tutorial the grid value indexes KBattleTutorial.heros; when the asset loader
			// returns null, a prefab already cached in EnemyObject is used instead.
			heroGO = KAssetLoader.LoadAsset (KBattleTutorial.heros [playerFormation.Grids [row, col]].heroId, KAssetType.Character) as GameObject;
			if(heroGO == null && EnemyObject.ContainsKey(KBattleTutorial.heros [playerFormation.Grids [row, col]].heroId))
			{
				heroGO = EnemyObject [KBattleTutorial.heros [playerFormation.Grids [row, col]].heroId] as GameObject;
			}
		}
		else
		{
			// Outside the tutorial the grid value is a key into the player's heroes; a value that
			// is not found is treated as the helper character.
			if (KPlayer.Instance().heroes.ContainsKey(playerFormation.Grids[row, col]))
			{
				heroGO = KAssetLoader.LoadAsset (KPlayer.Instance().heroes[playerFormation.Grids[row, col]].heroId, KAssetType.Character) as GameObject;
				if(heroGO == null && EnemyObject.ContainsKey(KPlayer.Instance().heroes[playerFormation.Grids[row, col]].heroId))
				{
					heroGO = EnemyObject [KPlayer.Instance().heroes[playerFormation.Grids[row, col]].heroId] as GameObject;
				}
			}
			else
			{
				//小伙伴协助上阵
				heroGO = KAssetLoader.LoadAsset (KStage.helperCharacter.heroId, KAssetType.Character) as GameObject;
				// For the helper, an EnemyObject entry replaces the loaded asset even when the
				// load succeeded, unlike the two branches above.
				if(EnemyObject.ContainsKey(KStage.helperCharacter.heroId))
				{
					heroGO = EnemyObject [KStage.helperCharacter.heroId] as GameObject;
				}
			}
		}
		hero = Instantiate (heroGO) as GameObject;
		// 添加阴影
		GameObject obj = Instantiate (characterShadow, hero.transform.position, hero.transform.rotation) as GameObject;
		obj.transform.parent = hero.transform;

		return hero;
	}


	public void initHeroInBattleView(KCharacterController hero)
	{
		hero.gameObject.layer = 11;
		hero.transform.eulerAngles = new Vector3 (0, 125, 0);
		// Captured after the rotation is set, so later resets of the character view return to this
		// facing.
		hero.characterView.OriginalRotation = hero.transform.rotation;
	}	

	public void initHeroStatusBar(KCharacterController hero, int index, int id, int row, int col, bool isHelp)
	{
		if (!KBattleTutorial.isBattleTutorial)
		{
			// Setting 2 stacks bars in a right column, 1 in a left column, both going down 110 per
			// hero (index 0, 1, 2 give y 508, 398, 288); 0 lays them in a bottom row going right
			// 128 per hero (index 0 gives x -313, index 4 gives x 199).
			switch (KLocalConfig.Instance().statusBarPosition)
			{
				case 2:
					charaterStatusBar[index] = NGUITools.AddChild (UIContainer [2], iconStatusBarRight);
					charaterStatusBar [index].transform.localPosition = new Vector3 (493, 508 - 110 * index, 0);
					break;
				case 1:
					charaterStatusBar[index] = NGUITools.AddChild(UIContainer[1], iconStatusBarLeft);
					charaterStatusBar[index].transform.localPosition = new Vector3 (-486, 508 - 110 * index, 0);
					break;
				case 0:
					charaterStatusBar[index] = NGUITools.AddChild(UIContainer[0], iconStatusBarBottom);
					charaterStatusBar[index].transform.localPosition = new Vector3 (-313 + 128 * index, 82, 0);
					break;
			}
		}
		else
		{
			// The tutorial always uses the bottom row, whatever the local setting.
			charaterStatusBar[index] = NGUITools.AddChild(UIContainer[0], iconStatusBarBottom);
			charaterStatusBar[index].transform.localPosition = new Vector3 (-313 + 128 * index, 82, 0);
		}
			charaterStatusBar [index].transform.localScale = new Vector3 (0.8f, 0.8f, 1f);
			charaterStatusBar [index].active = true;
			// The icon sprite name is built from the hero id, e.g. heroId 12 gives "UIicon_12".
			charaterStatusBar [index].GetComponent<UISprite> ().spriteName = ("UIicon_" + hero.character.heroId.ToString());
			charaterStatusBar [index].GetComponent<KUIBattleSkill> ().id = id;
			hero.characterView.iconStatusBar = charaterStatusBar[index];
			// Hooking the sliders onto the character view lets that view update HP and fury on
			// this bar.
			hero.characterView.iconHpSlider = charaterStatusBar [index].transform.FindChild ("HpSlider").GetComponent<UISlider>();
			hero.characterView.iconFurySlider = charaterStatusBar [index].transform.FindChild ("FurySlider").GetComponent<UISlider>();
			// The frame sprite is tinted by the hero template's rarity through
			// KUtil.ColorForFrame.
			charaterStatusBar [index].transform.FindChild ("Sprite2").GetComponent<UISprite>().color = KUtil.ColorForFrame (hero.character.heroTemplate.rarity);

		// Only the first must-kill skill is described; the arrow sprite grows with the text, its
		// height being label height plus 40 (a 60-high label gives 100).
		if (hero.character.mustKillSkills != null && hero.character.mustKillSkills[0] != null)
		{
			hero.characterView.mksDescription = charaterStatusBar[index].transform.FindChild("SkillDetail");
			((UILabel)( hero.characterView.mksDescription.transform.FindChild ("Skill Name Label")).GetComponent <UILabel>()).text = hero.character.mustKillSkills[0].Name;
			((UILabel)( hero.characterView.mksDescription.transform.FindChild ("Skill Type Label")).GetComponent <UILabel>()).text = KConfig.Txt("");
			((UILabel)( hero.characterView.mksDescription.transform.FindChild ("Skill Detail Label")).GetComponent <UILabel>()).text = hero.character.mustKillSkills[0].Description;
			((UISprite)( hero.characterView.mksDescription.transform.FindChild ("Skill Detail Arrow")).GetComponent <UISprite>()).height = ( hero.characterView.mksDescription.transform.FindChild ("Skill Detail Label")).GetComponent <UILabel>().height + 10 + 30;
		}

		if(isHelp)
		{
			// The "Aide" child is shown only for a helper hero.
			charaterStatusBar [index].transform.FindChild ("Aide").active = true;
		}	
	}

	/// <summary>
	/// Reapplies the layout for the current statusBarPosition to every existing bar. Side columns
	/// turn both sliders 90 degrees and shift them 73 toward the screen edge; the bottom row keeps
	/// them upright and 73 below. From the fourth bar on (i &gt; 2), a side column lifts the skill
	/// detail by arrow height minus 40 (arrow 100 gives y 60), while the bottom row lifts it by
	/// arrow height plus 90.
	/// </summary>
	public void repositionHeroStatusBar()
	{
		for(int i = 0; i < charaterStatusBar.Length; i++)
		{
			if(charaterStatusBar[i] != null)
			{
				switch (KLocalConfig.Instance().statusBarPosition)
				{
					case 2:
						charaterStatusBar [i].transform.localPosition = new Vector3 (493, 508 - 110 * i, 0);	
						charaterStatusBar [i].transform.FindChild ("HpSlider").transform.localPosition = new Vector3 (73, 0, 0);
						charaterStatusBar [i].transform.FindChild ("HpSlider").transform.localEulerAngles = new Vector3 (0, 0, 90);
						charaterStatusBar [i].transform.FindChild ("FurySlider").transform.localPosition = new Vector3 (73, 0, 0);
						charaterStatusBar [i].transform.FindChild ("FurySlider").transform.localEulerAngles = new Vector3 (0, 0, 90);
						if (i > 2)
							charaterStatusBar[i].transform.FindChild ("SkillDetail").transform.localPosition = new Vector3 (-305, charaterStatusBar[i].transform.FindChild ("SkillDetail").transform.FindChild ("Skill Detail Arrow").GetComponent <UISprite>().height - 40, 0);
						else
							charaterStatusBar[i].transform.FindChild ("SkillDetail").transform.localPosition = new Vector3 (-305, 0, 0);
						// Assigning parent keeps the current world position, so the local position
						// set above is measured in the old container's space before the move.
						charaterStatusBar[i].transform.parent = UIContainer[2].transform;
					break;
					case 1:
						charaterStatusBar [i].transform.localPosition = new Vector3 (-486, 508 - 110 * i, 0);				
						charaterStatusBar [i].transform.FindChild ("HpSlider").transform.localPosition = new Vector3 (-73, 0, 0);
						charaterStatusBar [i].transform.FindChild ("HpSlider").transform.localEulerAngles = new Vector3 (0, 0, 90);
						charaterStatusBar [i].transform.FindChild ("FurySlider").transform.localPosition = new Vector3 (-73, 0, 0);
						charaterStatusBar [i].transform.FindChild ("FurySlider").transform.localEulerAngles = new Vector3 (0, 0, 90);
						if (i > 2)
							charaterStatusBar[i].transform.FindChild ("SkillDetail").transform.localPosition = new Vector3 (305, charaterStatusBar[i].transform.FindChild ("SkillDetail").transform.FindChild ("Skill Detail Arrow").GetComponent <UISprite>().height - 40, 0);
						else
							charaterStatusBar[i].transform.FindChild ("SkillDetail").transform.localPosition = new Vector3 (305, 0, 0);
						charaterStatusBar[i].transform.parent = UIContainer[1].transform;
					break;
					case 0:
						charaterStatusBar [i].transform.localPosition = new Vector3 (-313 + 128 * i, 82, 0);				
						charaterStatusBar [i].transform.FindChild ("HpSlider").transform.localPosition = new Vector3 (0, -73, 0);
						charaterStatusBar [i].transform.FindChild ("HpSlider").transform.localEulerAngles = new Vector3 (0, 0, 0);
						charaterStatusBar [i].transform.FindChild ("FurySlider").transform.localPosition = new Vector3 (0, -73, 0);
						charaterStatusBar [i].transform.FindChild ("FurySlider").transform.localEulerAngles = new Vector3 (0, 0, 0);
						charaterStatusBar[i].transform.FindChild ("SkillDetail").transform.localPosition = new Vector3 (0, charaterStatusBar[i].transform.FindChild ("SkillDetail").transform.FindChild ("Skill Detail Arrow").GetComponent <UISprite>().height + 90, 0);
						charaterStatusBar[i].transform.parent = UIContainer[0].transform;
						break;
				}
			}
		}
	}

	public void activeButton()
	{
		buttonGo.SetActive (true);
		// Showing the Go button and setting the controller's flag happen together so the
		// controller knows the button is live.
		battleController.isButtonActive = true;
	}

	/// <summary>
	/// Every container must carry a TweenPosition: showing plays its tween in reverse, hiding plays
	/// it forward.
	/// </summary>
	public void showUIContainer(bool show)
	{
		foreach(GameObject go in UIContainer)
		{
			if(show)
			{
				go.GetComponent<TweenPosition>().PlayReverse();
			}
			else
			{
				go.GetComponent<TweenPosition>().Play();
			}
		}
	}

	public bool checkMarkListen(bool enableMoveInBattle, bool enableMoveBetweenBattle, bool enableAutoSkill)
	{
		// The result is read from the auto-skill button's KUIAutoSkill toggle.
		enableAutoSkill = buttonAutoSkill.GetComponent<KUIAutoSkill>().IsAutoSkill();

		return enableAutoSkill;
	}

	public void cameraControl(KCharacterController player)
	{
		//使用引擎中摄像机动态缩放功能
		if (battleController.cameraState == 1)
		{
			// State 1 advances the zoom toward the battlefield on each call.
			zoomCameraToBattleField();
		}
		else if(battleController.cameraState == 3)
		{
			// State 3 zooms back out until the size is at least 4.46, just under the default start
			// size of 4.5, then state 0 stops further zooming.
			zoomOut();
			if(Camera.main.orthographicSize >= 4.46f)
			{
				battleController.cameraState = 0;
			}
		}
		
		//使用enablemove控制动态移动摄像机视角
		if (battleController.enableMove)
			Camera.main.transform.position = new Vector3 (player.transform.position.x + cameraOffsetX, Camera.main.transform.position.y, Camera.main.transform.position.z);
	}

	public void zoomCameraToBattleField()
	{
		// With the defaults this goes from size 4.5 to 4.2 and camera y from 17 to 16.5.
		zoomCameraSmoothly(cameraStartSize, cameraEndSize, cameraStartPositionY, cameraEndPositionY);
	}
	
	public void zoomOut()
	{
		// Same curve as zoomCameraToBattleField with start and end swapped.
		zoomCameraSmoothly(cameraEndSize, cameraStartSize, cameraEndPositionY, cameraStartPositionY);
	}

	/// <summary>
	/// 镜头定位到战场
	/// </summary>
	/// <param name="startSize">Start size.</param>
	/// <param name="endSize">End size.</param>
	/// <param name="startPY">Start p y.</param>
	/// <param name="endPY">End p y.</param>
	public void zoomCameraSmoothly(float startSize, float endSize, float startPY, float endPY)
	{
		// Progress comes from the controller's cameraStateTime, which this method only adds to and
		// never resets.
		float deltaTime = Time.deltaTime;
		battleController.cameraStateTime += deltaTime;

		// Example with cameraZoomTime 1 after 0.5 seconds: t = 0.5, and SmoothStep gives the
		// midpoint, size 4.35 and y 16.75 when zooming in.
		if (battleController.cameraStateTime <= cameraZoomTime) {
			float currentValue = (float)battleController.cameraStateTime/(float)cameraZoomTime;
			// 视角大小设定
			Camera.main.orthographicSize 	= Mathf.SmoothStep(startSize, endSize, currentValue);
			// 视角的位置设定
			Camera.main.transform.position = new Vector3 (Camera.main.transform.position.x, Mathf.SmoothStep(startPY,endPY, currentValue), Camera.main.transform.position.z);
		}
		else if(!battleController.isBattleStart()) {
			// Past the zoom time, t = 1 snaps size and y exactly to their end values, but only
			// while the battle has not started.
			float currentValue = (float)1;
			Camera.main.orthographicSize 	= Mathf.SmoothStep(startSize, endSize, currentValue);
			Camera.main.transform.position = new Vector3 (Camera.main.transform.position.x, Mathf.SmoothStep(startPY,endPY, currentValue), Camera.main.transform.position.z);
		} 
	}

	public IEnumerator AssetInitEnemyPrefab ()
	{
		// Every cell of every wave counts, empty or not, so progress ends at exactly 0.25; e.g. 2
		// waves give 18 steps of 0.25/18 each.
		float total = (waves.Count) * 3 * 3;	// 多波最坏情况1波9
		float count = 0;

		for (int i = 0; i < waves.Count; i++)
		{
			KFormation myEnemyFormation = waves [i];
			for (int _col = 0; _col < 3; _col++) 
			{
				for (int _row = 0; _row < 3; _row++)
				{
					count = count + 1;
					loadingProgress = (count / total) * 0.25f;
					setProgressValue(loadingProgress);

					if (myEnemyFormation.Grids [_row, _col] != 0)	// 位置上的怪物
					{
						int enemyTemplateId = enemies [myEnemyFormation.Grids [_row, _col]].heroId;
						// Prefabs are cached by template id, so an enemy that appears in several
						// cells or waves is loaded once.
						if(!EnemyObject.ContainsKey(enemyTemplateId))
						{
							// The synchronous asset loader is tried first; the asset bundle path
							// is only used when it returns null.
							GameObject prefabEnemy = KAssetLoader.LoadAsset(enemyTemplateId, KAssetType.Character) as GameObject;
							if(prefabEnemy == null)
							{
								string path = KAssetLoader.getPath(enemyTemplateId, KAssetType.Character);
								AssetBundleCreateRequest acr = KResManager.LoadAssetBundleAsync(path);
								// Suspends the coroutine until the bundle has finished loading.
								yield return acr;
								if(acr != null)
								{
									prefabEnemy = acr.assetBundle.Load(KAssetLoader.GetName(enemyTemplateId, KAssetType.Character), typeof(GameObject)) as GameObject;
									// Unload(false) frees the bundle's data but keeps the prefab
									// just loaded from it.
									acr.assetBundle.Unload(false);
								}
								else
								{
									KDebug.Log("null acr enemy prefab");
								}
							}
							// Only successful loads are cached, so a template that failed is tried
							// again on the next call.
							if(prefabEnemy != null)
							{
								EnemyObject.Add(enemyTemplateId, prefabEnemy);
								KDebug.Log("add enemy " + enemyTemplateId );
							}
						}
					}
				}
			}
		}
	}

	public IEnumerator AssetInitEnemySkill ()
	{
		// This covers the 0.65–0.9 band; only the first pass (active skills) advances it, the
		// must-kill pass adds none.
		float total = (waves.Count) * 3 * 3;	// 多波最坏情况1波9
		float count = 0;

		for (int j = 0; j < waves.Count; j++) 
		{
			KFormation myEnemyFormation = waves [j];
			// 敌人技能加载
			for (int _col = 0; _col < 3; _col++) 
			{
				for (int _row = 0; _row < 3; _row++)
				{
					count = count + 1;
					loadingProgress = 0.65f + (count / total) * 0.25f;
					setProgressValue(loadingProgress);

					if (myEnemyFormation.Grids [_row, _col] != 0)	// 位置上的怪物技能
					{
						for (int h = 0; h < enemies [myEnemyFormation.Grids [_row, _col]].activeSkills.Length; h++)
						{
							if (enemies [myEnemyFormation.Grids [_row, _col]].activeSkills [h] != null) 				// 位置上的技能
							{
								KActiveSkill myActiveSkill = enemies [myEnemyFormation.Grids [_row, _col]].activeSkills [h];

								// Each stage's effect is awaited before the next, so a duplicate
								// id is already cached when it comes up again and is not reloaded.
								yield return StartCoroutine(loadSingleSkillEffect (myActiveSkill.releaseEffectId, 1, KAssetType.SkillRelease));

								yield return StartCoroutine(loadSingleSkillEffect (myActiveSkill.missileEffectId, 2, KAssetType.SkillMissile));

								yield return StartCoroutine(loadSingleSkillEffect (myActiveSkill.hitEffectId, 3, KAssetType.SkillHit));
								//有的技能没有影响
								if(myActiveSkill.effects != null)
								{
									foreach (KSkillEffect _effect in myActiveSkill.effects)
									{
										if (_effect.buffs != null)
										{
											foreach (KBuff _buff in _effect.buffs)
											{
												yield return StartCoroutine(loadSingleSkillEffect (_buff.buffType.effectId, 4, KAssetType.SkillBuff));
											}
										}
									}
								}
							}
						}
					}
				}
			}

			// 敌人大招加载
			for (int _col = 0; _col < 3; _col++) 
			{
				for (int _row = 0; _row < 3; _row++) 
				{
					// Second pass over the same cells for must-kill skills, with the same
					// four-stage loading as active skills.
					if (myEnemyFormation.Grids [_row, _col] != 0) 	// 位置上的怪物大招
					{
						for (int h = 0; h < enemies [myEnemyFormation.Grids [_row, _col]].mustKillSkills.Length; h++)
						{
							if (enemies [myEnemyFormation.Grids [_row, _col]].mustKillSkills [h] != null) 	// 位置上的技能
							{
								KActiveSkill myMustSkill = enemies [myEnemyFormation.Grids [_row, _col]].mustKillSkills [h];

								yield return StartCoroutine(loadSingleSkillEffect (myMustSkill.releaseEffectId, 1, KAssetType.SkillRelease));
								
								yield return StartCoroutine(loadSingleSkillEffect (myMustSkill.missileEffectId, 2, KAssetType.SkillMissile));
								
								yield return StartCoroutine(loadSingleSkillEffect (myMustSkill.hitEffectId, 3, KAssetType.SkillHit));

								if(myMustSkill.effects != null)
								{
									foreach (KSkillEffect _effect in myMustSkill.effects)
									{
										if (_effect.buffs != null)
										{
											foreach (KBuff _buff in _effect.buffs)
											{
												yield return StartCoroutine(loadSingleSkillEffect (_buff.buffType.effectId, 4, KAssetType.SkillBuff));
											}
										}
									}
								}
							}
						}
					}
				}
			}
		}
	}

	public IEnumerator AssetInitHeroSkill ()
	{
		KFormation playerFormation = KPlayer.Instance().CurrentFormation();
		// One step per cell of the current player formation, filling the 0.25–0.65 band.
		float total = 9;			// 每个英雄最坏3+3+3
		float count = 0;
		// 队员技能加载
		for (int _col = 0; _col < 3; _col++)
		{
			for (int _row = 0; _row < 3; _row++)
			{
				count = count + 1;
				loadingProgress = 0.25f + (count / total) * 0.4f;
				setProgressValue(loadingProgress);

				if (playerFormation.Grids [_row, _col] != 0)				// 位置上的英雄技能
				{
					for (int h = 0; h < KPlayer.Instance().heroes [playerFormation.Grids [_row, _col]].activeSkills.Length; h++)	//有开放技能数
					{
						// Null skill slots are skipped without loading anything.
						if (KPlayer.Instance().heroes [playerFormation.Grids [_row, _col]].activeSkills [h] != null)				//如果该技能，服务器给的是0，则实际不开放
						{
							KActiveSkill myActiveSkill = KPlayer.Instance().heroes [playerFormation.Grids [_row, _col]].activeSkills [h];

							yield return StartCoroutine(loadSingleSkillEffect (myActiveSkill.releaseEffectId, 1, KAssetType.SkillRelease));
							
							yield return StartCoroutine(loadSingleSkillEffect (myActiveSkill.missileEffectId, 2, KAssetType.SkillMissile));
							
							yield return StartCoroutine(loadSingleSkillEffect (myActiveSkill.hitEffectId, 3, KAssetType.SkillHit));

							if(myActiveSkill.effects != null)
							{
								foreach (KSkillEffect _effect in myActiveSkill.effects)
								{
									if (_effect.buffs != null)
									{
										foreach (KBuff _buff in _effect.buffs)
										{
											yield return StartCoroutine(loadSingleSkillEffect (_buff.buffType.effectId, 4, KAssetType.SkillBuff));
										}
									}
								}
							}
						}
					}
				}
			}
		}
		
		// 队员必杀技加载
		for (int _col = 0; _col < 3; _col++)
		{
			for (int _row = 0; _row < 3; _row++)
			{
				if (playerFormation.Grids [_row, _col] != 0) 
				{
					for (int h = 0; h < KPlayer.Instance().heroes [playerFormation.Grids [_row, _col]].mustKillSkills.Length; h++)
					{
						if (KPlayer.Instance().heroes [playerFormation.Grids [_row, _col]].mustKillSkills [h] != null) 
						{
							KActiveSkill myMustSkill = KPlayer.Instance().heroes [playerFormation.Grids [_row, _col]].mustKillSkills [h];

							yield return StartCoroutine(loadSingleSkillEffect (myMustSkill.releaseEffectId, 1, KAssetType.SkillRelease));
							
							yield return StartCoroutine(loadSingleSkillEffect (myMustSkill.missileEffectId, 2, KAssetType.SkillMissile));
							
							yield return StartCoroutine(loadSingleSkillEffect (myMustSkill.hitEffectId, 3, KAssetType.SkillHit));

							if(myMustSkill.effects != null)
							{
								foreach (KSkillEffect _effect in myMustSkill.effects)
								{
									if (_effect.buffs != null)
									{
										foreach (KBuff _buff in _effect.buffs)
										{
											yield return StartCoroutine(loadSingleSkillEffect (_buff.buffType.effectId, 4, KAssetType.SkillBuff));
										}
									}
								}
							}
						}
					}
				}
			}
		}
	}

	/// <summary>
	/// 下载单个effect资源
	/// </summary>
	/// <param name="EffectId">Effect identifier.</param>
	/// <param name="_skillProcess">_skill process. 1=释放阶段，2=飞行阶段，3=战斗阶段，4 buff</param>
	public IEnumerator loadSingleSkillEffect(int EffectId, int _skillProcess, KAssetType _assetType)		// 1=释放阶段，2=飞行阶段，3=战斗阶段，4 buff
	{
		// _skillProcess picks the cache: 1 release, 2 missile, 3 hit, 4 buff; any other value
		// finds nothing cached and also stores nothing after loading.
		bool hasContain = false;
		//判断空
		switch (_skillProcess)
		{
			case 1:			// 1=释放阶段
			{
				if(releaseEffect.ContainsKey(EffectId))
				{
					hasContain = true;
				}
				break;
			}
			case 2:			// 2=飞行阶段
			{
				if(missileEffect.ContainsKey(EffectId))
				{
					hasContain = true;
				}
				break;
			}
			case 3:			// 3=战斗阶段
			{
				if(hitEffect.ContainsKey(EffectId))
				{
					hasContain = true;
				}
				break;
			}
			case 4:			// 4 buff
			{
				if(buffEffect.ContainsKey(EffectId))
				{
					hasContain = true;
				}
				break;
			}
		}
		// The path is built even when the effect is already cached, though only the load below
		// uses it.
		string pathEffect = KAssetLoader.getPath(EffectId, _assetType);	// effect当前Id通过对应的文件路径加载
		GameObject prefabEffect = null; 
		// Cached ids return at once; the check before Add also keeps Dictionary.Add from throwing
		// on a repeated id.
		if (!hasContain)
		{
			AssetBundleCreateRequest acr = KResManager.LoadAssetBundleAsync(pathEffect);
			yield return acr;
			if(acr != null)
			{
				prefabEffect = acr.assetBundle.Load(KAssetLoader.GetName(EffectId, _assetType), typeof(GameObject)) as GameObject;
				acr.assetBundle.Unload(false);
			}
			else
			{
				KDebug.Log("null" + _assetType+ EffectId);
			}
			if (prefabEffect != null)
			{
				//放入
				switch (_skillProcess)
				{
					case 1:
					{		
						releaseEffect.Add(EffectId, prefabEffect);
						break;
					}
					case 2:			// 2=飞行阶段
					{
						missileEffect.Add(EffectId, prefabEffect);
						break;
					}
					case 3:			// 3=战斗阶段
					{
						hitEffect.Add(EffectId, prefabEffect);
						break;
					}
					case 4:			// 4 buff
					{
						buffEffect.Add(EffectId, prefabEffect);
					}
						break;
				}
			}
		}
	}

	// wave转为数据
	public void CreateAllWaveFormations (JsonData json)
	{
		// Each call replaces waves and enemies, dropping any earlier stage's data.
		currentWaveIndex = -1;
		waves = new List<KFormation> ();
		enemies = new Dictionary<int, KCharacter> ();						// 存储属性
		int currentWave = 0;
		int row = 0;
		int col = 0;
		// Enemy ids are negative so they never collide with positive hero ids in a formation grid.
		int enemyIndex = -1;									// 负数区分怪物，按顺序给编号

		for (int i = 0; i < KStage.waveData.Count; i++)
		{
			currentWave = KPersist.AsInt (KStage.waveData[i]["wave"]);
			// Data rows and columns start at 1 and grid indices at 0, e.g. row 2 col 3 is stored
			// at Grids[1, 2].
			row = KPersist.AsInt (KStage.waveData[i]["row"]) - 1;
			col = KPersist.AsInt (KStage.waveData[i]["col"]) - 1;
			
			// Pads the list up to the wave number and writes into the last entry, so records must
			// be grouped in ascending wave order: a wave 1 record after a wave 3 record lands in
			// wave 3.
			while (waves.Count < currentWave)								// 从数据上看，1波得一个waves，n波得n个
			{
				waves.Add (new KFormation (1));
			}

			// A repeated row and col in the same wave overwrites the grid cell, while both enemies
			// are still added to the table.
			waves [waves.Count-1].Grids [row, col] = enemyIndex;

			KCharacter myEnemy = new KCharacter (enemyIndex);
			myEnemy.InitAsEnemyWithJson(KStage.waveData[i]);

			enemies.Add (enemyIndex, myEnemy);
			enemyIndex--;
		}	
	}

	public void finishSwitchPosition()
	{
		stage.stageView.hideGrids();
	}

	public void cameraMoveAfterBattle(KBattleController battleController)
	{
		if(battleController.isCameraMoving == true)
		{
			// Unity's Vector3 equality is approximate, and MoveTowards lands exactly on the target
			// once the remaining distance is within one step, so this test is reached.
			if(battleController.battleView.currentCamera.transform.position == cameraMoveDes)	// 告诫，这里使用MoveTowards得到的值为两位小数，并不是很准确的值(13.2 -> 13.199999）
			{
				battleController.isCameraMoving = false;
				//当摄像头移动完以后，停止角色动画，这个位置之前在battle Controller Lisenting,
				//但是在光柱里有个receiveBroadcast改变了send方法的调用顺序，已经不可能在Listenting里改动，所以在这个函数加上，暂时不想其他解决方案
				battleController.stopCharacterAnimation();
				// Clearing isCameraMoving first makes this block run once per move, then
				// animations stop and the player steps forward.
				battleController.playerMoveForward();
			}
			else
			{
				// Moves at 3 units per second toward the destination.
				battleController.battleView.currentCamera.transform.position = Vector3.MoveTowards(battleController.battleView.currentCamera.transform.position, cameraMoveDes, Time.deltaTime * 3);
			}
		}
	}

	public void setCameraMove()
	{
		// Must run before the controller starts the camera move, or the move heads to the previous
		// destination.
		cameraMoveDes = stage.gridsOriginInbattle;
	}

	public void runHighlightView(int _characterId)
	{
		// Nested highlights share one background; later calls only bump the count and disable the
		// lights again.
		if(UISpecialSkillCount == 0)
		{
			UISpecialBG = Instantiate (UISpecialBGprefab) as GameObject;
			// The background copies UIRoot's scale so it matches the UI's size.
			UISpecialBG.gameObject.transform.localScale = GameObject.FindWithTag("UIRoot").transform.localScale;
		}
		foreach(GameObject lightObj in currentLight)
		{
			lightObj.active = false;
		}
		UISpecialSkillCount ++;
	}

	public void finishHighlightView(KFormation playerFormation)
	{
		Destroy (UISpecialBG);
		// Resetting the count lets the next runHighlightView create a fresh background.
		UISpecialSkillCount = 0;
		foreach(GameObject lightObj in currentLight)
		{
			lightObj.active = true;
		}

		for(int col = 0; col < 3; col++)
		{
			for(int row = 0; row < 3; row++)
			{
				int characterId = playerFormation.Grids [row, col];
				// Only positive ids are looked up as heroes; 0 is empty and the loop skips it.
				if(characterId > 0)
				{
					KCharacterController area = playerFormation.IdCharacterDict [characterId];
					// Dead and virtual characters keep their current shader.
					if ((area != null) && (!area.isDead) && (!area.isVirtual) )
					{
						area.characterView.resetShader();
					}
				}
			}
		}
	}

	/// <summary>
	/// 设置进度
	/// </summary>
	/// <param name="value">Value.</param>
	private void setProgressValue(float value)
	{
		progressSlider.value = value;
	}

	public void shakeCamera()
	{
		// Stopping first restarts the shake from its beginning when one is already playing.
		currentCamera.animation.Stop ();
		currentCamera.animation.Play ("UI_CameraAction");
	}

	public void setBattlefieldHighlight()
	{
		// The main background is changed first, then each extra battlefield; a null list leaves
		// only the main one changed.
		battleController.backgroundController.setBackgroundHighlight ();

		if (battleController.stage.stageView.battleFields != null)
		{
			foreach(GameObject go in battleController.stage.stageView.battleFields)
			{
				go.GetComponent<KBackGroudController>().setBackgroundHighlight ();
			}
		}
	}

	public void resetBattlefieldHighlight()
	{
		battleController.backgroundController.resetBackgroundHighlight ();
		if (battleController.stage.stageView.battleFields != null)
		{
			foreach(GameObject go in battleController.stage.stageView.battleFields)
			{
				go.GetComponent<KBackGroudController>().resetBackgroundHighlight ();
			}
		}
	}
	//转移战场
	public void moveBattlefiled()
	{
		// Same order as setBattlefieldHighlight: main background, then each extra battlefield when
		// the list exists.
		battleController.backgroundController.moveBattleField ();

		if (battleController.stage.stageView.battleFields != null)
		{
			foreach(GameObject go in battleController.stage.stageView.battleFields)
			{
				go.GetComponent<KBackGroudController>().moveBattleField ();
			}
		}
	}

	/// <summary>
	/// 设置战场波数显示
	/// </summary>
	/// <param name="currentWave">Current wave.</param>
	/// <param name="waveCount">Wave count.</param>
	public void setWaveCountShow(int currentWave, int waveCount)
	{
		// E.g. wave 2 of 5 shows "2/5".
		waveCountShow.text = currentWave.ToString() + "/" + waveCount.ToString();
		waveCountShow.transform.FindChild("Sprite").gameObject.active = true;
	}

	/// <summary>
	/// 急救箱回血音效
	/// </summary>
	public void playRestoreSound()
	{
		// Plays only when sound effects are enabled in the local config.
		if (KLocalConfig.Instance().seOn)
		{
			restoreAudio.Play ();
		}
	}

	/// <summary>
	/// 清除上一场的技能缓存，如果沿用就再次给他清除空，大小不变。
	/// </summary>
	public static void clearEffects()
	{
		// Empties all four effect caches and ignores the keep lists; EnemyObject is left as is.
		releaseEffect.Clear ();
		missileEffect.Clear ();
		hitEffect.Clear ();
		buffEffect.Clear ();
	}

	/// <summary>
	/// 关闭UI主要是粒子效果持续中该完成的。
	/// </summary>
	public void closeUIeffect()
	{
		buttonAutoSkill.GetComponent<KUIAutoSkill> ().deactiveEffect ();
		buttonUISpeed.GetComponent<KUISpeed> ().deactiveEffect ();
	}

	public static void clearBattleCache()
	{
		// Drops every cached enemy prefab, while the effect caches keep only ids in their keep
		// lists.
		EnemyObject.Clear ();

		triEffectCache(releaseEffect, releaseEffectCacheId);
		triEffectCache(missileEffect, missileEffectCacheId);
		triEffectCache(hitEffect, hitEffectCacheId);
		triEffectCache(buffEffect, buffEffectCacheId);
	}

	public static void triEffectCache(Dictionary<int,UnityEngine.Object> effects, List<int> nonRemoveList)
	{
		// Keys are gathered first because removing from a Dictionary while enumerating it throws;
		// e.g. keys {5, 7, 9} with keep list [7] remove 5 and 9.
		List<int> needRemoveList = new List<int>();
		foreach (int key in effects.Keys)
		{
			if(!nonRemoveList.Contains(key))
			{
				needRemoveList.Add(key);
			}
		}
		foreach (int key in needRemoveList)
		{
			if(effects.ContainsKey(key))
			{
				effects.Remove(key);
			}
		}
	}

	public GameObject ShowEquipSkillRange(int type, Vector3 position)
	{
		// The config key is built from the type, e.g. type 3 looks up "ui_attr_3", and an up arrow
		// is appended.
		string effectString = KConfig.Txt ("ui_attr_" + type.ToString ()) + "↑";

		GameObject prefab = KPrefabSet.Instance().pfEqSkillRange;
		GameObject go = NGUITools.AddChild(KBattleController.getInstance().popupRoot, prefab);	
		
		// The point 0.2 above the target is projected to the screen by the main camera, then back
		// into the UI camera's space with z 0, so the popup sits over the character.
		Vector3 screenPos = Camera.main.WorldToScreenPoint (new Vector3(position.x, position.y + 0.2f, position.z));
		go.transform.position = KBattleController.getInstance().battleView.uiCamera.ScreenToWorldPoint (new Vector3(screenPos.x, screenPos.y, 0));

		// The prefab must have a "number" child holding a "Label"; the caller owns the returned
		// popup.
		UILabel label = go.transform.FindChild("number").transform.FindChild("Label").GetComponent<UILabel>();
		label.text = effectString;

		return go;
	}
}
