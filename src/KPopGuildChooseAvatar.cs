/*
 * Lets the player pick one of ten guild icons and passes the choice to a caller. Init builds the
 * icon buttons, and Select moves one shared mark onto the tapped icon or clears it. ConfirmClicked
 * hands the id to onConfirm and closes the popup.
 */
using UnityEngine;
using System;

public class KPopGuildChooseAvatar : KUIPopup
{
    public UILabel title;
    public UIGrid grid;
    UIScrollView scroll;
    public UISprite mark;
    private int id;

    public Action<int> onConfirm;
    public UILabel cancelLabel;
    public UILabel confirmLabel;
    
    public override void Init()
    {
        base.Init();
        cancelLabel.text = KConfig.Txt("24_cancel");
        confirmLabel.text = KConfig.Txt("23_confirm");
        mark.gameObject.SetActive(false);
        title.text = KConfig.Txt("ui_guild_5");
        scroll = grid.transform.parent.GetComponent<UIScrollView>();
        // Each child is named by its index 1..10, and Select parses that name back as the id. The
        // click calls Select by method name, passing its own sprite.
        for (int i=1; i<=10; i++)
        {
            GameObject obj = NGUITools.AddChild(grid.gameObject);
            obj.name = i.ToString();
            obj.AddComponent<BoxCollider>();
            UISprite sp = obj.AddComponent<UISprite>();
            sp.atlas = KPrefabSet.Instance().pfIconAtlas;
            sp.spriteName = "guildIcon_"+i;
            sp.autoResizeBoxCollider = true;
            sp.ResizeCollider();
            obj.AddComponent<UIDragScrollView>().scrollView = scroll;
            UIButton btn = obj.AddComponent<UIButton>();
            EventDelegate ev = new EventDelegate(this, "Select");
            ev.parameters[0] = new EventDelegate.Parameter(sp);
            btn.onClick.Add(ev);
        }
    }

    public override void Open()
    {
        base.Open();
        grid.transform.parent.GetComponent<UIPanel>().depth = Depth + 5;
    }

    void Select(UISprite sp)
    {
        // Tapping the marked icon again clears the choice and sets id to 0.
        if (mark.gameObject.activeSelf && mark.transform.parent == sp.transform)
        {
            mark.gameObject.SetActive(false);
            id = 0;
        }
        else
        {
            mark.gameObject.SetActive(true);
            mark.transform.parent = sp.transform;
            // Offsets the mark from the icon's centre toward its lower-right corner. A 100x100
            // icon with a 20x20 mark gives (30, -30).
            mark.transform.localPosition =
                new Vector3(sp.width / 2f - mark.width, -sp.height / 2f + mark.height,
                0);
            id = int.Parse(sp.name);
        }
    }

    public void ConfirmClicked()
    {
        // onConfirm must be assigned before this is clicked. id is 0 when nothing is chosen.
        onConfirm(id);
        CloseTop();
    }

    public void CancelClicked()
    {
        CloseTop();
    }
}
