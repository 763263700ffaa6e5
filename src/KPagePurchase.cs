/*
 * Shop page that lists purchasable products. When VIP is enabled, it also shows a VIP header with
 * progress toward the next level and a second view describing each level's benefits. Init chooses
 * which container and header are visible, and Open fills the header and product grid, then may
 * push an age-selection popup. Each product row calls RefreshHeader after a purchase, which routes
 * back to UpdateHeader through KPurchaseTools. buttonClicked flips between the product and VIP
 * views, and the VIP view pages through levels using currentLv as its cursor.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using LitJson;

public class KPagePurchase : KUIPage
{
    public GameObject purchaseContainer;

    public UIScrollView scView;
    public UIGrid gridItemList;
    public GameObject pfProductItem;
    public GameObject pfPopupPurchaseNotice;

    public GameObject vipContainer;
    public UILabel buttonLabel;
    public UILabel vipLvLabel;
    public UIProgressBar progress;
    public UILabel progressLabel;
    public UILabel nextLvParentLabel;
    public UILabel nextLvNumLabel;
    public UILabel nextLvNameLabel;
    public UILabel titleLabel;
    public UILabel prevLvLabel;
    public UILabel nextLvLabel;
    public GameObject prevSp;
    public GameObject nextSp;
    public UIScrollView vipScroll;
    public UIGrid vipGrid;
    public Font labelFont;

    public GameObject vipHeader;
    public UILabel shopTitle;

    public UIButton btnSelectAge;

    public GameObject purchaseNoticeGOBJ;

    private int currentLv;
    /// <summary>
    /// True while the product list is visible; buttonClicked toggles it.
    /// </summary>
    private bool inPurchase = true;
    /// <summary>
    /// Total purchased amount from the last UpdateHeader; -1 until that first runs.
    /// </summary>
    private static int purchasedSoul = -1;

    public override void Open()
    {
        showHeaderBar = true;
        UpdateHeader();
        UpdateProductList();
        base.Open();

        // An ageType of 0 means no age has been chosen yet, so the selector opens without a close
        // button.
        if (KAccount.Instance().ageType == 0)
        {
            PopupSelectAge(false);
        }
    }

    public override void Init()
    {
        base.Init();

        purchaseContainer.SetActive(true);
        vipContainer.SetActive(false);

        vipHeader.SetActive(KConfig.vipEnable);
        // Exactly one of the VIP header and the plain shop title is visible.
        shopTitle.gameObject.SetActive(!KConfig.vipEnable);

        UpdateSelectAgeButtonStatus();

        purchaseNoticeGOBJ.SetActive(KConfig.purchaseNoticeEnable);
    }

    public void UpdateSelectAgeButtonStatus()
    {
        btnSelectAge.gameObject.SetActive(KConfig.selectAgeEnable);
        if (KConfig.selectAgeEnable)
        {
            // The button stays visible while age selection is on, but it is only clickable when
            // KPurchaseTools allows a new choice.
            btnSelectAge.isEnabled = KPurchaseTools.CheckCanSelectAgeType();
        }
    }

    private void UpdateHeader()
    {
        int vipLv = KPlayer.Instance().vipLv;
        // Used as the top index into vipDict, so levels are looked up by key from 0 up to Count -
        // 1.
        int maxLv = KVipBenefits.Instance().vipDict.Count - 1;

        // A level of -1 is shown as 0 and then treated as 0 below.
        vipLvLabel.text = KConfig.Txt("ui_shop_25") + (vipLv == -1 ? "0" : vipLv.ToString());

        if (vipLv == -1)
            vipLv = 0;
        // The index is clamped so that at the top level the bar measures against that level's own
        // threshold; element 0 of each level's list is the amount needed. Example: at level 2 with
        // 150 purchased and a level-3 threshold of 300, the label reads 150/300, the bar sits at
        // 0.5 and the hint asks for 150 more for level 3.
        int nextLvNeeds = KVipBenefits.Instance().vipDict[Math.Min(maxLv, vipLv + 1)][0];
        int lvNeeds = nextLvNeeds;
        purchasedSoul = KPurchaseTools.GetTotalPurchaseSoul();
        // Capped so the label never exceeds the goal and the bar never passes 1.
        int purchased = Math.Min(purchasedSoul, lvNeeds);
        this.progressLabel.text = purchased.ToString() + "/" + lvNeeds.ToString();
        this.progress.value = (float)purchased / (float)lvNeeds;

        if (lvNeeds - purchased > 0)
        {
            this.nextLvParentLabel.gameObject.SetActive(true);
            this.nextLvNumLabel.text = (lvNeeds - purchased).ToString();
            this.nextLvNameLabel.text = KConfig.Txt("ui_shop_26") + (vipLv + 1).ToString();
        }
        else
        {
            // Once the goal is met, including at the top level, the hint showing the amount needed
            // for the next level is hidden.
            this.nextLvParentLabel.gameObject.SetActive(false);
        }
    }

    public void UpdateProductList()
    {
        // Resets the shared purchase status before the rows are rebuilt.
        KShopItemRect.nowPurchaseStatus = 0;

        EmptyGrid(gridItemList);
        JsonData list = KPurchaseTools.GetProductList();
        // The product list is read as an ordered dictionary, so rows appear in the order the data
        // gives.
        foreach (DictionaryEntry iter in (System.Collections.Specialized.IOrderedDictionary)list)
        {
            JsonData item = (JsonData)iter.Value;
            KShopItemRect rect = NGUITools.AddChild(gridItemList.gameObject, pfProductItem).GetComponent<KShopItemRect>();
            rect.UpdateWithItemInfo(item, -1);
            // Each row is told to call RefreshHeader on this object, by method name, once a
            // purchase completes.
            rect.puchaseCallbackObj = this.gameObject;
            rect.puchaseCallbackFunc = "RefreshHeader";

            // Lets dragging on a row scroll the list.
            UIDragScrollView dragScrollView = rect.gameObject.AddComponent<UIDragScrollView>();
            dragScrollView.scrollView = scView;
        }
        gridItemList.Reposition();
    }

    public void RefreshHeader()
    {
        // Passes this object and the method name UpdateHeader to KPurchaseTools as the callback.
        KPurchaseTools.GetPurchaseIndex(this.gameObject, "UpdateHeader");
    }

    public void buttonClicked()
    {
        inPurchase = !inPurchase;

        if (inPurchase)
        {
            buttonLabel.text = KConfig.Txt("ui_shop_27");
            vipContainer.SetActive(false);
            purchaseContainer.SetActive(true);
        }
        else
        {
            buttonLabel.text = KConfig.Txt("ui_menu_16");
            vipContainer.SetActive(true);
            purchaseContainer.SetActive(false);

            // The VIP view opens at the player's current level.
            ShowVIPDetail(KPlayer.Instance().vipLv);
        }
    }

    /// <summary>
    /// Appends one benefit text line to the VIP grid; the caller repositions the grid afterwards.
    /// </summary>
    void AddLabel(string s)
    {
        GameObject obj = new GameObject();
        UILabel ul = obj.AddComponent<UILabel>();
        ul.text = s;
        ul.trueTypeFont = labelFont;
        ul.width = 500;
        ul.height = 50;
        ul.fontSize = 18;
        ul.alignment = NGUIText.Alignment.Left;
        UIDragScrollView udsv = obj.AddComponent<UIDragScrollView>();
        udsv.scrollView = vipScroll;

        // Parenting first and then resetting rotation and scale keeps the line sized to the grid
        // instead of carrying over its world transform.
        obj.transform.parent = vipGrid.transform;
        obj.transform.localRotation = Quaternion.identity;
        obj.transform.localScale = Vector3.one;
    }

    /// <summary>
    /// Renders the benefits of level lv, showing -1 and 0 as level 1. Above level 1 it adds a
    /// heading naming the previous level and lists only the benefits whose value differs from that
    /// level, so level 3 shows just what changed since level 2. Level 1 lists every nonzero
    /// benefit.
    /// </summary>
    void ShowVIPDetail(int lv)
    {
        EmptyGrid(vipGrid);

        int maxLv = KVipBenefits.Instance().vipDict.Count - 1;
        List<int> prevInfo = null;

        if (lv == -1 || lv == 0)
        {
            lv = 1;
        }

        if (lv == 1)
        {
            this.prevSp.SetActive(false);
            this.nextSp.SetActive(true);
        }
        else
        {
            this.prevSp.SetActive(true);
            // The next arrow is hidden at the top level and the previous arrow at level 1.
            this.nextSp.SetActive(lv == maxLv ? false : true);

            AddLabel(KConfig.Txt("ui_shop_28") + (lv-1).ToString() + KConfig.Txt("ui_shop_29"));

            prevInfo = KVipBenefits.Instance().vipDict[lv - 1];
        }

        prevLvLabel.text = KConfig.Txt("ui_shop_25") + (lv - 1).ToString();
        nextLvLabel.text = KConfig.Txt("ui_shop_25") + (lv + 1).ToString();
        titleLabel.text = KConfig.Txt("ui_shop_25") + lv.ToString() + KConfig.Txt("ui_shop_30");

        List<int> info = KVipBenefits.Instance().vipDict[lv];
        for (KVipBenefits.Benefit b = KVipBenefits.Benefit.DailyReward; b < KVipBenefits.Benefit.BenefitMax; b++)
        {
            // A benefit is listed when it changed from the previous level, or there is no previous
            // level, and it is nonzero at this level.
            if (prevInfo == null || prevInfo[(int)b] != info[(int)b])
            {
                if (info[(int)b] != 0)
                {
                    AddLabel(KVipBenefits.DescriptString(b, lv));
                }
            }
        }

        vipGrid.Reposition();
        vipScroll.ResetPosition();   
        
        // Stored so the arrow handlers page relative to the level currently shown.
        currentLv = lv;
    }

    public void NextClicked()
    {
        ShowVIPDetail(currentLv + 1);
    }

    public void PrevClicked()
    {
        ShowVIPDetail(currentLv - 1);
    }

    public void SelectAgeButtonClicked()
    {
        PopupSelectAge(true);
    }

    public void PopupSelectAge(bool withClose=false)
    {
        // With age selection off, both the automatic prompt in Open and the button do nothing.
        if (!KConfig.selectAgeEnable)
        {
            return;
        }

        Transform pUIRoot = KMainUI.UIRoot().transform;
        KPopupPurchaseSelectAge popup = NGUITools.AddChild(pUIRoot.gameObject, KPrefabSet.Instance().pfPopupSelectAge).GetComponent<KPopupPurchaseSelectAge>();
        // The popup keeps a reference back to this page.
        popup.pagePurchase = this;
        popup.Show(withClose);
    }

    public void PurchaseNotice1Clicked()
    {
        // Notice popups are children of this page, not of the UI root.
        KPopupPurchaseNotice popup = NGUITools.AddChild(gameObject, pfPopupPurchaseNotice).GetComponent<KPopupPurchaseNotice>();
        popup.ShowWithTitleAndDetail(KConfig.Txt("ui_shop_42"), KConfig.Txt("ui_shop_44"));

    }

    public void PurchaseNotice2Clicked()
    {
        KPopupPurchaseNotice popup = NGUITools.AddChild(gameObject, pfPopupPurchaseNotice).GetComponent<KPopupPurchaseNotice>();
        popup.ShowWithTitleAndDetail(KConfig.Txt("ui_shop_43"), KConfig.Txt("ui_shop_45"));
    }

    public override void Close()
    {
        base.Close();
        // After closing, the page now on top of the navigator is told to refresh its cost display,
        // but only when it is a bag or hero page.
        if (KUIPage.navigator.Count>0)
        {
            if (KUIPage.navigator.Peek() is KPageBag)
            {
                (KUIPage.navigator.Peek() as KPageBag).UpdateCost();
            }
            else if (KUIPage.navigator.Peek() is KPageHero)
            {
                (KUIPage.navigator.Peek() as KPageHero).UpdateCost();
            }
        }
    }
}
