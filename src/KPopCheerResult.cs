/// <summary>
/// Fills the cheer result text: a magic-type label (ui_raid_38 when magicType is 1) with "+val%"
/// only when val is nonzero, then the duration in whole minutes from data["time"] in seconds, plus
/// the gold.
/// </summary>
public class KPopCheerResult : KUIPopup {

    public UILabel resultLabel;
    public UILabel goldLabel;
    
    public void InitWithJson(LitJson.JsonData data, int gold){
        resultLabel.text = KConfig.Txt("ui_raid_49") + (KPersist.AsInt(data["val"]) == 0 ? string.Empty : ((KPersist.AsInt(data["magicType"]) == 1 ? KConfig.Txt("ui_raid_38") : KConfig.Txt("ui_raid_39")) + "+" + data["val"].ToString() + "%")) + " " + KConfig.Txt("ui_raid_41") + (KPersist.AsInt(data["time"]) / 60).ToString() + KConfig.Txt("ui_raid_44");
        goldLabel.text = gold.ToString();
    }
}
