/*
 * Shows several hero line-ups side by side, for three-team PvP or a guild battle, with their
 * summed power. InitAsPvp3 or InitAsGuildBattle must run before Open, since it fills formations
 * and battleType. Open builds one unit per formation, each with a 3×3 hero grid and a button that
 * passes the formation type and unit to KMainUI.OpenFormation. UpdateFormationUnit can be called
 * again with an edited formation to redraw that unit and swap the cached copy. Confirm closes and
 * then runs onConfirm if set.
 */
using System.Collections.Generic;
using UnityEngine;

public class KPopupMultiFormations : KUIPopup
{
    public UIGrid formsGrid;
    public GameObject formUnit;
    public EventDelegate onConfirm;
    public GameObject singleConfirm;
    public GameObject confirmCancel;
    public UILabel lbTitle;
    public UILabel lbConfirm;
    public UILabel lbTip;
    public UILabel lbPower;

    List<KFormation> formations;
    KPageFormation.BattleType battleType;
    /// <summary>
    /// Only used while Open builds the units, to number their labels from 1.
    /// </summary>
    int index;

    public void InitAsPvp3()
    {
        // The pvp3 line-ups are of fixed types 201–203. Missing ones are created empty and added to the
        // player's own formations, so later calls reuse them.
        formations = new List<KFormation>(3);
        for (int i = 0; i < 3; i++)
        {
            int formNum = 201 + i;
            if(KPlayer.Instance().formations.ContainsKey(formNum))
            {
                formations.Add(KPlayer.Instance().formations[formNum]);
            }
            else
            {
                KFormation f = new KFormation(0);
                f.type = formNum;
                formations.Add(f);
                KPlayer.Instance().formations.Add(formNum, f);
            }
        }
        lbTitle.text = KConfig.Txt("ui_pvp_47");
        battleType = KPageFormation.BattleType.pvp3;
    }

    public void InitAsGuildBattle(KGuildBattle battle)
    {
        // The tip label is hidden for guild battles only; InitAsPvp3 leaves it as it is.
        lbTip.gameObject.SetActive(false);
        // Guild line-ups are of types 301 upward, one per formationCountLimit. Missing ones are created
        // the same way as for pvp3.
        formations = new List<KFormation>(battle.formationCountLimit);
        for (int i = 0; i < battle.formationCountLimit; i++)
        {
            int formNum = 301 + i;
            if (KPlayer.Instance().formations.ContainsKey(formNum))
            {
                formations.Add(KPlayer.Instance().formations[formNum]);
            }
            else
            {
                KFormation f = new KFormation(0);
                f.type = formNum;
                formations.Add(f);
                KPlayer.Instance().formations.Add(formNum, f);
            }
        }
        lbTitle.text = KConfig.Txt("ui_guildbt_53");
        battleType = KPageFormation.BattleType.guildBattle;
    }

    /// <summary>
    /// withCancel picks one of two button sets. A null or empty confirmText falls back to the
    /// internal_10 text.
    /// </summary>
    public void Open(bool withCancel, string confirmText = null)
    {
        if (withCancel)
        {
            singleConfirm.SetActive(false);
            confirmCancel.SetActive(true);
        }
        else
        {
            singleConfirm.SetActive(true);
            confirmCancel.SetActive(false);
        }
        if (!string.IsNullOrEmpty(confirmText))
        {
            lbConfirm.text = confirmText;
        }
        else
        {
            lbConfirm.text = KConfig.Txt("internal_10");
        }
        Open();
        // Set after the base Open so the grid's scroll panel draws one depth above the popup.
        formsGrid.transform.parent.GetComponent<UIPanel>().depth = Depth + 1;
        // Emptied so repeated Open calls do not stack units.
        KUIWindow.EmptyGrid(formsGrid);
        index = 0;
        foreach (KFormation form in formations)
        {
            GameObject go = NGUITools.AddChild(formsGrid.gameObject, formUnit);
            go.GetComponentInChildren<UILabel>().text = (index+1).ToString();
            UpdateFormationUnit(go, form);
            index++;
        }
        formsGrid.Reposition();
        UpdateTotalPower();
    }

    public void UpdateFormationUnit(GameObject unit, KFormation form)
    {
        // The collider is sized to the unit's sprite, and the drag component lets drags on a unit
        // scroll the list.
        BoxCollider box = unit.AddComponent<BoxCollider>();
        box.size = new UnityEngine.Vector3(unit.GetComponent<UISprite>().width, unit.GetComponent<UISprite>().height, 0f);
        unit.AddComponent<UIDragScrollView>().scrollView = formsGrid.transform.parent.GetComponent<UIScrollView>();
        UIGrid grid = unit.GetComponentInChildren<UIGrid>();
        UIButton button = unit.GetComponentInChildren<UIButton>();
        EventDelegate ed = new EventDelegate(this, "OpenFormation");
        // OpenFormation receives the formation's type as its first parameter.
        ed.parameters[0] = new EventDelegate.Parameter(form.type);
        ed.parameters[1] = new EventDelegate.Parameter(unit);
        // Cleared first so a redrawn unit keeps a single click handler.
        button.onClick.Clear();
        button.onClick.Add(ed);

        KUIWindow.EmptyGrid(grid);
        if (form != null)
        {
            // Ids not among the player's heroes, such as empty cells, add no icon, so the grid
            // only holds real heroes.
            for (int j = 0; j < 3; j++)
            {
                for (int k = 0; k < 3; k++)
                {
                    int heroNum = form.Grids[k, j];
                    if(KPlayer.Instance().heroes.ContainsKey(heroNum))
                    {
                        KUIHeroFace hero = NGUITools.AddChild(grid.gameObject, KPrefabSet.Instance().pfHeroFace).GetComponent<KUIHeroFace>();
                        hero.transform.localScale = new UnityEngine.Vector3(0.7f, 0.7f, 1f);
                        hero.Init(KPlayer.Instance().heroes[heroNum], false);
                    }
                }
            }
            grid.Reposition();
            // Replaces the cached formation of the same type when its contents differ, so
            // UpdateTotalPower uses the edited line-up.
            for (int i = 0; i < formations.Count; i++)
            {
                // Only the first cached formation of the same type that differs is replaced; an
                // identical one is left alone.
                if (formations[i] != null && form.type == formations[i].type && !form.SameAs(formations[i]))
                {
                    formations[i] = form;
                    break;
                }
            }
        }
    }

    public void OpenFormation(int type, GameObject formUnit)
    {
        // Stored on the static field before opening, so the formation page runs in this popup's
        // mode.
        KPageFormation.battleType = battleType;
        KMainUI.OpenFormation(type, formUnit);
    }

    public void Confirm()
    {
        // Closes first, so onConfirm runs after the popup is gone.
        Close();
        if (onConfirm != null)
        {
            onConfirm.Execute();
        }
    }

	/// <summary>
	/// Adds _heroPower for every owned hero id in all nine cells of each formation; unknown ids add
	/// 0. For example, heroes of power 1000 and 1500 give 2500, and a hero placed in two formations
	/// counts twice.
	/// </summary>
	public void UpdateTotalPower()
	{
		int pwr = 0;
		int heroId;
		foreach (KFormation form in formations)
		{
			if (form != null)
			{
				for (int i = 0; i < 3; i++)
				{
					for (int j = 0; j < 3; j++)
					{
						heroId = form.Grids[i, j];
                        if (KPlayer.Instance().heroes.ContainsKey(heroId))
						{
                            pwr += KPlayer.Instance().heroes[heroId]._heroPower;
						}
					}
				}
			}
		}
		lbPower.text = pwr.ToString();
	}
}
