/*
 * Character控制器
 */
using System.Collections;
using UnityEngine;
using System;
using System.Collections.Generic;

/// <summary>
/// Drives one battle unit each frame. Update runs a top-level machine in characterState (NULL, RUN,
/// BORN, ATTACK, IDLE, RESET, WAIT). While attacking, it calls action or action2, which run a
/// second machine in castingState: pick a skill, find targets, play the sing and hit animations,
/// then launch missiles. Outside battle it reacts to taps and drags on the hero display pages. The
/// public flags (isMoving, isCasting, isDragged, mustKill, isSkillEnd and others) are read and
/// written between frames by the battle controller, the view and this class, so their combinations
/// decide what happens next.
/// </summary>
public class KCharacterController : MonoBehaviour {

    #region 常量
    // 角色状态
    private const byte CHARACTER_STATE_NULL = 201;     	// 空状态
    /// <summary>
    /// These values are only compared for equality. The machine does not follow their numeric
    /// order: it goes NULL, RUN, BORN, ATTACK, then IDLE, RESET and WAIT once a battle stops.
    /// </summary>
    private const byte CHARACTER_STATE_BORN = 202;     	// 出生状态
    private const byte CHARACTER_STATE_RUN = 203;      	// 跑状态
    private const byte CHARACTER_STATE_ATTACK = 207;        // 攻击中状态
    private const byte CHARACTER_STATE_IDLE = 205;    	// 等待状态
    private const byte CHARACTER_STATE_RESET = 208;		// 重置状态
    /// <summary>
    /// WAIT has an empty case, so a unit stays here until characterState is assigned again from
    /// outside this class.
    /// </summary>
    private const byte CHARACTER_STATE_WAIT = 210;		// 等待状态

    // 技能施展状态
    private const byte CHARACTER_SUB_STATE_NULL = 0;   	// 空状态
    /// <summary>
    /// The casting machine runs NULL, PREPARE_SKILL, MOVE, SING, HIT, END and back to NULL for a
    /// normal skill. An ultimate skips MOVE. WAIT_CAST is the back-off taken when no skill or no
    /// target was found.
    /// </summary>
    private const byte CHARACTER_SUB_PREPARE_SKILL = 4;		// 准备技能
    private const byte CHARACTER_SUB_STATE_SING = 1;     	// 吟唱状态
    private const byte CHARACTER_SUB_STATE_HIT = 2;     	// 攻击状态
    private const byte CHARACTER_SUB_STATE_MOVE = 3;     	// 移动到施法位置
    private const byte CHARACTER_SUB_STATE_END = 10;     	// 技能结束
    private const byte CHARACTER_SUB_STATE_WAIT_CAST = 5;     // 等待施法
    /// <summary>
    /// Only home and hero-page talks are throttled by this gap. Battle talks are never held back.
    /// </summary>
    private const float TALK_INTERVAL = 2.5f;		// 两次说话之间的间隔时间
    #endregion

    public KCharacterView characterView;
    public KBattleController battleController;
    public bool isInBattle;                                     // 是否在战斗中
    public KCharacter character;
    public bool isVirtual;                                      // 是否是虚拟单位
	/// <summary>
	/// Side 0 is the player's side and 1 the enemy's. It picks the formations in
	/// getOpponentFormation and GetOwnFormation and the direction used when positioning missiles
	/// and moves.
	/// </summary>
	public int side;
    /// <summary>
    /// Assigning false also takes the unit out of battle and puts it on side 0.
    /// </summary>
    public bool isEnemy { set { isInBattle = value; side = value ? 1 : 0; } }  // an enemy unit is in the battle, on side 1
    public int battleMode;
    public bool isMarch;
    public bool isDead;                                         // 是否已经死亡
    /// <summary>
    /// Index into battleController.stage.grids. While the unit is in RUN, in ATTACK with
    /// isMoveToNewGrid or isDragged, or in IDLE with isDragged, walkToGrid heads for this cell, so
    /// changing these fields makes the unit walk there.
    /// </summary>
    public int gridRow;                                         // 所在表格行数
    public int gridColumn;                                      // 所在表格列数
    public int targetGridRow;                                   // 目标表格行数
    public int targetGridColumn;                                // 目标表格列数
    /// <summary>
    /// Set when the unit enters ATTACK so that it walks once to its cell at latticeMoveSpeed. It is
    /// cleared on arrival, and while it is true the unit cannot drop from ATTACK to IDLE.
    /// </summary>
    public bool isMoveToNewGrid;						        // 是否要移动到新位置
    /// <summary>
    /// True while the unit walks to a dragged-to cell. It blocks breakSkill, attack processing and
    /// the plain grid walk.
    /// </summary>
    public bool isChangePosition;								// 是否正在调整角色位置
    /// <summary>
    /// Set in PREPARE_SKILL once targets are found. It is cleared in END, breakSkill and
    /// resetSkill. It holds off the grid walk, the drag walk and enemy ultimates.
    /// </summary>
    public bool isCasting;                                      // 是否正在施放技能
    public bool isPerformingMustKill;                           // 是否正在释放必杀技
    public bool isMoving;                                       // 正在移动中
    public Vector3 targetPosition;								// 跑步目的地
    public bool isSkillAnimating;                               // 技能动作是否还在播放
    public bool isInFight;                                      // 是否进入战斗
    /// <summary>
    /// When set, the ATTACK or IDLE case walks the unit to gridRow and gridColumn, then clears the
    /// flag and reopens both drag cells in dragController.enablePosition.
    /// </summary>
    public bool isDragged;                                      // 是否被拖动到新位置
    /// <summary>
    /// gridDragTo and gridDragFrom name the two enablePosition cells that are set back to true when
    /// the drag walk ends or the unit dies.
    /// </summary>
    public int gridDragToRow;                                   // 移动到哪个位置
    public int gridDragToColumn;                                // 移动到哪个位置
    public int gridDragFromRow;                                 // 移动原有位置
    public int gridDragFromColumn;                              // 移动原有位置

    /// <summary>
    /// Chosen in the NULL sub-state and used through PREPARE_SKILL to HIT. launchSkill reassigns
    /// it, and LaunchAMissile reads it when each delayed missile fires.
    /// </summary>
    private KActiveSkill triggeredActiveSkill;					// 触发了的技能

    /// <summary>
    /// Marks the current cast as an ultimate. LaunchMustKill sets it; END, breakSkill and RESET
    /// clear it. While it is set, SING and HIT use real-time timing sampled by game speed instead
    /// of summed frame deltas.
    /// </summary>
    public bool mustKill;								        // 是否是致命一击
    /// <summary>
    /// Time.time stamp that cooldowns in action and action2 are measured from. A value of 0 or less
    /// counts as unset and is stamped on the first eligible frame in ATTACK.
    /// </summary>
    public float lastAttackTime;                                // 上一次攻击的时间
    public bool isMoveToPosition;						        // 正在移动到施法位置
    /// <summary>
    /// The END sub-state waits for this flag. Nothing in this class sets it to true, so it must be
    /// raised from outside before a cast can finish.
    /// </summary>
    public bool isSkillEnd;                                     // 技能是否已经结束
    /// <summary>
    /// Extra seconds added to the next cooldown check. It is zeroed as soon as a skill is picked.
    /// </summary>
    public float attackDelay;                                   // 攻击延迟
    public bool isStarted;                                      // 是否已经开始
    public bool disableSkill;									// 本单位是否不放技能
    public KSkillLaunch skillLaunch;
	private KCharacterController mainTargetCharacter;			// 法球的目标
	private KCharacterController frontCharacter;				// 前面挡着的敌人
	/// <summary>
	/// Together with skillNameHit, this comes either from the skill data as "sing" or "attack" plus
	/// the animation number, or from configKCharacterController.
	/// </summary>
	public string skillNameDeclaimed;						    // 整个技能的吟唱动作名称
    public string skillNameHit;							        // 整个技能的攻击动作名称
    /// <summary>
    /// Sing length in seconds. When it is 0, MOVE shows idle instead of a sing clip and SING
    /// completes on its first frame.
    /// </summary>
    public float skillBroadcast;								// 技能吟唱时间
    public float skillHitStart;									// 技能攻击开始时间
    private float skillDuration;							    // 吟唱已经过的时间
    private float skillHitDuration;							    // 攻击已经过的时间
    /// <summary>
    /// In the ultimate path HIT runs every frame after skillHitStart. This flag makes launchSkill
    /// run only once; a later frame can then finish the cast.
    /// </summary>
    private bool isMissileLaunched;				                // 技能导弹是否已发射
    /// <summary>
    /// Sums Time.deltaTime while in WAIT_CAST and is zeroed when the back-off ends.
    /// </summary>
    private float waitTime;                                     // 等待施法的时间
    public byte castingState;					                // 当前技能施展状态
    /// <summary>
    /// realtimeSinceStartup stamp. Ultimate timing is (now - skillStartAt) * gameSpeed, and the
    /// stamp is renewed when SING hands over to HIT.
    /// </summary>
    private float skillStartAt;									// 技能开始的时间
    public bool disableSkillForDebug;                           // 调试时禁止技能
    public bool isHittingCharacterByMissile;
    private bool isWinPlayed;                                   // 是否已经播放胜利动作
    public bool isNotClearSkillSign;
    public bool isWalking;                                      // 是否正在走向表格位置
    public bool hasFuryBorderEffect;                            // 是否已经显示怒气特效
    public GameObject statusBarView;							// 人物状态条
    public bool canUseMustSkill;                                // 是否可以释放必杀技
    /// <summary>
    /// Selects the missile aim point. 0 uses targetCells[0] on stage.grids. 1 uses skillTargetCell
    /// on gridsCopy. 2 uses skillTargetCell on stage.grids and also rewrites every launch result to
    /// skillTargetRow and skillTargetColumn.
    /// </summary>
    public int skillReleaseMode;                                // 技能释放目标方式
    public int skillTargetCell;                                 // 技能目标格子
    private MeleeWeaponTrail meleeWeaponTrail;                  // 武器拖尾
    public int skillTargetRow;                                  // 技能目标行
    public int skillTargetColumn;                               // 技能目标列
    /// <summary>
    /// Mouse x of the previous press or drag frame; OnMouseDrag rotates by the change since then.
    /// </summary>
    private float tempMouseX;
    /// <summary>
    /// Press position used by OnMouseUpAsButton to tell a tap from a drag.
    /// </summary>
    private Vector3 touchScreenPositionBeforeHeroDrag;
    /// <summary>
    /// Together with the next two fields, 0 means no talk yet in that place, which Talk treats as
    /// allowed.
    /// </summary>
    private float lastHomeTalkTime;                             // 主页上一次说话的时间
    private float lastHeroTalkTime;                             // 英雄页上一次说话的时间
    private float lastBattleTalkTime;                           // 战斗中上一次说话的时间
    public byte characterState = CHARACTER_STATE_NULL;		// 角色状态
    /// <summary>
    /// Height added to the unit's position when a named effect point is missing, so effects and
    /// missiles do not start at the feet.
    /// </summary>
    public float distanceBetweenCharacterModelAndGround = 0.95f;	// 角色模型距离地面的高度
	private float skillTimeSeconds = 3f; // 技能播放秒数
    /// <summary>
    /// While true, the next cast waits character.atkBegin instead of the attack-speed cooldown. It
    /// is reset when a player unit finishes its entry run and on RESET.
    /// </summary>
    private bool isFirstSkill = true;                           // 是否是第一次攻击
    /// <summary>
    /// Filled by PrepareMissile. null means no target and sends the cast to WAIT_CAST. Element 0 is
    /// the main target cell, a position index converted by KFormation.PosIndexToRowCol.
    /// </summary>
    public int[] targetCells = new int[5];                      // 技能目标格子
    public float distanceBetweenModelAndGround = 0.2f;	// 模型和地面的距离
    /// <summary>
    /// Used only for the entry run in RUN. latticeMoveSpeed is used for in-battle grid and drag
    /// walks.
    /// </summary>
    public float moveSpeed = 3f;                                // 表格移动速度
    public float latticeMoveSpeed = 5f;	                        // 调整位置时的移动速度
    public bool isHelper;                                       // 是否是好友助战英雄
    public KActiveSkill[] skillData;                            // 战斗开始时角色的主动技能
    public GameObject restoreEffectObject;                      // 回复特效
    public int dropGoldCount;                                   // 死亡时掉落的金币
    public int dropTreasureCount;                               // 死亡时掉落的道具数
    public int switchByCharacterLevel;                          // 敌人的等级

    /// <summary>
    /// null until InitWeaponTrail finds a MeleeWeaponTrail in the children, and stays null if there
    /// is none.
    /// </summary>
    public MeleeWeaponTrail MeleeWeaponTrail {
        get { return meleeWeaponTrail; }
    }

    /// <summary>
    /// Only battle units outside create mode are initialised. isStarted is one of the conditions an
    /// enemy needs before it may fire an ultimate in ATTACK.
    /// </summary>
    void Start() {
        if (!isInBattle) {
            return;
        }
        if (KBattleController.isCreateMode()) {
            return;
        }
        initAttribute();
        characterView.initEPoint();
        isStarted = true;
    }

    /*
	 *  函数功能：初始化属性
	 */
    public void initAttribute() {
        battleController = KBattleController.getInstance();
        // A virtual unit has a KCharacterView component added at this point. Other units rely on
        // the characterView assigned to the field.
        if (isVirtual) {
            characterView = this.gameObject.AddComponent<KCharacterView>();
        }
    }

    public void init() {
        character.initForBattle();
    }

    /// <summary>
    /// Runs only outside battle and with no popup open. On the home page it may cross-fade to the
    /// win clip and shows the character's type-3 line. On the hero or summon-result pages it
    /// records the press point for the drag and tap handling below.
    /// </summary>
    void OnMouseDown() {
        if (!isInBattle && KUIPopup.popupStack.Count == 0) {
            if (KMainUI.CurrentPageIs(typeof(KPageHome))) {
                // Requires something to be playing, the Animation component's name to be neither
                // idle name, and a clip called "win" to exist.
                if (transform.animation.isPlaying && !transform.animation.name.Equals("idle1") && !transform.animation.name.Equals("idle2") && transform.animation["win"]) {
                    transform.animation.CrossFade("win");
                }

                Talk(TalkPlace.Home, KMainUI.Instance().pgHome.gameObject, KConfig.HeroSay(character.id, 3), KMainUI.Instance().homeHeroCamera, false, new Vector2(0, 1f));
            }

            // && binds tighter than ||, so this reads (hero page and no popup there) or
            // summon-result page. The same test guards OnMouseDrag and OnMouseUpAsButton.
            if (KMainUI.CurrentPageIs(typeof(KPageHero)) && !KPageHero.HasPopupOnPageHero() || KMainUI.CurrentPageIs(typeof(KPageSummonResult))) {
                tempMouseX = Input.mousePosition.x;
                touchScreenPositionBeforeHeroDrag = Input.mousePosition;
            }
        }
    }

    /// <summary>
    /// Spins the model about y by the negative of the horizontal mouse movement in degrees. A drag
    /// 20 pixels to the right turns it by -20 degrees.
    /// </summary>
    void OnMouseDrag() {
        if (!isInBattle) {
            if (KMainUI.CurrentPageIs(typeof(KPageHero)) && !KPageHero.HasPopupOnPageHero() || KMainUI.CurrentPageIs(typeof(KPageSummonResult))) {
                transform.Rotate(new Vector3(0, -1 * (Input.mousePosition.x - tempMouseX), 0));
                tempMouseX = Input.mousePosition.x;
            }
        }
    }

    void OnMouseUpAsButton() {
        if (!isInBattle) {
            if (KMainUI.CurrentPageIs(typeof(KPageHero)) && !KPageHero.HasPopupOnPageHero() || KMainUI.CurrentPageIs(typeof(KPageSummonResult))) {
                // Release within 10 horizontal pixels of the press counts as a tap. A longer drag
                // only rotated the model and does not play the win clip.
                if (Math.Abs(Input.mousePosition.x - touchScreenPositionBeforeHeroDrag.x) < 10
                    && transform.animation["win"]) {
                    transform.animation.CrossFade("win");
                }
                // Only heroes the player owns speak here, throttled by the hero-page interval.
                if (character != null && KPlayer.Instance().heroes.ContainsKey(character.id)) {
                    Talk(TalkPlace.Hero, KUIPage.navigator.Peek().gameObject, KConfig.HeroSay(character.id, 3), KMainUI.Instance().heroCamera.GetComponent<Camera>(), false, new Vector2(0, 1f));
                }
            }
        }
    }

    /// <summary>
    /// Walks the 3×3 opponent grid. Cells above 0 hold character ids keyed into IdCharacterDict.
    /// Every opponent whose lock is on this unit drops it, so they re-pick targets after this unit
    /// moved.
    /// </summary>
    private void clearOpponentLockedTarget() {
        for (int j = 0; j < 3; j++) {
            for (int i = 0; i < 3; i++) {
                int ctarget = getOpponentFormation().Grids[i, j];
                if (ctarget > 0) {
                    KCharacterController target = getOpponentFormation().IdCharacterDict[ctarget];
                    if (target.character.GetLockedTarget() == character.id) {
                        target.character.ClearLockedTarget();
                    }
                }
            }
        }
    }

    /*
	 *  函数功能：打断技能
	 */
    public void breakSkill() {
        // Acts only during battle, when character.isInterruptFromJson is 0 and the unit is not
        // walking or repositioning. Otherwise the cast carries on untouched.
        if (battleController.isBattleStart() && character.isInterruptFromJson == 0 && !isChangePosition && !isMoving) {
            // Before a skill is under way only the flags are cleared. Once casting has progressed,
            // resetSkill also zeros the timers and restarts the cooldown from now.
            if (castingState == CHARACTER_SUB_STATE_NULL || castingState == CHARACTER_SUB_STATE_WAIT_CAST) {
                castingState = CHARACTER_SUB_STATE_NULL;
                mustKill = false;
                isPerformingMustKill = false;
                isCasting = false;
                isSkillAnimating = false;
                characterView.AnimationBreakSkillHit();
            } else {
                mustKill = false;
                isPerformingMustKill = false;
                resetSkill();
                characterView.AnimationBreakSkillHit();
            }
        }
    }

    // 被技能打中了的时候，将动作归位
    public void hitBySkill() {
        // Skipped during an ultimate, so a hit cannot cut into its animation.
        if (!mustKill && base.animation.IsPlaying("idle1")) {
            characterView.AnimationBreakSkillHit();
        }
    }

    // 近战单位靠近到前排
    public void characterMoveClose() {
        // Player melee units not yet in the player front line are pulled forward into an empty row
        // of it. The formation data is swapped, units are redeployed and the lattice is refreshed.
        // In auto mode ATTACK calls this every frame, so it repeats until the unit is in front or
        // the column is full.
        if (character.isAttackType() && side == 0 && character.formationColumn != battleController.playerFrontLine) {
            int row = findEmptyRow(character.formationRow, battleController.playerFrontLine, battleController.playerFormation);
            if (row != -1) {
                battleController.battleView.dragController.setDragCharacter(this, character.formationRow, character.formationColumn, row, battleController.playerFrontLine);
                battleController.switchPosition(gridRow, gridColumn, row, battleController.playerFrontLine, battleController.playerFormation);
                battleController.deployPlayerInMove(false, battleController.playerFormation);
                battleController.refreshLattice();
                battleController.deadCheck(true);
            }
        }
    }

    // 在指定列中找一个空的行
    public int findEmptyRow(int row, int column, KFormation formation) {
        int emptyRow = -1;
        if (formation.Grids[row, column] == 0) {
            emptyRow = row;
        } else if (row == 0) {
            if (formation.Grids[1, column] == 0) {
                emptyRow = 1;
            } else if (formation.Grids[2, column] == 0) {
                emptyRow = 2;
            }
        } else if (row == 1) {
            if (formation.Grids[0, column] == 0) {
                emptyRow = 0;
            } else if (formation.Grids[2, column] == 0) {
                emptyRow = 2;
            }
        } else if (row == 2) {
            if (formation.Grids[1, column] == 0) {
                emptyRow = 1;
            } else if (formation.Grids[0, column] == 0) {
                emptyRow = 0;
            }
        }
        return emptyRow;
    }

    // 被技能打中
    public KDamageResult DamageHp(int damageType, int damageValues, bool hasCriticalDamage, bool restoreHp) {
        KDamageResult result = new KDamageResult();
        result.realDmg = 0;
        result.isKill = false;
        if (damageValues > 0) {
            int damages = character.decreaseHp(damageType, damageValues);
            if (hasCriticalDamage) {
                characterView.ShowLabel(KCharacterView.HitLabelType.CriticalDamage, damages.ToString(), restoreHp);
            } else {
                characterView.ShowLabel(KCharacterView.HitLabelType.Damage, damages.ToString(), restoreHp);
            }
            result.realDmg = damages;

            // When a "hit" clip exists, it plays and die follows 0.15 s later through Invoke.
            // isKill is reported true at once either way, and die ignores repeat calls through
            // isDead.
            if (character.hp.Value <= 0) {
                if (base.animation["hit"] != null) {
                    base.animation.Play("hit");
                    Invoke("die", 0.15f);
                } else {
                    die();
                }
                result.isKill = true;
                return result;
            }
        }
        else {
            result.realDmg = 0;
            result.isKill = false;
            characterView.ShowLabel(KCharacterView.HitLabelType.Damage, "Miss", false);
        }
        return result;
    }

    /// <summary>
    /// Values of 0 or less are ignored. The label shows the requested amount.
    /// </summary>
    public void RestoreHp(int restoreValue) {
        if (restoreValue > 0) {
            character.restoreHp(restoreValue);
            characterView.ShowLabel(KCharacterView.HitLabelType.Restore, restoreValue.ToString(), false);
        }
    }

    /// <summary>
    /// A buff of a type the unit already has either stacks onto the old one or replaces it. Only a
    /// replacement or a new buff is started and may break the current skill.
    /// </summary>
    public void addBuff(KBuff buff) {
        KBuff oldBuff = character.hasBuffOfType(buff.buffType.id);
        if (oldBuff != null) {
            // Stacking needs canAccumulate and accumulateMethod below 1. Method 0 adds baseValue
            // each time. Any other such value adds baseValue multiplied by the method once per
            // stack after the increment. Example: base 10, method 0.5, stack 1 to 2 adds 10 × 0.5
            // × 0.5 = 2.5.
            if (buff.buffType.canAccumulate && buff.buffType.accumulateMethod < 1f) {
                oldBuff.stackCount++;
                if (buff.buffType.accumulateMethod == 0f) {
                    oldBuff.value += buff.baseValue;
                } else {
                    float addValue = buff.baseValue;
                    for (int i = 0; i < oldBuff.stackCount; i++) {
                        addValue *= buff.buffType.accumulateMethod;
                    }
                    oldBuff.value += addValue;
                }
            } else {
                // The old buff is taken out of the list and undone through Remove before the new
                // one is added and started.
                character.buffs.Remove(oldBuff);
                oldBuff.Remove(this);
                character.buffs.Add(buff);
                // A buff whose type forbids action interrupts the current cast, subject to
                // breakSkill's own conditions.
                if (!buff.buffType.canAction) {
                    breakSkill();
                }
                buff.Start(this);
            }
        } else {
            character.buffs.Add(buff);
            if (!buff.buffType.canAction) {
                breakSkill();
            }
            buff.Start(this);
        }
    }

    /// <summary>
    /// Only a unit with immunity 1 can refuse a buff. A null nimType refuses every buff; otherwise
    /// only buff type ids in nimType are refused. addBuff does not call this, so the check applies
    /// only where a caller makes it first.
    /// </summary>
    public bool canAddBuff(KBuff buff) {
        bool canAdd = true;
        if (character.immunity == 1) {
            if (character.nimType == null) {
                canAdd = false;
            } else {
                foreach (int buffId in character.nimType) {
                    if (buff.buffType.id == buffId) {
                        canAdd = false;
                    }
                }
            }
        }
        return canAdd;
    }

    /// <summary>
    /// Removals are gathered and applied after the loop, because changing character.buffs while
    /// enumerating it would break the foreach.
    /// </summary>
    public void updateBuffs(float deltaTime) {
        ArrayList removedBuffs = new ArrayList();
        foreach (KBuff buff in character.buffs) {
            if (buff.CountDown(deltaTime)) {
                removedBuffs.Add(buff);
            }
            // A shield buff is dropped as soon as the shield value is spent, even if its time has
            // not run out.
            if (buff.buffType.IsShield() && character.shield.Value <= 0) {
                removedBuffs.Add(buff);
            }
            if (buff.CheckTick(deltaTime)) {
                buff.ApplyPeriodic(this);
            }
            // Returns as soon as the unit has no hp left, so the remaining buffs are not ticked
            // and the removals gathered so far are not applied.
            if (character.hp.Value <= 0) {
                return;
            }
        }
        foreach (KBuff buff in removedBuffs) {
            character.buffs.Remove(buff);
            buff.Remove(this);
        }
    }

    /// <summary>
    /// Each buff is undone through Remove before the list is emptied.
    /// </summary>
    public void ClearAllBuffs() {
        foreach (KBuff buff in character.buffs) {
            buff.Remove(this);
        }
        character.buffs.Clear();
    }

    /// <summary>
    /// Runs once thanks to isDead. It clears buffs, triggers battle talk, frees drag cells, starts
    /// the death animation and asks the controller to settle the result once the dead clip has had
    /// time to play.
    /// </summary>
    public void die() {
        if (!isDead) {
            isDead = true;
            ClearAllBuffs();

            float deadTimeOut = 0;
            // Outside pvp, a wiped enemy formation on a cleared stage shows the finish talk. A
            // wiped player side makes a dying player unit say its type-2 line.
            if (KPageFormation.battleType != KPageFormation.BattleType.pvp) {
                if (battleController.stage.EnemyFormation().AllDie()) {
                    if (battleController.stage.isCleared()) {
                        battleController.showFinishTalk();
                    }
                } else if (battleController.playerFormation.AllDie() && side == 0) {
                    characterTalkInBattle(2);
                }
            }

            // A unit that dies mid-drag would never reach the cleanup at the end of the drag walk,
            // so both cells are reopened here.
            if (isDragged) {
                battleController.battleView.dragController.enablePosition[gridDragFromRow, gridDragFromColumn] = true;
                battleController.battleView.dragController.enablePosition[gridDragToRow, gridDragToColumn] = true;
            }

            characterView.dieAnimation(this);
            // The result waits for the dead clip plus 0.2 s. A 1.3 s clip gives 1.5 s; with no
            // clip the wait is 0.
            if (base.animation["dead"] != null) {
                deadTimeOut = base.animation["dead"].length + 0.2f;
            }

            if (battleController.grudgeBuffPosition.ContainsKey(character.id)) {
                battleController.grudgeBuffPosition.Remove(character.id);
            }

            battleController.deadCheck(true);
            battleController.deadCheck(false);

            battleController.updateBattleResult(deadTimeOut);
        }
    }

    // 播放怪物数据的status所指的动作
    public void changeStatus(string status) {
        if (status != null && base.animation[status] != null) {
            base.animation.CrossFade(status);
        }
    }

    // 显示或隐藏模型
    public void SetRenderEnabled(bool enabled) {
        foreach (Renderer r in GetComponentsInChildren<Renderer>()) {
            r.enabled = enabled;
        }
    }

    /// <summary>
    /// Ids below 1000 are on side 0 and the rest on side 1. Example: 999 gives 0 and 1000 gives 1.
    /// </summary>
    public void setSide(int id) {
        if (id < 1000) {
            side = 0;
        } else {
            side = 1;
        }
    }

    /// <summary>
    /// Only player units show their status bar when hit.
    /// </summary>
    public void ActHit() {
        characterView.AnimationHit();
        if (side == 0) {
            characterView.showStatusBar();
        }
    }

    #region 角色状态机
    private void Update() {
        signal_characterState();
    }

    /*
	 *  函数功能：角色状态
	 */
    private void signal_characterState() {
        if (KBattleController.isCreateMode() || Application.loadedLevelName == "simulator") {
            return;
        }

        if (!isInBattle) {
            // 检查动画状态
            if (transform.animation != null && transform.animation.isPlaying == false) {
                transform.animation.Play("idle2");
            }
            return;
        }

        if (battleController.isScreenFrozen && KBattleTutorial.isBattleTutorial == false) {
            return;
        }

        switch (characterState) {
            case CHARACTER_STATE_NULL:
                {
                    // The unit leaves NULL only when battleState equals 102, the controller is
                    // running and the stage has finished being created.
                    if (battleController.battleState == 102 && battleController.isRunning && battleController.stage.finishCreate) {
                        isInFight = false;
                        characterState = CHARACTER_STATE_RUN;
                    }

                    break;
                }
            case CHARACTER_STATE_RUN:
                {
                    // Walks toward its cell at moveSpeed every frame. isWalking makes the forward
                    // log get written once per walk rather than every frame.
                    characterView.walkToGrid(gridRow, gridColumn, moveSpeed);

                    if (!isVirtual && !characterView.characterAudio.isPlaying) {
                        characterView.playMovingSound(characterView.characterAudio);
                    }

                    if (!isWalking && !isVirtual) {
                        battleController.WriteForwardLog(battleController.battleLog, character.id, Time.realtimeSinceStartup,
                                                     side, battleController.stage.grids[gridRow, gridColumn].x,
                                                     battleController.stage.gridsOriginInbattle.x, battleController.stage.gridsOriginEnemyInBattle.x);
                        isWalking = true;
                    }

                    // On arrival, player units re-arm the first-skill wait and report
                    // moveFinished, and virtual units clear isToHit. The unit then waits in BORN.
                    if (characterView.reachPosition()) {
                        isWalking = false;
                        if (side == 0 && !isVirtual) {
                            if (battleController.battleView.alwaysShowGrids) {
                                battleController.stage.stageView.ShowLattice(battleController.stage.gridsOriginInbattle, battleController.stage.gridsOriginEnemyInBattle);
                            }
                            isFirstSkill = true;
                            battleController.moveFinished = true;
                        }
                        else if (isVirtual) {
                            battleController.isToHit = false;
                        }
                        if (!isVirtual) {
                            characterView.characterAudio.Stop();
                        }

                        characterState = CHARACTER_STATE_BORN;
                    }

                    break;
                }
            case CHARACTER_STATE_BORN:
                {
                    // Idles until the battle starts, then enters ATTACK with one grid walk
                    // pending.
                    characterView.idle();
                    if (battleController.isBattleStart()) {
                        characterState = CHARACTER_STATE_ATTACK;
                        isInFight = true;
                        isMoveToNewGrid = true;
                    }

                    break;
                }
            case CHARACTER_STATE_ATTACK:
                {
                    // 战斗结束且不在移动时，回到等待状态
                    if (!battleController.isBattleStart() && !isMoving && !isDragged && !isMoveToNewGrid) {
                        // After the switch to IDLE the rest of this case still runs for this
                        // frame.
                        characterState = CHARACTER_STATE_IDLE;
                        EndWeaponTrail();
                    }

                    // Virtual units and units without hp skip everything below: no buff ticks, no
                    // moves and no casting.
                    if (!isVirtual && character.hp.Value > 0) {
                        updateBuffs(Time.deltaTime);

                        // 怒气已满时释放必杀技
                        if (character.canSelfAction() && battleController.isBattleStart() && canUseMustSkill && character.fury.Value == character.Att_Max_Fury.Total()) {
                            if (side == 0 && battleController.isAuto && !battleController.isInHighlight) {
                                KActiveSkill mustSkill = character.getNextMustKillSkill();
                                if (mustSkill != null) {
                                    if (mustSkill.releaseTime < 1f) {
                                        battleController.UILaunchMustSkill(this, mustSkill.releaseTime);
                                    }
                                    else {
                                        battleController.UILaunchMustSkill(this, 1f);
                                    }
                                }
                            }
                            else if (side == 1 && !battleController.isInHighlight && isStarted && !isMoving && !isCasting && !isChangePosition && !isSkillAnimating) {
                                KActiveSkill mustSkill = character.getNextMustKillSkill();
                                if (mustSkill != null) {
                                    if (mustSkill.releaseTime < 1f) {
                                        battleController.UILaunchMustSkill(this, mustSkill.releaseTime);
                                    }
                                    else {
                                        battleController.UILaunchMustSkill(this, 1f);
                                    }
                                }
                            }
                        }

                        // During an ultimate the moves below are skipped. action, never action2,
                        // drives the cast, with skillStartAt as the elapsed time, whatever
                        // useSkillAnimationTime says.
                        if (!isPerformingMustKill) {
                            // 走向新的表格位置
                            if (isMoveToNewGrid && !isCasting && !isChangePosition) {
                                // The walk and the drag walk both stop the weapon trail so it does
                                // not streak while moving.
                                EndWeaponTrail();
                                isMoving = true;
                                characterView.walkToGrid(gridRow, gridColumn, latticeMoveSpeed);
                                if (!isWalking) {
                                    battleController.WriteForwardLog(battleController.battleLog, character.id, Time.realtimeSinceStartup,
                                                                 side, battleController.stage.grids[gridRow, gridColumn].x,
                                                                 battleController.stage.gridsOriginInbattle.x, battleController.stage.gridsOriginEnemyInBattle.x);
                                    isWalking = true;
                                }
                                if (characterView.reachPosition()) {
                                    isWalking = false;
                                    if (character.hp.Value > 0) {
                                        characterView.idle();
                                    }
                                    isMoving = false;
                                    isMoveToNewGrid = false;
                                    if (battleController.battleView.alwaysShowGrids) {
                                        battleController.stage.stageView.ShowLattice(battleController.stage.gridsOriginInbattle, battleController.stage.gridsOriginEnemyInBattle);
                                    }
                                }
                            }

                            // 被拖动到新位置
                            if (isDragged && !isCasting && !isMoving) {
                                EndWeaponTrail();
                                isChangePosition = true;
                                characterView.walkToGrid(gridRow, gridColumn, latticeMoveSpeed);
                                if (characterView.reachPosition()) {
                                    // Both sides' locks on this unit are cleared on arrival, so
                                    // targeting is recomputed from the new cell.
                                    character.ClearLockedTarget();
                                    clearOpponentLockedTarget();
                                    if (character.hp.Value > 0) {
                                        characterView.idle();
                                    }
                                    characterView.rotateToForward();
                                    isChangePosition = false;
                                    isDragged = false;
                                    battleController.battleView.dragController.enablePosition[gridDragFromRow, gridDragFromColumn] = true;
                                    battleController.battleView.dragController.enablePosition[gridDragToRow, gridDragToColumn] = true;
                                }
                            }

                            // Auto mode keeps pulling player melee units to the front line each
                            // frame.
                            if (side == 0 && battleController.isAuto) {
                                characterMoveClose();
                            }

                            // Attacks are handled only while standing still. Idle is restarted if
                            // nothing is playing, and a unit that cannot act stops here for the
                            // frame.
                            if (!isMoving && !isChangePosition) {
                                if (!base.animation.isPlaying && character.hp.Value > 0) {
                                    characterView.idle();
                                }

                                if (character.canSelfAction() == false) {
                                    return;
                                }

                                // Stamped on the first eligible frame, so the first cooldown
                                // counts from here rather than from time 0.
                                if (lastAttackTime <= 0f) {
                                    lastAttackTime = Time.time;
                                }

                                // 处理攻击
                                if (!isMoving && battleController.isBattleStart()) {
                                    if (isVirtual || character.hp.Value > 0) {
                                        float timeCurrentInBattle = Time.time;
                                        // KConfig.useSkillAnimationTime picks action2, which
                                        // spaces casts by the skill's animation length, over
                                        // action, which spaces them by attack speed.
                                        if (KConfig.useSkillAnimationTime) {
                                            action2(timeCurrentInBattle);
                                        } else {
                                            action(timeCurrentInBattle);
                                        }
                                    }
                                }
                            }
                        }
                        else {
                            action(skillStartAt);
                        }
                    }

                    break;
                }
            case CHARACTER_STATE_IDLE:
                {
                    // A drag made after the battle is still walked out, with waveMoveReady held
                    // false until the unit arrives.
                    if (isDragged) {
                        if (!isCasting && !isMoving) {
                            battleController.waveMoveReady = false;
                            isChangePosition = true;
                            characterView.walkToGrid(gridRow, gridColumn, latticeMoveSpeed);
                            if (characterView.reachPosition()) {
                                characterView.idle();
                                characterView.rotateToForward();
                                isChangePosition = false;
                                isDragged = false;
                                battleController.battleView.dragController.enablePosition[gridDragFromRow, gridDragFromColumn] = true;
                                battleController.battleView.dragController.enablePosition[gridDragToRow, gridDragToColumn] = true;
                            }
                        }
                    }
                    else if (battleController.battleResult == 1 && !battleController.stage.isCleared()) {
                        characterState = CHARACTER_STATE_RESET;
                    }

                    break;
                }
            case CHARACTER_STATE_RESET:
                {
                    // Runs for a single frame. It clears any cast, resets the view, re-arms the
                    // first-skill wait and zeros lastAttackTime so it is stamped again, then parks
                    // in WAIT.
                    battleController.waveMoveReady = true;
                    mustKill = false;
                    resetSkill();
                    characterView.resetCharacter();
                    isFirstSkill = true;
                    lastAttackTime = 0f;
                    characterState = CHARACTER_STATE_WAIT;
                    break;
                }
            case CHARACTER_STATE_WAIT:
                {
                    break;
                }
        }
    }

    /// <summary>
    /// Refreshes the status bar every frame. For a player unit, the fury border is shown once the
    /// first time fury is full; hasFuryBorderEffect is never cleared here.
    /// </summary>
    private void LateUpdate() {
        if (!isInBattle) {
            return;
        }
        if (KBattleController.isCreateMode()) {
            return;
        }
        if (!isVirtual) {
            if (character != null) {
                characterView.initStatusBar(this);
                characterView.updateStatusBar(this, character.hp.Value, character.fury.Value);
                if (side == 0 && character.fury.Value == character.Att_Max_Fury.Total() && !hasFuryBorderEffect) {
                    characterView.initFuryBorderEffect();
                    hasFuryBorderEffect = true;
                }
            }
            // Once the battle is over and neither skill clip is still playing, the unit idles. On
            // result 1 it faces the camera and plays win once.
            if (battleController.isBattleFinished && !base.animation.IsPlaying(skillNameDeclaimed) && !base.animation.IsPlaying(skillNameHit)) {
                if (battleController.battleResult != 1) {
                    characterView.idle();
                }
                else if (battleController.battleResult == 1 && !isWinPlayed) {
                    characterView.lookatCamera();
                    characterView.AnimationWin();
                    isWinPlayed = true;
                }
            }
        }
    }
    #endregion

    #region View<=>Model接口

    /// <summary>
    /// Side 0's opponent is the stage's enemy formation; side 1's is the player formation.
    /// </summary>
    public KFormation getOpponentFormation() {
        if (side == 0) {
            return battleController.stage.EnemyFormation();
        } else {
            return battleController.playerFormation;
        }
    }
    public KFormation GetOwnFormation() {
        if (side == 0) {
            return battleController.playerFormation;
        } else {
            return battleController.stage.EnemyFormation();
        }
    }
    /// <summary>
    /// The isEnemy parameter hides the isEnemy property, so this chooses only by the argument.
    /// </summary>
    public KFormation GetTargetFormation(bool isEnemy) {
        if (isEnemy) return getOpponentFormation();
        return GetOwnFormation();
    }
    #endregion

    #region 模型<=>显示 桥梁配置部分
    /*
     * 函数功能： 配置KCharacterController
     */
    public void configKCharacterController(int cid) {
        if (cid == 1) {
            skillBroadcast = 1f;
            skillHitStart = 1f;

            skillNameDeclaimed = "sing3";
            skillNameHit = "attack1";
        }
        else if (cid == 5) {
            skillBroadcast = 0f;
            skillHitStart = 1f;

            skillNameDeclaimed = "attack";
            skillNameHit = "attack";
        }
        else if (cid == 13) {
            skillBroadcast = 0.4f;
            skillHitStart = 1.5f;

            skillNameDeclaimed = "sing";
            skillNameHit = "attack";
        }
        else if (cid == 22) {
            skillBroadcast = 1f;
            skillHitStart = 0.1f;

            skillNameDeclaimed = "sing";
            skillNameHit = "attack";
        }
        else if (cid == 34) {
            skillBroadcast = 0f;
            skillHitStart = 1.6f;

            skillNameDeclaimed = "attack";
            skillNameHit = "attack";
        }
        else if (cid == 37) {
            skillBroadcast = 0f;
            skillHitStart = 0.5f;

            skillNameDeclaimed = "sing";
            skillNameHit = "attack1";
        }
        else {
            skillBroadcast = 0f;
            skillHitStart = 1f;

            skillNameDeclaimed = "attack";
            skillNameHit = "attack";
        }
    }
    #endregion

    #region 技能施放相关

    /*
	 *  函数功能：技能施放处理
	 */
    public void action(float elapsed) {
        if (Debug.isDebugBuild && disableSkillForDebug) {
            return;
        }
        if (isVirtual) {
            return;
        }
        if (disableSkill) {
            if (castingState == CHARACTER_SUB_STATE_NULL || castingState == CHARACTER_SUB_STATE_WAIT_CAST) {
                return;
            }
        }
        switch (castingState) {
            case CHARACTER_SUB_STATE_NULL:
                {
                    // An ultimate skips the cooldown. If the character has no ultimate, the unit
                    // backs off in WAIT_CAST.
                    if (mustKill) {
                        triggeredActiveSkill = character.getNextMustKillSkill();
                        if (triggeredActiveSkill != null) {
                            characterView.ShowLabel(KCharacterView.HitLabelType.MustSkillName, triggeredActiveSkill.Name, false);
                        }
                        characterView.playMustSkillSound(characterView.audio);
                        skillDuration = 0f;
                        skillHitDuration = 0f;
                        if (triggeredActiveSkill != null) {
                            if (KConfig.useRealSkillData) {
                                skillBroadcast = triggeredActiveSkill.singTime;
                                skillHitStart = triggeredActiveSkill.releaseTime;
                                skillNameDeclaimed = "sing" + triggeredActiveSkill.singAnimation.ToString();
                                skillNameHit = "attack" + triggeredActiveSkill.attackAnimation.ToString();
                            } else {
                                configKCharacterController(character.id);
                            }
                            castingState = CHARACTER_SUB_PREPARE_SKILL;
                            StartWeaponTrail();
                        }
                        else {
                            castingState = CHARACTER_SUB_STATE_WAIT_CAST;
                        }
                    }
                    else if (isFirstSkill) {
                        // The first cast waits atkBegin plus attackDelay seconds after
                        // lastAttackTime.
                        if (elapsed - lastAttackTime >= character.atkBegin + attackDelay && character.canSelfAction()) {
                            attackDelay = 0f;
                            isFirstSkill = false;
                            triggeredActiveSkill = character.GetNextActiveSkill();
                            if (triggeredActiveSkill != null) {
                                if (KConfig.useRealSkillData) {
                                    skillBroadcast = triggeredActiveSkill.singTime;
                                    skillHitStart = triggeredActiveSkill.releaseTime;
                                    skillNameDeclaimed = "sing" + triggeredActiveSkill.singAnimation.ToString();
                                    skillNameHit = "attack" + triggeredActiveSkill.attackAnimation.ToString();
                                } else {
                                    configKCharacterController(character.id);
                                }
                                castingState = CHARACTER_SUB_PREPARE_SKILL;
                                StartWeaponTrail();
                            }
                            else {
                                castingState = CHARACTER_SUB_STATE_WAIT_CAST;
                            }
                        }
                    }
                    else if (elapsed - lastAttackTime >= character.Att_Speed.Total() / 100 + attackDelay && character.canSelfAction()) {
                        attackDelay = 0f;
                        triggeredActiveSkill = character.GetNextActiveSkill();
                        if (triggeredActiveSkill != null) {
                            if (KConfig.useRealSkillData) {
                                skillBroadcast = triggeredActiveSkill.singTime;
                                skillHitStart = triggeredActiveSkill.releaseTime;
                                skillNameDeclaimed = "sing" + triggeredActiveSkill.singAnimation.ToString();
                                skillNameHit = "attack" + triggeredActiveSkill.attackAnimation.ToString();
                            } else {
                                configKCharacterController(character.id);
                            }
                            castingState = CHARACTER_SUB_PREPARE_SKILL;
                            StartWeaponTrail();
                        }
                        else {
                            castingState = CHARACTER_SUB_STATE_WAIT_CAST;
                        }
                    }
                    break;
                }
            case CHARACTER_SUB_PREPARE_SKILL:
                {
                    // An ultimate stops the current animation, stamps skillStartAt and goes
                    // straight to SING, skipping MOVE. A normal cast goes through MOVE. Both
                    // rotate only when the first effect targets opponents.
                    if (mustKill) {
                        isCasting = true;
                        isSkillAnimating = true;
                        PrepareMissile(triggeredActiveSkill);
                        // PrepareMissile leaves targetCells null when nothing can be hit, and the
                        // cast then backs off instead of playing.
                        if (targetCells != null) {
                            WriteSkillLog(battleController.battleLog, Time.realtimeSinceStartup, character.id, triggeredActiveSkill.id, targetCells[0],
                                      character.GetLockedTarget(), 0, mustKill);
                            int[] targetXY = KFormation.PosIndexToRowCol(targetCells[0]);
                            if (targetXY != null && triggeredActiveSkill.effects[0].opponentTarget) {
                                characterView.rotateToTarget(this, targetXY);
                            }
                            base.animation.Stop();
                            skillStartAt = Time.realtimeSinceStartup;
                            castingState = CHARACTER_SUB_STATE_SING;
                        }
                        else {
                            castingState = CHARACTER_SUB_STATE_WAIT_CAST;
                        }
                    }
                    else {
                        PrepareMissile(triggeredActiveSkill);
                        if (targetCells != null) {
                            WriteSkillLog(battleController.battleLog, Time.realtimeSinceStartup, character.id, triggeredActiveSkill.id, targetCells[0],
                                      character.GetLockedTarget(), 0, mustKill);
                            isCasting = true;
                            isSkillAnimating = true;
                            int[] targetXY = KFormation.PosIndexToRowCol(targetCells[0]);
                            if (targetXY != null && triggeredActiveSkill.effects[0].opponentTarget) {
                                characterView.rotateToTarget(this, targetXY);
                            }
                            castingState = CHARACTER_SUB_STATE_MOVE;
                        }
                        else {
                            castingState = CHARACTER_SUB_STATE_WAIT_CAST;
                        }
                    }
                    break;
                }
            // Lasts one frame. It starts the sing clip, or idle when there is no sing time.
            case CHARACTER_SUB_STATE_MOVE:
                {
                    isMoveToPosition = false;
                    if (skillBroadcast != 0f) {
                        characterView.playSkillAnimation(skillNameDeclaimed);
                    }
                    else {
                        characterView.idle();
                    }
                    castingState = CHARACTER_SUB_STATE_SING;
                    break;
                }
            case CHARACTER_SUB_STATE_SING:
                {
                    // For an ultimate the clip is posed by hand: state.time is set to scaled real
                    // time, so the pose follows gameSpeed. Example: gameSpeed 2 after 0.5 s real
                    // gives 1 s into the clip, enough to end a 1 s sing. Without the clip the same
                    // timing still runs.
                    if (mustKill) {
                        float timeElapsed = (Time.realtimeSinceStartup - skillStartAt) * battleController.gameSpeed;
                        AnimationState state = base.animation[skillNameDeclaimed];
                        if (state != null) {
                            state.enabled = true;
                            state.weight = 1f;
                            state.time = timeElapsed;
                            if (timeElapsed >= skillBroadcast) {
                                skillStartAt = Time.realtimeSinceStartup;
                                GameObject castEffect = characterView.initSkillObject(triggeredActiveSkill.releaseEffectId, 0, mustKill);
                                characterView.playSound(characterView.characterAudio, triggeredActiveSkill.releaseSkillId, KSoundType.release);
                                if (castEffect == null) {
                                    // An empty object stands in when initSkillObject returns none,
                                    // so the placement code below has something to move.
                                    castEffect = new GameObject();
                                }
                                // Effect point 0 leaves the effect where initSkillObject put it.
                                // Otherwise it is parented to the "ePoint" transform of that
                                // number so it follows the model, or set above the unit's position
                                // when that point is missing.
                                if (triggeredActiveSkill.releaseEffectPoint != 0) {
                                    string ePointName = "ePoint" + triggeredActiveSkill.releaseEffectPoint.ToString();
                                    if (characterView.ePointObjects.ContainsKey(ePointName)) {
                                        castEffect.transform.position = characterView.ePointObjects[ePointName].position;
                                        castEffect.transform.rotation = characterView.ePointObjects[ePointName].rotation;
                                        castEffect.transform.parent = characterView.ePointObjects[ePointName];
                                    }
                                    else {
                                        castEffect.transform.position = new Vector3(base.transform.position.x, base.transform.position.y + distanceBetweenCharacterModelAndGround, base.transform.position.z);
                                    }
                                }
                                castingState = CHARACTER_SUB_STATE_HIT;
                                base.animation.Stop();
                                isMissileLaunched = false;
                            }
                        }
                        else if (timeElapsed >= skillBroadcast) {
                            skillStartAt = Time.realtimeSinceStartup;
                            GameObject castEffect = characterView.initSkillObject(triggeredActiveSkill.releaseEffectId, 0, mustKill);
                            characterView.playSound(characterView.characterAudio, triggeredActiveSkill.releaseSkillId, KSoundType.release);
                            if (castEffect == null) {
                                castEffect = new GameObject();
                            }
                            if (triggeredActiveSkill.releaseEffectPoint != 0) {
                                string ePointName = "ePoint" + triggeredActiveSkill.releaseEffectPoint.ToString();
                                if (characterView.ePointObjects.ContainsKey(ePointName)) {
                                    castEffect.transform.position = characterView.ePointObjects[ePointName].position;
                                    castEffect.transform.rotation = characterView.ePointObjects[ePointName].rotation;
                                    castEffect.transform.parent = characterView.ePointObjects[ePointName];
                                }
                                else {
                                    castEffect.transform.position = new Vector3(base.transform.position.x, base.transform.position.y + distanceBetweenCharacterModelAndGround, base.transform.position.z);
                                }
                            }
                            base.animation.Stop();
                            castingState = CHARACTER_SUB_STATE_HIT;
                            isMissileLaunched = false;
                        }
                    }
                    else {
                        // A normal sing sums frame time. When done it plays the hit clip, spawns
                        // the release effect and resets the timer for the next cast.
                        skillDuration += Time.deltaTime;
                        if (skillDuration >= skillBroadcast) {
                            characterView.playSkillAnimation(skillNameHit);
                            GameObject castEffect = characterView.initSkillObject(triggeredActiveSkill.releaseEffectId, 0, mustKill);
                            characterView.playSound(characterView.characterAudio, triggeredActiveSkill.releaseSkillId, KSoundType.release);
                            if (castEffect == null) {
                                castEffect = new GameObject();
                            }
                            if (triggeredActiveSkill.releaseEffectPoint != 0) {
                                string ePointName = "ePoint" + triggeredActiveSkill.releaseEffectPoint.ToString();
                                if (characterView.ePointObjects.ContainsKey(ePointName)) {
                                    castEffect.transform.position = characterView.ePointObjects[ePointName].position;
                                    castEffect.transform.rotation = characterView.ePointObjects[ePointName].rotation;
                                    castEffect.transform.parent = characterView.ePointObjects[ePointName];
                                }
                                else {
                                    castEffect.transform.position = new Vector3(base.transform.position.x, base.transform.position.y + distanceBetweenCharacterModelAndGround, base.transform.position.z);
                                }
                            }
                            castingState = CHARACTER_SUB_STATE_HIT;
                            skillDuration = 0f;
                        }
                    }
                    break;
                }
            case CHARACTER_SUB_STATE_HIT:
                {
                    // An ultimate launches once after skillHitStart. Later frames wait until the
                    // clip has played its length and the screen is unfrozen, then restamp
                    // lastAttackTime and move to END.
                    if (mustKill) {
                        float timeElapsed = (Time.realtimeSinceStartup - skillStartAt) * battleController.gameSpeed;
                        AnimationState state = base.animation[skillNameHit];
                        if (state != null) {
                            state.enabled = true;
                            state.weight = 1f;
                            state.time = timeElapsed;
                            if (timeElapsed >= skillHitStart) {
                                if (isMissileLaunched == false) {
                                    launchSkill(triggeredActiveSkill);
                                    isMissileLaunched = true;
                                }
                                else if (state.time >= state.length && !battleController.isScreenFrozen) {
                                    castingState = CHARACTER_SUB_STATE_END;
                                    lastAttackTime = Time.time;
                                    base.animation.Stop();
                                }
                            }
                        }
                        else if (timeElapsed >= skillHitStart) {
                            if (isMissileLaunched == false) {
                                launchSkill(triggeredActiveSkill);
                                isMissileLaunched = true;
                            }
                            else if (!battleController.isScreenFrozen) {
                                castingState = CHARACTER_SUB_STATE_END;
                                lastAttackTime = Time.time;
                                base.animation.Stop();
                            }
                        }
                    }
                    else {
                        // lastAttackTime is stamped as the missiles are launched, so the next
                        // cooldown counts from launch time.
                        skillHitDuration += Time.deltaTime;
                        if (skillHitDuration >= skillHitStart) {
                            lastAttackTime = Time.time;
                            launchSkill(triggeredActiveSkill);
                            skillHitDuration = 0f;
                            castingState = CHARACTER_SUB_STATE_END;
                        }
                    }
                    break;
                }
            case CHARACTER_SUB_STATE_END:
                {
                    // Player units return to NULL as soon as isSkillEnd is set. Enemy units also
                    // wait for the hit clip to stop; until then the state stays END with
                    // isSkillEnd still true, so the check repeats each frame.
                    if (isSkillEnd) {
                        isCasting = false;
                        isPerformingMustKill = false;
                        mustKill = false;
                        if (side == 1 && !base.animation.IsPlaying(skillNameHit) || side == 0) {
                            isSkillAnimating = false;
                            castingState = CHARACTER_SUB_STATE_NULL;
                            isSkillEnd = false;
                        }
                    }
                    break;
                }
            case CHARACTER_SUB_STATE_WAIT_CAST:
                {
                    // Backs off for one attack-speed period before trying to pick a skill again.
                    waitTime += Time.deltaTime;
                    if (waitTime >= character.Att_Speed.Total() / 100) {
                        castingState = CHARACTER_SUB_STATE_NULL;
                        waitTime = 0f;
                    }
                    break;
                }
        }
    }

    /*
	 *  函数功能：按动画事件时间处理技能施放
	 */
    public void action2(float elapsed) {
        if (Debug.isDebugBuild && disableSkillForDebug) {
            return;
        }
        if (isVirtual) {
            return;
        }
        if (disableSkill) {
            if (castingState == CHARACTER_SUB_STATE_NULL || castingState == CHARACTER_SUB_STATE_WAIT_CAST) {
                return;
            }
        }
        switch (castingState) {
            case CHARACTER_SUB_STATE_NULL:
                {
                    if (mustKill) {
                        triggeredActiveSkill = character.getNextMustKillSkill();
                        if (triggeredActiveSkill != null) {
                            characterView.ShowLabel(KCharacterView.HitLabelType.MustSkillName, triggeredActiveSkill.Name, false);
                        }
                        characterView.playMustSkillSound(characterView.audio);
                        skillDuration = 0f;
                        skillHitDuration = 0f;
                        if (triggeredActiveSkill != null) {
                            if (KConfig.useRealSkillData) {
                                skillBroadcast = triggeredActiveSkill.singTime;
                                skillHitStart = triggeredActiveSkill.releaseTime;
                                skillNameDeclaimed = "sing" + triggeredActiveSkill.singAnimation.ToString();
                                skillNameHit = "attack" + triggeredActiveSkill.attackAnimation.ToString();
                            } else {
                                configKCharacterController(character.id);
                            }
                            castingState = CHARACTER_SUB_PREPARE_SKILL;
                            StartWeaponTrail();
                        }
                        else {
                            castingState = CHARACTER_SUB_STATE_WAIT_CAST;
                        }
                    }
                    else if (isFirstSkill) {
                        if (elapsed - lastAttackTime >= character.atkBegin + attackDelay && character.canSelfAction()) {
                            attackDelay = 0f;
                            isFirstSkill = false;
                            triggeredActiveSkill = character.GetNextActiveSkill();
                            if (triggeredActiveSkill != null) {
                                if (KConfig.useRealSkillData) {
                                    skillBroadcast = triggeredActiveSkill.animSingTime;
                                    skillHitStart = triggeredActiveSkill.releaseTime;
                                    skillNameDeclaimed = "sing" + triggeredActiveSkill.singAnimation.ToString();
                                    skillNameHit = "attack" + triggeredActiveSkill.attackAnimation.ToString();
                                    lastAttackTime = Time.time;
                                } else {
                                    configKCharacterController(character.id);
                                }
                                castingState = CHARACTER_SUB_PREPARE_SKILL;
                                StartWeaponTrail();
                            }
                            else {
                                castingState = CHARACTER_SUB_STATE_WAIT_CAST;
                            }
                        }
                    }
                    else if ((triggeredActiveSkill == null || elapsed - lastAttackTime >= triggeredActiveSkill.animTotalTime + 0.2f) && character.canSelfAction()) {
                        attackDelay = 0f;
                        triggeredActiveSkill = character.GetNextActiveSkill();
                        if (triggeredActiveSkill != null) {
                            if (KConfig.useRealSkillData) {
                                skillBroadcast = triggeredActiveSkill.animSingTime;
                                skillHitStart = triggeredActiveSkill.releaseTime;
                                skillNameDeclaimed = "sing" + triggeredActiveSkill.singAnimation.ToString();
                                skillNameHit = "attack" + triggeredActiveSkill.attackAnimation.ToString();
                                lastAttackTime = Time.time;
                            } else {
                                configKCharacterController(character.id);
                            }
                            castingState = CHARACTER_SUB_PREPARE_SKILL;
                            StartWeaponTrail();
                        }
                        else {
                            castingState = CHARACTER_SUB_STATE_WAIT_CAST;
                        }
                    }
                    break;
                }
            case CHARACTER_SUB_PREPARE_SKILL:
                {
                    if (mustKill) {
                        isCasting = true;
                        isSkillAnimating = true;
                        PrepareMissile(triggeredActiveSkill);
                        if (targetCells != null) {
                            WriteSkillLog(battleController.battleLog, Time.realtimeSinceStartup, character.id, triggeredActiveSkill.id, targetCells[0],
                                      character.GetLockedTarget(), 0, mustKill);
                            int[] targetXY = KFormation.PosIndexToRowCol(targetCells[0]);
                            if (targetXY != null && triggeredActiveSkill.effects[0].opponentTarget) {
                                characterView.rotateToTarget(this, targetXY);
                            }
                            base.animation.Stop();
                            skillStartAt = Time.realtimeSinceStartup;
                            castingState = CHARACTER_SUB_STATE_SING;
                        }
                        else {
                            castingState = CHARACTER_SUB_STATE_WAIT_CAST;
                        }
                    }
                    else {
                        PrepareMissile(triggeredActiveSkill);
                        if (targetCells != null) {
                            WriteSkillLog(battleController.battleLog, Time.realtimeSinceStartup, character.id, triggeredActiveSkill.id, targetCells[0],
                                      character.GetLockedTarget(), 0, mustKill);
                            isCasting = true;
                            isSkillAnimating = true;
                            int[] targetXY = KFormation.PosIndexToRowCol(targetCells[0]);
                            if (targetXY != null && triggeredActiveSkill.effects[0].opponentTarget) {
                                characterView.rotateToTarget(this, targetXY);
                            }
                            castingState = CHARACTER_SUB_STATE_MOVE;
                        }
                        else {
                            castingState = CHARACTER_SUB_STATE_WAIT_CAST;
                        }
                    }
                    break;
                }
            case CHARACTER_SUB_STATE_MOVE:
                {
                    isMoveToPosition = false;
                    if (skillBroadcast != 0f) {
                        characterView.playSkillAnimation(skillNameDeclaimed);
                    }
                    else {
                        characterView.idle();
                    }
                    castingState = CHARACTER_SUB_STATE_SING;
                    break;
                }
            case CHARACTER_SUB_STATE_SING:
                {
                    if (mustKill) {
                        float timeElapsed = (Time.realtimeSinceStartup - skillStartAt) * battleController.gameSpeed;
                        AnimationState state = base.animation[skillNameDeclaimed];
                        if (state != null) {
                            state.enabled = true;
                            state.weight = 1f;
                            state.time = timeElapsed;
                            if (timeElapsed >= skillBroadcast) {
                                skillStartAt = Time.realtimeSinceStartup;
                                GameObject castEffect = characterView.initSkillObject(triggeredActiveSkill.releaseEffectId, 0, mustKill);
                                characterView.playSound(characterView.characterAudio, triggeredActiveSkill.releaseSkillId, KSoundType.release);
                                if (castEffect == null) {
                                    castEffect = new GameObject();
                                }
                                if (triggeredActiveSkill.releaseEffectPoint != 0) {
                                    string ePointName = "ePoint" + triggeredActiveSkill.releaseEffectPoint.ToString();
                                    if (characterView.ePointObjects.ContainsKey(ePointName)) {
                                        castEffect.transform.position = characterView.ePointObjects[ePointName].position;
                                        castEffect.transform.rotation = characterView.ePointObjects[ePointName].rotation;
                                        castEffect.transform.parent = characterView.ePointObjects[ePointName];
                                    }
                                    else {
                                        castEffect.transform.position = new Vector3(base.transform.position.x, base.transform.position.y + distanceBetweenCharacterModelAndGround, base.transform.position.z);
                                    }
                                }
                                castingState = CHARACTER_SUB_STATE_HIT;
                                base.animation.Stop();
                                isMissileLaunched = false;
                            }
                        }
                        else if (timeElapsed >= skillBroadcast) {
                            skillStartAt = Time.realtimeSinceStartup;
                            GameObject castEffect = characterView.initSkillObject(triggeredActiveSkill.releaseEffectId, 0, mustKill);
                            characterView.playSound(characterView.characterAudio, triggeredActiveSkill.releaseSkillId, KSoundType.release);
                            if (castEffect == null) {
                                castEffect = new GameObject();
                            }
                            if (triggeredActiveSkill.releaseEffectPoint != 0) {
                                string ePointName = "ePoint" + triggeredActiveSkill.releaseEffectPoint.ToString();
                                if (characterView.ePointObjects.ContainsKey(ePointName)) {
                                    castEffect.transform.position = characterView.ePointObjects[ePointName].position;
                                    castEffect.transform.rotation = characterView.ePointObjects[ePointName].rotation;
                                    castEffect.transform.parent = characterView.ePointObjects[ePointName];
                                }
                                else {
                                    castEffect.transform.position = new Vector3(base.transform.position.x, base.transform.position.y + distanceBetweenCharacterModelAndGround, base.transform.position.z);
                                }
                            }
                            base.animation.Stop();
                            castingState = CHARACTER_SUB_STATE_HIT;
                            isMissileLaunched = false;
                        }
                    }
                    else {
                        skillDuration += Time.deltaTime;
                        if (skillDuration >= skillBroadcast) {
                            characterView.playSkillAnimation(skillNameHit);
                            GameObject castEffect = characterView.initSkillObject(triggeredActiveSkill.releaseEffectId, 0, mustKill);
                            characterView.playSound(characterView.characterAudio, triggeredActiveSkill.releaseSkillId, KSoundType.release);
                            if (castEffect == null) {
                                castEffect = new GameObject();
                            }
                            if (triggeredActiveSkill.releaseEffectPoint != 0) {
                                string ePointName = "ePoint" + triggeredActiveSkill.releaseEffectPoint.ToString();
                                if (characterView.ePointObjects.ContainsKey(ePointName)) {
                                    castEffect.transform.position = characterView.ePointObjects[ePointName].position;
                                    castEffect.transform.rotation = characterView.ePointObjects[ePointName].rotation;
                                    castEffect.transform.parent = characterView.ePointObjects[ePointName];
                                }
                                else {
                                    castEffect.transform.position = new Vector3(base.transform.position.x, base.transform.position.y + distanceBetweenCharacterModelAndGround, base.transform.position.z);
                                }
                            }
                            castingState = CHARACTER_SUB_STATE_HIT;
                            skillDuration = 0f;
                        }
                    }
                    break;
                }
            case CHARACTER_SUB_STATE_HIT:
                {
                    if (mustKill) {
                        float timeElapsed = (Time.realtimeSinceStartup - skillStartAt) * battleController.gameSpeed;
                        AnimationState state = base.animation[skillNameHit];
                        if (state != null) {
                            state.enabled = true;
                            state.weight = 1f;
                            state.time = timeElapsed;
                            if (timeElapsed >= skillHitStart) {
                                if (isMissileLaunched == false) {
                                    launchSkill(triggeredActiveSkill);
                                    isMissileLaunched = true;
                                }
                                else if (state.time >= state.length && !battleController.isScreenFrozen) {
                                    castingState = CHARACTER_SUB_STATE_END;
                                    lastAttackTime = Time.time;
                                    base.animation.Stop();
                                }
                            }
                        }
                        else if (timeElapsed >= skillHitStart) {
                            if (isMissileLaunched == false) {
                                launchSkill(triggeredActiveSkill);
                                isMissileLaunched = true;
                            }
                            else if (!battleController.isScreenFrozen) {
                                castingState = CHARACTER_SUB_STATE_END;
                                lastAttackTime = Time.time;
                                base.animation.Stop();
                            }
                        }
                    }
                    else {
                        skillHitDuration += Time.deltaTime;
                        if (skillHitDuration >= skillHitStart) {
                            launchSkill(triggeredActiveSkill);
                            skillHitDuration = 0f;
                            castingState = CHARACTER_SUB_STATE_END;
                        }
                    }
                    break;
                }
            case CHARACTER_SUB_STATE_END:
                {
                    if (isSkillEnd) {
                        isCasting = false;
                        isPerformingMustKill = false;
                        mustKill = false;
                        if (side == 1 && !base.animation.IsPlaying(skillNameHit) || side == 0) {
                            isSkillAnimating = false;
                            castingState = CHARACTER_SUB_STATE_NULL;
                            isSkillEnd = false;
                        }
                    }
                    break;
                }
            case CHARACTER_SUB_STATE_WAIT_CAST:
                {
                    waitTime += Time.deltaTime;
                    // Fixed 0.2 s back-off, independent of attack speed.
                    if (waitTime >= 0.2f) {
                        castingState = CHARACTER_SUB_STATE_NULL;
                        waitTime = 0f;
                    }
                    break;
                }
        }
    }

    /// <summary>
    /// Makes the next cast wait atkBegin again instead of the usual cooldown.
    /// </summary>
    public void activeFirstSkill() {
        isFirstSkill = true;
    }
    #endregion

    #region 投射技能处理部分

    /*
	 *  函数功能：准备技能导弹，查找攻击目标
	 */
    public void PrepareMissile(KActiveSkill skill) {
        // A skill with no effects clears targetCells, which sends the cast to WAIT_CAST.
        if (skill == null || skill.effects == null || skill.effects.Length == 0) {
            targetCells = null;
            return;
        }
        mainTargetCharacter = null;
        skillLaunch = new KSkillLaunch(this, skill, GetOwnFormation(), getOpponentFormation());
        // Only the first effect's cells aim the cast. Virtual units also resolve every effect,
        // including the first again, so their results are filled too.
        targetCells = skillLaunch.FindTargetCells(0);
        if (isVirtual) {
            for (int i = 0; i < skillLaunch.skill.effects.Length; i++) {
                skillLaunch.FindTargetCells(i);
            }
        }
        if (targetCells == null) {
            return;
        }
        // The main missile target is the character on the first result's first cell within the
        // formation the missile aims at. It may be null when no one stands there.
        mainTargetCharacter = skillLaunch.MissileTargetFormation().GetCharacterWithPosIndex(skillLaunch.results[0].targetCells[0]);
        characterView.prepareMissilePrefab(skill, mustKill);
    }

    // 重置技能相关的标记和控制
    public void resetSkill() {
        castingState = CHARACTER_SUB_STATE_NULL;
        skillDuration = 0f;
        skillHitDuration = 0f;
        isCasting = false;
        isSkillAnimating = false;
        lastAttackTime = Time.time;
    }

    #region 发射技能导弹
    /*
	 *  函数功能：按技能的导弹数量依次发射技能导弹
	 */
    public void launchSkill(KActiveSkill skill) {
        float timeInDelay = 0;
        triggeredActiveSkill = skill;
        for (int j = 0; j < triggeredActiveSkill.attackCount; j++) {
            Invoke("LaunchAMissile", timeInDelay);
            timeInDelay += triggeredActiveSkill.attackInterval;
        }
    }
    #endregion

    #region 发射一个技能导弹
    /*
	 *  函数功能：发射技能导弹对象;
	 *            initSkillObject包含了创建技能预制件；
	 */
    public void LaunchAMissile() {
        GameObject skillObject;
		Vector3 originSkillPos = Vector3.zero;

		Vector3 targetInDefaultDirection = Vector3.zero;
		Vector3 targetInReverseDirection = Vector3.zero;

        // Each mode produces the cell's grid point and its mirror across the board. Which one is
        // used depends on the missile curve and on which side is aiming at which.
        if (skillReleaseMode == 0) {
            targetInDefaultDirection = calcSkillTargetCell(battleController.stage.grids, targetCells[0], 0);
            targetInReverseDirection = calcSkillTargetCell(battleController.stage.grids, targetCells[0], 1);
        }
        else if (skillReleaseMode == 1) {
            targetInDefaultDirection = calcSkillTargetCell(battleController.stage.gridsCopy, skillTargetCell, 0);
            targetInReverseDirection = calcSkillTargetCell(battleController.stage.gridsCopy, skillTargetCell, 1);
            // In mode 1 only virtual units have their launch results moved to skillTargetCell.
            if (isVirtual && skillLaunch != null && skillLaunch.results != null) {
                foreach (KSkillEffectResult result in skillLaunch.results) {
                    if (result != null) {
                        result.SetGridCells(KFormation.PosIndexToRowCol(skillTargetCell)[0], KFormation.PosIndexToRowCol(skillTargetCell)[1]);
                    }
                }
            }
        }
        else if (skillReleaseMode == 2) {
            targetInDefaultDirection = calcSkillTargetCell(battleController.stage.grids, skillTargetCell, 0);
            targetInReverseDirection = calcSkillTargetCell(battleController.stage.grids, skillTargetCell, 1);
            if (skillLaunch != null && skillLaunch.results != null) {
                foreach (KSkillEffectResult result in skillLaunch.results) {
                    if (result != null) {
                        result.SetGridCells(skillTargetRow, skillTargetColumn);
                    }
                }
            }
        }

        // Curve 0 starts at the named effect point, at the height-adjusted position when that
        // point is missing, or at the unit's own position when no point is set.
        if (triggeredActiveSkill.missileCurve == 0) {
            if (triggeredActiveSkill.missileEffectPoint != 0) {
                string ePointName = "ePoint" + triggeredActiveSkill.missileEffectPoint.ToString();
                if (characterView.ePointObjects.ContainsKey(ePointName)) {
                    originSkillPos = characterView.ePointObjects[ePointName].position;
                }
                else {
					originSkillPos = new Vector3(base.transform.position.x, base.transform.position.y + distanceBetweenCharacterModelAndGround, base.transform.position.z);
                }
            }
            else {
                originSkillPos = new Vector3(base.transform.position.x, base.transform.position.y, base.transform.position.z);
            }
        }
        else if (triggeredActiveSkill.missileCurve == 1) {
            // Curve 1 starts on the ground at x = levelWidthX / 2 × currentWaveIndex, so width 20
            // on wave 2 gives x = 20.
            originSkillPos = new Vector3(battleController.stage.levelWidthX / 2f * battleController.stage.currentWaveIndex, 0f, 0f);
        }
        else if (triggeredActiveSkill.missileCurve == 2) {
            // Curve 2 starts on the target's side. Target types 3 and 4 use
            // calcFullRowTargetPosition. Others use the mirrored cell when a player hits enemies
            // or an enemy hits allies, since the target then sits on the other half of the grid.
            if (triggeredActiveSkill.effects[0].targetType == 3 ||
                triggeredActiveSkill.effects[0].targetType == 4) // 整排的技能
				{
				if (triggeredActiveSkill.effects[0].opponentTarget && side == 0 ||
				                    !triggeredActiveSkill.effects[0].opponentTarget && side == 1) {
					originSkillPos = calcFullRowTargetPosition(battleController.stage.grids, targetCells[0], 1);
				}
				else {
					originSkillPos = calcFullRowTargetPosition(battleController.stage.grids, targetCells[0], 0);
				}
			}
			else if (triggeredActiveSkill.effects[0].opponentTarget && side == 0 ||
                    !triggeredActiveSkill.effects[0].opponentTarget && side == 1) {
                originSkillPos = targetInReverseDirection;
            }
            else {
                originSkillPos = targetInDefaultDirection;
            }
        }

        skillObject = characterView.initSkillObject(triggeredActiveSkill.missileEffectId, 1, mustKill);

        if (skillObject == null) {
            skillObject = new GameObject();
        }
        skillObject.transform.position = originSkillPos;	//设置技能出生地

        KMissile missileView = skillObject.AddComponent<KMissile>();
        missileView.missileType = triggeredActiveSkill.missileCurve;
        missileView.maxHitCount = triggeredActiveSkill.attackCount;
        missileView.skillLaunch = this.skillLaunch;
        missileView.endOffset = new Vector3(triggeredActiveSkill.hitOffset, 0f, 0f);
        // Curve 0 aims at the main target's collider centre, or 1 unit above its pivot when it has
        // no collider. With no main target it aims 0.6 above the cell point, and the missile is
        // turned to face the aim point.
        if (triggeredActiveSkill.missileCurve == 0) {
            if (mainTargetCharacter != null) {
                if (mainTargetCharacter.gameObject.collider) {
                    missileView.targetPosition = mainTargetCharacter.gameObject.collider.bounds.center;
                }
                else {
                    missileView.targetPosition = mainTargetCharacter.transform.position + new Vector3(0f, 1f, 0f);
                }
            }
            else if (!triggeredActiveSkill.effects[0].opponentTarget && side == 0 || triggeredActiveSkill.effects[0].opponentTarget && side == 1) {
                missileView.targetPosition = targetInReverseDirection + new Vector3(0f, 0.6f, 0f);
            }
            else {
                missileView.targetPosition = targetInDefaultDirection + new Vector3(0f, 0.6f, 0f);
            }

            missileView.transform.LookAt(missileView.targetPosition);
        }
        else if (triggeredActiveSkill.missileCurve == 2 && side == 1) {
            // Enemy curve-2 missiles are turned 180 degrees about y so they travel toward the
            // player side.
            missileView.transform.eulerAngles = new Vector3(0, 180, 0);
        }

        missileView.explodeDelay = triggeredActiveSkill.attackInterval;
        missileView.maxHitCount = triggeredActiveSkill.attackCount;
        missileView.lifeTimeToEnd = triggeredActiveSkill.missileTime;
        missileView.targetPosition = missileView.targetPosition;
        missileView.hitIndex = 0;

        if (mustKill) {
            missileView.isUltimate = true;
        }
    }
    #endregion

    #region 计算技能影响的列范围
    /// <summary>
    /// Flag 0 returns the grid point at the cell's row and column. Flag 1 mirrors the column across
    /// the six columns, 6 - c - 1, so column 1 maps to 4. Any other flag returns Vector3.zero.
    /// </summary>
    public Vector3 calcSkillTargetCell(Vector3[,] grids, int targetCell, int enemyFlag) {
        int[] pos = KFormation.PosIndexToRowCol(targetCell);
        Vector3 targetinfo = Vector3.zero;
        if (enemyFlag == 0) {
            targetinfo = new Vector3(grids[pos[0], pos[1]].x, grids[pos[0], pos[1]].y, grids[pos[0], pos[1]].z);
        }
        else if (enemyFlag == 1) {
            targetinfo = new Vector3(grids[pos[0], 6 - pos[1] - 1].x, grids[pos[0], 6 - pos[1] - 1].y, grids[pos[0], 6 - pos[1] - 1].z);
        }
        return targetinfo;
    }
    #endregion

    #region 计算打到整排目标时候的起始位置
    // enemyOrNot:0代表我方，1代表敌方
    public Vector3 calcFullRowTargetPosition(Vector3[,] grids, int targetCell, int enemyOrNot) {
        int[] pos = KFormation.PosIndexToRowCol(targetCell);
        Vector3 targetinfo = Vector3.zero;
        if (enemyOrNot == 0) {
            int[] frontColumn = battleController.playerFormation.frontEmptyColCount();
            if (frontColumn[0] >= 0 && frontColumn[0] <= 2) {
                targetinfo = grids[pos[0], 0] + grids[pos[0], 2 - frontColumn[0]];
            }
            else {
                targetinfo = grids[pos[0], 0] + grids[pos[0], 0];
            }
            targetinfo /= 2f;
        }
        else if (enemyOrNot == 1) {
            int[] frontColumn = battleController.stage.EnemyFormation().frontEmptyColCount();
            if (frontColumn[0] >= 0 && frontColumn[0] <= 2) {
                targetinfo = grids[pos[0], 5] + grids[pos[0], 3 + frontColumn[0]];
            }
            else {
                targetinfo = grids[pos[0], 5] + grids[pos[0], 5];
            }
            targetinfo /= 2f;
        }
        return targetinfo;
    }
    #endregion

    #region 计算靠近目标时的位置
    /// <summary>
    /// A melee attacker facing across the front lines gets its cell point shifted 0.6 in x toward
    /// the enemy, or 1.2 when the target is not melee. z is shifted by -1 when the target is one
    /// row higher and +1 when it is one row lower. Every other case keeps the attacker's cell
    /// point.
    /// </summary>
    public Vector3 calcClosePosition(KCharacterController attacker, KCharacterController target) {
        int direction = 0;
        Vector3 position = battleController.stage.grids[attacker.gridRow, attacker.gridColumn];
        if (side == 0 && target.character.formationColumn == battleController.enemyFrontLine && character.formationColumn == battleController.playerFrontLine) {
            direction = 1;
        }
        else if (side == 1 && target.character.formationColumn == battleController.playerFrontLine && character.formationColumn == battleController.enemyFrontLine) {
            direction = -1;
        }
        else {
            direction = 0;
        }
        if (direction != 0 && attacker.character.isAttackType()) {
            if (target.character.isAttackType()) {
                if (target.gridRow - attacker.gridRow == 0) {
                    position = battleController.stage.grids[attacker.gridRow, attacker.gridColumn] + new Vector3(0.6f * direction, 0f, 0f);
                }
                else if (target.gridRow - attacker.gridRow == 1) {
                    position = battleController.stage.grids[attacker.gridRow, attacker.gridColumn] + new Vector3(0.6f * direction, 0f, -1f);
                }
                else if (target.gridRow - attacker.gridRow == -1) {
                    position = battleController.stage.grids[attacker.gridRow, attacker.gridColumn] + new Vector3(0.6f * direction, 0f, 1f);
                }
            }
            else if (target.gridRow - attacker.gridRow == 0) {
                position = battleController.stage.grids[attacker.gridRow, attacker.gridColumn] + new Vector3(0.6f * direction * 2f, 0f, 0f);
            }
            else if (target.gridRow - attacker.gridRow == 1) {
                position = battleController.stage.grids[attacker.gridRow, attacker.gridColumn] + new Vector3(0.6f * direction * 2f, 0f, -1f);
            }
            else if (target.gridRow - attacker.gridRow == -1) {
                position = battleController.stage.grids[attacker.gridRow, attacker.gridColumn] + new Vector3(0.6f * direction * 2f, 0f, 1f);
            }
        }
        return position;
    }
    #endregion

    #region 必杀技
    // 开始释放必杀技
    public void LaunchMustKill() {
        if (character.hp.Value <= 0) {
            return;
        }
        mustKill = true;
        skillStartAt = Time.realtimeSinceStartup;
        isPerformingMustKill = true;
        resetSkill();
    }
    #endregion

    /// <summary>
    /// Writes only when KConfig.useWriteLog is on. Every call in this class passes 0 for
    /// attackType.
    /// </summary>
    public void WriteSkillLog(KBattleLog battleLog, float time, int characterId, int skillId, int targetCell, int lockedTargetId, int attackType, bool isMustKill) {
        if (KConfig.useWriteLog) {
            KLogSkillData logData = new KLogSkillData(time, characterId, skillId, targetCell, lockedTargetId, attackType, isMustKill);
            battleLog.WriteLog(logData);
        }
    }

    // 在目标格子上显示技能释放特效
    public void setQsReleaseEffect(KActiveSkill skill, int cell) {
        if (KBattleView.releaseEffect.ContainsKey(skill.releaseEffectId)) {
            int[] pos = KFormation.PosIndexToRowCol(cell);
            GameObject effect = Instantiate(KBattleView.releaseEffect[skill.releaseEffectId], KBattleController.getInstance().stage.gridsCopy[pos[0], pos[1]], Quaternion.identity) as GameObject;
            KBattleController.getInstance().releaseEffectObject = effect;
        }
    }
    #endregion

    #region 武器拖尾
    /// <summary>
    /// Looks up the trail in the children once and keeps it. Use follows the argument, and emission
    /// starts off until StartWeaponTrail.
    /// </summary>
    public void InitWeaponTrail(bool use = false) {
        if (meleeWeaponTrail == null) {
            meleeWeaponTrail = base.gameObject.GetComponentInChildren<MeleeWeaponTrail>();
        }
        if (meleeWeaponTrail) {
            meleeWeaponTrail.Use = use;
            meleeWeaponTrail.Emit = false;
        }
    }

    public void StartWeaponTrail() {
        // The trail only emits when skill effects are switched on in local config. EndWeaponTrail
        // stops it regardless of that setting.
        if (meleeWeaponTrail && KLocalConfig.Instance().skillEffectOn) {
            meleeWeaponTrail.Emit = true;
        }
    }

    public void EndWeaponTrail() {
        if (meleeWeaponTrail) {
            meleeWeaponTrail.Emit = false;
        }
    }
    #endregion

    #region 说话
    /// <summary>
    /// Home and hero talks need TALK_INTERVAL since the last one there. Example: a home talk at 10
    /// s blocks a tap at 11.5 s and allows one at 12.6 s. Battle talks always pass, with their time
    /// recorded. Battle bubbles use the battle view's UI camera; the rest use the main UI camera.
    /// </summary>
    public void Talk(TalkPlace place, GameObject parent, string text, Camera camera, bool isBattle, Vector2 offset, float duration = 2) {
        bool canTalk = true;
        switch (place) {
            case TalkPlace.Home:
                canTalk = lastHomeTalkTime == 0f || Time.time - lastHomeTalkTime >= TALK_INTERVAL;
                break;
            case TalkPlace.Hero:
                canTalk = lastHeroTalkTime == 0f || Time.time - lastHeroTalkTime >= TALK_INTERVAL;
                break;
            case TalkPlace.Battle:
                break;
        }
        if (canTalk) {
            switch (place) {
                case TalkPlace.Home:
                    lastHomeTalkTime = Time.time;
                    break;
                case TalkPlace.Hero:
                    lastHeroTalkTime = Time.time;
                    break;
                case TalkPlace.Battle:
                    lastBattleTalkTime = Time.time;
                    break;
            }
            KCharaTalk talk = NGUITools.AddChild(parent, KPrefabSet.Instance().pfPopTalk).GetComponent<KCharaTalk>();
            if (place == TalkPlace.Battle) {
                talk.Set(text, camera, battleController.battleView.uiCamera, isBattle, this, offset, duration);
            } else {
                talk.Set(text, camera, KMainUI.Instance().uiCamera, isBattle, this, offset, duration);
            }
        }
    }

    /// <summary>
    /// The bubble is parented to the object tagged "UIRoot" and offset 3.2 upward, with Camera.main
    /// as the world camera.
    /// </summary>
    public void characterTalkInBattle(int talkType) {
        Talk(TalkPlace.Battle, GameObject.FindWithTag("UIRoot"), KConfig.HeroSay(character.id, talkType), Camera.main, true, new Vector2(0f, 3.2f));
    }

    /// <summary>
    /// 角色说话的场景.
    /// </summary>
    public enum TalkPlace
    {
        /// <summary>
        /// Picks which last-talk time throttles a talk and which UI camera the bubble uses.
        /// </summary>
        Home,
        Hero,
        Battle
    }

    #endregion
}
