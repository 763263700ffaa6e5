/// <summary>
/// Keeps a gold count and shows it in goldCountLabel, refreshing the label on start and on each
/// addGold call.
/// </summary>
public class KUIGold : UnityEngine.MonoBehaviour {
    public int goldCount;
    public UILabel goldCountLabel;

    void Start () {
        UpdateLabelGold(goldCount);
    }

    void Update () {
    }

    public void addGold(int _goldAdded) {
        goldCount += _goldAdded;
        UpdateLabelGold(goldCount);
    }

    private void UpdateLabelGold(int _goldCount) {
        goldCountLabel.text = _goldCount.ToString();
    }
}
