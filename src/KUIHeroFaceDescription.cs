/*
 * Shows a floating text panel with a hero's name, class text and level while this widget is held.
 * The panel is removed on release, on a drag of more than 30 units on either axis, or when the
 * component is destroyed. NGUI's OnPress(true) builds the panel once per press and stores the
 * current touch. Update watches that touch's total drag and calls OnPress(false), which destroys
 * the panel and clears the stored touch.
 */
using UnityEngine;

public class KUIHeroFaceDescription : MonoBehaviour {
    public KCharacter showHero;
    public bool enableLongPress = true;

    private bool isPressing = false;
    private UIPanel longPressPanel = null;
    private UICamera.MouseOrTouch touch = null;

    void Update () 
	{
	    if (isPressing) {
		    // Cancels the long press once the held touch has moved more than 30 units horizontally
		    // or vertically since it began, so a drag removes the panel.
		    if (System.Math.Abs(touch.totalDelta.y)>30||System.Math.Abs(touch.totalDelta.x)>30) {
                OnPress(false);
            }
        }
	}

    void OnPress(bool state) {
        // With long press disabled nothing is tracked, so isPressing stays false and Update never
        // reads the touch.
        if (!enableLongPress) {
            return;
        }
        isPressing = state;
        if (state) 
        {
            touch = UICamera.currentTouch;
            // The panel is built only once; a repeated press while one already exists keeps the
            // existing panel.
            if (longPressPanel==null) 
            {
                string descriptionStr = System.String.Empty;
                Color rarityColor = Color.white;
                // With no hero assigned there is nothing to describe, so the press is dropped and
                // no panel is created.
                if (showHero!=null) {
                    descriptionStr = showHero.Name() + "\n\n";
                    // Types 1 to 4 each append their localized class text plus a space, and any
                    // other type appends nothing, so a level 12 hero of type 5 reads
                    // "Name\n\nLV.12".
                    if(showHero.type == 1)
                    {
                        descriptionStr = descriptionStr + KConfig.Txt("ui_hero_05");
                        descriptionStr = descriptionStr + " ";
                    }
                    else if(showHero.type == 2)
                    {
                        descriptionStr = descriptionStr + KConfig.Txt("ui_hero_06");
                        descriptionStr = descriptionStr + " ";
                    }
                    else if(showHero.type == 3)
                    {
                        descriptionStr = descriptionStr + KConfig.Txt("ui_hero_07");
                        descriptionStr = descriptionStr + " ";
                    }
                    else if(showHero.type == 4)
                    {
                        descriptionStr = descriptionStr + KConfig.Txt("ui_hero_08");
                        descriptionStr = descriptionStr + " ";
                    }
                    descriptionStr += "LV.";
                    descriptionStr += showHero._heroLvl.ToString();
                    rarityColor = KUtil.ColorForRarity(showHero.heroTemplate.rarity);
                }
                else 
                {
                    isPressing = false;
                    return;
                }

                longPressPanel = NGUITools.AddChild(gameObject, KPrefabSet.Instance().pfItemIconText).GetComponent<UIPanel>();
                UILabel lbDescription = longPressPanel.transform.GetChild(0).GetComponent<UILabel>();
                lbDescription.text = descriptionStr;
                lbDescription.color = rarityColor;
                // The panel is positioned while still a child of this object and then reparented.
                // Assigning transform.parent keeps the world position, so the panel stays 100
                // local units above this widget but now lives under the main UI's transform.
                longPressPanel.transform.localPosition = new Vector3(0, 100, 0);
                longPressPanel.transform.parent = KMainUI.Instance().transform;
                longPressPanel.transform.localScale = new Vector3(1,1,0);
            }
        } 
        else 
        {
            if (longPressPanel!=null) 
            {
                // Detached before Destroy because Destroy only takes effect at the end of the
                // frame; the stored touch is also released here.
                longPressPanel.transform.parent = null;
                Destroy(longPressPanel.gameObject);
                longPressPanel = null;
                touch = null;
            }
        }
    }

    void OnDestroy() {
        // Removes the panel if this widget is destroyed mid-press, because the panel is parented
        // under the main UI and would otherwise outlive it.
        if (longPressPanel != null)
        {
            longPressPanel.transform.parent = null;
            Destroy(longPressPanel.gameObject);
            longPressPanel = null;
        }
    }

}
