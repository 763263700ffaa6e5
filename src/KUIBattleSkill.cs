/// <summary>
/// Skill button for the player character whose id it holds. A press shorter than 0.4 s of real time
/// launches that character's next must-kill skill, and a longer hold shows the skill description
/// until release. OnPress records the press time and Update checks the hold each frame; presses are
/// ignored during a PvP replay.
/// </summary>
public class KUIBattleSkill : UnityEngine.MonoBehaviour {
    public int id;
    public bool isAutoBattle;
    public bool isActive;
    private KBattleController bc;
    private KCharacterController cc;
    private KActiveSkill skill;
    private UnityEngine.Transform skillDescription;

    public bool isPressed = false;
    private float _longClickDuration = 0.4f;
    private float _lastPress = -1.0f;

    void Start () {
        bc = KBattleController.getInstance();
        isActive = true;
    }

    void Update()
    {
        if (isPressed)
        {
            // While the button is held past the threshold, the description is enabled again every
            // frame; release hides it.
            if (UnityEngine.Time.realtimeSinceStartup - _lastPress > _longClickDuration)
                longPressEvent(true);
        }
    }

    private void OnPress(bool pressed)
    {
        if (!KBattleController.isPvpReplay())
        {
            if (pressed)
            {
                _lastPress = UnityEngine.Time.realtimeSinceStartup;
                isPressed = true;
            }
            else
            {
                // Timing uses realtimeSinceStartup, so a paused or faster game does not change
                // what counts as a click.
                if (UnityEngine.Time.realtimeSinceStartup - _lastPress < _longClickDuration)
                    clickEvent();
                longPressEvent(false);
                isPressed = false;
            }
        }
    }

    public void clickEvent()
    {
        if (isActive && !KBattleController.isPvpReplay()) {
            if (KBattleTutorial.isBattleTutorial) {
                if (KBattleTutorialController.getInstance().hasPauseSkill) {
                    return;
                }
            }
            // In the tutorial the skill may also fire while the battle is paused or finished, as
            // long as the first finger step is off.
            if ((!bc.isBattleFinished && !bc.isPaused) ||
                (KBattleTutorial.isBattleTutorial &&
                 !KBattleTutorialController.getInstance().enableMoveFinger1 &&
                 !KBattleTutorialController.getInstance().hasPauseSkill)) {
                cc = bc.playerFormation.IdCharacterDict[id];
                if (cc.character.canSelfAction()) {
                    skill = cc.character.getNextMustKillSkill();
                    // The skill fires only when fury equals its maximum exactly. The release time
                    // passed on is capped at 1, so 1.5 becomes 1 and 0.6 stays 0.6.
                    if (skill != null && cc.character.fury.IntValue == cc.character.Att_Max_Fury.Total()) {
                        if (skill.releaseTime < 1f) {
                            bc.UILaunchMustSkill(cc, skill.releaseTime);
                        } else {
                            bc.UILaunchMustSkill(cc, 1f);
                        }
                        if (KBattleTutorial.isBattleTutorial && !KBattleTutorialController.getInstance().passSkillTutorial) {
                            KBattleTutorialController.getInstance().finishMustskillTutorial();
                        }
                    }
                }
            }
        }
    }

    public void longPressEvent(bool open)
    {
        // The description transform is looked up once and cached; if the view has none, the lookup
        // repeats on the next call.
        if (skillDescription == null)
        {
            cc = bc.playerFormation.IdCharacterDict[id];
            if (cc.characterView.mksDescription != null) {
                skillDescription = cc.characterView.mksDescription;
            }
        }

        if (skillDescription != null)
        {
            skillDescription.gameObject.SetActive(open);
        }
    }

}
