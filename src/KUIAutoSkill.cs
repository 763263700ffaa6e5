/// <summary>
/// Toggles an auto-skill flag and its effect object on click, outside the tutorial and PvP; other
/// code reads the flag through IsAutoSkill. In PvP the effect is shown at start when
/// KReplay.replayRound is 0 or less, while the flag stays false.
/// </summary>
public class KUIAutoSkill : UnityEngine.MonoBehaviour {
    private bool isAutoSkill;
    public UnityEngine.GameObject autoSkillEffect;

    void Start () {
        isAutoSkill = false;
        if (KPageFormation.battleType == KPageFormation.BattleType.pvp && KReplay.replayRound <= 0) {
            autoSkillEffect.active = true;
        }
    }

    void Update () {

    }

    private void OnClick () {
        if (!KBattleTutorial.isBattleTutorial && KPageFormation.battleType != KPageFormation.BattleType.pvp) {
            ChangeAutoSkillState();
        }
    }

    private void ChangeAutoSkillState () {
        if (isAutoSkill) {
            isAutoSkill = false;
            autoSkillEffect.active = false;
        } else {
            isAutoSkill = true;
            autoSkillEffect.active = true;
        }
    }

    public bool IsAutoSkill () {
        return isAutoSkill;
    }

    public void deactiveEffect() {
        autoSkillEffect.active = false;
    }
}
