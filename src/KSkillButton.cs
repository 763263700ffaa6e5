/*
 * Drives a skill button's cooldown overlay and records the outcome of a skill effect. activeRunCd
 * starts a cooldown and lowers the MP slider, then Update drains the sprite's fill over SkillCd
 * seconds. KSkillEffectResult stores targets as formation position indices and converts them to
 * battle-grid cells for a given side through the battle controller.
 */
using UnityEngine;

public class KSkillButton : MonoBehaviour {
    public float SkillCd = 10f;
    public bool enableRunCd;
    public GameObject MPBar;
    private float timeCount;
    private float MpConsume = 10f;
    private float MpTotal = 100f;
    private UISprite cdCountSprite;

    // Use this for initialization
    void  Awake () {
        cdCountSprite = GetComponent<UISprite>();
    }

    void  Start () {
    
    }
	
    // Update is called once per frame
    void  Update ()
    {
        if (enableRunCd) {
            if (timeCount <= SkillCd) {
                timeCount += Time.deltaTime;
                cdCountSprite.fillAmount = 1 - timeCount / SkillCd;
            } else {
                enableRunCd = false;
                timeCount = 0;
            }
        }
    }

    public void activeRunCd()
    {
        // Ignored while a cooldown is running, so MP is taken once per cooldown; 10 / 100 removes
        // 0.1 from the slider value.
        if (!enableRunCd) {
            cdCountSprite.fillAmount = 1f;
            enableRunCd = true;
            timeCount = 0;
            MPBar.GetComponent<UISlider>().value -= MpConsume / MpTotal;
        }
    }
}


public class KSkillEffectResult
{
    public int[] targetCells = null;
    public KCell[] targetGridCells = null; // Grid Cells
    public bool hit = false;
    public bool critical = false;
    public bool kill = false;
    public bool parried = false;
    public bool dodged = false;
    public bool interrupt = false;

    public KSkillEffectResult()
    {
    }

    public void SetTargetSingle(KCharacterController target)
    {
        if (target != null) {
            targetCells = new int[] { KFormation.GridToPosIndex(target.character.formationRow, target.character.formationColumn) };
        } else {
            targetCells = null;
        }
    }

    public void SetGridTargetSingle(int side, int formRow, int formCol)
    {
        targetCells = new int[] { KFormation.GridToPosIndex(formRow, formCol) };
        UpdateGridCells(side);
    }

    public void UpdateGridCells(int targetSide)
    {
        // Null targetCells clears the grid cells. Otherwise each index is turned back into a row
        // and column before it is mapped to the target side's grid.
        if (targetCells == null) {
            targetGridCells = null;
            return;
        }
        
        targetGridCells = new KCell[targetCells.Length];
        for (int i = 0; i < targetCells.Length; i++) {
            int[] rc = KFormation.PosIndexToRowCol(targetCells[i]);
            targetGridCells[i] = KBattleController.instance.FormationToGrid(targetSide, rc[0], rc[1]);
        }
    }

    public void SetGridCells(int _row, int _col)
    {
        targetGridCells = new KCell[1];
        targetGridCells[0] = new KCell(_row, _col);
    }
}
