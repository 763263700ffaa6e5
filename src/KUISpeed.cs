/// <summary>
/// Speed button that is hidden in the battle tutorial. Each click asks the controller to change the
/// game speed and shows the new speed on the label as an integer, for example Speed X2.
/// uiSpeedEffect is shown only at speed 2.
/// </summary>
public class KUISpeed : UnityEngine.MonoBehaviour {
    public KBattleController battleController;
    public UILabel textLabel;
    public UnityEngine.GameObject uiSpeedEffect;

    void Start () {
        if (KBattleTutorial.isBattleTutorial || !enableButtonSpeed()) {
            gameObject.active = false;
        }
    }

    // Update is called once per frame
    void Update () {

    }

    private void OnClick () {
        battleController.changeGameSpeed();
        textLabel.text = "Speed\nX" + (int)battleController.gameSpeed;
        if (battleController.gameSpeed == 2) {
            uiSpeedEffect.active = true;
        } else {
            uiSpeedEffect.active = false;
        }
    }

    public bool enableButtonSpeed ()
    {
        bool result = false;
        if(!KBattleTutorial.isBattleTutorial)
        {
            result = true;
        }
        return result;
    }

    public void deactiveEffect() {
        uiSpeedEffect.active = false;
    }
}
