/*
 * Runs one battle scene from setup to result. Start builds the player formation and the first
 * enemy wave and applies passive, equipment and mode-specific HP changes. Update then walks
 * battleState from the opening move through conversations and the fight to the move toward the
 * next wave, pushing each side's front line forward as its front column empties.
 * updateBattleResult decides win or loss, SendResultFinishBattle reports it to the server by
 * battle type, and OpenResultPopup shows the rewards. Quit or LoadMainUI undo in-battle stat
 * changes, clear static stage data and return to the main UI.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using LitJson;
using UnityEngine;

/// <summary>
/// Expects KStage, KTimeController, KAudio and an AudioSource on the same GameObject, because
/// Start, Update and the result code fetch them with GetComponent. Formation grids are indexed
/// [row, column], and column 2 is a side's front column at the start of a fight.
/// </summary>
public class KBattleController : MonoBehaviour
{
    /// <summary>
    /// Values of battleState. Update handles all of them except 106: 101 sets up the opening move,
    /// 102 waits for moveFinished, 103 runs the last-wave conversation in quests, 104 starts the
    /// fight, 105 runs it, and 107 holds while the field scrolls to the next wave.
    /// </summary>
    public const byte STATE_INIT_MOVE = 101;
    public const byte STATE_MOVING = 102;
    public const byte STATE_INIT_BATTLE = 103;
    public const byte STATE_START_BATTLE = 104;
    public const byte STATE_IN_BATTLE = 105;
    public const byte STATE_WAVE_FINISHED = 106;
    public const byte STATE_MOVE_FORWARD = 107;
    public static readonly int SKILLFURYINC = 5;
    public static readonly int HITFURYINC = 10;
    public static readonly int MAXFURY = 100;
    public static readonly int HITLVCLASSINC = 10;
    /// <summary>
    /// Filled lazily by getInstance and set back to null by LoadMainUI. RemoveInBattleEffects and
    /// LoadMainUI read this field directly, so getInstance must already have run in the current
    /// scene before they are called.
    /// </summary>
    public static KBattleController instance;
    /// <summary>
    /// Static, so it outlives the battle scene. It holds the raid boss ids whose intro has already
    /// played. finishBossAppear adds to it, and the STATE_INIT_MOVE check skips the intro for any
    /// id already listed.
    /// </summary>
    public static List<int> bossappearList = new List<int>();

    //battle data
    public KBattleView battleView;
    public KStage stage;
    public KBackGroudController backgroundController;

    /// <summary>
    /// Camera phase. STATE_START_BATTLE sets 1, a won wave with more waves left sets 3, and
    /// STATE_IN_BATTLE only handles the wave move while it reads 0.
    /// battleView.cameraMoveAfterBattle receives this controller on every running frame.
    /// </summary>
    public int cameraState;
    public float cameraStateTime;

    public int battleResult;

    public KFormation playerFormation;
    public KFormation moveFormation;

    public KCharacterController mainCharacter;

    public bool canStartBattle;
    public bool isCameraMoving;
    /// <summary>
    /// Incremented for every unit that createPlayerFormation places, the helper included.
    /// </summary>
    public int playerHeroCount;
    public int moveStep;
    public bool isFormationCreated;
    public bool isScreenFrozen;
    /// <summary>
    /// Real time at which freezeScreen stopped the clock, or 0 when the screen is not frozen.
    /// cancelFreezeScreen turns it into frozenDuration and resets it.
    /// </summary>
    public float freezeStartTime;
    public float extraTime;
    public float frozenDuration;

    /// <summary>
    /// True from startBattle until a result, a tutorial loss or battleFailed ends the fight.
    /// isBattleStart exposes it, and it gates front-line movement and quest skills in Update.
    /// </summary>
    private bool battleStarted;
    private float battleStartTime;

    public bool isBattleFinished;
    public KTimeController timeController;

    /// <summary>
    /// Built hidden by PreparePopWin so the hero faces are ready in advance. OpenResultPopup
    /// activates it, or creates one if it was never prepared.
    /// </summary>
    private KPopBattleWin popBattleWin;
    /// <summary>
    /// Set once the result popup is open. While it is false, Quit in pvp shows the final replay
    /// result instead of leaving.
    /// </summary>
    private bool isResultShown;

    public bool isPaused;
    public bool isWaiting;
    public bool isInitialized;
    public bool waveMoveReady;
    public bool isCelebrating;
    public bool battleReady;
    public bool isLocked;
    public bool isInBattle;
    public bool markEnabled;
    public bool goForward;
    public bool waitForMove;
    public bool isRunning;

    /// <summary>
    /// STATE_MOVING polls this flag and clears it when it moves on to STATE_INIT_BATTLE.
    /// </summary>
    public bool moveFinished;
    public bool isBattlefieldMoving;
    /// <summary>
    /// How many times each side's formation has been pushed forward in the current fight.
    /// STATE_START_BATTLE resets both to 0. FormationToGrid, GridToFormation, deployPlayerDrag and
    /// isPosAvaliable use them as column offsets.
    /// </summary>
    public int playerAdvance;
    public int enemyAdvance;

    public bool isInHighlight;
    /// <summary>
    /// Highlight timing is measured in real seconds scaled by gameSpeed, because runHighlight sets
    /// Time.timeScale to 0. Update ends the highlight once highlightElapsed reaches
    /// highlightDuration.
    /// </summary>
    public float highlightElapsed;
    public float highlightStartTime;
    public float highlightDuration;

    public GameObject popupRoot;

    //used for player level up
    public bool isPlayerLevelUp;
    /// <summary>
    /// Player level and experience captured before OpenResultPopup applies the battle rewards. Quit
    /// hands them to the level-up popup.
    /// </summary>
    public int prevPlayerLv;
    public int prevPlayerExp;

    /// <summary>
    /// JSON string of the HP and fury of the units of both sides, built by WriteHeroesLog at the
    /// end of a fight.
    /// </summary>
    public string heroesLog;

    public bool conversationStarted;
    public bool bossAppeared;

    public GameObject restoreEffect;
    public KCharacterController talkCharacter;

    public GameObject bossAppear;
    public float celebrateTime;

    public bool isSpeedUp;

    public GameObject bossSkill;

    /// <summary>
    /// Three pairs of hero id and damage that generateMaxDamage sends with raid and quest results.
    /// A pair is filled in only when both of its values are above 0.
    /// </summary>
    public int maxDamageHero1;
    public int maxDamage1;
    public int maxDamageHero2;
    public int maxDamage2;
    public int maxDamageHero3;
    public int maxDamage3;

    /// <summary>
    /// Equipment skill modifiers currently applied to each side, kept so RemoveEquipSkillEffect can
    /// undo exactly what was added. A list is null when nothing is applied.
    /// </summary>
    private List<KEquipSkillAttrMod> playerEquipSkillMods;
    private List<KEquipSkillAttrMod> enemyEquipSkillMods;

    //prefab
    public GameObject pfPopupWin;
    public GameObject pfPopupFail;
    public GameObject pfPopupGuildBattle;
    public KPopupGuildBattlePanel guildBattlePanel;

    public GameObject trapObject; //trap
    public GameObject pfTrap;
    public GameObject trapPoint;

    /// <summary>
    /// One-shot guards for the quest trap tutorial. trapShown also makes SendResultFinishBattle
    /// report the tutorial guide step before it sends the battle result.
    /// </summary>
    private bool trapShown;
    private bool trapRemindShown;
    /// <summary>
    /// Keeps showFinishTalk from running its talk more than once per battle.
    /// </summary>
    private bool finishTalkShown;

    /// <summary>
    /// Starts in the opening-move state, which Update handles on the first frame after Start sets
    /// isRunning.
    /// </summary>
    public byte battleState = STATE_INIT_MOVE;

    /// <summary>
    /// Units keyed by heroId. createPlayerFormation adds the player's units with Dictionary.Add, so
    /// two units with the same heroId would throw there.
    /// </summary>
    public Dictionary<int, KCharacterController> allCharacters = new Dictionary<int, KCharacterController>();

    public string logTag = "LOG";

    public int formationSize = 5; //formation size
    public bool isFirstRound = true;
    public bool firstAttackAfterMove = true;
    public bool isAttackEnabled = true;
    /// <summary>
    /// Column index of each side's foremost column still in play. STATE_START_BATTLE sets both to
    /// 2, and Update lowers a side's value as that column empties. The front-line checks only act
    /// on values from 1 to 2, so the -1 set when a wave move is ready takes the enemy check out of
    /// play.
    /// </summary>
    public int playerFrontLine = 2;
    public int enemyFrontLine = 2;

    /// <summary>
    /// Collects the log records that the Write*Log methods produce while KConfig.useWriteLog is on.
    /// </summary>
    public KBattleLog battleLog = new KBattleLog();

    //velocity
    public float gameSpeed = 1f;
    public float normalSpeed = 1f;
    public float fastSpeed = 2f;

    public bool isAuto;
    public bool conversationFinished;
    public bool isButtonActive;
    public bool enableMove;
    public bool frontIdle;
    public bool isToHit;
    public int enemyCount;
    public int testBegin_Id;
    public GameObject releaseEffectObject;
    public Dictionary<int, int> grudgeBuffPosition = new Dictionary<int, int>();

    /// <summary>
    /// Awake runs before Start, so the raid UI is hidden before the battle is built.
    /// </summary>
    void Awake()
    {
        initUI();
    }

    public void initUI()
    {
        // Raid battles hide the gold and treasure UI, which is found by tag.
        if (KPageFormation.battleType == KPageFormation.BattleType.raid)
        {
            GameObject.FindWithTag("UIGold").active = false;
            GameObject.FindWithTag("UITreasure").active = false;
        }
    }

    /// <summary>
    /// Setup order matters here. The grids must exist before any unit is placed, and the enemy wave
    /// must exist before passive and equipment effects read EnemyFormation. Passives go on before
    /// equipment skills. Discovery HP and fury are written after InitAllCharacterForBattle, so they
    /// are the values left in place.
    /// </summary>
    void Start()
    {
        // Both mod lists are cleared so the first AdjustEquipmentSkillEffect call has nothing to
        // undo.
        playerEquipSkillMods = null;
        enemyEquipSkillMods = null;

        battleResult = 0;
        // Puts Time.timeScale back to gameSpeed. freezeStartTime is still 0 at this point, so no
        // frozen duration is recorded.
        cancelFreezeScreen();

        battleMusic();
        battleView.initUI();

        stage = this.gameObject.GetComponent<KStage>();
        stage.initGrids();

        isResultShown = false;

        // A pvp replay stops here with no formations built. Update and LateUpdate also return
        // early in that case, so this controller stays idle during the replay.
        if (isPvpReplay())
        {
            return;
        }

        stage.createNextWave();
        createPlayerFormation();
        // With false, this places units that are still in state 0 without writing character logs.
        deployPlayerInit(false);
        AddPassiveSkillEffects();

        // Player side first, then enemy side. Each call removes that side's earlier equipment mods
        // before adding new ones.
        AdjustEquipmentSkillEffect(true);
        AdjustEquipmentSkillEffect(false);

        InitAllCharacterForBattle();
        InitForDiscovery();
        battleView.initPlayer(mainCharacter);
        battleView.initCamera(cameraState);

        isInitialized = true;
        isRunning = true;
        canStartBattle = true;
        // Outside pvp, the win popup is built now, hidden, with the formation's hero faces already
        // set.
        if (KPageFormation.battleType != KPageFormation.BattleType.pvp)
        {
            PreparePopWin(playerFormation.IdCharacterDict);
        }
    }

    /// <summary>
    /// Runs the state machine only while isRunning is true, which Start sets after setup. After the
    /// state switch it also drives highlight timing, front-line movement and quest skills on every
    /// running frame.
    /// </summary>
    void Update()
    {
        if (isPvpReplay())
        {
            return;
        }

        if (isRunning)
        {
            switch (battleState)
            {
                // This state runs every frame until battleState changes. Meanwhile
                // deployPlayerInit(true) asks for a character log each frame, and
                // conversationStarted and bossAppeared keep the one-time steps from starting
                // twice.
                case STATE_INIT_MOVE:
                    isInBattle = false;
                    moveStep = 0;
                    deployPlayerInit(true);
                    if (KPageFormation.battleType == KPageFormation.BattleType.quest)
                    {
                        // Quest 10 may run the trap tutorial. When TriggerTrapTutorial returns
                        // true, conversations chain through trapRemind0, trapRemind1, trapRemind2
                        // and finishTrapRemind, which ends in startInitMove.
                        if (KStage.quest.id == 10)
                        {
                            if (KTutorialController.TriggerTrapTutorial())
                            {
                                if (!conversationStarted)
                                {
                                    conversationStarted = true;
                                    KMainUI.StartQuestConversation(KStage.quest.id, 0, this, "trapRemind0");
                                }
                            }
                            else
                            {
                                initConversation();
                            }
                        }
                        else
                        {
                            initConversation();
                        }
                    }
                    else if (KPageFormation.battleType == KPageFormation.BattleType.raid &&
                             KPlayer.GetInstance().raids[KPageFormation.sagaId].myRank == -1 &&
                             !KPageFormation.isRepeatRaid &&
                             !bossappearList.Contains(KPlayer.GetInstance().raids[KPageFormation.sagaId].boss.bossId))
                    {
                        // The raid boss intro plays only when myRank is -1, the raid is not a
                        // repeat, and the boss id is not yet in bossappearList. Once bossAppeared
                        // is true this branch does nothing and waits for finishBossAppear.
                        if (!bossAppeared)
                        {
                            // Delay before finishBossAppear. It stays 0 when no camera clip is
                            // found, so finishBossAppear is then invoked without a wait.
                            float time = 0.0f;
                            battleView.uiCamera.active = false;
                            bossAppeared = true;
                            KCharacterController bossController = null;
                            // Takes the last enemy flagged isBossFromJson in dictionary order.
                            // InitAllCharacterForBattle flags every raid enemy, so this is the
                            // last enemy the loop visits.
                            if (stage.EnemyFormation().IdCharacterDict != null)
                            {
                                foreach (KCharacterController character in stage.EnemyFormation().IdCharacterDict.Values)
                                {
                                    if (character.character.isBossFromJson)
                                    {
                                        bossController = character;
                                    }
                                }
                            }

                            if (bossController != null)
                            {
                                bossAppear = Instantiate(battleView.bossAppearPrefab.gameObject, bossController.transform.position, bossController.transform.rotation) as GameObject;
                                bossAppear.GetComponent<KBossAppear>().bossName.text = KPlayer.GetInstance().raids[KPageFormation.sagaId].boss.name;
                                foreach (KActiveSkill skill in bossController.character.activeSkills)
                                {
                                    // Only the skill whose id matches the raid boss's appearSkill,
                                    // and whose release effect is registered in
                                    // KBattleView.releaseEffect, gets an effect object.
                                    if (skill != null && skill.id == KPlayer.GetInstance().raids[KPageFormation.sagaId].boss.appearSkill &&
                                        KBattleView.releaseEffect.ContainsKey(skill.releaseEffectId))
                                    {
                                        bossSkill = bossController.characterView.initSkillObject(skill.releaseEffectId, 0, false);
                                        // A releaseEffectPoint of 0 leaves the effect where
                                        // initSkillObject put it. Otherwise the effect is moved to
                                        // and parented under the matching attach point, if the
                                        // view has one. For example, point 2 looks up "ePoint2".
                                        if (skill.releaseEffectPoint != 0)
                                        {
                                            string point = "ePoint" + skill.releaseEffectPoint.ToString();
                                            if (bossController.characterView.ePointObjects.ContainsKey(point))
                                            {
                                                bossSkill.transform.position = bossController.characterView.ePointObjects[point].position;
                                                bossSkill.transform.rotation = bossController.characterView.ePointObjects[point].rotation;
                                                bossSkill.transform.parent = bossController.characterView.ePointObjects[point];
                                            }
                                        }
                                    }
                                }

                                // Puts the boss and all of its children on layer 13 for the intro.
                                foreach (Transform t in bossController.GetComponentsInChildren<Transform>())
                                {
                                    t.gameObject.layer = 13;
                                }

                                // The clip name comes from the boss's appearCamera; for example, 1
                                // gives "UI_BossActionC1". When the clip exists, its length
                                // becomes the intro delay.
                                string str = "UI_BossActionC" + bossController.character.appearCamera;
                                if (bossAppear.GetComponent<KBossAppear>().bossCamera.animation[str] != null)
                                {
                                    bossAppear.GetComponent<KBossAppear>().bossCamera.animation.Play(str);
                                    time = bossAppear.GetComponent<KBossAppear>().bossCamera.animation[str].length;
                                }

                                if (bossController.animation["win"] != null)
                                {
                                    bossController.animation.Play("win");
                                }
                            }

                            // finishBossAppear removes the intro, records the boss id, restores
                            // the UI camera and calls startInitMove.
                            this.Invoke("finishBossAppear", time);
                        }
                    }
                    else
                    {
                        startInitMove();
                    }
                    break;

                // Waits for moveFinished, then clears it and resets moveStep before the pre-fight
                // step.
                case STATE_MOVING:
                    if (moveFinished)
                    {
                        canStartBattle = false;
                        moveStep = 0;
                        battleState = STATE_INIT_BATTLE;
                        moveFinished = false;
                    }
                    break;

                case STATE_INIT_BATTLE:
                    // In quests, only the last wave (currentWaveIndex equal to waves.Count - 1)
                    // gets conversation 3, whose end calls startInitBattle. Earlier quest waves go
                    // straight to STATE_START_BATTLE, and other battle types call startInitBattle
                    // at once.
                    if (KPageFormation.battleType == KPageFormation.BattleType.quest)
                    {
                        if (!conversationStarted)
                        {
                            if (stage.currentWaveIndex == stage.waves.Count - 1)
                            {
                                conversationStarted = true;
                                KMainUI.StartQuestConversation(KStage.quest.id, 3, this, "startInitBattle");

                                //btn speed
                                if (gameSpeed == 2f)
                                {
                                    battleView.buttonUISpeed.GetComponent<KUISpeed>().deactiveEffect();
                                }
                            }
                            else
                            {
                                battleState = STATE_START_BATTLE;
                            }
                        }
                    }
                    else
                    {
                        startInitBattle();
                    }
                    break;

                // Resets per-fight state: both front lines go back to 2, both advances to 0, and
                // the camera to phase 1. The KTimeController clock then starts. startBattle only
                // acts while battleReady is true, which is set just before. The state always ends
                // as STATE_IN_BATTLE.
                case STATE_START_BATTLE:
                    enemyFrontLine = 2;
                    playerFrontLine = 2;
                    playerAdvance = 0;
                    enemyAdvance = 0;
                    isInBattle = true;
                    battleReady = true;
                    cameraState = 1;
                    cameraStateTime = 0f;
                    this.gameObject.GetComponent<KTimeController>().StartCount();
                    if (!isBattleStart())
                    {
                        startBattle();
                        battleState = STATE_WAVE_FINISHED;
                    }
                    battleView.showUIContainer(true);
                    battleState = STATE_IN_BATTLE;
                    break;

                case STATE_IN_BATTLE:
                    if (cameraState == 0)
                    {
                        // With camera phase 0, a pending wave move is handled once. The front
                        // lines become 2 and -1, the lattice is redrawn for the in-battle origins
                        // if grids are always shown, and waveMoveReady is cleared.
                        if (waveMoveReady)
                        {
                            playerFrontLine = 2;
                            enemyFrontLine = -1;
                            if (battleView.alwaysShowGrids)
                            {
                                stage.stageView.HideLattice();
                                stage.stageView.ShowLattice(stage.gridsOriginInbattle, stage.gridsOriginEnemyInBattle);
                            }

                            waveMoveReady = false;
                            // Without goForward, the Go button is shown and the state stays as it
                            // is. If goForward is already set, the field moves on at once and the
                            // state becomes STATE_MOVE_FORWARD.
                            if (!goForward)
                            {
                                battleView.activeButton();
                            }
                            else
                            {
                                cameraMoveForward();
                                battleView.finishSwitchPosition();
                                battleState = STATE_MOVE_FORWARD;
                            }
                        }

                        // If goForward turns true while the Go button is showing, the button is
                        // hidden and the move starts, without changing battleState.
                        if (battleView.buttonGo.active && goForward)
                        {
                            battleView.buttonGo.active = false;
                            cameraMoveForward();
                            battleView.finishSwitchPosition();
                        }
                    }
                    break;

                // Nothing to do here while the field scrolls.
                case STATE_MOVE_FORWARD:
                    break;
            }

            // Called on every running frame, whatever the state.
            battleView.cameraMoveAfterBattle(this);
            // The highlight clock runs unless the battle is paused, except that the battle
            // tutorial keeps it running while paused.
            if (!isPaused || KBattleTutorial.isBattleTutorial)
            {
                if (isInHighlight)
                {
                    // Real time is used because Time.timeScale is 0 during a highlight. For
                    // example, at gameSpeed 2, 1.5 real seconds count as 3, so a 3-second
                    // highlight ends after 1.5 real seconds.
                    highlightElapsed = (Time.realtimeSinceStartup - highlightStartTime) * gameSpeed;
                    if (highlightElapsed >= highlightDuration)
                    {
                        finishHighlight();
                    }
                }
            }

            // Front lines only move during a started fight. A side's front column counts as
            // cleared when isLineEmpty finds no living unit there and the first entry of that
            // formation's frontEmptyColCount is not 3.
            if (isBattleStart())
            {
                if (enemyFrontLine > 0 && enemyFrontLine <= 2 && stage.EnemyFormation().frontEmptyColCount()[0] != 3 &&
                    isLineEmpty(enemyFrontLine, true))
                {
                    // Enemy front column cleared. If the player's front line is still 2, the grids
                    // are pushed by 1.6 in direction 1 and only the enemy front line drops.
                    // Otherwise the player formation is pushed: its front line rises, the enemy
                    // line drops, playerAdvance grows, units are redeployed, and player equipment
                    // effects are rebuilt for the new positions. For example, with both lines at
                    // 2, clearing enemy column 2 leaves enemyFrontLine at 1.
                    if (playerFrontLine == 2)
                    {
                        enemyFrontLine--;
                        stage.pushGrids(1.6f, 1);
                        // The main character moves on this push only while more waves remain.
                        if (stage.currentWaveIndex < stage.waves.Count - 1)
                        {
                            characterPlayerMove(stage.gridsOriginInbattle);
                        }
                    }
                    else
                    {
                        playerFrontLine++;
                        enemyFrontLine--;
                        playerFormation.pushFormation();
                        updateMoveFormation();
                        playerAdvance++;
                        deployPlayerInMove(false, playerFormation);
                        deployPlayerDrag(false);
                        AdjustEquipmentSkillEffect(true);
                    }
                    // Flags every unit of both sides as moving toward its new cell.
                    setBattleMove(stage.EnemyFormation());
                    setBattleMove(playerFormation);

                    // The lattice is hidden while the units move.
                    if (battleView.alwaysShowGrids)
                    {
                        stage.stageView.HideLattice();
                    }
                }

                // Mirror case for the player's front column. If the enemy line is still 2, the
                // grids are pushed in direction -1. Otherwise the enemy formation is pushed,
                // enemyAdvance grows, enemies are redeployed, and enemy equipment effects are
                // rebuilt.
                if (playerFrontLine > 0 && playerFrontLine <= 2 && playerFormation.frontEmptyColCount()[0] != 3 &&
                    isLineEmpty(playerFrontLine, false))
                {
                    if (enemyFrontLine == 2)
                    {
                        playerFrontLine--;
                        stage.pushGrids(1.6f, -1);
                    }
                    else
                    {
                        playerFrontLine--;
                        enemyFrontLine++;
                        stage.EnemyFormation().pushFormation();
                        enemyAdvance++;
                        stage.deployEnemiesDrag();
                        AdjustEquipmentSkillEffect(false);
                    }
                    setBattleMove(stage.EnemyFormation());
                    setBattleMove(playerFormation);
                    if (battleView.alwaysShowGrids)
                    {
                        stage.stageView.HideLattice();
                    }
                }

                // Checks scheduled quest skills on every frame of the fight.
                launchQuestSkill();
            }

            // Updates goForward from the battle view's mark listener on every running frame.
            goForward = battleView.checkMarkListen(isInBattle, markEnabled, goForward);
        }
    }

    /// <summary>
    /// Only quest and discovery battles have the camera follow the main character and scroll the
    /// battlefield here.
    /// </summary>
    void LateUpdate()
    {
        if (isPvpReplay())
        {
            return;
        }

        if (KPageFormation.battleType == KPageFormation.BattleType.quest ||
            KPageFormation.battleType == KPageFormation.BattleType.discovery)
        {
            battleView.cameraControl(mainCharacter);
            if (isBattlefieldMoving)
            {
                battleView.moveBattlefiled();
            }
        }
    }

    /// <summary>
    /// Lazily finds the controller on the object tagged UICore; LoadMainUI resets it to null.
    /// </summary>
    // Set by the editor tools that build a battle; the characters then do not run their state machine.
    public static bool createMode;

    public static bool isCreateMode()
    {
        return createMode;
    }

    // The tutorial battle keeps the scene's own background.
    public static bool IsSpecialBattle()
    {
        return KBattleTutorial.isBattleTutorial;
    }

    public static KBattleController getInstance()
    {
        if (instance == null)
        {
            instance = GameObject.FindWithTag("UICore").GetComponent<KBattleController>();
        }
        return instance;
    }

    #region Battle Prepare
    /// <summary>
    /// Builds playerFormation and moveFormation from one 3x3 grid of hero ids, where 0 marks an
    /// empty cell. Each occupied cell gets a controller, a view and a status bar.
    /// </summary>
    public void createPlayerFormation()
    {
        playerFormation = new KFormation(0);
        moveFormation = new KFormation(0);
        int[,] form = new int[3, 3];
        // A formation prepared with a helper takes precedence over the saved formation at
        // KStage.formationIndex.
        if (KStage.battllFormationWithHelper != null)
        {
            form = KStage.battllFormationWithHelper.Grids;
        }
        else
        {
            form = KPlayer.GetInstance().formations[KStage.formationIndex].Grids;
        }

        // Each formation gets its own array, so edits to moveFormation do not reach
        // playerFormation until updatePlayerFormation copies them.
        playerFormation.Grids = new int[3, 3];
        moveFormation.Grids = new int[3, 3];
        for (int i = 0; i < 3; i++)
        {
            for (int j = 0; j < 3; j++)
            {
                playerFormation.Grids[j, i] = form[j, i];
                moveFormation.Grids[j, i] = form[j, i];
            }
        }

        playerFormation.PushCount = 0;

        KCharacterController characterController;
        KCharacterController helper = null;
        int barIndex = 0;
        // Cells are visited column by column, with rows inside each column. This order sets the
        // status bar indices.
        for (int i = 0; i < 3; i++)
        {
            for (int j = 0; j < 3; j++)
            {
                if (playerFormation.Grids[j, i] != 0)
                {
                    characterController = battleView.instanceHero(playerFormation, j, i).AddComponent<KCharacterController>();
                    characterController.setSide(0);
                    initCharacterInBattle(characterController, playerFormation, j, i);
                    battleView.initHeroInBattleView(characterController);
                    // Both formations map the hero id to the same controller, and the controller
                    // also goes into allCharacters under its heroId.
                    playerFormation.IdCharacterDict.Add(playerFormation.Grids[j, i], characterController);
                    moveFormation.IdCharacterDict.Add(moveFormation.Grids[j, i], characterController);
                    allCharacters.Add(characterController.character.heroId, characterController);

                    playerHeroCount++;
                    // Owned heroes get bars in visit order. The helper is kept aside and gets the
                    // next index after them; for example, four owned heroes take bars 0 to 3 and
                    // the helper takes bar 4.
                    if (!characterController.isHelper)
                    {
                        battleView.initHeroStatusBar(characterController, barIndex, playerFormation.Grids[j, i], j, i, false);
                        barIndex++;
                    }
                    else
                    {
                        helper = characterController;
                    }
                }
            }
        }

        if (helper != null)
        {
            battleView.initHeroStatusBar(helper, barIndex, helper.character.heroId, helper.character.formationRow, helper.character.formationColumn, true);
        }

        // The tutorial keeps the bars where initHeroStatusBar placed them.
        if (!KBattleTutorial.isBattleTutorial)
        {
            battleView.repositionHeroStatusBar();
        }

        isFormationCreated = true;

        // Cleared so that a later battle falls back to the saved formation.
        KStage.battllFormationWithHelper = null;
    }

    /// <summary>
    /// Loads a unit's data from one of three sources: tutorial heroes during the battle tutorial,
    /// owned heroes by id, or else KStage.helperCharacter, marked as the helper. It then sets
    /// characterState to 0, which deployPlayerInit reads to place the unit once, and copies the
    /// active skills into skillData.
    /// </summary>
    public void initCharacterInBattle(KCharacterController character, KFormation form, int col, int line)
    {
        character.isInBattle = true;
        character.characterView = character.gameObject.AddComponent<KCharacterView>();
        if (KBattleTutorial.isBattleTutorial)
        {
            character.character = KBattleTutorial.heros[form.Grids[col, line]];
        }
        else if (KPlayer.GetInstance().heroes.ContainsKey(form.Grids[col, line]))
        {
            character.character = KPlayer.GetInstance().heroes[form.Grids[col, line]];
        }
        else
        {
            character.character = KStage.helperCharacter;
            character.isHelper = true;
        }
        character.characterState = 0;
        character.initAttribute();
        character.character.initForBattle();
        character.skillData = character.character.activeSkills;
    }

    /// <summary>
    /// Adds the passive skills of both sides. RemoveInBattleEffects calls the same method with add
    /// set to false to take them off again.
    /// </summary>
    public void AddPassiveSkillEffects()
    {
        PassiveSkillEffects(true, true);
        PassiveSkillEffects(false, true);
    }

    /// <summary>
    /// Takes off what the battle put on player units' attributes: formation buffs, both sides'
    /// passives and equipment mods. Outside pvp, it also subtracts the guild level, guild and raid
    /// cheer buff modifiers from owned heroes. It reads instance, so getInstance must have run.
    /// </summary>
    public void RemoveInBattleEffects()
    {
        playerFormation.RemoveAllBuffs();

        PassiveSkillEffects(true, false);
        PassiveSkillEffects(false, false);
        RemoveEquipSkillEffect(true);
        RemoveEquipSkillEffect(false);

        if (KPageFormation.battleType != KPageFormation.BattleType.pvp)
        {
            //clear encourage
            foreach (KeyValuePair<int, KCharacterController> p in instance.playerFormation.IdCharacterDict)
            {
                KCharacter character = p.Value.character;
                if (KPlayer.GetInstance().heroes.ContainsKey(character.heroId))
                {
                    if (KPlayer.GetInstance().guildLvBuffs != null)
                    {
                        foreach (KBuff buff in KPlayer.GetInstance().guildLvBuffs)
                        {
                            character.GetAttrWithIndex(buff.attribute).modifier.Minus(buff.modifier);
                        }
                    }

                    if (KPlayer.GetInstance().guildBuffs != null)
                    {
                        foreach (KBuff buff in KPlayer.GetInstance().guildBuffs)
                        {
                            character.GetAttrWithIndex(buff.attribute).modifier.Minus(buff.modifier);
                        }
                    }

                    if (KPageFormation.battleType == KPageFormation.BattleType.raid)
                    {
                        KRaid raid = KPlayer.GetInstance().raids[KPageFormation.sagaId];
                        if (raid.cheerBuffs != null)
                        {
                            foreach (KBuff buff in raid.cheerBuffs)
                            {
                                // The cheer buff list is treated as ending at its first null
                                // entry.
                                if (buff == null) break;
                                character.GetAttrWithIndex(buff.attribute).modifier.Minus(buff.modifier);
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Runs initForBattle for every unit of both sides. In raids, each enemy then gets its HP from
    /// KStage.raidBossHp and is flagged as a boss, after initForBattle in the same loop.
    /// </summary>
    public void InitAllCharacterForBattle()
    {
        foreach (KeyValuePair<int, KCharacterController> p in playerFormation.IdCharacterDict)
        {
            p.Value.character.initForBattle();
        }

        foreach (KeyValuePair<int, KCharacterController> p in stage.EnemyFormation().IdCharacterDict)
        {
            p.Value.character.initForBattle();
            if (KPageFormation.battleType == KPageFormation.BattleType.raid)
            {
                p.Value.character.hp.Value = KStage.raidBossHp.Value;
                p.Value.character.isBossFromJson = true;
            }
        }
    }

    /// <summary>
    /// Carries HP and fury between discovery battles. The personal challenge node takes precedence
    /// over the guild one when choosing the saved tables, and only discovery battles apply them.
    /// </summary>
    public void InitForDiscovery()
    {
        Dictionary<int, KEInt> consumeHp = null;
        Dictionary<int, KEInt> currentHp = null;
        Dictionary<int, KEInt> fury = null;
        KDiscoveryNode node = null;
        if (KDiscoveryTools.challengeNodeId != null)
        {
            consumeHp = KDiscoveryTools.myHeroConsumeHp;
            currentHp = KDiscoveryTools.myHeroCurrentHp;
            fury = KDiscoveryTools.myHeroFury;
            node = KDiscoveryNode.GetNodeWithId(KDiscoveryTools.challengeNodeId, 0);
        }
        else if (KGuildDiscoveryTools.challengeNodeId != null)
        {
            consumeHp = KGuildDiscoveryTools.guildHeroConsumeHp;
            currentHp = KGuildDiscoveryTools.guildHeroCurrentHp;
            fury = KGuildDiscoveryTools.guildHeroFury;
            node = KDiscoveryNode.GetNodeWithId(KGuildDiscoveryTools.challengeNodeId, 1);
        }

        if (KPageFormation.battleType == KPageFormation.BattleType.discovery)
        {
            foreach (KeyValuePair<int, KCharacterController> p in playerFormation.IdCharacterDict)
            {
                KCharacterController character = p.Value;
                int id = character.character.heroId;
                int consumed = 0;
                // A hero with no saved entries starts at full HP, since consumed stays 0 and
                // current equals max HP.
                int current = character.character.Att_Max_Hp.Total();
                if (consumeHp.ContainsKey(id))
                {
                    consumed = consumeHp[id].Value;
                }
                if (currentHp.ContainsKey(id))
                {
                    current = currentHp[id].Value;
                }
                // HP is scaled from the saved split rather than copied. For example, max 1000,
                // consumed 300 and current 700 give a rate of 0.7 and 700 HP; if max HP has since
                // risen to 1200, the hero gets 840. The result is at least 1.
                float rate = (float)current / (float)(consumed + current);
                int hp = (int)(character.character.Att_Max_Hp.Total() * rate);
                character.character.hp.Value = Mathf.Max(hp, 1);
                // Saved fury replaces the fury that initForBattle set.
                if (fury.ContainsKey(id))
                {
                    int heroFury = fury[id].Value;
                    character.character.fury.Value = heroFury;
                }
            }

            foreach (KeyValuePair<int, KCharacterController> p in stage.EnemyFormation().IdCharacterDict)
            {
                KCharacterController enemy = p.Value;
                if (node != null)
                {
                    // Enemy HP is max HP minus the node's saved damage, with a floor of 1. For
                    // example, max 2000 with 500 consumed gives 1500. A negative saved value gives
                    // 1 HP.
                    if (node.consumeHp != null && node.consumeHp.ContainsKey(enemy.character.heroId))
                    {
                        int consumed = node.consumeHp[enemy.character.heroId].Value;
                        if (consumed < 0)
                        {
                            enemy.character.hp.Value = 1;
                        }
                        else
                        {
                            enemy.character.hp.Value = Mathf.Max(1, enemy.character.Att_Max_Hp.Total() - consumed);
                        }
                    }

                    if (node.emFury != null && node.emFury.ContainsKey(enemy.character.heroId))
                    {
                        int enemyFury = node.emFury[enemy.character.heroId].Value;
                        enemy.character.fury.Value = enemyFury;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Adds (add true) or removes the first passive skill of each unit on one side. Each target
    /// entry picks which attributes it touches: 0 is the unit itself, 100 is all of its side, -100
    /// is all of the other side, and any other value is the units of its side whose type equals
    /// that value. Removal subtracts the same modifiers, so add and remove calls only cancel out
    /// when the formations are unchanged in between.
    /// </summary>
    public void PassiveSkillEffects(bool isPlayer, bool add)
    {
        KFormation form;
        if (isPlayer)
        {
            form = playerFormation;
        }
        else
        {
            form = stage.EnemyFormation();
        }

        KFormation other;
        if (isPlayer)
        {
            other = stage.EnemyFormation();
        }
        else
        {
            other = playerFormation;
        }

        KPassiveSkill skill;
        KAttribute[] attrs;
        foreach (KeyValuePair<int, KCharacterController> p in form.IdCharacterDict)
        {
            // Only the first passive slot is read, and only while skill.IsEffective() holds.
            skill = p.Value.character.passiveSkills[0];
            if (skill != null && skill.IsEffective())
            {
                foreach (int targetType in skill.targets)
                {
                    attrs = null;
                    if (targetType == 0)
                    {
                        attrs = new KAttribute[] { p.Value.character.GetAttrWithIndex(skill.attribute) };
                    }
                    else if (targetType == 100) //allies
                    {
                        attrs = new KAttribute[form.IdCharacterDict.Count];
                        int j = 0;
                        foreach (KeyValuePair<int, KCharacterController> p2 in form.IdCharacterDict)
                        {
                            attrs[j] = p2.Value.character.GetAttrWithIndex(skill.attribute);
                            j++;
                        }
                    }
                    else if (targetType == -100) //enemies
                    {
                        attrs = new KAttribute[other.IdCharacterDict.Count];
                        int j = 0;
                        foreach (KeyValuePair<int, KCharacterController> p2 in other.IdCharacterDict)
                        {
                            attrs[j] = p2.Value.character.GetAttrWithIndex(skill.attribute);
                            j++;
                        }
                    }
                    else //role
                    {
                        // For a role target the array is sized for the whole side. Slots for units
                        // of other types stay null and are skipped below.
                        attrs = new KAttribute[form.IdCharacterDict.Count];
                        int j = 0;
                        foreach (KeyValuePair<int, KCharacterController> p2 in form.IdCharacterDict)
                        {
                            if (p2.Value.character.type == targetType)
                            {
                                attrs[j] = p2.Value.character.GetAttrWithIndex(skill.attribute);
                                j++;
                            }
                        }
                    }

                    if (attrs != null)
                    {
                        for (int i = 0; i < attrs.Length; i++)
                        {
                            if (attrs[i] != null && skill.modifier != null)
                            {
                                if (add)
                                {
                                    attrs[i].modifier.Plus(skill.modifier);
                                }
                                else
                                {
                                    attrs[i].modifier.Minus(skill.modifier);
                                }
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Rebuilds equipment skill effects for one side. It first undoes the mods from the last call.
    /// Then, for every living unit with equipment skills, it adds one modifier per living target
    /// and records it. Calling it again after units move or die therefore replaces the old effects
    /// instead of stacking them.
    /// </summary>
    public void AdjustEquipmentSkillEffect(bool isPlayer)
    {
        KFormation form;
        if (isPlayer)
        {
            form = playerFormation;
        }
        else
        {
            form = stage.EnemyFormation();
        }

        RemoveEquipSkillEffect(isPlayer);

        if (isPlayer)
        {
            playerEquipSkillMods = new List<KEquipSkillAttrMod>();
        }
        else
        {
            enemyEquipSkillMods = new List<KEquipSkillAttrMod>();
        }

        int hero;
        KEquipSkillAttrMod mod;
        foreach (KeyValuePair<int, KCharacterController> p in form.IdCharacterDict)
        {
            if (p.Value.character.hp.Value > 0 && p.Value.character.equipSkills != null)
            {
                foreach (KEquipSkill equipSkill in p.Value.character.equipSkills)
                {
                    KDebug.Log("Add equip skill effect for " + p.Value.character.Name());

                    // Target type 0 walks all three rows of the carrier's formationColumn.
                    if (equipSkill.targetType == 0) //my row
                    {
                        for (int i = 0; i < 3; i++)
                        {
                            hero = form.Grids[i, p.Value.character.formationColumn];
                            // Empty cells and dead units get no modifier.
                            if (hero != 0 && form.IdCharacterDict[hero].character.hp.Value > 0)
                            {
                                mod = new KEquipSkillAttrMod(form.IdCharacterDict[hero].character.GetAttrWithIndex(equipSkill.attrId), equipSkill.mod);
                                mod.Add();
                                if (isPlayer)
                                {
                                    playerEquipSkillMods.Add(mod);
                                }
                                else
                                {
                                    enemyEquipSkillMods.Add(mod);
                                }
                            }
                        }
                    }
                    else if (equipSkill.targetType == 1) //my column
                    {
                        // Target type 1 walks all three columns of the carrier's formationRow.
                        for (int i = 0; i < 3; i++)
                        {
                            hero = form.Grids[p.Value.character.formationRow, i];
                            if (hero != 0 && form.IdCharacterDict[hero].character.hp.Value > 0)
                            {
                                KDebug.BattleDebugLog(form.IdCharacterDict[hero].character.Name());
                                mod = new KEquipSkillAttrMod(form.IdCharacterDict[hero].character.GetAttrWithIndex(equipSkill.attrId), equipSkill.mod);
                                KDebug.BattleDebugLog("before equip skill" + mod.attr.Total().ToString());
                                mod.Add();
                                KDebug.BattleDebugLog("after equip skill" + mod.attr.Total().ToString());
                                if (isPlayer)
                                {
                                    playerEquipSkillMods.Add(mod);
                                }
                                else
                                {
                                    enemyEquipSkillMods.Add(mod);
                                }
                            }
                        }
                    }
                    else if (equipSkill.targetType == 2) //front
                    {
                        // Target type 2 uses column 2 minus the first entry of frontEmptyColCount.
                        // For example, 0 gives column 2 and 1 gives column 1.
                        int[] lineStatus = form.frontEmptyColCount();
                        for (int i = 0; i < 3; i++)
                        {
                            hero = form.Grids[i, 2 - lineStatus[0]];
                            if (hero != 0 && form.IdCharacterDict[hero].character.hp.Value > 0)
                            {
                                mod = new KEquipSkillAttrMod(form.IdCharacterDict[hero].character.GetAttrWithIndex(equipSkill.attrId), equipSkill.mod);
                                mod.Add();
                                if (isPlayer)
                                {
                                    playerEquipSkillMods.Add(mod);
                                }
                                else
                                {
                                    enemyEquipSkillMods.Add(mod);
                                }
                            }
                        }
                    }
                    else if (equipSkill.targetType == 3) //random
                    {
                        // Target type 3 calls GetRandomColumn anew for each row, so the three rows
                        // may land in different columns.
                        for (int i = 0; i < 3; i++)
                        {
                            hero = form.Grids[i, form.GetRandomColumn()];
                            if (hero != 0 && form.IdCharacterDict[hero].character.hp.Value > 0)
                            {
                                mod = new KEquipSkillAttrMod(form.IdCharacterDict[hero].character.GetAttrWithIndex(equipSkill.attrId), equipSkill.mod);
                                mod.Add();
                                if (isPlayer)
                                {
                                    playerEquipSkillMods.Add(mod);
                                }
                                else
                                {
                                    enemyEquipSkillMods.Add(mod);
                                }
                            }
                        }
                    }
                    else if (equipSkill.targetType == 4) //all
                    {
                        // Target type 4 hits every living unit of the side.
                        foreach (KeyValuePair<int, KCharacterController> p2 in form.IdCharacterDict)
                        {
                            if (p2.Value.character.hp.Value > 0)
                            {
                                mod = new KEquipSkillAttrMod(p2.Value.character.GetAttrWithIndex(equipSkill.attrId), equipSkill.mod);
                                mod.Add();
                                if (isPlayer)
                                {
                                    playerEquipSkillMods.Add(mod);
                                }
                                else
                                {
                                    enemyEquipSkillMods.Add(mod);
                                }
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Calls Remove on every recorded mod of one side and then drops the list. A null list means
    /// nothing is applied, so only the reset happens.
    /// </summary>
    public void RemoveEquipSkillEffect(bool isPlayer)
    {
        List<KEquipSkillAttrMod> mods;
        if (isPlayer)
        {
            mods = playerEquipSkillMods;
        }
        else
        {
            mods = enemyEquipSkillMods;
        }

        if (mods != null)
        {
            foreach (KEquipSkillAttrMod mod in mods)
            {
                mod.Remove();
            }
        }

        if (isPlayer)
        {
            playerEquipSkillMods = null;
        }
        else
        {
            enemyEquipSkillMods = null;
        }
    }
    #endregion

    /// <summary>
    /// Starts the fight once per STATE_START_BATTLE, because battleReady is consumed here. It also
    /// resets battleResult to 0, which lets updateBattleResult decide again after a won wave, and
    /// takes the start time from Time.time.
    /// </summary>
    public void startBattle()
    {
        if (battleReady)
        {
            battleResult = 0;
            preBattleAction();
            battleStarted = true;
            battleStartTime = Time.time;

            battleReady = false;
        }
    }

    public bool isBattleStart()
    {
        return battleStarted;
    }

    public float getBattleStartTime()
    {
        return battleStartTime;
    }

    /// <summary>
    /// Writes each unit's grid cell into its logical position, formation row and column, and grid
    /// indices, without moving its transform.
    /// </summary>
    public void deployPlayer()
    {
        int hero;
        KCharacterController character;

        for (int i = 0; i < 3; i++)
        {
            for (int j = 0; j < 3; j++)
            {
                hero = playerFormation.Grids[j, i];
                if (hero > 0)
                {
                    character = playerFormation.IdCharacterDict[hero];
                    if (character != null)
                    {
                        character.character.posy = j;
                        character.character.posx = i;
                        character.character.formationRow = j;
                        character.character.formationColumn = i;
                        character.gridColumn = i;
                        character.gridRow = j;
                    }
                }
            }
        }
    }

    public void deployPlayerMove()
    {
        int hero;
        KCharacterController character;

        for (int i = 0; i < 3; i++)
        {
            for (int j = 0; j < 3; j++)
            {
                hero = playerFormation.Grids[j, i];
                if (hero > 0)
                {
                    character = playerFormation.IdCharacterDict[hero];
                    if (character != null)
                    {
                        character.character.posy = j;
                        character.character.posx = i;
                        character.character.formationRow = j;
                        character.character.formationColumn = i;
                        character.gridColumn = i;
                        character.gridRow = j;
                    }
                }
            }
        }
    }

    #region Show Page Pause
    /// <summary>
    /// Adds the pause page under the object tagged UIRoot, opens it and fills in its values.
    /// </summary>
    public void showPagePause()
    {
        KPagePause pause = NGUITools.AddChild(GameObject.FindWithTag("UIRoot").gameObject, KPrefabSet.Instance().pfPagePause).GetComponent<KPagePause>();
        pause.Open();
        pause.initValue();
    }
    #endregion

    #region After Battle Event
    /// <summary>
    /// Stops game time and marks the battle paused. The real start time is kept so
    /// cancelFreezeScreen can measure how long the freeze lasted.
    /// </summary>
    public void freezeScreen()
    {
        isScreenFrozen = true;
        Time.timeScale = 0;
        isPaused = true;
        freezeStartTime = Time.realtimeSinceStartup;
    }

    /// <summary>
    /// Resumes at gameSpeed rather than at 1, so fast mode survives a freeze.
    /// </summary>
    public void cancelFreezeScreen()
    {
        isScreenFrozen = false;
        Time.timeScale = gameSpeed;
        isPaused = false;

        if (freezeStartTime != 0f)
        {
            frozenDuration = Time.realtimeSinceStartup - freezeStartTime;
            freezeStartTime = 0;
        }
    }
    #endregion

    #region Move Forward
    /// <summary>
    /// Starts the move to the next wave. The camera move begins and the next enemy wave is created.
    /// isBattlefieldMoving lets LateUpdate scroll the field in quest and discovery battles, and
    /// surviving heroes recover through restoreAfterWave.
    /// </summary>
    public void cameraMoveForward()
    {
        isCameraMoving = true;
        battleView.setCameraMove();
        stage.createNextWave();
        waitForMove = false;
        isBattlefieldMoving = true;
        restoreAfterWave();
        isInBattle = false;
    }
    #endregion

    #region AfterBattle
    /// <summary>
    /// Decides the outcome: 1 when all enemies are dead, 2 when all player units are dead. Once
    /// battleResult is above 0, later calls return early unless the tutorial four-death branch
    /// runs. The parameter t delays Finish after a loss.
    /// </summary>
    public void updateBattleResult(float t = 0)
    {
        // In the tutorial, four player deaths end the battle through finishTutorial after 3
        // seconds. The checks below still run afterwards.
        if (KBattleTutorial.isBattleTutorial && playerFormation.DeadCount() == 4)
        {
            battleStarted = false;
            timeController.PauseClock();
            Invoke("finishTutorial", 3f);
        }
        else if (battleResult > 0)
        {
            return;
        }

        if (stage.EnemyFormation().AllDie())
        {
            battleResult = 1;
        }
        else if (playerFormation.AllDie())
        {
            battleResult = 2;
        }

        float time = 1.5f;

        if (battleResult == 1)
        {
            // A won wave with waves left pauses the clock, ends the fight, sets battleState to
            // STATE_IN_BATTLE and sets camera phase 3 for the wave move.
            if (!stage.isCleared())
            {
                battleStarted = false;
                battleState = STATE_IN_BATTLE;
                clearAllBuffs();
                timeController.PauseClock();
                cameraState = 3;
                cameraStateTime = 0f;
            }
            else
            {
                // Last wave won: discovery heroes heal 10% first. Then the music fades, the UI
                // hides, and startCelebrate runs after 1.5 seconds, which leads to the win
                // conversation and Finish.
                if (KPageFormation.battleType == KPageFormation.BattleType.discovery)
                {
                    restoreAfterWinInDiscovery();
                }
                isBattleFinished = true;
                battleStarted = false;
                clearAllBuffs();
                timeController.PauseClock();
                this.GetComponent<KAudio>().fadeOutMusic();
                battleView.showUIContainer(false);
                Invoke("startCelebrate", time);
                WriteResultLog(battleLog, Time.realtimeSinceStartup, battleResult);
                WriteHeroesLog();
                printBattleLog();
            }
        }

        if (battleResult == 2)
        {
            // A tutorial loss goes to finishTutorial. Any other loss sends the result through
            // Finish after t seconds.
            if (KBattleTutorial.isBattleTutorial)
            {
                battleStarted = false;
                timeController.PauseClock();
                Invoke("finishTutorial", 3f);
            }
            else
            {
                battleStarted = false;
                clearAllBuffs();
                timeController.PauseClock();
                this.GetComponent<KAudio>().fadeOutMusic();
                isBattleFinished = true;
                WriteResultLog(battleLog, Time.realtimeSinceStartup, battleResult);
                WriteHeroesLog();
                Invoke("Finish", t);
                printBattleLog();
            }
        }
    }

    public void preBattleAction()
    {
    }

    public void switchPosition(int col1, int line1, int col2, int line2, KFormation form)
    {
        int temp = playerFormation.Grids[col1, line1];
        form.Grids[col1, line1] = playerFormation.Grids[col2, line2];
        form.Grids[col2, line2] = temp;
    }

    // Runs die() on each unit of one side (true: the player's) whose HP has run out and that has not died yet.
    public void deadCheck(bool isPlayer)
    {
        KFormation form = isPlayer ? playerFormation : stage.EnemyFormation();
        // Iterating over a copy lets die() change the formation's dictionary without breaking the
        // loop.
        foreach (KCharacterController cc in new List<KCharacterController>(form.IdCharacterDict.Values))
        {
            if (cc != null && !cc.isDead && cc.character.hp.IntValue <= 0)
            {
                cc.die();
            }
        }
    }

    // Gives every unit its status bar and shows its current HP and fury, as each unit's LateUpdate does.
    public void refreshCharacterStatus()
    {
        foreach (KCharacterController cc in allCharacters.Values)
        {
            if (!cc.isVirtual && cc.character != null)
            {
                cc.characterView.initStatusBar(cc);
                cc.characterView.updateStatusBar(cc, cc.character.hp.Value, cc.character.fury.Value);
            }
        }
    }

    // Once the camera has moved on, every living unit goes back to its idle pose.
    public void stopCharacterAnimation()
    {
        foreach (KCharacterController cc in allCharacters.Values)
        {
            if (!cc.isDead)
            {
                cc.characterView.idle();
            }
        }
    }

    // A new enemy walks to its cell at the characters' move speed.
    public void changeSpeed(KCharacterController cc)
    {
        cc.moveSpeed = KCharacter.MOVE_SPEED;
    }

    // Hides the battle before the scene is loaded again.
    public void ShowBlack()
    {
        battleView.currentCamera.SetActive(false);
    }

    // Any reply passes KApi.PreHandle, which reports a guild kick and new mail.
    public void SendHeartbeat()
    {
        new KConnectorApi().Request("logic.mailHandler.list");
    }

    public void refreshLattice()
    {
        stage.stageView.ShowLattice(stage.gridsOriginInbattle, stage.gridsOriginEnemyInBattle);
    }

    /// <summary>
    /// Starts reporting the result and sets the time scale to 1, so the result screens run at
    /// normal speed.
    /// </summary>
    public void Finish()
    {
        StartCoroutine(SendResultFinishBattle());
        Time.timeScale = 1f;
    }

    /// <summary>
    /// Stars for a win are 3 minus the number of dead player units, with a minimum of 1. So 0 dead
    /// gives 3, 1 dead gives 2, and 2 or more give 1. Any other result gives 0.
    /// </summary>
    public int getBattleGrade()
    {
        if (battleResult == 1)
        {
            int stars = 3 - playerFormation.DeadCount();
            return stars >= 1 ? stars : 1;
        }
        return 0;
    }

    /// <summary>
    /// Creates the win popup, hidden, with the hero faces ready.
    /// </summary>
    public void PreparePopWin(Dictionary<int, KCharacterController> heroes)
    {
        popBattleWin = NGUITools.AddChild(popupRoot, pfPopupWin).GetComponent<KPopBattleWin>();
        popBattleWin.PrepareHeroFaces(heroes);
        popBattleWin.gameObject.SetActive(false);
    }

    /// <summary>
    /// Coroutine started by Finish that reports the result. In the trap tutorial it first sets
    /// guide step 8 and stops on a non-200 reply. Raids post damage to finishSaga, and quests post
    /// win, grade and max damage to finishInstance. Discovery builds its HP tables and hands them
    /// to FinishOneNode, whose callback opens the popup instead of this method.
    /// </summary>
    public IEnumerator SendResultFinishBattle()
    {
        Hashtable temp = new Hashtable();
        string method = null;

        KConnectorApi connector = new KConnectorApi();

        // Send tutorial finish log
        if (trapShown)
        {
            Hashtable stepParams = new Hashtable();
            stepParams["step"] = 8;
            yield return connector.Request("logic.guideHandler.setCurrent", stepParams);
            KResponse<JsonData> response = connector.LastResponse();
            if (response.code != 200)
            {
                yield break;
            }
            KPlayer.GetInstance().UpdateGuideStepAndGuideTime(response.data);
            KTutorialController.currentStep = 0;
        }

        bool raid = KPageFormation.battleType == KPageFormation.BattleType.raid;
        bool discovery = KPageFormation.battleType == KPageFormation.BattleType.discovery;
        int grade = getBattleGrade();
        // Read before the request so the raid's stored maxDamage can be compared with it after the
        // reply.
        int raidDmg = stage.getTotalRaidDamage();

        if (raid)
        {
            temp["battleId"] = KStage.battleId;
            temp["damage"] = raidDmg;
            temp["process"] = "1";
            temp["maxDamage"] = generateMaxDamage();
            method = "logic.sagaHandler.finishSaga";
        }
        else if (discovery)
        {
            temp["win"] = battleResult == 1 ? 1 : 0;

            int key = 102;
            if (KDiscoveryTools.challengeNodeId != null)
            {
                //me
                key = 102;
            }
            else if (KGuildDiscoveryTools.challengeNodeId != null)
            {
                //guild
                key = 103;
            }

            KFormation kFormation = KPlayer.GetInstance().formations[KPlayer.GetInstance().GetExsitedFormationIndexWithIndex(key)];
            temp["formationId"] = kFormation.formationId;

            Hashtable hash0 = new Hashtable();
            Hashtable hash1 = new Hashtable();
            Hashtable hash2 = new Hashtable();

            // Cells are read from column 2 down to column 0. A hero that is not in allCharacters
            // is reported as dead.
            for (int i = 2; i >= 0; i--)
            {
                for (int j = 0; j < 3; j++)
                {
                    int id = kFormation.Grids[j, i];

                    if (id == 0)
                    {
                        continue;
                    }
                    if (allCharacters.ContainsKey(id))
                    {
                        int oldhp = 0;
                        if (KDiscoveryTools.challengeNodeId != null)
                        {
                            oldhp =
                                KDiscoveryTools.myHeroConsumeHp.ContainsKey(id) ?
                                KDiscoveryTools.myHeroConsumeHp[id].Value
                                : 0;
                        }
                        else if (KGuildDiscoveryTools.challengeNodeId != null)
                        {
                            oldhp =
                                KGuildDiscoveryTools.guildHeroConsumeHp.ContainsKey(id) ?
                                KGuildDiscoveryTools.guildHeroConsumeHp[id].Value
                                : 0;
                        }

                        KCharacter captain = allCharacters[id].character;
                        // The reported value is max HP minus the saved damage minus current HP.
                        // For example, max 1000, earlier damage 300 and 500 HP left give 200. A
                        // unit at 0 HP or below is reported as "dead" instead.
                        oldhp = captain.Att_Max_Hp.Total() - oldhp - captain.hp.Value;

                        hash0[id.ToString()] = captain.hp.Value <= 0 ? "dead" : oldhp.ToString();
                        hash1[id.ToString()] = captain.hp.Value;
                        hash2[id.ToString()] = captain.fury.Value;
                    }
                    else
                    {
                        hash0[id.ToString()] = "dead";
                    }
                }
            }
            temp["consumeMyHp"] = hash0;
            temp["currentMyHp"] = hash1;
            temp["fury"] = hash2;

            // check win
            bool win = true;
            Hashtable hash3 = new Hashtable();
            Hashtable hash4 = new Hashtable();
            // The boss level sent is the highest level among the node's task heroes, and at least
            // 1.
            int bossMaxLv = 1;
            int totalDamage = 0;

            //find boss max level
            KDiscoveryNode node = null;

            if (KDiscoveryTools.challengeNodeId != null)
            {
                node = KDiscoveryNode.GetNodeWithId(KDiscoveryTools.challengeNodeId, 0);
            }
            else if (KGuildDiscoveryTools.challengeNodeId != null)
            {
                node = KDiscoveryNode.GetNodeWithId(KGuildDiscoveryTools.challengeNodeId, 1);
            }

            foreach (KeyValuePair<int, KCharacter> p in node.GetTaskHeros())
            {
                bossMaxLv = Mathf.Max(p.Value._heroLvl, bossMaxLv);
            }

            // Damage starts at the node's total task hero HP and loses each surviving enemy's HP.
            // For example, a total of 5000 with one enemy left at 800 HP gives 4200.
            totalDamage = node.GetTaskHerosTotalHp();

            // Only waves up to currentWaveIndex are counted.
            for (int i = 0; i <= stage.currentWaveIndex; i++)
            {
                foreach (KeyValuePair<int, KCharacterController> p in stage.waves[i].IdCharacterDict)
                {
                    int id = p.Key;
                    if (id == 0)
                    {
                        continue;
                    }
                    if (allCharacters.ContainsKey(id))
                    {
                        int oldhp = 0;
                        if (node != null && node.consumeHp.ContainsKey(id))
                        {
                            oldhp = node.consumeHp[id].Value;
                        }
                        KCharacter captain = allCharacters[id].character;
                        oldhp = captain.Att_Max_Hp.Total() - oldhp - captain.hp.Value;

                        hash3[id.ToString()] = captain.hp.Value <= 0 ? "dead" : oldhp.ToString();
                        hash4[id.ToString()] = captain.fury.Value;

                        if (captain.hp.Value > 0)
                        {
                            win = false;
                            totalDamage -= captain.hp.Value;
                        }
                    }
                    else
                    {
                        hash3[id.ToString()] = "dead";
                    }
                }
            }

            if (win)
            {
                temp["win"] = 1;
            }

            temp["consumeEmHp"] = hash3;
            temp["emFury"] = hash4;
            temp["bossMaxLv"] = bossMaxLv;
            temp["damage"] = totalDamage;

            if (KDiscoveryTools.challengeNodeId != null)
            {
                temp["stageId"] = KDiscoveryTools.challengeNodeId;

                KDiscoveryTools.FinishOneNode(KDiscoveryTools.challengeNodeId,
                    temp, this.gameObject, "DiscoveryFinishCallback");
            }
            else if (KGuildDiscoveryTools.challengeNodeId != null)
            {
                temp["stageId"] = KGuildDiscoveryTools.challengeNodeId;

                KGuildDiscoveryTools.FinishOneNode(KGuildDiscoveryTools.challengeNodeId,
                    temp, this.gameObject, "DiscoveryFinishCallback");
            }
            // Discovery ends here, and DiscoveryFinishCallback continues once FinishOneNode
            // replies.
            yield break;
        }
        else
        {
            temp["battleId"] = KStage.battleId;
            temp["win"] = battleResult == 1 ? 1 : 0;
            temp["process"] = "1";
            temp["grade"] = grade;
            temp["maxDamage"] = generateMaxDamage();
            method = "logic.questHandler.finishInstance";
        }

        yield return connector.Request(method, temp);
        KResponse<JsonData> response1 = connector.LastResponse();
        // A non-200 reply ends the coroutine without any popup.
        if (response1.code != 200)
        {
            yield break;
        }

        // A quest win counts toward a pending guild task of type 3 whose condition id matches this
        // quest. It then reports the listed quest-to-event pairs through SendQuestToParty.
        if (!raid && !discovery && battleResult == 1)
        {
            KPlayer kp = KPlayer.GetInstance();
            if (kp.HasPendingGuildTask() && kp.guildTaskType == 3 && kp.guildTaskCondition != null &&
                KPersist.ContainsKey(kp.guildTaskCondition, "id") &&
                KPersist.AsInt(kp.guildTaskCondition["id"]) == KStage.quest.id)
            {
                KPlayer.GetInstance().guildTaskProgress++;
            }

            SendQuestToParty(1, 41693);
            SendQuestToParty(2, 41697);
            SendQuestToParty(4, 41699);
            SendQuestToParty(5, 41702);
            SendQuestToParty(7, 41718);
            SendQuestToParty(21, 45808);
            SendQuestToParty(24, 45809);
            SendQuestToParty(27, 45810);
            SendQuestToParty(30, 45811);
            SendQuestToParty(33, 45812);
            SendQuestToParty(36, 45813);
            SendQuestToParty(40, 45814);
        }

        // Copies the raid's new state from the reply. Its maxDamage can only grow.
        if (raid)
        {
            KRaid raid1 = KPlayer.GetInstance().raids[KPageFormation.sagaId];
            raid1.timeEnd = KPersist.AsInt(response1.data["deadLine"]);
            raid1.win = KPersist.AsBool(response1.data["win"]);
            raid1.status = KPersist.AsInt(response1.data["status"]);
            raid1.joinedCount = KPersist.AsInt(response1.data["joinedCount"]);
            raid1.progress = KPersist.AsFloat(response1.data["progress"]);
            raid1.shutdown = KPersist.AsBool(response1.data["shutdown"]);

            raid1.maxDamage = Mathf.Max(raid1.maxDamage, raidDmg);

            KPlayer.GetInstance().UpdateRaidHintCount(raid1.boss.type != KRaidBoss.RaidType.Union);
        }

        // A raid always opens the success popup here, whatever battleResult is.
        if (battleResult == 1 || raid)
        {
            if (KStage.quest != null && !raid)
            {
                KChapter chapter = KQuestMap.chapters[KStage.quest.chapterId];
                // Progress counters only move for chapters on the world map. Type 0 chapters raise
                // maxQuestId, type 1 chapters raise maxSecretQuestId, and a quest whose grade is
                // still 0 adds one to questFinishCount. The quest grade itself only goes up.
                if (chapter.mapId == KQuestMap.worldMap().id)
                {
                    if (chapter.type == 0)
                    {
                        if (KStage.quest.id > KPlayer.GetInstance().maxQuestId)
                        {
                            KPlayer.GetInstance().maxQuestId = KStage.quest.id;
                        }
                    }
                    else if (chapter.type == 1 && KStage.quest.id > KPlayer.GetInstance().maxSecretQuestId)
                    {
                        KPlayer.GetInstance().maxSecretQuestId = KStage.quest.id;
                    }
                    if (KStage.quest.grade == 0)
                    {
                        KPlayer.GetInstance().questFinishCount++;
                    }
                }
                if (grade > KStage.quest.grade)
                {
                    KStage.quest.grade = grade;
                }
            }
            OpenResultPopup(true, raid, false, false, false, response1, grade, playerFormation.IdCharacterDict);
        }
        else
        {
            OpenResultPopup(false, raid, false, false, false, response1, 0, playerFormation.IdCharacterDict);
        }
    }

    /// <summary>
    /// Rebuilds a response from FinishOneNode's data. Personal nodes show the win popup only on a
    /// win. Guild nodes always show it and pass the outcome in win.
    /// </summary>
    public void DiscoveryFinishCallback(object d)
    {
        KResponse<JsonData> response1 = new KResponse<JsonData>();
        response1.data = (JsonData)d;

        bool success = battleResult == 1;
        bool win = true;
        if (KGuildDiscoveryTools.challengeNodeId != null)
        {
            success = true;
            win = battleResult == 1;
        }
        OpenResultPopup(success, false, false, true, win, response1, getBattleGrade(), playerFormation.IdCharacterDict);
    }

    /// <summary>
    /// Shows the result. With success, the win popup is filled from raw with rewards, level-up bars
    /// and drops; without raw, only the outcome is set through SetPvp. A failure opens the fail
    /// popup, and outside discovery it also updates stamina from raw. Result buttons are enabled by
    /// EnableButton after a delay.
    /// </summary>
    public void OpenResultPopup(bool success, bool raid, bool versus, bool discovery, bool win, KResponse<JsonData> raw, int star, Dictionary<int, KCharacterController> casts)
    {
        if (success)
        {
            if (popBattleWin != null)
            {
                popBattleWin.gameObject.SetActive(true);
            }
            else
            {
                popBattleWin = NGUITools.AddChild(popupRoot, pfPopupWin).GetComponent<KPopBattleWin>();
            }

            if (raw != null)
            {
                // Taken before UpdateWithBattleResult or UpdateWithQuestBonus change the player,
                // so a level-up can be detected and animated.
                this.prevPlayerLv = KPlayer.GetInstance().level;
                this.prevPlayerExp = KPlayer.GetInstance().exp;

                int guildHonor = KPlayer.GetInstance().honorPoint;

                KCharacter character;
                Dictionary<int, KBattleController.HeroStatus> preStatus = new Dictionary<int, KBattleController.HeroStatus>();

                foreach (KeyValuePair<int, KCharacterController> p in casts)
                {
                    character = p.Value.character;
                    // Only owned heroes on the player's side get a snapshot. The face loop below
                    // reads preStatus for every face, so a helper face would throw.
                    if (p.Value.side == 0 && KPlayer.GetInstance().heroes.ContainsKey(character.heroId))
                    {
                        KBattleController.HeroStatus hs = new KBattleController.HeroStatus();
                        hs.lv = character._heroLvl;
                        // Experience share before rewards; for example, 150 of 600 gives 0.25. The
                        // face bars animate from this value to the new share.
                        hs.expRate = (float)character.exp / (float)character.getMaxExp();
                        preStatus.Add(character.heroId, hs);
                    }
                }

                List<KItem> bonusList = new List<KItem>();
                List<KCharacter> listHeroesFromQuests = new List<KCharacter>();
                List<int> listReward = new List<int>();

                if (discovery)
                {
                    KPlayer.GetInstance().UpdateWithQuestBonus(raw.data["bonusList"], bonusList, listHeroesFromQuests, listReward);
                }
                else
                {
                    KPlayer.GetInstance().UpdateWithBattleResult(raid ? null : KStage.quest, raw, bonusList, listHeroesFromQuests, listReward);
                }

                if (this.prevPlayerLv < KPlayer.GetInstance().level)
                {
                    isPlayerLevelUp = true;
                }

                popBattleWin.labelLv.text = KPlayer.GetInstance().level.ToString();

                // Reward labels come from one of four sources: the raid bonus, the replay result
                // in versus, the discovery reply, or KStage.bonus for quests. Only quests show
                // stars. A "boolMaxLv" of 1 shows "Max Level" instead of experience.
                if (raid)
                {
                    popBattleWin.SetShutDown(KPersist.AsInt(raw.data["shutdown"]) == 1);
                    popBattleWin.labelGold.text = "+" + KStage.bonus["gold"].ToString();
                    popBattleWin.labelExp.text = "+" + KStage.bonus["exp"].ToString();

                    popBattleWin.contributeLabel.text = stage.getTotalRaidDamage().ToString();

                    // The guild honor label shows only when honorPoint grew during the reward
                    // update.
                    if (KPlayer.GetInstance().honorPoint > guildHonor)
                    {
                        popBattleWin.guildHonor.gameObject.SetActive(true);
                        popBattleWin.guildHonor.text = "+" + (KPlayer.GetInstance().honorPoint - guildHonor).ToString();
                    }
                    else
                    {
                        popBattleWin.guildHonor.gameObject.SetActive(false);
                    }
                }
                else if (versus)
                {
                    popBattleWin.SetPvp(win, true);
                    popBattleWin.labelGold.text = "+" + KReplay.apiResult.data["bonusDetail"]["gold"].ToString();
                    popBattleWin.labelExp.text = "+" + KReplay.apiResult.data["bonusDetail"]["exp"].ToString();
                    popBattleWin.labelPvpP.text = "+" + KReplay.apiResult.data["bonusDetail"]["pvpHonor"].ToString();
                }
                else if (discovery)
                {
                    popBattleWin.SetDiscovery(win);
                    popBattleWin.labelGold.text = "+" + raw.data["bonusDetail"]["gold"].ToString();
                    if (KPersist.ContainsKey(raw.data["bonusList"], "boolMaxLv"))
                    {
                        if (KPersist.AsInt(raw.data["bonusList"]["boolMaxLv"]) == 1)
                        {
                            popBattleWin.labelExp.text = "Max Level";
                        }
                        else
                        {
                            popBattleWin.labelExp.text = "+" + raw.data["bonusDetail"]["exp"].ToString();
                        }
                    }
                    else
                    {
                        popBattleWin.labelExp.text = "+" + raw.data["bonusDetail"]["exp"].ToString();
                    }
                }
                else
                {
                    popBattleWin.labelGold.text = "+" + KStage.bonus["gold"].ToString();
                    if (KPersist.ContainsKey(KStage.bonus, "boolMaxLv"))
                    {
                        if (KPersist.AsInt(KStage.bonus["boolMaxLv"]) == 1)
                        {
                            popBattleWin.labelExp.text = "Max Level";
                        }
                        else
                        {
                            popBattleWin.labelExp.text = "+" + KStage.bonus["exp"].ToString();
                        }
                    }
                    else
                    {
                        popBattleWin.labelExp.text = "+" + KStage.bonus["exp"].ToString();
                    }

                    popBattleWin.SetStars(star);
                }

                // Each prepared face is matched to its hero id in casts. In pvp, the owned copy of
                // the hero is shown when there is one, so levels reflect the player's own data.
                for (int i = 0; i < popBattleWin.heroFaces.Length; i++)
                {
                    if (popBattleWin.heroFaces[i] != null)
                    {
                        character = casts[popBattleWin.heroIds[i]].character;
                        KCharacter shown = character;
                        if (KPageFormation.battleType == KPageFormation.BattleType.pvp)
                        {
                            if (KPlayer.GetInstance().heroes.ContainsKey(character.heroId))
                            {
                                shown = KPlayer.GetInstance().heroes[character.heroId];
                            }
                            popBattleWin.heroFaces[i].Init(shown, false);
                        }
                        else
                        {
                            popBattleWin.heroFaces[i].Init(character, false);
                        }

                        // Hero experience comes from the same source as the labels. In discovery,
                        // a hero marked boolMaxLv 1 gains 0.
                        int gainExp;
                        if (versus)
                        {
                            gainExp = KPersist.AsInt(raw.data["bonusDetail"]["heroExp"][character.heroId.ToString()]);
                        }
                        else if (discovery)
                        {
                            if (KPersist.ContainsKey(raw.data["bonusList"]["heroExp"][character.heroId.ToString()], "boolMaxLv"))
                            {
                                if (KPersist.AsInt(raw.data["bonusList"]["heroExp"][character.heroId.ToString()]["boolMaxLv"]) == 1)
                                {
                                    gainExp = 0;
                                }
                                else
                                {
                                    gainExp = KPersist.AsInt(raw.data["bonusDetail"]["heroExp"][character.heroId.ToString()]);
                                }
                            }
                            else
                            {
                                gainExp = KPersist.AsInt(raw.data["bonusDetail"]["heroExp"][character.heroId.ToString()]);
                            }
                        }
                        else
                        {
                            gainExp = KPersist.AsInt(KStage.bonus["heroExp"][character.heroId.ToString()]);
                        }

                        if (KPageFormation.battleType == KPageFormation.BattleType.pvp)
                        {
                            popBattleWin.heroFaceLvUps[i].Init(preStatus[character.heroId].lv, shown._heroLvl, gainExp,
                                preStatus[character.heroId].expRate, (float)shown.exp / (float)shown.getMaxExp());
                        }
                        else
                        {
                            popBattleWin.heroFaceLvUps[i].Init(preStatus[character.heroId].lv, character._heroLvl, gainExp,
                                preStatus[character.heroId].expRate, (float)character.exp / (float)character.getMaxExp());
                        }
                    }
                }

                foreach (KItem item in bonusList)
                {
                    KUIItemRect itemRect = NGUITools.AddChild(popBattleWin.dropRoot, KPrefabSet.Instance().pfItemIcon).GetComponent<KUIItemRect>();

                    itemRect.InitWithItem(item, false, true, true);

                    GameObject effect = NGUITools.AddChild(itemRect.gameObject, battleView.itemIconEffect);
                }

                // Heroes won from the quest are stored in KPageMap.getHeroFromQuest in list order.
                // The array is set to null when there are none.
                if (listHeroesFromQuests.Count > 0)
                {
                    KPageMap.getHeroFromQuest = new int[listHeroesFromQuests.Count];
                    KPageMap.getHeroFromQuestIndex = 0;
                }
                else
                {
                    KPageMap.getHeroFromQuest = null;
                }

                int j = 0;

                foreach (KCharacter hero in listHeroesFromQuests)
                {
                    KUIHeroFace heroFace = NGUITools.AddChild(popBattleWin.dropRoot, KPrefabSet.Instance().pfHeroFace).GetComponent<KUIHeroFace>();

                    heroFace.Init(hero, false);

                    heroFace.transform.localScale = new Vector3(0.7f, 0.7f);

                    heroFace.AdjustInternalPosition();
                    KPageMap.getHeroFromQuest[j] = hero.heroId;
                    j++;
                }

                // Lays out the drop grid after all items and heroes have been added.
                popBattleWin.dropRoot.GetComponent<UIGrid>().Reposition();
            }
            else
            {
                popBattleWin.SetPvp(win, false);
            }

            popBattleWin.Open();

            List<UIButton> btns = new List<UIButton>();

            // Button layout: a raid whose reply status is 0 shows the again button, plus the raid
            // add button when friends can be added. Otherwise the add-friend button shows when
            // friends can be added, or else the confirm button. The again, add-friend and confirm
            // buttons are disabled first, and EnableButton turns on everything gathered in btns
            // later.
            if (KFriendTools.CheckCanAddFriend())
            {
                if (raid && KPersist.AsInt(raw.data["status"]) == 0)
                {
                    popBattleWin.btnAgain.gameObject.SetActive(true);
                    popBattleWin.btnAddFriend.gameObject.SetActive(false);
                    popBattleWin.btnConfirm.gameObject.SetActive(false);
                    popBattleWin.btnAddInRaid.gameObject.SetActive(true);
                    popBattleWin.mopButton.gameObject.SetActive(false);

                    for (int i = 0; i < popBattleWin.btnAgain.transform.childCount; i++)
                    {
                        UIButton b = popBattleWin.btnAgain.transform.GetChild(i).gameObject.GetComponent<UIButton>();
                        if (b != null)
                        {
                            b.isEnabled = false;
                            btns.Add(b);
                        }
                    }
                }
                else
                {
                    popBattleWin.btnConfirm.gameObject.SetActive(false);
                    popBattleWin.btnAddFriend.gameObject.SetActive(true);
                    popBattleWin.mopButton.gameObject.SetActive(false);

                    for (int i = 0; i < popBattleWin.btnAddFriend.transform.childCount; i++)
                    {
                        UIButton b = popBattleWin.btnAddFriend.transform.GetChild(i).gameObject.GetComponent<UIButton>();
                        if (b != null)
                        {
                            b.isEnabled = false;
                            btns.Add(b);
                        }
                    }
                }
            }
            else // if cannot add friend
            {
                if (raid && KPersist.AsInt(raw.data["status"]) == 0)
                {
                    popBattleWin.btnAgain.gameObject.SetActive(true);
                    popBattleWin.btnAddFriend.gameObject.SetActive(false);
                    popBattleWin.btnConfirm.gameObject.SetActive(false);
                    popBattleWin.mopButton.gameObject.SetActive(false);

                    for (int i = 0; i < popBattleWin.btnAgain.transform.childCount; i++)
                    {
                        UIButton b = popBattleWin.btnAgain.transform.GetChild(i).gameObject.GetComponent<UIButton>();
                        if (b != null)
                        {
                            b.isEnabled = false;
                            btns.Add(b);
                        }
                    }
                }
                else
                {
                    popBattleWin.btnConfirm.gameObject.SetActive(true);
                    popBattleWin.btnAddFriend.gameObject.SetActive(false);
                    popBattleWin.mopButton.gameObject.SetActive(false);
                    popBattleWin.btnConfirm.isEnabled = false;
                    btns.Add(popBattleWin.btnConfirm);
                }
            }

            // The share button joins the delayed buttons only for a versus result that is neither
            // a chat replay nor a defence, and only when chat is unlocked.
            if (versus && !KPageChatRoom.isGoToPvpReplay && !KReplay.beChallenged &&
                KUnlock.CheckUnlock(KUnlock.UnlockStatus.UnlockChat, false))
            {
                btns.Add(popBattleWin.btnShare);
            }

            StartCoroutine(EnableButton(btns));
        }
        else if (discovery)
        {
            KPopBattleFail failPopup = NGUITools.AddChild(popupRoot, pfPopupFail).GetComponent<KPopBattleFail>();
            failPopup.Open();
        }
        else
        {
            // On a failure outside discovery, stamina is taken from the reply, and a quest with a
            // negative grade is raised to 0.
            KPlayer.GetInstance().SetStamina(KPersist.AsInt(raw.data["stamina"]), KPersist.AsInt(raw.data["staminaUpTime"]));

            if (KStage.quest != null && KStage.quest.grade < 0)
            {
                KStage.quest.grade = 0;
            }
            KPopBattleFail failPopup = NGUITools.AddChild(popupRoot, pfPopupFail).GetComponent<KPopBattleFail>();
            failPopup.Open();
        }
        battleView.closeUIeffect();
        isResultShown = true;
    }

    /// <summary>
    /// Opens a new guild battle panel under popupRoot. EnablePopGuildBattleButtons later enables
    /// its buttons if a panel exists.
    /// </summary>
    public void OpenGuildBattleResultPop(bool success, string guildName, string opponentName, string mGuildLabel, string opponentGuildLabel, int battleIndex, int defendWinNum, bool isBattleFinish)
    {
        guildBattlePanel = NGUITools.AddChild(popupRoot, pfPopupGuildBattle).GetComponent<KPopupGuildBattlePanel>();

        guildBattlePanel.Open();

        guildBattlePanel.InitPopContent(success, guildName, opponentName, mGuildLabel, opponentGuildLabel, battleIndex, defendWinNum, isBattleFinish);
    }

    public void EnablePopGuildBattleButtons()
    {
        if (guildBattlePanel != null)
        {
            guildBattlePanel.EnablePopButtons();
        }
    }

    /// <summary>
    /// Waits a delay that depends on the battle type before enabling the buttons: 2.5 s for quests,
    /// 1.7 s for raids, 1.0 s for discovery, and 1.7 s for an unpaused pvp replay of type 0. Other
    /// cases get no wait. WaitForSeconds counts scaled time.
    /// </summary>
    IEnumerator EnableButton(List<UIButton> btns)
    {
        if (KPageFormation.battleType == KPageFormation.BattleType.quest)
        {
            yield return new WaitForSeconds(2.5f);
        }
        else if (KPageFormation.battleType == KPageFormation.BattleType.raid)
        {
            yield return new WaitForSeconds(1.7f);
        }
        else if (KPageFormation.battleType == KPageFormation.BattleType.discovery)
        {
            yield return new WaitForSeconds(1.0f);
        }
        else if (KPageFormation.battleType == KPageFormation.BattleType.pvp
            && KReplay.replayType == 0
            && !isPaused)
        {
            yield return new WaitForSeconds(1.7f);
        }

        for (int i = 0; i < btns.Count; i++)
        {
            btns[i].isEnabled = true;
        }
        yield return true;
    }

    /// <summary>
    /// Leaves the battle. It refreshes owned heroes' data (except in pvp and the tutorial), clears
    /// static stage and wave data, clears buffs, resets the time scale, and runs per-mode cleanup.
    /// It then loads the Loading scene with MainUI as the next target. Being static, it works
    /// through instance, which is set to null only after its last use here.
    /// </summary>
    static void LoadMainUI()
    {
        if (KPageFormation.battleType != KPageFormation.BattleType.pvp
            && !KBattleTutorial.isBattleTutorial
            && instance.playerFormation != null
            && instance.playerFormation.IdCharacterDict != null)
        {
            foreach (KeyValuePair<int, KCharacterController> p in instance.playerFormation.IdCharacterDict)
            {
                p.Value.character.RefreshData();
                KDebug.Log("refresh data for hero " + p.Value.character.heroId.ToString());
            }
        }

        KStage.bonus = null;

        KStage.waveData = null;
        KStage.waveDrops = null;
        KStage.p2 = null;

        instance.clearAllBuffs();
        KBattleView.clearBattleCache();
        KPageFormation.needAddFriendData = null;

        Time.timeScale = 1f;
        instance = null;
        if (KPageFormation.battleType == KPageFormation.BattleType.pvp)
        {
            KReplay.CleanUp();
        }
        else if (KPageFormation.battleType == KPageFormation.BattleType.discovery)
        {
            KStage.quest = null;
        }

        Application.LoadLevel("Loading");
        KGlobal.loadName = "MainUI";
    }

    /// <summary>
    /// Exit button handler. In pvp, if the replay result has not been shown yet, it shows that
    /// result and stops, so a second call leaves. After a player level-up it first shows the
    /// level-up popup, whose button calls Quit again with isPlayerLevelUp cleared. Only on that
    /// pass are in-battle effects removed (outside pvp) and the main UI loaded.
    /// </summary>
    public void Quit()
    {
        if (KPageFormation.battleType == KPageFormation.BattleType.pvp)
        {
            if (!isResultShown && KReplay.apiResult != null)
            {
                KReplay.Instance().showFinalResult();
                return;
            }

            KReplay.isPlayGuildBattle = false;
            KReplay.replayRound = 0;
            KReplay.isLastBattle = false;
        }
        if (!isPlayerLevelUp)
        {
            cancelFreezeScreen();

            if (KPageFormation.battleType != KPageFormation.BattleType.pvp)
            {
                RemoveInBattleEffects();
            }

            KUIPopup.CloseTop();

            LoadMainUI();
        }
        else
        {
            KUIPopup.CloseTop();

            KPopupPLvUp levelUpPopup = NGUITools.AddChild(popupRoot, KPrefabSet.Instance().pfPlayerLvUp).GetComponent<KPopupPLvUp>();
            levelUpPopup.UpdateData(prevPlayerLv, prevPlayerExp);

            levelUpPopup.btn.onClick.Add(new EventDelegate(this, "Quit"));
            levelUpPopup.Open();
            isPlayerLevelUp = false;
        }
    }

    #endregion

    #region Preparation Battle

    public void InitMoveForward()
    {
        int hero;
        KCharacterController character;

        for (int i = 0; i < 3; i++)
        {
            for (int j = 0; j < 3; j++)
            {
                hero = playerFormation.Grids[j, i];
                if (hero > 0)
                {
                    character = playerFormation.IdCharacterDict[hero];
                }
            }
        }
    }

    /// <summary>
    /// Writes grid positions as deployPlayer does. A unit in state 0 is also placed half a level
    /// width to the left of its cell and moved to state 201, so that placement happens once. With
    /// force set, it writes a character log for every unit.
    /// </summary>
    public void deployPlayerInit(bool force)
    {
        int hero;
        KCharacterController character;

        for (int i = 0; i < 3; i++)
        {
            for (int j = 0; j < 3; j++)
            {
                hero = playerFormation.Grids[j, i];
                if (hero > 0)
                {
                    character = playerFormation.IdCharacterDict[hero];
                    if (character != null)
                    {
                        character.character.posy = j;
                        character.character.posx = i;
                        character.character.formationRow = j;
                        character.character.formationColumn = i;
                        character.gridColumn = i;
                        character.gridRow = j;
                        if (character.characterState == 0)
                        {
                            setInitPosition(character, j, i);
                            character.characterState = 201;
                        }
                        if (force)
                        {
                            initCharacterLog(character);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Here line is a column index. Returns true when none of the three cells in that column of the
    /// chosen side holds a unit with HP above 0. Empty cells count as empty.
    /// </summary>
    public bool isLineEmpty(int line, bool enemy)
    {
        int hero;
        bool empty = true;
        if (!enemy)
        {
            for (int i = 0; i < 3; i++)
            {
                hero = playerFormation.Grids[i, line];
                if (hero != 0 && playerFormation.IdCharacterDict[hero].character.hp.IntValue > 0)
                {
                    empty = false;
                }
            }
        }
        else
        {
            for (int i = 0; i < 3; i++)
            {
                hero = stage.EnemyFormation().Grids[i, line];
                if (hero != 0 && stage.EnemyFormation().IdCharacterDict[hero].character.hp.IntValue > 0)
                {
                    empty = false;
                }
            }
        }
        return empty;
    }

    /// <summary>
    /// Sets isMoving on every unit in the formation's grid.
    /// </summary>
    public void setBattleMove(KFormation form)
    {
        int hero;
        KCharacterController character;

        for (int i = 0; i < 3; i++)
        {
            for (int j = 0; j < 3; j++)
            {
                hero = form.Grids[j, i];
                if (hero != 0)
                {
                    character = form.IdCharacterDict[hero];
                    if (character != null)
                    {
                        character.isMoving = true;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Shifts every unit's logical column posx by change.
    /// </summary>
    public void changeCharacterGridCol(KFormation form, int change)
    {
        int hero;
        KCharacterController character;

        for (int i = 0; i < 3; i++)
        {
            for (int j = 0; j < 3; j++)
            {
                hero = form.Grids[j, i];
                if (hero != 0)
                {
                    character = form.IdCharacterDict[hero];
                    if (character != null)
                    {
                        character.character.posx += change;
                    }
                }
            }
        }
    }

    private void printBattleLog()
    {
    }

    /// <summary>
    /// Starts a skill highlight: game time stops and the view highlights. Update later ends it
    /// through finishHighlight, using real time.
    /// </summary>
    public void runHighlight(int id)
    {
        isInHighlight = true;
        highlightElapsed = 0;
        highlightStartTime = Time.realtimeSinceStartup;
        Time.timeScale = 0;

        battleView.runHighlightView(id);
        battleView.setBattlefieldHighlight();
    }

    /// <summary>
    /// Resumes at gameSpeed and restores the normal shader and highlight flag on every unit of both
    /// sides.
    /// </summary>
    public void finishHighlight()
    {
        isInHighlight = false;
        Time.timeScale = gameSpeed;
        characterResetShader(playerFormation);
        characterResetShader(stage.EnemyFormation());
        battleView.finishHighlightView(playerFormation);
        battleView.resetBattlefieldHighlight();
    }

    /// <summary>
    /// Sets logical positions from the formation with the same column offset as FormationToGrid:
    /// posx = column + (2 - enemyFrontLine) - playerAdvance. For example, column 0 with
    /// enemyFrontLine 1 and playerAdvance 1 stays 0, and with enemyFrontLine 1 and no advance it
    /// becomes 1.
    /// </summary>
    public void deployPlayerDrag(bool ignore)
    {
        int hero;
        KCharacterController character;

        for (int i = 0; i < 3; i++)
        {
            for (int j = 0; j < 3; j++)
            {
                hero = playerFormation.Grids[j, i];
                if (hero > 0)
                {
                    character = playerFormation.IdCharacterDict[hero];
                    if (character != null)
                    {
                        character.character.posy = j;
                        character.character.posx = i + (2 - enemyFrontLine) - playerAdvance;
                        character.character.formationRow = j;
                        character.character.formationColumn = i;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Updates each unit's grid indices from a formation. With setPosition, it also snaps each
    /// transform to stage.grids at that cell.
    /// </summary>
    public void deployPlayerInMove(bool setPosition, KFormation form)
    {
        int hero;
        KCharacterController character;

        for (int i = 0; i < 3; i++)
        {
            for (int j = 0; j < 3; j++)
            {
                hero = form.Grids[j, i];
                if (hero > 0)
                {
                    character = form.IdCharacterDict[hero];
                    if (character != null)
                    {
                        character.gridColumn = i;
                        character.gridRow = j;
                        if (setPosition)
                        {
                            character.transform.position = stage.grids[j, i];
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Commits moveFormation's grid into playerFormation, then redeploys the units and rebuilds
    /// player equipment effects, because those targets depend on positions.
    /// </summary>
    public void updatePlayerFormation()
    {
        for (int i = 0; i < 3; i++)
        {
            for (int j = 0; j < 3; j++)
            {
                playerFormation.Grids[j, i] = moveFormation.Grids[j, i];
            }
        }
        deployPlayerDrag(false);
        AdjustEquipmentSkillEffect(true);
    }

    /// <summary>
    /// Copies playerFormation's grid into moveFormation so the two match again, for example after a
    /// push.
    /// </summary>
    public void updateMoveFormation()
    {
        for (int i = 0; i < 3; i++)
        {
            for (int j = 0; j < 3; j++)
            {
                moveFormation.Grids[j, i] = playerFormation.Grids[j, i];
            }
        }
    }

    public void playerBattleForward()
    {
    }

    /// <summary>
    /// Places a unit on its cell shifted left by half the level width, which is where the opening
    /// move starts.
    /// </summary>
    public void setInitPosition(KCharacterController character, int j, int i)
    {
        character.transform.position = stage.grids[j, i] - new Vector3(stage.levelWidthX / 2.0f, 0, 0);
    }

    /// <summary>
    /// Launches a unit's must-kill skill from the UI. This only happens when its fury equals its
    /// maximum exactly and the fight has started. Fury goes to 0 and the highlight lasts p. The
    /// caster is marked highlighted before the shader pass, so it keeps its normal shader while the
    /// other units get highlightShder.
    /// </summary>
    public void UILaunchMustSkill(KCharacterController cc, float p)
    {
        if (cc.character.fury.IntValue == cc.character.Att_Max_Fury.Total())
        {
            if (!isBattleStart())
            {
                return;
            }

            highlightDuration = p;
            cc.character.fury.IntValue = 0;
            cc.characterView.finishFuryBorderEffect();
            runHighlight(cc.character.id);
            cc.LaunchMustKill();
            cc.canUseMustSkill = false;

            cc.characterView.isInHighlight = true;
            characterHighlightShader(playerFormation, cc);
            characterHighlightShader(stage.EnemyFormation(), cc);
        }
    }

    /// <summary>
    /// Starts the opening move. It hides the lattice, resets the enemy front line to 2 and sets the
    /// state to STATE_MOVING. Every player unit and the main character go to state 201, with each
    /// unit's position set from its formation cell.
    /// </summary>
    public void playerMoveForward()
    {
        stage.stageView.HideLattice();
        enemyFrontLine = 2;
        moveStep = 0;
        battleState = STATE_MOVING;

        int hero;
        KCharacterController character;

        for (int i = 0; i < 3; i++)
        {
            for (int j = 0; j < 3; j++)
            {
                hero = playerFormation.Grids[j, i];
                if (hero > 0)
                {
                    character = playerFormation.IdCharacterDict[hero];

                    character.characterState = 201;
                    character.character.posy = character.character.formationRow;
                    character.character.posx = character.character.formationColumn;
                }
            }
        }

        mainCharacter.characterState = 201;
        isBattlefieldMoving = true;
    }

    public void characterPlayerMove(Vector3 pp)
    {
        mainCharacter.characterState = 203;
    }

    #endregion

    #region write output log

    /// <summary>
    /// Each Write*Log method writes only while KConfig.useWriteLog is on. Here the skills are
    /// copied into the record's own array.
    /// </summary>
    public void WriteCharacterLog(KBattleLog battleLog, int id, int hero, int currentCol, int currentLine, int[] skills, int currentHp, int currentFury, int maxHp, int maxFury, int state, int quality, int star, int evolveLevel, int level, int exp)
    {
        if (KConfig.useWriteLog)
        {
            KSingleCharacterData data = new KSingleCharacterData(id, hero, currentCol, currentLine,
                skills.Length, currentHp, currentFury, maxHp, maxFury, state, quality, star, evolveLevel, level, exp);
            for (int i = 0; i < data.skills.Length; i++)
            {
                data.skills[i] = skills[i];
            }
            battleLog.WriteLog(data);
        }
    }

    public void WriteForwardLog(KBattleLog battleLog, int type, float time, int line, float fromX, float toX, float duration)
    {
        if (KConfig.useWriteLog)
        {
            KLogForwardData data = new KLogForwardData(type, time, line, fromX, toX, duration);
            battleLog.WriteLog(data);
        }
    }

    /// <summary>
    /// Logs a unit together with its skills. There is one slot per active skill and a last slot for
    /// the first passive, with 0 for empty slots, so three active skills give four entries.
    /// </summary>
    public void initCharacterLog(KCharacterController character)
    {
        int[] skills = new int[character.character.activeSkills.Length + 1];
        for (int i = 0; i < character.character.activeSkills.Length; i++)
        {
            if (character.character.activeSkills[i] != null)
            {
                skills[i] = character.character.activeSkills[i].id;
            }
            else
            {
                skills[i] = 0;
            }
        }
        if (character.character.passiveSkills[0] != null)
        {
            skills[character.character.activeSkills.Length] = character.character.passiveSkills[0].id;
        }
        else
        {
            skills[character.character.activeSkills.Length] = 0;
        }
        WriteCharacterLog(battleLog, character.character.heroId, character.character.id, character.character.formationRow, character.character.formationColumn, skills, character.character.hp.Value, character.character.fury.Value, character.character.Att_Max_Hp.Total(), character.character.Att_Max_Fury.Total(), character.characterState, character.character._heroRank, character.character._classLv, character.character._rankLv, character.character._heroLvl, character.character.exp);
    }

    public void WriteResultLog(KBattleLog battleLog, float time, int result)
    {
        if (KConfig.useWriteLog)
        {
            KPvpResultData data = new KPvpResultData(time, result);

            battleLog.WriteLog(data);
        }
    }

    /// <summary>
    /// Builds heroesLog with an entry per unit of both sides, keyed by heroId. With logging off,
    /// heroesLog is still set, to a table whose heroes entry is empty.
    /// </summary>
    public void WriteHeroesLog()
    {
        Hashtable heroLog = new Hashtable();
        Hashtable heroStatusArray = new Hashtable();
        if (KConfig.useWriteLog)
        {
            foreach (KCharacterController character in playerFormation.IdCharacterDict.Values)
            {
                Hashtable status = generateHeroLog(character.character.heroId, character.character.hp.Value, character.character.Att_Max_Hp.Total(),
                    character.character.fury.Value, character.character.Att_Max_Fury.Total());
                heroStatusArray[character.character.heroId.ToString()] = status;
            }

            foreach (KCharacterController character in stage.EnemyFormation().IdCharacterDict.Values)
            {
                Hashtable status = generateHeroLog(character.character.heroId, character.character.hp.Value, character.character.Att_Max_Hp.Total(),
                    character.character.fury.Value, character.character.Att_Max_Fury.Total());
                heroStatusArray[character.character.heroId.ToString()] = status;
            }
        }
        heroLog["heroes"] = heroStatusArray;

        heroesLog = KPersist.ToJson(heroLog);
    }

    /// <summary>
    /// Packs one unit's HP and fury values for WriteHeroesLog.
    /// </summary>
    public Hashtable generateHeroLog(int id, int hp, int mhp, int fury, int mfury)
    {
        Hashtable heroStatus = new Hashtable();
        heroStatus["id"] = id;
        heroStatus["hp"] = hp;
        heroStatus["maxHp"] = mhp;
        heroStatus["fury"] = fury;
        heroStatus["maxFury"] = mfury;

        return heroStatus;
    }

    #endregion

    #region RandomTalk

    /// <summary>
    /// Enters STATE_MOVING and clears conversationStarted for the next conversation. Outside pvp, a
    /// random player unit gets a 40% chance to speak after 1.5 seconds.
    /// </summary>
    public void startInitMove()
    {
        battleState = STATE_MOVING;
        conversationStarted = false;
        if (KPageFormation.battleType != KPageFormation.BattleType.pvp)
        {
            KCharacterController ran = randomCharacter(playerFormation);
            if (ran != null && KProbability.judge(0.4f))
            {
                talkCharacter = ran;
                Invoke("initCharacterTalk", 1.5f);
            }
        }
    }

    /// <summary>
    /// Enters STATE_START_BATTLE and shows the fast-speed effect again if speed is 2.
    /// </summary>
    public void startInitBattle()
    {
        battleState = STATE_START_BATTLE;
        conversationStarted = false;
        if (gameSpeed == 2f)
        {
            battleView.buttonUISpeed.GetComponent<KUISpeed>().uiSpeedEffect.active = true;
        }
    }

    public void winBattle()
    {
        Finish();
    }

    /// <summary>
    /// Runs after the celebration. Quests play conversation 1 first; other modes go straight to
    /// winBattle and Finish.
    /// </summary>
    public void winConversation()
    {
        if (KPageFormation.battleType == KPageFormation.BattleType.quest)
        {
            KMainUI.StartQuestConversation(KStage.quest.id, 1, this, "winBattle");

            if (gameSpeed == 2f)
            {
                battleView.buttonUISpeed.GetComponent<KUISpeed>().deactiveEffect();
            }
        }
        else
        {
            winBattle();
        }
    }

    /// <summary>
    /// True only in the scene named "Battle" while the battle type is pvp.
    /// </summary>
    public static bool isPvpReplay()
    {
        if (Application.loadedLevelName == "Battle" && KPageFormation.battleType == KPageFormation.BattleType.pvp)
        {
            return true;
        }
        return false;
    }

    public static bool isInBattleScene()
    {
        if (Application.loadedLevelName == "Battle")
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Between waves, each living player unit regains 10% of its max HP and of its max fury,
    /// truncated; for example, 1234 max HP gives 123. The restore effect shows for a second when
    /// skill effects are on, and a random unit may speak with a 40% chance.
    /// </summary>
    public void restoreAfterWave()
    {
        for (int i = 0; i < 3; i++)
        {
            for (int j = 0; j < 3; j++)
            {
                int hero = playerFormation.Grids[j, i];
                if (hero > 0)
                {
                    KCharacterController character = playerFormation.IdCharacterDict[hero];
                    if (character.character.hp.Value > 0)
                    {
                        character.RestoreHp((int)(character.character.Att_Max_Hp.Total() * 0.1f));
                        character.character.restoreFury((int)(character.character.Att_Max_Fury.Total() * 0.1f));

                        if (KLocalConfig.Instance().skillEffectOn)
                        {
                            initRestoreEffect(character);
                            Destroy(character.restoreEffectObject, 1f);
                        }
                    }
                }
            }
        }
        battleView.playRestoreSound();

        KCharacterController captain1 = randomCharacter(playerFormation);
        if (captain1 != null && KProbability.judge(0.4f))
        {
            captain1.characterTalkInBattle(1);
        }
    }

    /// <summary>
    /// After a last-wave discovery win, every unit in the grid gets the same 10% HP and fury as
    /// between waves. The HP that SendResultFinishBattle reports later already includes this gain.
    /// </summary>
    public void restoreAfterWinInDiscovery()
    {
        for (int i = 0; i < 3; i++)
        {
            for (int j = 0; j < 3; j++)
            {
                int hero = playerFormation.Grids[j, i];
                if (hero > 0)
                {
                    KCharacterController character = playerFormation.IdCharacterDict[hero];
                    character.RestoreHp((int)(character.character.Att_Max_Hp.Total() * 0.1f));
                    character.character.restoreFury((int)(character.character.Att_Max_Fury.Total() * 0.1f));

                    if (KLocalConfig.Instance().skillEffectOn)
                    {
                        initRestoreEffect(character);
                        Destroy(character.restoreEffectObject, 1f);
                    }
                }
            }
        }
        battleView.playRestoreSound();
    }

    /// <summary>
    /// Calls ClearAllBuffs on each player unit in the grid. This is skipped in a pvp replay, where
    /// no formation was built.
    /// </summary>
    public void clearAllBuffs()
    {
        if (!isPvpReplay())
        {
            for (int k = 0; k < 3; k++)
            {
                for (int l = 0; l < 3; l++)
                {
                    int hero = playerFormation.Grids[l, k];
                    if (hero > 0)
                    {
                        KCharacterController character = playerFormation.IdCharacterDict[hero];
                        character.ClearAllBuffs();
                    }
                }
            }
        }
    }

    /// <summary>
    /// Creates the restore effect at the unit and parents it to the unit so it follows it.
    /// </summary>
    public void initRestoreEffect(KCharacterController character)
    {
        character.restoreEffectObject = Instantiate(restoreEffect, character.transform.position, character.transform.rotation) as GameObject;
        character.restoreEffectObject.transform.parent = character.transform;
    }

    /// <summary>
    /// Dims every unit of a side with highlightShder, except the caster and units already marked
    /// highlighted. Those get their normal shader and keep the mark.
    /// </summary>
    public void characterHighlightShader(KFormation form, KCharacterController character)
    {
        int c;
        for (int i = 0; i < 3; i++)
        {
            for (int j = 0; j < 3; j++)
            {
                c = form.Grids[j, i];
                if (c != 0)
                {
                    KCharacterController temp = form.IdCharacterDict[c];
                    if (c != character.character.heroId && !temp.characterView.isInHighlight)
                    {
                        temp.characterView.highlightShder();
                    }
                    else
                    {
                        temp.characterView.resetShader();
                        temp.characterView.isInHighlight = true;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Clears the highlight mark and restores the normal shader on every unit of a side.
    /// </summary>
    public void characterResetShader(KFormation form)
    {
        int c;
        for (int i = 0; i < 3; i++)
        {
            for (int j = 0; j < 3; j++)
            {
                c = form.Grids[j, i];
                if (c != 0)
                {
                    KCharacterController temp = form.IdCharacterDict[c];
                    temp.characterView.isInHighlight = false;
                    temp.characterView.resetShader();
                }
            }
        }
    }

    /// <summary>
    /// Ends the fight with the current battleResult and calls Finish after 1.5 seconds.
    /// </summary>
    public void battleFailed()
    {
        float time = 1.5f;
        isBattleFinished = true;
        battleStarted = false;
        WriteResultLog(battleLog, Time.realtimeSinceStartup, battleResult);
        WriteHeroesLog();
        Invoke("Finish", time);
        printBattleLog();
    }
    #endregion

    /// <summary>
    /// Maps a formation cell to a stage grid cell, keeping the row. Side 0 uses column + (2 -
    /// enemyFrontLine) - playerAdvance, so column 2 with enemyFrontLine 1 and no advance gives 3.
    /// The other side counts from the far end: GRIDCOLCOUNT - 1 - column - (2 - playerFrontLine) +
    /// enemyAdvance. With playerFrontLine 2 and no advance, its column 0 is the last grid column.
    /// </summary>
    public KCell FormationToGrid(int id, int line, int col)
    {
        int a = line;
        int b = 0;
        if (id == 0)
        {
            b = col + (2 - enemyFrontLine) - playerAdvance;
        }
        else
        {
            b = stage.GRIDCOLCOUNT - 1 - col - (2 - playerFrontLine) + enemyAdvance;
        }
        return new KCell(a, b);
    }

    /// <summary>
    /// Maps a grid cell back to a formation cell. For side 0 it undoes FormationToGrid; for
    /// example, grid column 3 with enemyFrontLine 1 and no advance gives column 2.
    /// </summary>
    public KCell GridToFormation(int id, int line, int col)
    {
        int a = line;
        int b = 0;
        if (id == 0)
        {
            b = col - (2 - enemyFrontLine) + playerAdvance;
        }
        else
        {
            b = stage.GRIDCOLCOUNT - col + (2 - playerFrontLine) - enemyAdvance;
        }
        return new KCell(a, b);
    }

    /// <summary>
    /// Fires scheduled quest skills through the main character. A wave entry fires when 90 minus
    /// timeRemaining reaches its startTime and its wave number equals currentWaveIndex + 1. Each
    /// target position whose column isPosAvaliable accepts fires once and moves startTime on by
    /// frequency. For example, with startTime 10, frequency 15 and two accepted positions, both
    /// fire at 10 and the next check waits for 40.
    /// </summary>
    public void launchQuestSkill()
    {
        if (isBattleStart() && stage.questSkills != null)
        {
            foreach (KQuestSkillWave wave in stage.questSkills)
            {
                if (90.0f - timeController.timeRemaining >= wave.startTime && wave.wave == stage.currentWaveIndex + 1)
                {
                    foreach (int pos in wave.pos)
                    {
                        if (isPosAvaliable(KFormation.PosIndexToRowCol(pos)[1], 0))
                        {
                            mainCharacter.PrepareMissile(wave.skills[0].skill);
                            mainCharacter.skillReleaseMode = 1;
                            mainCharacter.skillTargetCell = pos;
                            mainCharacter.launchSkill(wave.skills[0].skill);
                            wave.startTime += wave.frequency;
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Sets a release effect on the main character for every pair of skill and position in each
    /// quest skill wave.
    /// </summary>
    public void prepareQuestSkill()
    {
        if (stage.questSkills != null)
        {
            foreach (KQuestSkillWave wave in stage.questSkills)
            {
                if (wave.pos != null && wave.skills != null)
                {
                    foreach (int pos in wave.pos)
                    {
                        foreach (KQuestSkill skill in wave.skills)
                        {
                            mainCharacter.setQsReleaseEffect(skill.skill, pos);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Only side 0 can accept a position. The accepted range runs from (2 - enemyFrontLine) -
    /// playerAdvance up to that value plus playerFrontLine; for example, 0 to 2 with both front
    /// lines at 2 and no advance. Any other side returns false.
    /// </summary>
    public bool isPosAvaliable(int pos, int side)
    {
        bool re = false;
        if (side == 0) //ally
        {
            int max = playerFrontLine + (2 - enemyFrontLine) - playerAdvance;
            int min = 0 + (2 - enemyFrontLine) - playerAdvance;

            if (pos <= max && pos >= min)
            {
                re = true;
            }
        }

        return re;
    }

    public void showFailPanel()
    {
        KPopBattleFail failPopup = NGUITools.AddChild(popupRoot, pfPopupFail).GetComponent<KPopBattleFail>();
    }

    /// <summary>
    /// Callback of the tutorial's closing conversation.
    /// </summary>
    public void finishBattleTutorial()
    {
        LoadMainUI();
    }

    /// <summary>
    /// With BGM off, the audio source is stopped. Otherwise raids play the boss track and other
    /// types play the normal battle track.
    /// </summary>
    public void battleMusic()
    {
        if (KLocalConfig.Instance().bgmOn == false)
        {
            this.gameObject.GetComponent<AudioSource>().Stop();
        }
        else
        {
            if (KPageFormation.battleType == KPageFormation.BattleType.raid)
            {
                this.gameObject.GetComponent<AudioSource>().clip = battleView.bossBattleMusic;
            }
            else
            {
                this.gameObject.GetComponent<AudioSource>().clip = battleView.battleMusic;
            }
            this.gameObject.GetComponent<AudioSource>().Play();
        }
    }

    /// <summary>
    /// Picks a unit of a formation. It counts occupied cells in the same column-by-column order as
    /// the deploy loops and takes the one at a random index drawn from allCharacters' size. It
    /// returns null when the chosen id is not in the formation.
    /// </summary>
    public KCharacterController randomCharacter(KFormation form)
    {
        int ran = UnityEngine.Random.Range(0, allCharacters.Count - 1);
        int j = 0;
        int re = 0;
        for (int i = 0; i < 3; i++)
        {
            for (int k = 0; k < 3; k++)
            {
                int hero = form.Grids[k, i];
                if (hero != 0)
                {
                    if (j == ran)
                    {
                        re = hero;
                    }
                    j++;
                }
            }
        }

        if (form.IdCharacterDict.ContainsKey(re))
        {
            return form.IdCharacterDict[re];
        }

        return null;
    }

    public void initCharacterTalk()
    {
        if (talkCharacter != null)
        {
            talkCharacter.characterTalkInBattle(1);
        }
    }

    /// <summary>
    /// Leaves tutorial mode, plays the closing conversation, which calls finishBattleTutorial, and
    /// reports tutorial 1 as finished. The flag check makes a second invoke do nothing.
    /// </summary>
    public void finishTutorial()
    {
        if (KBattleTutorial.isBattleTutorial)
        {
            KBattleTutorial.isBattleTutorial = false;
            KMainUI.StartQuestConversation(90000, 9004, this, "finishBattleTutorial");
            KTutorialController.CheckAndFinishTutorial(1);
        }
    }

    /// <summary>
    /// Ends the raid boss intro and starts the opening move.
    /// </summary>
    public void finishBossAppear()
    {
        Destroy(bossAppear.gameObject);
        if (!bossappearList.Contains(KPlayer.GetInstance().raids[KPageFormation.sagaId].boss.bossId))
        {
            bossappearList.Add(KPlayer.GetInstance().raids[KPageFormation.sagaId].boss.bossId);
        }
        startInitMove();
        battleView.uiCamera.active = true;
        if (bossSkill != null)
        {
            Destroy(bossSkill.gameObject);
        }
    }

    /// <summary>
    /// Waits for the longest "win" animation among player units plus 0.2 seconds, then runs
    /// winConversation. For example, a longest clip of 1.8 gives a wait of 2.0.
    /// </summary>
    public void startCelebrate()
    {
        isCelebrating = true;
        float time = 0f;
        int hero;
        KCharacterController character;
        for (int i = 0; i < 3; i++)
        {
            for (int j = 0; j < 3; j++)
            {
                hero = playerFormation.Grids[j, i];
                if (hero != 0)
                {
                    character = playerFormation.IdCharacterDict[hero];
                    if (character.animation["win"] != null && character.animation["win"].length >= time)
                    {
                        time = character.animation["win"].length;
                    }
                }
            }
        }
        celebrateTime = time + 0.2f;
        Invoke("winConversation", celebrateTime);
    }

    /// <summary>
    /// Toggles between normal and fast speed and applies the new speed to Time.timeScale right
    /// away.
    /// </summary>
    public void changeGameSpeed()
    {
        if (isSpeedUp)
        {
            isSpeedUp = false;
            gameSpeed = normalSpeed;
            Time.timeScale = gameSpeed;
        }
        else
        {
            isSpeedUp = true;
            gameSpeed = fastSpeed;
            Time.timeScale = gameSpeed;
        }
    }

    /// <summary>
    /// Builds the damage1 to damage3 tables. Each table stays empty unless both its hero id and its
    /// damage are above 0.
    /// </summary>
    public Hashtable generateMaxDamage()
    {
        Hashtable maxDamage = new Hashtable();
        Hashtable damage1 = new Hashtable();
        Hashtable damage2 = new Hashtable();
        Hashtable damage3 = new Hashtable();
        if (maxDamage1 > 0 && maxDamageHero1 > 0)
        {
            damage1["hid"] = maxDamageHero1;
            damage1["val"] = maxDamage1;
        }
        if (maxDamageHero2 > 0 && maxDamage2 > 0)
        {
            damage2["hid"] = maxDamageHero2;
            damage2["val"] = maxDamage2;
        }
        if (maxDamageHero3 > 0 && maxDamage3 > 0)
        {
            damage3["hid"] = maxDamageHero3;
            damage3["val"] = maxDamage3;
        }
        maxDamage["damage1"] = damage1;
        maxDamage["damage2"] = damage2;
        maxDamage["damage3"] = damage3;
        return maxDamage;
    }

    /// <summary>
    /// Plays quest conversation 0 once, and its end calls startInitMove.
    /// </summary>
    public void initConversation()
    {
        if (!conversationStarted)
        {
            conversationStarted = true;
            KMainUI.StartQuestConversation(KStage.quest.id, 0, this, "startInitMove");
        }
    }

    /// <summary>
    /// Trap tutorial chain, where each step runs when the previous conversation ends. First comes
    /// conversation 9009, then the trap object appears at trapPoint, then after 3 seconds
    /// conversation 9010 plays, and finally the trap is removed and the opening move starts.
    /// </summary>
    public void trapRemind0()
    {
        if (!trapRemindShown)
        {
            KMainUI.StartQuestConversation(90000, 9009, this, "trapRemind1");
            trapRemindShown = true;
        }
    }

    public void trapRemind1()
    {
        if (!trapShown)
        {
            trapObject = Instantiate(pfTrap) as GameObject;
            trapObject.transform.position = new Vector3(trapPoint.transform.position.x, trapPoint.transform.position.y, trapPoint.transform.position.z);
            trapShown = true;
            Invoke("trapRemind2", 3f);
        }
    }

    public void trapRemind2()
    {
        KMainUI.StartQuestConversation(90000, 9010, this, "finishTrapRemind");
    }

    /// <summary>
    /// Removes the trap and starts the opening move.
    /// </summary>
    public void finishTrapRemind()
    {
        Destroy(trapObject.gameObject);
        startInitMove();
    }

    /// <summary>
    /// A random player unit speaks, once per battle.
    /// </summary>
    public void showFinishTalk()
    {
        if (!finishTalkShown)
        {
            finishTalkShown = true;
            KCharacterController character = randomCharacter(playerFormation);
            if (character != null)
            {
                character.characterTalkInBattle(3);
            }
        }
    }

    /// <summary>
    /// Sends the event only when the quest just played is questId and that quest exists in
    /// KQuestMap.quests without being marked cleared.
    /// </summary>
    private void SendQuestToParty(int questId, int eventId)
    {
        if (KQuestMap.quests != null && KQuestMap.quests.ContainsKey(questId) && !KQuestMap.quests[questId].IsCleared() &&
            KStage.quest != null && KStage.quest.id == questId)
        {
            KPartytrack.sendEvent(eventId);
        }
    }

    /// <summary>
    /// One hero's level and experience share before rewards, used for the level-up bars in
    /// OpenResultPopup.
    /// </summary>
    public class HeroStatus
    {
        public int lv;
        public float expRate;
    }
}
