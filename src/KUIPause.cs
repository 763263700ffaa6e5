/// <summary>
/// Outside the tutorial, a click freezes the battle screen and shows the pause page through the
/// shared KBattleController.
/// </summary>
public class KUIPause : UnityEngine.MonoBehaviour {
        private KBattleController bc;
    private bool isPause;
    public UIButton buttonContinue;
    public UIButton buttonQuit;

    void Start () {
        bc = KBattleController.getInstance();
    }

    void Update () {
    }

    private void OnClick(){
        if (!KBattleTutorial.isBattleTutorial){
            ChangePauseState();
        }
    }

    private void ChangePauseState (){
        bc.freezeScreen();
        bc.showPagePause();
    }
}
