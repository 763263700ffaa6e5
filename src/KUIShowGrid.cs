/// <summary>
/// Button that toggles whether battle grids stay visible: it mirrors the state into
/// battleView.alwaysShowGrids, shows or hides the stage lattice, and swaps the button sprite
/// between Button_01 (on) and Button_02 (off). The initial state is read from alwaysShowGrids. In
/// the tutorial and PvP, Start skips setup and clicks are ignored, so the unset controller is not
/// used.
/// </summary>
public class KUIShowGrid : UnityEngine.MonoBehaviour {
    private bool showGrid;
    private KBattleController bc;
    private UnityEngine.GameObject buttonShowGrid;

    void Start () {
        if (!KBattleTutorial.isBattleTutorial && KPageFormation.battleType != KPageFormation.BattleType.pvp) {
            bc = KBattleController.getInstance();
            showGrid = bc.battleView.alwaysShowGrids;
            buttonShowGrid = gameObject;
        }
    }

    void Update () {
    }

    private void OnClick(){
        if (!KBattleTutorial.isBattleTutorial && KPageFormation.battleType != KPageFormation.BattleType.pvp) {
            if (!showGrid) {
                showGrid = true;
                bc.battleView.alwaysShowGrids = true;
                bc.stage.stageView.ShowLattice(bc.stage.gridsOriginInbattle, bc.stage.gridsOriginEnemyInBattle);
                buttonShowGrid.GetComponent<UISprite>().spriteName="Button_01";
                buttonShowGrid.GetComponent<UIButton>().normalSprite="Button_01";
            } else {
                showGrid = false;
                bc.battleView.alwaysShowGrids = false;
                bc.stage.stageView.HideLattice();
                buttonShowGrid.GetComponent<UISprite>().spriteName="Button_02";
                buttonShowGrid.GetComponent<UIButton>().normalSprite="Button_02";
            }
        }
    }
}
