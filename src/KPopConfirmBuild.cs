/*
 * Shows the confirmation popup for building equipment from a template. It counts the design papers
 * and stones held, needed and obtainable by merging, shows the gold price, and enables the build
 * button from those counts and canBuild. An optional additional equipment, picked in a child
 * popup, lowers the needed counts shown in the labels, and BuildClicked later reads those reduced
 * counts back from the label text. Building may first go through a merge preview or through
 * unequipping the chosen item from its hero. Each of these paths ends in RequestBuild, which sends
 * the merge request, updates player gold, equipment and items, and shows the result popup.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using LitJson;
using UnityEngine;

public class KPopConfirmBuild : KUIPopup
{
    /// <summary>
    /// Signature of onSuccess, which RequestBuild invokes after the server confirms the build and
    /// the result popup is open.
    /// </summary>
    public delegate void BuildSuccess();

    public GameObject equipDetailLabel;

    public KUIItemRect targetEquip;

    public KUIItemRect designPaperRect;
    public KUIItemRect stoneRect;
    public KUIItemRect optionalEquipRect;


    /// <summary>
    /// The needed labels hold text of the form "/N", which BuildClicked parses back into a number,
    /// so that format must be kept.
    /// </summary>
    public UILabel currentPaper;
    public UILabel needPaper;
    public UILabel currentStone;
    public UILabel needStone;

    public UILabel priceLabel;
    /// <summary>
    /// These show "+N" for the paper, stone and enhance bonus of the chosen additional equipment,
    /// or are empty; UpdateMaterialCount parses these texts back into numbers.
    /// </summary>
    public UILabel paperPlus;
    public UILabel stonePlus;

    public UILabel enhanceLevelPlus;
    public GameObject paperBg;
    public GameObject prefabPopAddtion;

    public UIButton buildButton;

    public GameObject prefabBuildSuccess;

    public KUIEquipInfo equipInfo;

    public GameObject paperCanMerge;
    public GameObject stoneCanMerge;

    public GameObject pfMergePreview;

    KEquipTemplate template;
    /// <summary>
    /// Equipment chosen in the additional-equipment popup, or null; it is sent with the build
    /// request and removed from the player's equipment afterwards.
    /// </summary>
    KEquipment addtionEquip;

    /// <summary>
    /// Base counts from the last UpdateMaterial, before any reduction from the additional
    /// equipment.
    /// </summary>
    int needPaperCount;
    int needStoneCount;
    int curPaperCount;
    int curStoneCount;

    /// <summary>
    /// How many papers and stones merging could yield; passed to the additional-equipment popup and
    /// used to show the merge markers.
    /// </summary>
    int mergePaperCount;
    int mergeStoneCount;

    public BuildSuccess onSuccess;
    /// <summary>
    /// Gold price from template.TierPrice(), checked against player gold before building.
    /// </summary>
    int cost = 0;

    /// <summary>
    /// When set, the additional slot ignores clicks, RequestBuild skips unequipping, and
    /// UpdateMaterialCount rechecks canBuild with the additional equipment's template.
    /// </summary>
    bool lockAdditon;

    /// <summary>
    /// Result of KPageUpgrade.CheckCanBuild; the build button can only be enabled while it is true.
    /// </summary>
    bool canBuild;

    bool originEnable = true;

    /// <summary>
    /// template and the design paper slot must be assigned before UpdateMaterial runs, since it
    /// reads both. Click handlers are attached with += on each call.
    /// </summary>
    public void InitWithEquipToBuild(KEquipTemplate equip, KItem designItem, KItem stoneItem, bool lockAdditon)
    {
        canBuild = KPageUpgrade.CheckCanBuild(equip);
        paperCanMerge.GetComponent<KItemEquipFlag>().SetTextForCanCombine();
        stoneCanMerge.GetComponent<KItemEquipFlag>().SetTextForCanCombine();
        this.lockAdditon = lockAdditon;
        targetEquip.InitWithEquipTemplate(equip, false, true);
        equipInfo.UpdateWithTemplate(equip, null);
        template = equip;
        stoneRect.InitWithItem(stoneItem, false, false, true);
        designPaperRect.InitWithItem(designItem, false, false, true);
        stoneRect.OnClickNotify += MaterialClicked;
        designPaperRect.OnClickNotify += MaterialClicked;
        UpdateMaterial();
        optionalEquipRect.OnClickNotify += (_) => AddEquipClicked();
    }

    public void UpdateMaterial()
    {
        KEquipTemplate template = this.template;
        KItem designItem = designPaperRect.item;

        // Takes the value of canBuild when papers or stones cannot be covered even with merging.
        // It is passed to UpdateButton as needAddEq, which then keeps the button disabled.
        var enableBuild = false;
        // paper && stone
        if (template.paperCount > 0)
        {
            // Papers are only counted when the template needs any; otherwise the paper marker and
            // background are hidden.
            curPaperCount = KItemPaper.CurrentCountForBuild(template);
            needPaperCount = KItemPaper.NeedCountForBuild(template);
            currentPaper.text = curPaperCount.ToString();
            needPaper.text = "/" + needPaperCount;

            mergePaperCount = KItemPaper.MergeCountForId(designItem.itemId);
            // Example: need 10, have 6, mergeable 3 gives 9, which is short, so the flag takes
            // canBuild. With mergeable 4 the total reaches 10 and the flag is left unchanged.
            if (!(curPaperCount >= needPaperCount
                || curPaperCount + mergePaperCount >= needPaperCount))
            {
                enableBuild = this.canBuild;
            }
            
            paperCanMerge.SetActive(mergePaperCount > 0);
        }else{
            paperCanMerge.SetActive(false);
            paperBg.SetActive(false);
        }

        // Stones are always counted; their merge count uses the stone id for the template's
        // equipment level.
        curStoneCount = KItemStone.CurrentCountForBuild(template);
        needStoneCount = KItemStone.StoneForBuild(template);
        currentStone.text = curStoneCount.ToString();
        needStone.text = "/" + needStoneCount;

        mergeStoneCount = KItemStone.MergeCountForId(KItemStone.IdForEquipLevel(this.template));
        // Same shortfall test as for papers; either shortfall alone sets the flag.
        if (!(curStoneCount >= needStoneCount
            || curStoneCount + mergeStoneCount >= needStoneCount))
        {
            enableBuild = this.canBuild;
        }
        stoneCanMerge.SetActive(mergeStoneCount > 0);

        cost = template.TierPrice();
        priceLabel.text = cost.ToString();

        // Passes the base needs; reductions from an additional equipment are reapplied by
        // OnSelectedAddtion.
        UpdateButton(needPaperCount, needStoneCount, this.canBuild, needAddEq: enableBuild);
    }

    /// <summary>
    /// The need counts given here may be the reduced ones from OnSelectedAddtion, so the red
    /// colouring follows what the labels show.
    /// </summary>
    void UpdateButton(int needPaperCount, int needStoneCount, bool enable, bool needAddEq)
    {
        Color red = new UnityEngine.Color(0.70980394f, 0.13725491f, 0.12941177f);
        if (curStoneCount < needStoneCount)
            currentStone.color = red;
        else
            currentStone.color = Color.white;

        if (curPaperCount < needPaperCount)
            currentPaper.color = red;
        else
            currentPaper.color = Color.white;


        // Enabled only when the template can be built and no additional equipment is required to
        // cover a shortfall.
        buildButton.isEnabled = canBuild && !needAddEq;
        if (cost > KPlayer.Instance().gold)
            priceLabel.color = red;
        else
            priceLabel.color = Color.white;

        // Once no additional equipment is required, the Animator on the slot's last child is
        // removed so its animation stops.
        if (!needAddEq)
        {
            var endpoint = optionalEquipRect.transform.GetChild(optionalEquipRect.transform.childCount- 1).GetComponent<Animator>();
            if (endpoint != null)
            {
                Destroy(endpoint);
            }
        }
    }

    /// <summary>
    /// The selection comes back through OnSelectedAddtion.
    /// </summary>
    public void AddEquipClicked()
    {
        if (this.lockAdditon) return;

        var addtionPopup = NGUITools.AddChild(KMainUI.UIRoot().gameObject, prefabPopAddtion).GetComponent<KPopAddtionalEquip>();
        addtionPopup.Open();
        addtionPopup.InitWithEquipTemplate(template, OnSelectedAddtion, mergePaperCount, mergeStoneCount);
    }

    public void OnSelectedAddtion(KEquipment eq, int plusPaper, int plusStone, int plusEnhance)
    {
        // If the slot's last child is named "Sprite", it is destroyed before the slot is filled
        // with the chosen equipment.
        if (optionalEquipRect.transform.GetChild(optionalEquipRect.transform.childCount - 1).name == "Sprite")
        {
            UnityEngine.Object.Destroy(optionalEquipRect.transform.GetChild(optionalEquipRect.transform.childCount - 1).gameObject);
        }
        addtionEquip = eq;
        optionalEquipRect.InitWithEquip(eq, false, false, true);
        int paperCount = 0;
        int stoneCount = 0;
        if (plusPaper > 0)
        {
            paperPlus.text = "+" + plusPaper;
            // Example: needPaperCount 10 and plusPaper 4 shows "/6". The base field stays 10, so a
            // later UpdateMaterial restores the full need.
            paperCount = needPaperCount - plusPaper;
        }
        else
        {
            paperPlus.text = string.Empty;
            paperCount = needPaperCount;
        }
        needPaper.text = "/" + paperCount;

        if (plusStone > 0)
        {
            stonePlus.text = "+" + plusStone;
            stoneCount = needStoneCount - plusStone;
        }
        else
        {
            stonePlus.text = string.Empty;
            stoneCount = needStoneCount;
        }
        needStone.text = "/" + stoneCount;

        enhanceLevelPlus.text = plusEnhance > 0 ? "+" + plusEnhance : string.Empty;

        paperCanMerge.SetActive(mergePaperCount > 0);
        stoneCanMerge.SetActive(mergeStoneCount > 0);

        // needAddEq is false here, so the button depends only on canBuild, even if the reduced
        // counts are still short.
        UpdateButton(paperCount, stoneCount, this.canBuild, needAddEq: false);
    }

    /// <summary>
    /// Checks gold and equipment space, then works out what must be merged to cover any shortfall.
    /// With nothing to merge it builds at once; otherwise a merge preview opens and
    /// OnPreviewConfirmed starts the build.
    /// </summary>
    public void BuildClicked()
    {
        if (!KMainUI.CheckGoldIsEnough(cost))
            return;

        if (KPlayer.Instance().CheckCanAddEquip())
        {
            Dictionary<int, int> paperMerge = null;
            Dictionary<int, int> stoneMerge = null;
            if (needPaperCount > 0)
            {
                // The need is read back from the label, so it includes any reduction from the
                // additional equipment: "/6" gives 6. Merging is asked only for the gap, so 6
                // needed and 4 held asks for 2.
                int paperNeedPaperCount = int.Parse(needPaper.text.Substring(1));
                if (curPaperCount < paperNeedPaperCount)
                {
                    int paperId = designPaperRect.item.itemId;
                    paperMerge = KItemPaper.MergeMaterialForId(paperId, paperNeedPaperCount - curPaperCount);
                }
            }

            int needStoneCount = int.Parse(needStone.text.Substring(1));
            if (curStoneCount < needStoneCount)
            {
                int stoneId = stoneRect.item.itemId;
                stoneMerge = KItemStone.MergeMaterialForId(stoneId, needStoneCount - curStoneCount);
            }

            if (stoneMerge == null && paperMerge == null)
            {
                StartCoroutine(RequestBuild());
            }
            else
            {
                KPopMergePreview preview = NGUITools.AddChild(KMainUI.UIRoot().gameObject, pfMergePreview).GetComponent<KPopMergePreview>();
                preview.Open();
                preview.InitWithDict(stoneMerge, paperMerge, null, OnPreviewConfirmed);
            }
        
        }else{
            KPopupMessage.Create(KConfig.Txt("ui_hero_18"), KConfig.Txt("ui_build_50"));
        }
    }

    /// <summary>
    /// Called by name from the hero's EquipOff coroutine once the additional equipment is
    /// unequipped; it restarts the build.
    /// </summary>
    void EquipOffMaterialDone()
    {
        StartCoroutine(RequestBuild());
    }

    /// <summary>
    /// If the chosen additional equipment is still worn by a hero, it is first unequipped and this
    /// coroutine ends, to be started again through EquipOffMaterialDone.
    /// </summary>
    IEnumerator RequestBuild()
    {
        if (lockAdditon == false && addtionEquip != null && addtionEquip.heroId > 0)
        {
            // The hero is queued for refresh in the hero list when that page exists.
            if (KPageHeroList.instance != null && KPageHeroList.instance.updateMyHeros != null)
                KPageHeroList.instance.updateMyHeros.Add(addtionEquip.heroId);

            StartCoroutine(KPlayer.Instance().heroes[addtionEquip.heroId].EquipOff(new List<KEquipment> { addtionEquip }, this.gameObject, "EquipOffMaterialDone"));
            yield break;
        }
        KConnectorApi api = new KConnectorApi();
        Hashtable h = new Hashtable();
        string apiRoute = "logic.itemHandler.mergeEquip";

        h["targetEquipId"] = template.id;
        if (addtionEquip != null) h["needPlayerEquipId"] = addtionEquip.equipId;
        yield return api.Request(apiRoute, h);

        KResponse<JsonData> res = api.LastResponse();
        // Any non-200 response ends the build with no local changes.
        if (res.code != 200)
            yield break;

        KEquipment equip = new KEquipment(res.data["newEquip"]);
        equip.isNew = true;
        equip.ApplyEffect(KPlayer.Instance());

        // The consumed additional equipment loses its effect on its hero, if worn, and is removed
        // from the player's equipment.
        if (addtionEquip != null)
        {
            if (addtionEquip.heroId > 0)
            {
                if (KPageHeroList.instance != null && KPageHeroList.instance.updateMyHeros != null)
                    KPageHeroList.instance.updateMyHeros.Add(addtionEquip.heroId);

                addtionEquip.RemoveEffect();
            }

            KPlayer.Instance().equips.Remove(addtionEquip.equipId);
        }

        // Gold is replaced with the server's value rather than reduced locally by cost.
        KPlayer.Instance().gold = KPersist.AsLong(res.data["gold"]);

        // update item dict
        int id = 0;
        KItem rewardPaper = null;
        KItem rewardStone = null;
        // remainItemInfo maps item ids to remaining counts; keys that are not integers are
        // skipped.
        foreach (System.Collections.DictionaryEntry en in ((IOrderedDictionary)res.data["remainItemInfo"]))
        {
            if (int.TryParse(en.Key.ToString(), out id))
            {
                int itemId = id;
                DateTime dt = KUtil.NowServerDateTime();
                KItem item = KItem.BuildItem(itemId, dt.ToString(), KPersist.AsInt((JsonData)en.Value));
                var inventoryCount = KPlayer.Instance().items.ContainsKey(item.itemId) ? KPlayer.Instance().items[item.itemId].itemCount : 0;
                // A count above the inventory's is kept as a reward for the result popup instead
                // of written to the inventory; paper goes to rewardPaper, any other type to
                // rewardStone. Example: inventory 3 and server 5 makes a reward, while inventory 5
                // and server 3 sets the inventory to 3.
                if (item.itemCount > inventoryCount)
                {
                    if (item.itemType == KItem.ItemType.Paper)
                        rewardPaper = item;
                    else
                        rewardStone = item;
                }else{
                    KPlayer.Instance().UpdateItem(item);
                }
            }
        }
        KPopupBuildSuccess success = NGUITools.AddChild(KMainUI.UIRoot().gameObject, prefabBuildSuccess).GetComponent<KPopupBuildSuccess>();
        success.Open();
        success.InitWithEquipment(equip, rewardPaper, rewardStone);

        if (onSuccess != null)
            onSuccess();
    }

    /// <summary>
    /// The merge preview calls this, so the build starts only after the player confirms merging.
    /// </summary>
    void OnPreviewConfirmed()
    {
        StartCoroutine(RequestBuild());
    }

    /// <summary>
    /// Clicking a paper or stone slot that holds an item opens the gem assembly popup for that item
    /// id.
    /// </summary>
    void MaterialClicked(KUIItemRect r)
    {
        if (r.item != null)
        {
            NGUITools.AddChild(gameObject, KPrefabSet.Instance().pfAssemblyGem).GetComponent<KPopupAddCrystal>().showWithType(r.item.itemId, true, true);
        }
    }

    /// <summary>
    /// Recolours only the price label, using Unity's standard red rather than the tint in
    /// UpdateButton.
    /// </summary>
    public void UpdateCost()
    {
        priceLabel.color = KPlayer.Instance().gold >= cost ? UnityEngine.Color.white : UnityEngine.Color.red;
    }

    /// <summary>
    /// When lockAdditon is set, addtionEquip must not be null, since its template is read for the
    /// canBuild check.
    /// </summary>
    public void UpdateMaterialCount()
    {
        if (lockAdditon)
        {
            canBuild = KPageUpgrade.CheckCanBuild(template, addtionEquip.equipTemplate);
        }

        UpdateMaterial();


        if (addtionEquip != null)
        {
            int plusP = 0;
            int plusS = 0;
            int plusE = 0;

            // The bonuses are recovered from the label texts: "+4" parses to 4, and an empty label
            // fails to parse and leaves 0.
            int.TryParse(paperPlus.text, out plusP);
            int.TryParse(stonePlus.text, out plusS);
            int.TryParse(enhanceLevelPlus.text, out plusE);
            OnSelectedAddtion(addtionEquip, plusP, plusS, plusE);
        }
    }

    /// <summary>
    /// Only stores canBuild; the button reflects it at the next UpdateMaterial or UpdateButton.
    /// </summary>
    public void UpdateCanBuild(KEquipTemplate eqt){
        this.canBuild = KPageUpgrade.CheckCanBuild(template, eqt);
    }


}
