/*
 * Sets a flag label's text, either directly or from the config text keys for the can-combine and
 * can-equip states.
 */
using UnityEngine;
public class KItemEquipFlag : MonoBehaviour
{
    public UILabel flagLabel;


    public KItemEquipFlag()
    {
    }


    public void UpdateFlagText(string fText)
    {
        flagLabel.text = fText;
    }

    public void SetTextForCanCombine()
    {
        UpdateFlagText(KConfig.Txt("ui_hero_22"));
    }

    public void SetTextForCanEquip()
    {
        UpdateFlagText(KConfig.Txt("ui_hero_34"));
    }
}
