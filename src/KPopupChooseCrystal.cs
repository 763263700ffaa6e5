/*
 * Lets the player fill five slots with materials picked from a scrollable grid, then hands the
 * chosen item ids to a callback. InitWithCrystalLevel or InitWithPaper first calls InitView to
 * reset the slots, then lists matching inventory entries from KPlayer in the grid. Picking a grid
 * entry (RectSelected) moves one unit into the next free slot, tracked by currentIndex. Clicking a
 * filled slot (CrystalIconClicked) returns the unit and shifts later slots left. The confirm
 * button is enabled only once all five slots are filled, and ButtonClicked reports their ids and
 * closes the popup.
 */
using UnityEngine;
using System.Collections.Generic;

public class KPopupChooseCrystal : KUIPopup
{
    private const string minusName = "UI_Reduction";
    public delegate void OnSelectDone(List<int> ids);
    public KUIItemRect crystalRect1;
    public KUIItemRect crystalRect2;
    public KUIItemRect crystalRect3;
    public KUIItemRect crystalRect4;
    public KUIItemRect crystalRect5;
    public UIScrollView scrollView;
    public UIGrid grid;
    public GameObject prefabIcon;
    public OnSelectDone selectDoneCallback;
    public UIButton button;
    public UIAtlas minusAtlas;
    public UILabel titleLabel;
    public UILabel priceLabel;
    public UILabel tipLabel;

    /// <summary>
    /// The five slots in display order; filled slots form a prefix, because removing one shifts the
    /// later items left.
    /// </summary>
    KUIItemRect[] crystalMaterials;
    List<KUIItemRect> gridMaterials;
    /// <summary>
    /// Index of the next empty slot, 0 to 5; 5 means every slot is filled.
    /// </summary>
    int currentIndex;
    /// <summary>
    /// True in paper mode, where the first pick restricts later picks to the same showLevel.
    /// </summary>
    bool showingPaper;

    public void InitView(OnSelectDone callback)
    {
        selectDoneCallback = callback;

        crystalMaterials = new KUIItemRect[]{
            crystalRect1,
            crystalRect2,
            crystalRect3,
            crystalRect4,
            crystalRect5
        };

        foreach (var rect in crystalMaterials)
        {
            rect.InitWithItem(null, false, false, false);
            rect.OnClickNotify += CrystalIconClicked;
        }

        gridMaterials = new List<KUIItemRect>();
        // Draws the scroll view's panel one depth above the popup's own panel so the grid icons
        // render on top.
        scrollView.gameObject.GetComponent<UIPanel>().depth = gameObject.GetComponent<UIPanel>().depth + 1;

        button.isEnabled = false;
    }

    public void InitWithCrystalLevel(int crystalLevel, OnSelectDone callback)
    {
        showingPaper = false;
        InitView(callback);
        foreach (var kv in KPlayer.Instance().items)
        {
            if (kv.Value.itemType == KItem.ItemType.Crystal)
            {
                KItemCrystal cry = kv.Value as KItemCrystal;
                // Only crystals exactly one level below the target with stock left are listed; for
                // crystalLevel 3 that means level-2 crystals.
                if (cry.level == (crystalLevel - 1) && cry.itemCount > 0)
                {
                    KUIItemRect rect = NGUITools.AddChild(grid.gameObject, prefabIcon).GetComponent<KUIItemRect>();
                    rect.InitWithItem(cry, false, true, false);

                    UIDragScrollView dsv = rect.gameObject.AddComponent<UIDragScrollView>();
                    dsv.scrollView = scrollView;
                    rect.OnClickNotify += RectSelected;
                    gridMaterials.Add(rect);
                }

            }
        }

        titleLabel.text = KConfig.Txt("ui_build_56");
        // Cost grows by 100 per level: crystalLevel 3 shows 200.
        priceLabel.text = ((crystalLevel - 1) * 100).ToString ();
        tipLabel.text = KConfig.Txt ("ui_build_57");
    }

    public void InitWithPaper(int paperLevel, int rariry, OnSelectDone callback)
    {
        showingPaper = true;
        InitView(callback);
        // The paper grid shows a band of ten showLevels: for paperLevel 3, showLevel must be above
        // 10 and at most 20, and the color must equal rariry.
        int maxShowLevel = (paperLevel - 1) * 10;
        int minShowLevel = (paperLevel - 1 - 1) * 10;
        foreach (var kv in KPlayer.Instance().items)
        {
            if (kv.Value.itemType == KItem.ItemType.Paper)
            {
                KItemPaper paper = kv.Value as KItemPaper;
                if (paper.showLevel <= maxShowLevel && paper.showLevel > minShowLevel
                    && (int)paper.color == rariry && paper.itemCount > 0)
                {
                    KUIItemRect rect = NGUITools.AddChild(grid.gameObject, prefabIcon).GetComponent<KUIItemRect>();
                    rect.InitWithItem(paper, false, true, false);

                    UIDragScrollView dsv = rect.gameObject.AddComponent<UIDragScrollView>();
                    dsv.scrollView = scrollView;
                    rect.OnClickNotify += RectSelected;
                    gridMaterials.Add(rect);
                }
            }
        }

        titleLabel.text = KConfig.Txt("ui_build_58");
        priceLabel.text = ((paperLevel - 1) * 100).ToString ();
        tipLabel.text = KConfig.Txt ("ui_build_59");
    }

    /// <summary>
    /// Marks a filled slot with a 36x36 sprite at its lower-right corner; RemoveMinus finds it
    /// again by its sprite name.
    /// </summary>
    void AddMinus(KUIItemRect r)
    {
        GameObject g = new GameObject ();
        UISprite indicator = g.AddComponent<UISprite> ();
        indicator.atlas = minusAtlas;
        indicator.spriteName = minusName;
        indicator.depth = 99;
        g.transform.parent = r.gameObject.transform;
        g.transform.localPosition = new Vector3 (28f, -28f, 0f);
        g.transform.localScale = new Vector3 (1f, 1f, 0f);
        indicator.width = indicator.height = 36;
    }

    void RemoveMinus(KUIItemRect r)
    {
        for (int i = 0; i < r.transform.childCount; i ++) {
            Transform trans = r.transform.GetChild(i);
            UISprite g = trans.gameObject.GetComponent<UISprite>();
            if (g != null && g.spriteName == minusName)
            {
                trans.parent = null;
                Destroy(g.gameObject);
            }
        }
    }

    void RectSelected(KUIItemRect rect)
    {
        // Ignores the pick when all five slots are full or this entry has no units left.
        if (currentIndex > 4 || rect.Count == 0)
        {
            return;
        }
        
        if(rect.isGray())
            return;

        // The grid entry's Count is the number of units still available, and it drops by one per
        // pick.
        rect.Count--;

        // On the first paper pick, every grid entry with a different showLevel is grayed out, and
        // the gray check above then blocks it.
        if (currentIndex == 0 && showingPaper) {
            int showLevel = ((KItemPaper)(rect.item)).showLevel;
            foreach (var r in gridMaterials) {
                if (((KItemPaper)(r.item)).showLevel != showLevel) {
                    r.GrayItem(true);
                }
            }
        }

        KUIItemRect r2 = crystalMaterials[currentIndex++];
        r2.InitWithItem(rect.item, false, false, false);
        AddMinus (r2);

        // An exhausted entry is hidden and the grid repositioned to close the gap;
        // CrystalIconClicked shows it again.
        if (rect.Count == 0)
        {
            rect.gameObject.SetActive(false);
            grid.Reposition();
        }

        if (currentIndex > 4)
        {
            button.isEnabled = true;
        }
    }

    void CrystalIconClicked(KUIItemRect rect)
    {
        if (rect.item == null) return;
        button.isEnabled = false;
        // Gives the unit back to the first grid entry holding the same item.
        foreach (var r in gridMaterials)
        {
            if (r.item == rect.item)
            {
                r.Count++;
                if (!r.gameObject.activeInHierarchy)
                {
                    r.gameObject.SetActive(true);
                    grid.Reposition();
                }
                break;
            }
        }

        rect.InitWithItem(null, false, false, false);
        for (int i = 0; i < 5; i++)
        {
            if (crystalMaterials[i] == rect)
            {
                int j = 0;
                // The last slot has nothing after it, so it is just cleared and becomes the next
                // free slot.
                if (i == 4)
                {
                    crystalMaterials[i].InitWithItem(null, false, false, false);
                    RemoveMinus(crystalMaterials[i]);
                    currentIndex = i;
                }
                else
                {
                    // Moves each later filled slot one step left until an empty slot is found; the
                    // slot before that gap becomes the next free one. Example: slots 0-2 filled
                    // and slot 1 clicked: slot 2's item moves to slot 1, slot 3 is empty, so
                    // currentIndex becomes 2 and slot 2 is cleared below.
                    for (j = (i + 1); j < 5; j++)
                    {
                        if (crystalMaterials[j].item == null)
                        {
                            currentIndex = j - 1;
                            break;
                        }
                        else
                        {
                            crystalMaterials[j-1].InitWithItem(crystalMaterials[j].item, false, false, false);

                        }
                    }

                    // If all five slots were filled, the loop ends with j = 5 without setting
                    // currentIndex, which is still 5; clamping makes slot 4 the free one.
                    currentIndex = currentIndex > 4 ? 4 : currentIndex;

                    if (j-1 < 5)
                    {
                        crystalMaterials[j-1].InitWithItem(null, false, false, false);
                        RemoveMinus(crystalMaterials[j-1]);
                    }

                    // once no paper is selected any more, all of them become selectable again.
                    if (currentIndex == 0 && showingPaper) {
                        foreach (var mat in gridMaterials) {
                            mat.GrayItem(false);
                        }
                    }
                }

                break;
            }
        }
    }

    public void ButtonClicked()
    {
        List<int> ids = new List<int>();
        foreach (var rect in crystalMaterials)
        {
            // Produces one id per slot in slot order, so an item picked three times appears three
            // times; every slot must be filled, which holds because the button is only enabled
            // then.
            ids.Add(rect.item.itemId);
        }

        selectDoneCallback(ids);

        KUIPopup.CloseTop();
    }
}
