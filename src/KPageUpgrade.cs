/*
 * Drives the crafting page: building equipment from paper and stone, merging crystals, design
 * papers and stones into higher tiers, and unlocking and levelling hero-bound special equipment
 * through quests. Init wires drop lists, buttons and click handlers once; InitWithTabIndex then
 * sets the hero, slot and preselected equipment and calls SwitchToType. SwitchToType picks the
 * containers and drop list for a tab and runs that tab's loader, which fills a grid of KUIItemRect
 * icons. Clicking an icon sets selectedIcon and fills the detail panel. Build and merge buttons
 * start coroutines that call the server, write the returned gold and item counts into KPlayer,
 * rebuild the grid and click the same item again. The special tab first needs specialIndexData
 * from the server before ShowSpecialEquipsContinue can draw anything.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using LitJson;

/// <summary>
/// One page with five tabs that share a single detail area. Most state lives in fields that the tab
/// being shown sets and the next tab overwrites: currentType, selectedIcon, currentRightContainer,
/// currentBuildContainer and currentDropList.
/// </summary>
public class KPageUpgrade : KUIPage
{
    /// <summary>
    /// Tab identifiers. UpgradeNone (-1) is the starting value, so the first SwitchToType call
    /// never matches currentType and never returns early.
    /// </summary>
    public enum UpgradeType
    {
        UpgradeNone = -1,
        UpgradeEquipment = 0,
        UpgradeCrystal,
        UpgradeDesignPaper,
        UpgradeStone,
        UpgradeSpecial,
    }

    const int TitleMidX = -300;

    /// <summary>
    /// Width of one paper level band and the level gap used for equipment upgrades. Paper level i
    /// covers hero levels i*10-9 to i*10; for example, level 3 is "Lv21-30". The same value also
    /// divides the equipment level when working out the build cost.
    /// </summary>
    const int Step = 10;
    /// <summary>
    ///  current upgrade type
    /// </summary>
    public UpgradeType currentType = UpgradeType.UpgradeNone;
    /// <summary>
    /// components
    /// </summary>
    public KUIEquipInfo specialEquipInfo;
    public KUIItemRect specialEquip;
	
	public KUIItemRect targetEquipIcon;
	
	public KUIItemRect itemStone;
    public KUIItemRect itemPaper;

    const int StonePaperNum = 11;

    public KUIItemRect crystal1;
    public KUIItemRect crystal2;
    public KUIItemRect crystal3;
    public KUIItemRect crystal4;
    public KUIItemRect crystal5;

    const int CrystalNum = 6;

    public UILabel specialTitle;
    public UILabel specialHero;
    public UILabel specialLv;

    public UILabel selectedLevel;
    public UILabel tipLabel;

    public UILabel stoneCurrent;
    public UILabel stoneRequired;

    public UILabel paperCurrent;
    public UILabel paperRequired;

    public UILabel crystalCost;

    public UILabel paperLevelLabel;
    public UILabel crystalLevelLabel;

    public UIScrollView equipScroll;
    public UIScrollView crystalScroll;
    public UIScrollView paperScroll;
    public UIScrollView stoneScroll;

    public UIGrid equipGrid;
    public UIGrid crystalGrid;
    public UIGrid paperGrid;
    public UIGrid stoneGrid;

    public GameObject prefabItemIcon;
    public GameObject prefabConfirmPopup;

    public GameObject equipDetailContainer;
    public GameObject stoneRightContainer;
    public GameObject containerStone;
    public GameObject containerPaper;
    public KUIEquipInfo equipInfo;
    public GameObject equipContainer;
	
	public GameObject crystalRightContainer;
	
	public GameObject equipBuildContainer;
    public GameObject equipRightContainer;

    public GameObject crystalBuildContainer;

    public KUIDropList paperDropList;
    public KUIDropList equipDropList;
    public KUIDropList crystalDropList;

    public GameObject prefabPopAddtion;
    public GameObject prefabSuccess;

    public GameObject paperRightContainer;

    public GameObject touchPanel;
    public GameObject topBlackSp;
    
    public UIButton crystalButton;
    public UIButton equipButton;

    public UIAtlas randomAtlas;

    public UISprite equipDetailBg;

    public UISprite equipTab;
    public UISprite crystalTab;
    public UISprite paperTab;
    public UISprite stoneTab;
    public UISprite specialTab;

    public UILabel equipTabLabel;
    public UILabel crystalTabLabel;
    public UILabel stoneTabLabel;
    public UILabel paperTabLabel;
    public UILabel specialTabLabel;
    
    /// <summary>
    /// Set by any successful build, equipment level-up or reward. Close reads it to refresh a hero
    /// page underneath, then clears it.
    /// </summary>
    bool buildSuccess = false;
    /// <summary>
    /// When true, ShowSpecialEquipsContinue scrolls to the remembered special icon and clicks it,
    /// and OnSpecialEquipClicked will not treat a click on the selected icon as a deselect.
    /// OnSpecialEquipClicked clears it.
    /// </summary>
    public bool isRefresh = false;

    public UIButton whiteEqButton;
	public UIButton greenEqButton;
	public UIButton blueEqButton;
	public UIButton yellowEqButton;
	public UIButton purpleEqButton;

	public UIButton greenPButton;
	public UIButton bluePButton;
    public UIButton yellowPButton;
	public UIButton purplePButton;

    /// <summary>
    /// special equip
    /// </summary>
    public UIButton equipRewardButton;
    public UIScrollView specialEquipsScroll;
    public UIGrid specialEquipsGrid;

    public UIScrollView specialQuestsScroll;
    public UIGrid specialQuestsGrid;

    public GameObject specialEquipContainer;
    public GameObject specialLeftContainer;
    public GameObject pfQuestItem;
    public GameObject questContainer;
    public GameObject specialLvUpContainer;
    public UILabel requireMoney;
    public UILabel specialTipLabel;

    public UILabel equipRarityLabel;
    public UILabel paperRarityLabel;

    public KUIItemRect materialRect;
    public UILabel materialCountLabel;
    
    public GameObject equipPaperMergeLabel;
    public GameObject equipStoneMergeLabel;
    public GameObject mergeLabel;

    public GameObject pfMergePreview;
    public GameObject pfSpecialEquipFinished;

    public UIButton weaponBtn;
    public UIButton armourBtn;
    public UIButton shoesBtn;
    public UIButton ringBtn;
    public UIButton neckBtn;
    public UIButton helmetBtn;
    public UILabel titleLabel;

    public KUIItemRect specialUpMaterial1;
    public KUIItemRect specialUpMaterial2;
    public KUIItemRect specialUpMaterial3;

    public UILabel specialUpMatCount1;
    public UILabel specialUpMatCount2;
    public UILabel specialUpMatCount3;

    public UIButton specialUpBtn;

    public UILabel buildEquipCost;

    public UILabel spEqLvMaxLabel;

    /// <summary>
    /// Slot buttons indexed by slot number (0 helmet, 1 neck, 2 armour, 3 ring, 4 shoes, 5 weapon).
    /// ChangeToSlot indexes this array directly, so a slot must be 0 to 5.
    /// </summary>
    UIButton[] slotButtons;

    KUIItemRect[] specialMaterials;
    UILabel[] specialMatLabels;

    /// <summary>
    /// Display state of a special equipment icon. The values come from the server "status" field
    /// and from the level checks in ShowSpecialEquipsContinue and ShowLvUpContainer.
    /// </summary>
    enum SpecialEquipStatus
    {
        SpecialEquipCanNotBuild = 0,
        SpecialEquipCanBuild = 1,
        SpecialEquipInQuest = 2,
        SpecialEquipGetReward = 3,
        SpecialEquipLvTop = 4,
        SpecialEquipCanLvUp = 5,
    }

    delegate void ChangeLevelDel();

    /// <summary>
    /// The five material slots used for a random merge. OnMaterialCrystalSelected fills indexes 0
    /// to 4 in order.
    /// </summary>
    KUIItemRect[] randomMaterialRects;
    /// <summary>
    /// Item ids picked in the choose popup. They are sent as needIds when no specific target is
    /// selected (targetCategory -1). For papers, the first id also chooses between the advanced and
    /// the normal route.
    /// </summary>
    List<int> randomMaterials;

    /// <summary>
    /// Maps each equipment template shown for currentSlot to whether it can be built now.
    /// EquipTemplateForSlot fills it, and ShowEquipmentsForBuild draws from it. ShowEquipMaterial
    /// indexes it directly, so any template passed there must be a key of this dictionary.
    /// </summary>
    Dictionary<KEquipTemplate, bool> currentSlotTemplates;
    /// <summary>
    /// Papers for currentPaperLevel across all rarities. ShowPaperForLevel rebuilds it only when
    /// the level changes, and ShowPaperForBuild filters it by currentPaperRarity.
    /// </summary>
    List<KItemPaper> currentLevelPapers;

    List<UIButton> eqButtons;
    List<UIButton> paperButtons;

    int currentRarity;
    int currentLevel;
    int currentCrystalLevel;
    int currentPaperLevel;
    /// <summary>
    /// Starts at 1 because paper rarity buttons map index i to rarity i+1, so rarity 0 has no paper
    /// button.
    /// </summary>
    int currentPaperRarity = 1;

    /// <summary>
    /// Containers of the tab being shown, so SwitchToType can hide them before activating the next
    /// tab. Null until the first switch.
    /// </summary>
    GameObject currentRightContainer = null;
    GameObject currentBuildContainer = null;
    KUIDropList currentDropList;

    /// <summary>
    /// The icon selected in the grid of the current tab. ShowItemMaterial reads its gray state, and
    /// the upgrade callbacks use its item id to re-select after a rebuild.
    /// </summary>
    KUIItemRect selectedIcon;
    /// <summary>
    /// The selected special equipment icon. ShowSpecialEquipsContinue uses it to find the icon to
    /// re-select after the grid is rebuilt.
    /// </summary>
    KUIItemRect selectedSpecialRect;

    int currentSlot = -1;

    /// <summary>
    /// Set by RefreshOnShow so that the next Show rebuilds the special list once.
    /// </summary>
    bool refreshOnShow;

    /// <summary>
    /// Special equipment id to preselect the next time the special list is drawn.
    /// ShowSpecialEquipsContinue resets it to 0 after use.
    /// </summary>
    int upgradeEqId = 0;

    /// <summary>
    /// Server data keyed by equipment template id as a string. Each entry holds "status" and a
    /// "process" object. ShowSpecialEquipsContinue, OnSpecialEquipClicked and RefreshQuestList all
    /// expect an entry for every equipment they show.
    /// </summary>
    JsonData specialIndexData;
    /// <summary>
    /// Last status computed for each special equipment template id. EquipLvUpClicked and
    /// RefreshQuestList read it.
    /// </summary>
    Dictionary<int, SpecialEquipStatus> specialEquipStausDic;

    public KCharacter hero;
    
    /// <summary>
    /// One-time setup. It must run before InitWithTabIndex, because the drop lists, button lists
    /// and slot arrays built here are used by every tab.
    /// </summary>
    public override void Init()
    {
        base.Init();
        mergeLabel.GetComponent<KItemEquipFlag>().SetTextForCanCombine();
        equipPaperMergeLabel.GetComponent<KItemEquipFlag>().SetTextForCanCombine();
        equipStoneMergeLabel.GetComponent<KItemEquipFlag>().SetTextForCanCombine();
        specialEquipStausDic = new Dictionary<int, SpecialEquipStatus>();
        // Tapping the full-screen blocker behind an open drop list hides the blocker and closes
        // currentDropList. currentDropList is only set by SwitchToType, so a tab switch must come
        // first.
        touchPanel.gameObject.transform.GetChild(0).GetComponent<KForbidTouchLayer>().layerClicked = delegate ()
        {
            touchPanel.gameObject.SetActive(false);
            currentDropList.CloseList();
        };

        randomMaterialRects = new KUIItemRect[] { crystal1, crystal2, crystal3, crystal4, crystal5 };
        foreach (KUIItemRect rect in randomMaterialRects)
        {
            rect.OnClickNotify += OnBuildRandomClicked;
        }
        materialRect.OnClickNotify += MaterialClicked;
        currentLevelPapers = new List<KItemPaper>();
        currentSlotTemplates = new Dictionary<KEquipTemplate, bool>();

        // Each entry pairs a list title with its handler. The "0" entry binds ListButtonClicked,
        // which shows or hides the touch blocker.
        List<KeyValuePair<string, EventDelegate>> levelActions = new List<KeyValuePair<string, EventDelegate>>()
        {
            new KeyValuePair<string, EventDelegate>("0", new EventDelegate(this, "ListButtonClicked")),
            new KeyValuePair<string, EventDelegate>("Lv1-20", new EventDelegate(this, "LevelChange1To20")),
        };

        // Equipment level ranges unlock in steps of hero level: 21-40 at 15, 41-60 at 35, 61-80 at
        // 55. Each deeper range is added only inside the check for the previous one.
        if (KPlayer.GetInstance().heroHighestLevel >= 15)
        {
            levelActions.Add(new KeyValuePair<string, EventDelegate>("Lv21-40", new EventDelegate(this, "LevelChange21To40")));

            if (KPlayer.GetInstance().heroHighestLevel >= 35)
            {
                levelActions.Add(new KeyValuePair<string, EventDelegate>("Lv41-60", new EventDelegate(this, "LevelChange41To60")));

                if (KPlayer.GetInstance().heroHighestLevel >= 55)
                {
                    levelActions.Add(new KeyValuePair<string, EventDelegate>("Lv61-80", new EventDelegate(this, "LevelChange61To80")));
                }
            }
        }

        equipDropList.InitWithTitleAndCallback(levelActions);

        // Scans every configured item id to find the highest paper level and the highest crystal
        // level, which set how many entries the paper and crystal drop lists get.
        int maxPaperLevel = 0;
        int maxCrystalLevel = 0;
        foreach (DictionaryEntry entry in (System.Collections.Specialized.IOrderedDictionary)KConfig.itemData)
        {
            int itemId = int.Parse(entry.Key.ToString());
            if (KItem.IsItemType(KItem.ItemType.Paper, itemId))
            {
                if(itemId >= 300000)
                {
                    // Paper ids of 300000 and above are grouped by bands of Step. For example,
                    // 302512: 302512/100 = 3025, minus 3001 gives 24, divided by 10 gives 2, plus
                    // 1 gives level 3. This matches the (3020, 3030] range that ShowPaperForLevel
                    // uses for level 3.
                    maxPaperLevel = Math.Max(maxPaperLevel, (itemId / 100 - 1 - 3000) / Step + 1);
                }
                else
                {
                    // Lower paper ids hold the level in the hundreds part; for example, 30512/100
                    // = 305, minus 300 gives level 5.
                    maxPaperLevel = Math.Max(maxPaperLevel, itemId / 100 - 300);
                }
            }
            else if (KItem.IsItemType(KItem.ItemType.Crystal, itemId))
            {
                // Crystal level from the hundreds part; for example, 20403/100 = 204, minus 200
                // gives level 4.
                maxCrystalLevel = Math.Max(maxCrystalLevel, itemId / 100 - 200);
            }
        }

        List<KeyValuePair<string, EventDelegate>> crystalActions = new List<KeyValuePair<string, EventDelegate>>()
        {
            new KeyValuePair<string, EventDelegate>("0", new EventDelegate(this, "ListButtonClicked")),
        };
        // Crystal entries start at level 2, which is also the level every tab switch opens with.
        // The boxed level reaches ChangeItemLevelWithObj through the delegate parameter.
        for (int i = 2; i <= maxCrystalLevel; i++)
        {
            EventDelegate action = new EventDelegate(this, "ChangeItemLevelWithObj");
            action.parameters[0] = new EventDelegate.Parameter(i);
            crystalActions.Add(new KeyValuePair<string, EventDelegate>("Lv" + i.ToString(), action));
        }
        crystalDropList.InitWithTitleAndCallback(crystalActions);

        List<KeyValuePair<string, EventDelegate>> paperActions = new List<KeyValuePair<string, EventDelegate>>()
        {
            new KeyValuePair<string, EventDelegate>("0", new EventDelegate(this, "ListButtonClicked")),
        };
        for (int i = 2; i <= maxPaperLevel; i++)
        {
            // Level i is labelled by its hero level band; for example, i = 3 gives "Lv21-30".
            int low = i * Step - 9;
            int high = i * Step;
            EventDelegate action = new EventDelegate(this, "ChangeItemLevelWithObj");
            action.parameters[0] = new EventDelegate.Parameter(i);
            paperActions.Add(new KeyValuePair<string, EventDelegate>("Lv" + low.ToString() + "-" + high.ToString(), action));
        }
        // Removes paper levels from the end while the hero is more than 6 levels below a level's
        // lower bound. For example, with maxPaperLevel 6 and hero level 30, the threshold starts
        // at 45: "Lv51-60" is removed, then at 35 "Lv41-50" is removed, then 30 >= 25 stops the
        // loop. The loop runs at most maxPaperLevel-2 times, so the "Lv11-20" entry is never
        // removed.
        int needLvForNextAdd = maxPaperLevel * Step - 9 - 6;
        for(int i = maxPaperLevel - 1; i > 1; i --)
        {
            if(KPlayer.GetInstance().heroHighestLevel < needLvForNextAdd)
            {
                paperActions.RemoveAt(paperActions.Count - 1);
            }
            else
            {
                break;
            }
            needLvForNextAdd -= Step;
        }
        paperDropList.InitWithTitleAndCallback(paperActions);

        // Equipment rarity buttons; the index equals the rarity passed to ShowRarity (0 white to 4
        // purple).
        eqButtons = new List<UIButton>(5);
        eqButtons.Add(whiteEqButton);
        eqButtons.Add(greenEqButton);
        eqButtons.Add(blueEqButton);
        eqButtons.Add(yellowEqButton);
        eqButtons.Add(purpleEqButton);

        // Paper rarity buttons; index i stands for rarity i+1.
        paperButtons = new List<UIButton>(4);
        paperButtons.Add(greenPButton);
        paperButtons.Add(bluePButton);
        paperButtons.Add(yellowPButton);
        paperButtons.Add(purplePButton);

        itemStone.OnClickNotify += MaterialClicked;

        itemPaper.OnClickNotify += MaterialClicked;

        // All four item grids sort by GameObject name. Icon names are therefore built as sort
        // keys: a "0"/"1" gray prefix for items, and an inverted level and rarity for equipment.
        equipGrid.sorting = stoneGrid.sorting = crystalGrid.sorting = paperGrid.sorting = UIGrid.Sorting.Alphabetic;
        
        // The array order defines the slot numbers used by ChangeSlot0 to ChangeSlot5 and by
        // InitWithTabIndex.
        slotButtons = new UIButton[]
        {
            helmetBtn,
            neckBtn,
            armourBtn,
            ringBtn,
            shoesBtn,
            weaponBtn
        };

        specialMaterials = new KUIItemRect[]
        {
            specialUpMaterial1,
            specialUpMaterial2,
            specialUpMaterial3
        };

        specialMatLabels = new UILabel[]
        {
            specialUpMatCount1,
            specialUpMatCount2,
            specialUpMatCount3
        };

        // Clicking a special level-up material opens the assembly popup for that material's item
        // id.
        foreach (KUIItemRect rect in specialMaterials)
        {
            rect.OnClickNotify += delegate (KUIItemRect r)
            {
                NGUITools.AddChild(gameObject, KPrefabSet.Instance().pfAssemblyGem).GetComponent<KPopupAddCrystal>().showWithType(r.item.itemId, true, true);
            };
        }
    }

    /// <summary>
    /// Shows the touch blocker when the drop list container is not active in the hierarchy, and
    /// hides it otherwise.
    /// </summary>
    public void ListButtonClicked()
    {
        bool listActive = currentDropList.container.activeInHierarchy;
        touchPanel.SetActive(!listActive);
    }

    /// <summary>
    /// Entry point for opening the page. A non-null hero hides the item tabs and limits equipment
    /// to that hero's class. slot defaults to 5 (weapon). A non-zero upgradeEqId turns on isRefresh
    /// so the special tab opens with that equipment selected. ConfigTabs has to run before
    /// SwitchToType so the tab layout is settled before a tab is highlighted.
    /// </summary>
    public void InitWithTabIndex(UpgradeType type, KCharacter hero = null, int slot = 5, int upgradeEqId = 0)
    {
        this.hero = hero;
        this.currentSlot = slot;

        this.upgradeEqId = upgradeEqId;
        if (this.upgradeEqId != 0)
        {
            this.isRefresh = true;
        }

        ConfigTabs();
        SwitchToType(type);

        equipTab.depth = 3;
        ConfigDepth();
    }

    /// <summary>
    /// With a hero, only the equipment and special tabs stay visible, and the special tab moves
    /// into the crystal tab's place to close the gap.
    /// </summary>
    void ConfigTabs()
    {
        if (hero != null)
        {
            crystalTab.gameObject.SetActive(false);
            paperTab.gameObject.SetActive(false);
            stoneTab.gameObject.SetActive(false);
            specialTab.transform.localPosition = crystalTab.transform.localPosition;
        }
    }

    void ConfigDepth()
    {
    }

	/// <summary>
	/// Opens the assembly popup for the lower-tier material. A rect holding an item uses that item
	/// directly. An empty rect derives the id from the selected icon: a crystal keeps its last two
	/// digits and drops one hundred (20403 gives 20303), a paper uses GetLowId, and a stone uses
	/// id-1.
	/// </summary>
	void MaterialClicked(KUIItemRect r)
	{
	    if(r.item != null)
	    {
	        NGUITools.AddChild(gameObject, KPrefabSet.Instance().pfAssemblyGem).GetComponent<KPopupAddCrystal>().showWithType(r.item.itemId, true, true);
	    }
	    else if(selectedIcon != null)
	    {
	        int itemId = selectedIcon.item.itemId;
            if (selectedIcon.item is KItemPaper || selectedIcon.item is KItemCrystal)
	        {
                if (selectedIcon.item is KItemCrystal)
                {
                    NGUITools.AddChild(gameObject, KPrefabSet.Instance().pfAssemblyGem).GetComponent<KPopupAddCrystal>().showWithType((itemId / 100 - 1) * 100 + itemId % 100, true, true);
                }
                else
                {
                    NGUITools.AddChild(gameObject, KPrefabSet.Instance().pfAssemblyGem).GetComponent<KPopupAddCrystal>().showWithType((selectedIcon.item as KItemPaper).GetLowId(), true, true);
                }
            }
	        else if(selectedIcon.item is KItemStone)
	        {
	            NGUITools.AddChild(gameObject, KPrefabSet.Instance().pfAssemblyGem).GetComponent<KPopupAddCrystal>().showWithType(itemId - 1, true, true);
	        }
	    }
	}

    /// <summary>
    /// Highlights one rarity button: the active one is scaled by 2.2 and gets the "_1" sprite
    /// suffix, and the others go back to scale 1. The active button gets the smaller 31 collider,
    /// because 31 scaled by 2.2 is about 68, close to the 70 of unscaled buttons. The grid and
    /// rarity label are rebuilt only when the rarity actually changes.
    /// </summary>
    void ShowRarity(int r)
    {
        Vector3 origin = new Vector3(1f, 1f, 1f);
        Vector3 active = new Vector3(2.2f, 2.2f, 1f);

        Vector3 originCollider = new Vector3(31f, 31f, 1f);
        Vector3 activeCollider = new Vector3(70f, 70f, 1f);

        if (currentType == UpgradeType.UpgradeEquipment)
        {
            for (int i = 0; i < eqButtons.Count; i++)
            {
                UIButton b = eqButtons[i];
                if (i != r)
                {
                    b.gameObject.transform.localScale = origin;
                    if (b.normalSprite.EndsWith("_1"))
                    {
                        b.normalSprite = b.normalSprite.Remove(b.normalSprite.Length - 2);
                        b.gameObject.GetComponent<BoxCollider>().size = activeCollider;
                    }
                }
                else
                {
                    b.gameObject.transform.localScale = active;
                    if (!b.normalSprite.EndsWith("_1"))
                    {
                        b.normalSprite += "_1";
                        b.gameObject.GetComponent<BoxCollider>().size = originCollider;
                        b.defaultColor = Color.white;
                    }
                }
            }
            // Returning here also skips UpdateRarityLabel, so the label is refreshed only on a
            // real change.
            if (currentRarity == r)
            {
                return;
            }
            currentRarity = r;
            ShowEquipmentsForBuild();
        }
        else
        {
            // Paper buttons are offset by one: button i is selected when r equals i+1.
            for (int i = 0; i < paperButtons.Count; i++)
            {
                UIButton b = paperButtons[i];
                if (i + 1 != r)
                {
                    b.gameObject.transform.localScale = origin;
                    b.gameObject.GetComponent<BoxCollider>().size = activeCollider;
                    if (b.normalSprite.EndsWith("_1"))
                    {
                        b.normalSprite = b.normalSprite.Remove(b.normalSprite.Length - 2);
                    }
                }
                else
                {
                    b.gameObject.transform.localScale = active;
                    b.gameObject.GetComponent<BoxCollider>().size = originCollider;
                    b.defaultColor = Color.white;
                    if (!b.normalSprite.EndsWith("_1"))
                    {
                        b.normalSprite += "_1";
                    }
                }
            }
            if (currentPaperRarity == r)
            {
                return;
            }
            currentPaperRarity = r;
            ShowPaperForBuild();
        }
        
        UpdateRarityLabel();
    }
    
    /// <summary>
    /// Maps rarity 0 to 4 to its text key. Any other value gives an empty string.
    /// </summary>
    string RarityString(int rarity)
    {
        switch(rarity)
        {
            case 0:
                return KConfig.Txt("ui_build_11");
            case 1:
                return KConfig.Txt("ui_build_12");
            case 2:
                return KConfig.Txt("ui_build_13");
            case 3:
                return KConfig.Txt("ui_build_14");
            case 4:
                return KConfig.Txt("ui_build_15");
            default:
                return string.Empty;
        }
    }

    /// <summary>
    /// Any tab other than equipment uses the paper rarity label and currentPaperRarity.
    /// </summary>
    void UpdateRarityLabel()
    {
        UILabel l = null;
        int rare = 0;
        if (currentType == UpgradeType.UpgradeEquipment)
        {
            l = equipRarityLabel;
            rare = currentRarity;
        }
        else
        {
            l = paperRarityLabel;
            rare = currentPaperRarity;
        }
        l.text = RarityString(rare);
        l.color = KUtil.ColorForRarity(rare);
    }

    public void WhiteEquipClicked()
    {
        ShowRarity(0);
    }

    public void GreenEquipClicked()
    {
        ShowRarity(1);
    }

    public void BlueEquipClicked()
    {
        ShowRarity(2);
    }

    public void YellowEquipClicked()
    {
        ShowRarity(3);
    }

    public void PurpleEquipClicked()
    {
        ShowRarity(4);
    }

    /// <summary>
    /// Sends the selected template to the confirm popup. The paper is passed only while its icon is
    /// active, which it is not for rarity 0. On success, the slot is reloaded with forceUpdate so
    /// buildable flags are recomputed. resetScroll is set to false first so that this one rebuild
    /// keeps the scroll position.
    /// </summary>
    public void BuildClicked()
    {
        KPopConfirmBuild popup = NGUITools.AddChild(KMainUI.UIRoot().gameObject, prefabConfirmPopup).GetComponent<KPopConfirmBuild>();
        popup.Open();
        popup.InitWithEquipToBuild(targetEquipIcon.template, itemPaper.gameObject.activeInHierarchy ? itemPaper.item : null, itemStone.item, false);
        popup.onSuccess = delegate ()
        {
            buildSuccess = true;
            if (currentType == UpgradeType.UpgradeEquipment)
            {
                resetScroll = false;
                ChangeToSlot(currentSlot, true);
            }
        };
    }

    /// <summary>
    /// Lets drags on an icon scroll the given view, and makes a click toggle the selection.
    /// Clicking a new icon unhighlights the old one and shows its detail (a template on the
    /// equipment tab, otherwise the item, which is null for the plus icon). Clicking the selected
    /// icon again clears the selection and shows the empty tip.
    /// </summary>
    void ConfigItemIcon(KUIItemRect icon, UIScrollView scroll)
    {
        UIDragScrollView dragSv = icon.gameObject.AddComponent<UIDragScrollView>();
        dragSv.scrollView = scroll;
        icon.OnClickNotify += delegate (KUIItemRect rect)
        {
            if (selectedIcon != rect)
            {
                if (selectedIcon != null)
                {
                    selectedIcon.Unhighlight();
                }
                selectedIcon = rect;
                if (currentType == UpgradeType.UpgradeEquipment)
                {
                    ShowEquipTempDetail(rect.template);
                }
                else
                {
                    ShowItemDetail(rect.item);
                }
            }
            else
            {
                selectedIcon = null;
                ShowEmptyTipHideBuild();
            }
        };
    }

    /// <summary>
    /// Switches the material area to random-merge mode: five "UI_Plus2" slots, with the single
    /// material rect hidden.
    /// </summary>
    void ShowRandomIcons()
    {
        foreach(KUIItemRect icon in randomMaterialRects)
        {
            icon.gameObject.SetActive(true);
            icon.InitWithName("UI_Plus2");
        }        
        materialRect.gameObject.SetActive(false);
    }

    /// <summary>
    /// Reports whether any generic (heroId 0) equipment for this slot and class could be built.
    /// equipData is read in order, and the method returns false at the first entry whose Lv exceeds
    /// the highest hero level plus 6, so entries after it are never checked. A class list
    /// containing 0 accepts every class.
    /// </summary>
    public static bool CanBuildForHeroSlot(int heroLv, int classId, int slot)
    {
        foreach (DictionaryEntry entry in (System.Collections.Specialized.IOrderedDictionary)KConfig.equipData)
        {
            JsonData rawData = (JsonData)entry.Value;
            if (KPersist.AsInt(rawData["Lv"]) <= KPlayer.GetInstance().heroHighestLevel + 6)
            {
                if (KPersist.AsInt(rawData["heroId"]) == 0 && KPersist.AsInt(rawData["slot"]) == slot)
                {
                    KEquipTemplate template = new KEquipTemplate(rawData);
                    if (template.classes.Contains(0) || template.classes.Contains(classId))
                    {
                        if (CheckCanBuild(template))
                        {
                            return true;
                        }
                    }
                }
            }
            else
            {
                return false;
            }
        }
        return false;
    }

    /// <summary>
    /// Three ways to build count as possible. First, stone and paper from the inventory, with
    /// mergeable lower-tier counts added only when the owned count falls short. Second, with enough
    /// paper, an owned equipment of the same level and slot but lower rarity whose full stone value
    /// covers the gap; for example, need 20, own 12, material worth 10 gives 22. Third, an owned
    /// equipment one Step lower with the same rarity, counting a fifth of its stone and paper; for
    /// example, 25 stones add 5.
    /// </summary>
    public static bool CheckCanBuild(KEquipTemplate template)
    {
        int needStone = KItemStone.StoneForBuild(template);
        int needPaper = KItemPaper.NeedCountForBuild(template);
        int ownStone = KItemStone.CurrentCountForBuild(template);
        int paperId = KItemPaper.IdForEquipBuild(template);
        int ownPaper = KItemPaper.CurrentCountForBuild(template);
        if (ownStone < needStone)
        {
            ownStone += KItemStone.MergeCountForId(KItemStone.IdForEquipLevel(template));
        }
        if (ownPaper < needPaper)
        {
            ownPaper += KItemPaper.MergeCountForId(paperId);
        }
        if (ownStone >= needStone && ownPaper >= needPaper)
        {
            return true;
        }
        if (ownPaper >= needPaper)
        {
            foreach (KeyValuePair<int, KEquipment> kv in KPlayer.GetInstance().equips)
            {
                KEquipTemplate owned = kv.Value.equipTemplate;
                if (owned.lv == template.lv && owned.slot == template.slot && owned.rarity < template.rarity && KItemStone.StoneForBuild(owned) + ownStone >= needStone)
                {
                    return true;
                }
            }
        }
        if (template.lv > 1)
        {
            foreach (KeyValuePair<int, KEquipment> kv in KPlayer.GetInstance().equips)
            {
                KEquipTemplate owned = kv.Value.equipTemplate;
                if (owned.lv == template.lv - Step && owned.slot == template.slot && owned.rarity == template.rarity && KItemStone.StoneForBuild(owned) / 5 + ownStone >= needStone && KItemPaper.NeedCountForBuild(owned) / 5 + ownPaper >= needPaper)
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// The same three checks as CheckCanBuild(template), but made only against one given material
    /// equipment instead of every owned one.
    /// </summary>
    public static bool CheckCanBuild(KEquipTemplate template, KEquipTemplate material)
    {
        int needStone = KItemStone.StoneForBuild(template);
        int needPaper = KItemPaper.NeedCountForBuild(template);
        int ownStone = KItemStone.CurrentCountForBuild(template);
        int paperId = KItemPaper.IdForEquipBuild(template);
        int ownPaper = KItemPaper.CurrentCountForBuild(template);
        if (ownStone < needStone)
        {
            ownStone += KItemStone.MergeCountForId(KItemStone.IdForEquipLevel(template));
        }
        if (ownPaper < needPaper)
        {
            ownPaper += KItemPaper.MergeCountForId(paperId);
        }
        if (ownStone >= needStone && ownPaper >= needPaper)
        {
            return true;
        }
        if (ownPaper >= needPaper && material.lv == template.lv && material.slot == template.slot && material.rarity < template.rarity && KItemStone.StoneForBuild(material) + ownStone >= needStone)
        {
            return true;
        }
        if (template.lv > 1 && material.lv == template.lv - Step && material.slot == template.slot && material.rarity == template.rarity && KItemStone.StoneForBuild(material) / 5 + ownStone >= needStone && KItemPaper.NeedCountForBuild(material) / 5 + ownPaper >= needPaper)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Fills the detail panel for the crystal, paper or stone tabs. A null item comes from the plus
    /// icon: it shows random-merge slots and keeps the button disabled until materials are picked.
    /// The cost is (level-1)*100 gold; for example, crystal level 4 costs 300 and turns red when it
    /// exceeds the player's gold.
    /// </summary>
    void ShowItemDetail(KItem item)
    {
        equipDetailContainer.SetActive(true);
        tipLabel.gameObject.SetActive(false);

        equipDetailBg.height = 80;

        if (currentBuildContainer != null)
        {
            currentBuildContainer.SetActive(true);
        }  

        if (item == null)
        {
            ShowRandomIcons();
            equipInfo.UpdateWithItem(null);
            targetEquipIcon.InitWithName("UI_Point01");
            crystalButton.isEnabled = false;
            if (currentType == UpgradeType.UpgradeCrystal)
            {
                crystalCost.text = ((currentCrystalLevel - 1) * 100).ToString();
                if ((currentCrystalLevel - 1) * 100 > KPlayer.GetInstance().gold)
                {
                    crystalCost.color = Color.red;
                }
                else
                {
                    crystalCost.color = Color.white;
                }
                equipInfo.title.text = currentCrystalLevel.ToString() + KConfig.Txt("ui_build_16");
                equipInfo.description.text = string.Format(KConfig.Txt("ui_build_17"), currentCrystalLevel - 1, currentCrystalLevel);
            }
            else if (currentType == UpgradeType.UpgradeDesignPaper)
            {
                // The paper title uses the lower bound of the band; for example, level 3 shows 21,
                // and the description merges from 11 (level 2) to 21.
                equipInfo.title.text = string.Format(KConfig.Txt("ui_build_18"), currentPaperLevel * Step - 9, RarityString(currentPaperRarity));
                equipInfo.description.text = string.Format(KConfig.Txt("ui_build_19"), (currentPaperLevel - 1) * Step - 9, RarityString(currentPaperRarity), currentPaperLevel * Step - 9, RarityString(currentPaperRarity));
                crystalCost.text = ((currentPaperLevel - 1) * 100).ToString();
                if ((currentPaperLevel - 1) * 100 > KPlayer.GetInstance().gold)
                {
                    crystalCost.color = Color.red;
                }
                else
                {
                    crystalCost.color = Color.white;
                }
            }
        }
        else
        {
            equipInfo.UpdateWithItem(item);
            targetEquipIcon.InitWithItem(item, false, false, false);
            KItem material = item;
            // Lower-tier material id per tab: stone id-1, paper GetLowId, crystal id-100 (20403
            // gives 20303).
            int matId = currentType == UpgradeType.UpgradeStone ? item.itemId - 1 : currentType == UpgradeType.UpgradeDesignPaper ? (item as KItemPaper).GetLowId() : item.itemId - 100;
            ShowItemMaterial(material, matId);
        }
    }

    void ShowEquipTempDetail(KEquipTemplate template)
    {
        equipDetailContainer.SetActive(true);
        equipBuildContainer.SetActive(true);

        tipLabel.gameObject.SetActive(false);

        targetEquipIcon.InitWithEquipTemplate(template, false, false);
        equipInfo.UpdateWithTemplate(template);

        ShowEquipMaterial(template);
    }

	/// <summary>
	/// Shows the paper and stone counts for building a template and enables the button from the
	/// cached flag in currentSlotTemplates. Rarity 0 builds need no paper, so the paper icon is
	/// hidden and the stone icon moves left to take its place. Merge labels appear when lower-tier
	/// items could be merged to supply the material.
	/// </summary>
	void ShowEquipMaterial(KEquipTemplate template)
	{
	    bool buildEnable = currentSlotTemplates[template];

	    if(template.rarity == 0)
	    {
	        itemPaper.gameObject.SetActive(false);
	        itemStone.gameObject.transform.localPosition = new Vector3(-338, -138, 1);
	    }
	    else
	    {
	        itemPaper.gameObject.SetActive(true);
            itemStone.gameObject.transform.localPosition = new Vector3(-265, -138, 1);
	        itemPaper.InitWithItem(KItem.BuildItem(KItemPaper.IdForEquipBuild(template)), false, false, true);
	        int cPaperCount = KItemPaper.CurrentCountForBuild(template);
	        int pPaperCount = KItemPaper.NeedCountForBuild(template);

	        paperCurrent.text = cPaperCount.ToString();
	        paperRequired.text = "/" + pPaperCount.ToString();
	        paperCurrent.color = cPaperCount < pPaperCount ? new Color(1, 0, 0) : new Color(1, 1, 1);
            int paperId = KItemPaper.IdForEquipBuild(template);
            equipPaperMergeLabel.SetActive(KItemPaper.MergeCountForId(paperId) > 0);
        }
	    itemStone.InitWithItem(KItem.BuildItem(KItemStone.IdForEquipLevel(template)), false, false, true);
        int cStoneCount = KItemStone.CurrentCountForBuild(template);
        int pStoneCount = KItemStone.StoneForBuild(template);

        stoneCurrent.text = cStoneCount.ToString();
        stoneRequired.text = "/" + pStoneCount.ToString();
        stoneCurrent.color = cStoneCount < pStoneCount ? new Color(1, 0, 0) : new Color(1, 1, 1);

        equipStoneMergeLabel.SetActive(KItemStone.MergeCountForId(KItemStone.IdForEquipLevel(template)) > 0);

        equipButton.isEnabled = buildEnable;
        // Gold cost rises every Step levels; for example, lv 25 gives 1000*(2+1) = 3000.
        int cost = 1000 * (template.lv / Step + 1);
        buildEquipCost.text = cost.ToString();
        buildEquipCost.color = cost > KPlayer.GetInstance().gold ? Color.red : Color.white;
    }

	/// <summary>
	/// Shows the single material needed for a fixed-target merge, which always takes 5 units. The
	/// button follows the gray state of selectedIcon, so selectedIcon must be set before this runs.
	/// </summary>
	void ShowItemMaterial(KItem item, int materialId)
	{
        bool craftable = !selectedIcon.isGray();
        
        foreach (KUIItemRect i in randomMaterialRects)
        {
            i.gameObject.SetActive(false);
        }
        materialRect.gameObject.SetActive(true);
        
        int totalCount = KPlayer.GetInstance().items.ContainsKey(materialId) ? KPlayer.GetInstance().items[materialId].itemCount : 0;
        materialRect.InitWithItem(KItem.BuildItem(materialId), false, false, false);
        // UpgradeClicked reads the count back from this text with Substring(8, Length-13): 8
        // characters for the colour tag and 5 for "[-]/5". For example, "[ffffff]12[-]/5" yields
        // "12". The two formats must stay in step.
        materialCountLabel.text = (totalCount < 5 ? "[ff0000]" : "[ffffff]") + totalCount.ToString() + "[-]/5";

        int crystalCost = 0;
        switch(currentType)
        {
            case UpgradeType.UpgradeCrystal:
                // Cost from the hundreds digits of the material; for example, 20303/100 = 203,
                // %100 = 3, giving 300 gold.
                crystalCost = materialId / 100 % 100 * 100;
                mergeLabel.SetActive(KItem.MergeableCount(materialId, 100, currentCrystalLevel - 1) > 0);
                break;
            case UpgradeType.UpgradeDesignPaper:
                crystalCost = materialId / 100 % 100 * 100;
                mergeLabel.SetActive(KItemPaper.MergeCountForId(materialId) > 0);
                break;
            case UpgradeType.UpgradeStone:
                // For example, stone material 4003 costs 300 gold.
                crystalCost = (materialId - 4000) * 100;
                mergeLabel.SetActive(KItemStone.MergeCountForId(materialId) > 0);
                break;
        }

        this.crystalCost.text = crystalCost.ToString();
        this.crystalCost.color = crystalCost > KPlayer.GetInstance().gold ? Color.red : Color.white;

        crystalButton.isEnabled = craftable;
	}

    /// <summary>
    /// Applies a level picked from a drop list or set by code. The stone tab has no levels and
    /// ignores lv, which is why StoneCallback can pass 0. The paper label shows the band; for
    /// example, lv 3 gives "Lv21-30".
    /// </summary>
    public void ChangeItemLevel(int lv)
    {
        touchPanel.SetActive(false);
        switch (currentType)
        {
            case UpgradeType.UpgradeCrystal:
                crystalDropList.CloseList();
                currentCrystalLevel = lv;
                ShowCrystalsForLevel();
                crystalLevelLabel.text = "Lv" + lv;
                break;
            case UpgradeType.UpgradeDesignPaper:
                paperDropList.CloseList();
                ShowPaperForLevel(lv);
                paperLevelLabel.text = "Lv" + (lv * Step - 9) + "-" + (lv * Step);
                break;
            case UpgradeType.UpgradeStone:
                ShowStoneForLevel();
                break;
        }
    }

    delegate bool ShouldGray(KItem item);
    /// <summary>
    /// Creates an icon for every configured item whose id string has exactly keyLen characters and
    /// starts with prefix. For example, crystal level 3 uses prefix "203" and length 5, matching
    /// 20300 to 20399. The predicate decides the gray state, and the name gets a "0"/"1" prefix so
    /// the alphabetic sort lists available items first.
    /// </summary>
    void ShowItemsForLevel(UIGrid grid, UIScrollView scroll, string prefix, int keyLen, ShouldGray g)
    {
        KUIWindow.EmptyGrid(grid);
        foreach (DictionaryEntry entry in (System.Collections.Specialized.IOrderedDictionary)KConfig.itemData)
        {
            string itemId = entry.Key.ToString();
            if (itemId.Length == keyLen && itemId.StartsWith(prefix))
            {
                KItem item = KItem.BuildItem(int.Parse(itemId));
                
                KUIItemRect icon = NGUITools.AddChild(grid.gameObject, prefabItemIcon).GetComponent<KUIItemRect>();
                icon.InitWithItem(item, true, false, false);

                icon.GrayItem(g(item));
                icon.name = (icon.isGray() ? "1" : "0") + item.itemId.ToString();
 
                ConfigItemIcon(icon, scroll);
            }
        }
    }

    /// <summary>
    /// Rescans the config only when the level changes, then always redraws the grid. Low ids match
    /// when id/100 equals 300+lv. Ids of 300000 and above match when id/100 falls in
    /// (3000+(lv-1)*10, 3000+lv*10]; for example, lv 2 covers 301100 to 302099.
    /// </summary>
    void ShowPaperForLevel(int lv, bool forceUpdate = false)
    {
        if (lv != currentPaperLevel)
        {
            currentPaperLevel = lv;
            int lowLv = 300 + currentPaperLevel;
            int highLv = 3000 + currentPaperLevel * Step;
            int lastHighLv = 3000 + (currentPaperLevel - 1) * Step;
            currentLevelPapers.Clear();
            foreach (DictionaryEntry entry in (System.Collections.Specialized.IOrderedDictionary)KConfig.itemData)
            {
                int itemId = int.Parse(entry.Key.ToString());
                if (KItem.IsItemType(KItem.ItemType.Paper, itemId))
                {
                    if(itemId >= 300000)
                    {
                        if(itemId / 100 <= highLv && itemId / 100 > lastHighLv)
                        {
                            KItem item = KItem.BuildItem(itemId);
                            currentLevelPapers.Add(item as KItemPaper);
                        }
                    }
                    else if (itemId / 100 == lowLv)
                    {
                        KItem item = KItem.BuildItem(itemId);
                        currentLevelPapers.Add(item as KItemPaper);
                    }                
                }
            }
        }
        ShowPaperForBuild();
        ShowEmptyTipHideBuild();
    }

    /// <summary>
    /// Draws the cached papers of the current rarity. Each one is gray when mergeable plus owned
    /// units of its lower-tier id total fewer than 5. A plus icon with no item is added last and
    /// opens random-merge mode when clicked.
    /// </summary>
    void ShowPaperForBuild()
    {
        KUIWindow.EmptyGrid(paperGrid);
        foreach (KItemPaper paper in currentLevelPapers)
        {
            if ((short)paper.color == currentPaperRarity)
            {
                KUIItemRect icon = NGUITools.AddChild(paperGrid.gameObject, prefabItemIcon).GetComponent<KUIItemRect>();
                icon.gameObject.transform.localScale = new Vector3(1, 1, 1);
                icon.InitWithItem(paper, true, false, false);

                int id = paper.GetLowId();
                int count = KItemPaper.MergeCountForId(id) + (KPlayer.GetInstance().items.ContainsKey(id) ? KPlayer.GetInstance().items[id].itemCount : 0);
                if (count < 5)
                {
                    icon.GrayItem(true);
                    icon.name = "1" + id.ToString();
                }
                else
                {
                    icon.GrayItem(false);
                    icon.name = "0" + id.ToString();
                }

                ConfigItemIcon(icon, paperScroll);
            }
        }

        KUIItemRect plus = NGUITools.AddChild(paperGrid.gameObject, prefabItemIcon).GetComponent<KUIItemRect>();
        plus.InitWithName("UI_Point01");
        plus.canHighlight = true;
        ConfigItemIcon(plus, paperScroll);

        paperGrid.Reposition();
        paperScroll.ResetPosition();
        ShowEmptyTipHideBuild();
    }

    /// <summary>
    /// Lists every stone type except 4001. Each is grayed unless stones one id below, owned plus
    /// mergeable, reach 5.
    /// </summary>
    void ShowStoneForLevel()
    {
        KUIWindow.EmptyGrid(stoneGrid);
        foreach (DictionaryEntry entry in (System.Collections.Specialized.IOrderedDictionary)KConfig.itemData)
        {
            string itemId = entry.Key.ToString();
            int itemIdVal = int.Parse(itemId);
            if (KItem.IsItemType(KItem.ItemType.Stone, itemIdVal) && itemIdVal != 4001)
            {
                KItem item = KItem.BuildItem(int.Parse(itemId));
                KUIItemRect icon = NGUITools.AddChild(stoneGrid.gameObject, prefabItemIcon).GetComponent<KUIItemRect>();
                icon.InitWithItem(item, true, false, false);

                int count = KItemStone.MergeCountForId(item.itemId - 1) + (KPlayer.GetInstance().items.ContainsKey(item.itemId - 1) ? KPlayer.GetInstance().items[item.itemId - 1].itemCount : 0);
                if (count < 5)
                {
                    icon.GrayItem(true);
                    icon.name = "1" + itemIdVal.ToString();
                }
                else
                {
                    icon.GrayItem(false);
                    icon.name = "0" + itemIdVal.ToString();
                }
                
                ConfigItemIcon(icon, stoneScroll);
            }
        }
        stoneGrid.Reposition();
        ShowEmptyTipHideBuild();
    }

    /// <summary>
    /// Crystals of currentCrystalLevel come from ShowItemsForLevel with prefix 200+level. Each is
    /// gray unless crystals of the same type one level lower (id-100), owned plus mergeable, reach
    /// 5. A plus icon for random merge is added last.
    /// </summary>
    void ShowCrystalsForLevel()
    {
        ShowItemsForLevel(crystalGrid, crystalScroll, (200 + currentCrystalLevel).ToString(), 5, delegate (KItem item)
        {
            int crystalType = (int)(item as KItemCrystal).crystalType;
            int totalCount = KItem.MergeableCount(item.itemId - 100, 100, currentCrystalLevel - 1) + (KPlayer.GetInstance().items.ContainsKey(item.itemId - 100) ? KPlayer.GetInstance().items[item.itemId - 100].itemCount : 0);
            if (totalCount < 5)
            {
                return true;
            }
            return false;
        });

        KUIItemRect plus = NGUITools.AddChild(crystalGrid.gameObject, prefabItemIcon).GetComponent<KUIItemRect>();
        plus.InitWithName("UI_Point01");
        plus.canHighlight = true;
        ConfigItemIcon(plus, crystalScroll);

        crystalGrid.Reposition();
        crystalScroll.ResetPosition();
        ShowEmptyTipHideBuild();
    }

    /// <summary>
    /// Puts the panel back into its nothing-selected state with the tab's hint text. Every grid
    /// rebuild calls this, so no stale detail stays visible over a new list.
    /// </summary>
    void ShowEmptyTipHideBuild()
    {
        switch (currentType)
        {
            case UpgradeType.UpgradeEquipment:
                tipLabel.text = KConfig.Txt("ui_build_20");
                break;
            case UpgradeType.UpgradeCrystal:
                tipLabel.text = KConfig.Txt("ui_build_21");
                break;
            case UpgradeType.UpgradeDesignPaper:
                tipLabel.text = KConfig.Txt("ui_build_22");
                break;
            case UpgradeType.UpgradeStone:
                tipLabel.text = KConfig.Txt("ui_build_23");
                break;
            case UpgradeType.UpgradeSpecial:
                tipLabel.text = KConfig.Txt("ui_build_24");
                break;
        }

        tipLabel.gameObject.SetActive(true);

        equipDetailContainer.SetActive(false);
        if (currentBuildContainer != null)
        {
            currentBuildContainer.SetActive(false);
        }
    }

    /// <summary>
    /// Redraws the equipment grid from currentSlotTemplates without recomputing buildability. Names
    /// sort higher level first, then higher rarity: "{0:D2}{1}{2:D4}" of 300-lv, 9-rarity and id
    /// turns lv 25, rarity 3, id 17 into "27560017", so lv 40 ("260…") sorts ahead of it.
    /// </summary>
    public void ShowEquipmentsForBuild()
	{
        KUIWindow.EmptyGrid(equipGrid);

	    foreach (KeyValuePair<KEquipTemplate, bool> kv in currentSlotTemplates)
	    {
            KUIItemRect icon = NGUITools.AddChild(equipGrid.gameObject, prefabItemIcon).GetComponent<KUIItemRect>();
            icon.gameObject.transform.localScale = new Vector3(1, 1, 1);
            icon.InitWithEquipTemplate(kv.Key, true, false);

            icon.GrayItem(!kv.Value);
            icon.name = string.Format("{0:D2}{1}{2:D4}", 300 - kv.Key.lv, 9 - kv.Key.rarity, kv.Key.id);

            ConfigItemIcon(icon, equipScroll);
        }


        equipGrid.Reposition();
        if (resetScroll)
        {
            equipScroll.ResetPosition();
        }
        else
        {
            resetScroll = true;
        }
        ShowEmptyTipHideBuild();
    }

    /// <summary>
    /// One-shot flag: when false, the next ShowEquipmentsForBuild keeps the scroll position and
    /// sets it back to true.
    /// </summary>
    bool resetScroll = true;

    #region NGUI method
    /// <summary>
    /// Fixed-level handlers that NGUI buttons can bind to by name, each forwarding to
    /// ChangeItemLevel.
    /// </summary>
    public void ChangeLevel2()
    {
        ChangeItemLevel(2);
    }

    public void ChangeLevel3()
    {
        ChangeItemLevel(3);
    }

    public void ChangeLevel4()
    {
        ChangeItemLevel(4);
    }

    public void ChangeLevel5()
    {
        ChangeItemLevel(5);
    }

    public void ChangeLevel6()
    {
        ChangeItemLevel(6);
    }

    public void ChangeLevel7()
    {
        ChangeItemLevel(7);
    }

    public void ChangeLevel8()
    {
        ChangeItemLevel(8);
    }

    public void ChangeLevel9()
    {
        ChangeItemLevel(9);
    }

    public void ChangeLevel10()
    {
        ChangeItemLevel(10);
    }

    /// <summary>
    /// Drop list target. The level arrives as a boxed int set in Init.
    /// </summary>
    public void ChangeItemLevelWithObj(object i)
    {
        ChangeItemLevel((int)i);
    }

    /// <summary>
    /// Tab button handlers; SwitchToType ignores a click on the tab already shown.
    /// </summary>
    public void EquipTabClicked()
    {
        SwitchToType(UpgradeType.UpgradeEquipment);
    }

    public void CrystalTabClicked()
    {
        SwitchToType(UpgradeType.UpgradeCrystal);
    }

    public void PaperTabClicked()
    {
        SwitchToType(UpgradeType.UpgradeDesignPaper);
    }

    public void StoneTabClicked()
    {
        SwitchToType(UpgradeType.UpgradeStone);
    }

    public void SpecialEquipClicked()
    {
        SwitchToType(UpgradeType.UpgradeSpecial);
    }

    /// <summary>
    /// Loads the special quest config on first use, then fetches statuses from the server. The grid
    /// is drawn only when RequestSpecialIndex succeeds and calls ShowSpecialEquipsContinue.
    /// </summary>
    public void ShowSpecialEquips()
    {
        ShowEmptyTipHideBuild();

        if (KConfig.equipBuildQuestData == null)
        {
            KConfig.equipBuildQuestData = KResManager.LoadJsonData("equipBuildQuest.json");
        }

        ShowEmptyTipHideBuild();
        StartCoroutine(RequestSpecialIndex());
    }

    /// <summary>
    /// Returns the first owned hero whose template id matches, or null if the player has none.
    /// </summary>
    public static KCharacter GetHeroForSpecialEquip(int heroTempId)
    {
        foreach (KeyValuePair<int, KCharacter> heroEntry in KPlayer.GetInstance().heroes)
        {
            if (heroEntry.Value.heroId == heroTempId)
            {
                return heroEntry.Value;
            }
        }
        return null;
    }

    /// <summary>
    /// Puts a status badge at the icon's bottom right. The icon's last child is reused if it
    /// carries the "SpecialSt" tag; otherwise a new sprite is created, which needs that tag to
    /// exist in the project's tag list. Build states use an empty sprite name. The gray colour for
    /// the top level is set only when the badge is created; reuse changes just the sprite name.
    /// </summary>
    void AddStatusSpToItem(SpecialEquipStatus st, KUIItemRect r)
    {
        string spTag = "SpecialSt";
        string spName = string.Empty;
        Color color = Color.white;
        switch(st)
        {
            case SpecialEquipStatus.SpecialEquipCanBuild:
                break;
            case SpecialEquipStatus.SpecialEquipCanLvUp:
                spName = "UI_Point08";
                break;
            case SpecialEquipStatus.SpecialEquipCanNotBuild:
                break;
            case SpecialEquipStatus.SpecialEquipGetReward:
                spName = "UI_Point09";
                break;
            case SpecialEquipStatus.SpecialEquipInQuest:
                spName = "UI_Point010";
                break;
            case SpecialEquipStatus.SpecialEquipLvTop:
                spName = "UI_Point08";
                color = Color.gray;
                break;
        }

        GameObject subIcon = null;
        if (r.transform.GetChild(r.transform.childCount - 1).tag == spTag)
                subIcon = r.transform.GetChild(r.transform.childCount - 1).gameObject;
            
        if (subIcon == null)
        {
            GameObject g = new GameObject();
            g.tag = spTag;
            g.transform.parent = r.transform;
            UISprite s = g.AddComponent<UISprite>();
            s.atlas = KPrefabSet.Instance().pfIconAtlas;
            s.spriteName = spName;
            s.depth = 80;
            s.width = s.height = 38;
            s.color = color;
            g.transform.localPosition = new Vector3(30, -30, 0);
            g.transform.localScale = new Vector3(1, 1, 1);
        }
        else
        {
            subIcon.GetComponent<UISprite>().spriteName = spName;
        }
    }

    /// <summary>
    /// Rebuilds the special grid from the quest config and specialIndexData. The icon to re-select
    /// is the current selection's id or, once, upgradeEqId. Server status 5 and owned equipment
    /// both show a level-up badge. Other templates show build progress (status 0), in-quest (1 to
    /// 3) or reward (4), provided the owning hero is high rank; otherwise they are grayed.
    /// </summary>
    public void ShowSpecialEquipsContinue()
    {
        int swichToSlot = -1;
        if(selectedSpecialRect != null)
        {
            swichToSlot = selectedSpecialRect.equip != null ? selectedSpecialRect.equip.equipId : selectedSpecialRect.template.id;
        }
        else if(upgradeEqId != 0)
        {
            swichToSlot = upgradeEqId;
            upgradeEqId = 0;
        }

        KUIWindow.EmptyGrid(specialEquipsGrid);
        List<KEquipment> equips = new List<KEquipment>();
        foreach (var kv in KPlayer.GetInstance().equips)
        {
            if (kv.Value.equipTemplate.heroId > 0)
            {
                equips.Add(kv.Value);
            }
        }

        int indexInGrid = 0;
        foreach (DictionaryEntry entry in (System.Collections.Specialized.IOrderedDictionary)KConfig.equipBuildQuestData)
        {
            JsonData questData = (JsonData)entry.Value;
            int equipId = KPersist.AsInt(questData["id"]);
            KEquipTemplate template = KEquipTemplate.GetTemplate(equipId);
            KHeroTemplate hero = KHeroTemplate.GetHeroTemplate(template.heroId);
            if (hero == null || hero.isDummyHero)
            {
                continue;
            }
            KEquipment playerEquip = null;
            foreach (KEquipment el in equips)
            {
                if (el.equipId == equipId)
                {
                    playerEquip = el;
                    break;
                }
            }
            KUIItemRect icon = NGUITools.AddChild(specialEquipsGrid.gameObject, prefabItemIcon).GetComponent<KUIItemRect>();

            if (KPersist.AsInt(specialIndexData[equipId.ToString()]["status"]) == 5)
            {
                foreach (KeyValuePair<int, KEquipment> kv in KPlayer.GetInstance().equips)
                {
                    if(kv.Value.equipId == equipId)
                    {
                        if (equipId == swichToSlot)
                        {
                            // The icon has already been added, so childCount here is its 1-based
                            // position in the grid.
                            indexInGrid = specialEquipsGrid.transform.childCount;
                            selectedSpecialRect = icon;
                        }
                        icon.InitWithEquip(kv.Value, true, false, false);
                        icon.SetShowCount(false);
                        int level = kv.Value.requiredLv;
                        if (!CanSpecialEquipLvUp(level, kv.Value.equipTemplate.heroId))
                        {
                            specialEquipStausDic[kv.Value.equipTemplate.id] = SpecialEquipStatus.SpecialEquipLvTop;
                            AddStatusSpToItem(SpecialEquipStatus.SpecialEquipLvTop, icon);
                        }
                        else
                        {
                            specialEquipStausDic[kv.Value.equipTemplate.id] = SpecialEquipStatus.SpecialEquipCanLvUp;
                            AddStatusSpToItem(SpecialEquipStatus.SpecialEquipCanLvUp, icon);
                        }                        
                        break;
                    }
                }
            }
            else if (playerEquip != null)
            {
                if (equipId == swichToSlot)
                {
                    indexInGrid = specialEquipsGrid.transform.childCount;
                    selectedSpecialRect = icon;
                }
                icon.InitWithEquip(playerEquip, true, false, false);
                icon.SetShowCount(false);
                int level = playerEquip.requiredLv;
                if (!CanSpecialEquipLvUp(level, playerEquip.equipTemplate.heroId))
                {
                    specialEquipStausDic[playerEquip.equipTemplate.id] = SpecialEquipStatus.SpecialEquipLvTop;
                    AddStatusSpToItem(SpecialEquipStatus.SpecialEquipLvTop, icon);
                }
                else
                {
                    specialEquipStausDic[playerEquip.equipTemplate.id] = SpecialEquipStatus.SpecialEquipCanLvUp;
                    AddStatusSpToItem(SpecialEquipStatus.SpecialEquipCanLvUp, icon);
                } 
            }
            else
            {
                if (equipId == swichToSlot)
                {
                    indexInGrid = specialEquipsGrid.transform.childCount;
                    selectedSpecialRect = icon;
                }
                icon.InitWithEquipTemplate(template, true, false);
                icon.SetShowCount(false);
                KCharacter heroToEquip = GetHeroForSpecialEquip(template.heroId);
                if (heroToEquip != null && heroToEquip.isHighRank())
                {
                    int stat = KPersist.AsInt(specialIndexData[template.id.ToString()]["status"]);
                    if (stat == 0)
                    {
                        specialEquipStausDic[template.id] = SpecialEquipStatus.SpecialEquipCanBuild;
                        icon.SetShowCount(true);
                        int completed = 0;
                        foreach (DictionaryEntry processEntry in (System.Collections.Specialized.IOrderedDictionary)specialIndexData[template.id.ToString()]["process"])
                        {
                            if (KPersist.AsInt((JsonData)processEntry.Value) > 0)
                                completed++;
                        }
                        // Build progress counts the "process" entries above 0; for example, two of
                        // three quests done shows "2/3".
                        icon.countLabel.text = completed + "/" + specialIndexData[template.id.ToString()]["process"].Count;
                    }
                    else if (stat >= 1 && stat <= 3)
                    {
                        specialEquipStausDic[template.id] = SpecialEquipStatus.SpecialEquipInQuest;
                        AddStatusSpToItem(SpecialEquipStatus.SpecialEquipInQuest, icon);
                    }
                    else if (stat == 4)
                    {
                        specialEquipStausDic[template.id] = SpecialEquipStatus.SpecialEquipGetReward;
                        AddStatusSpToItem(SpecialEquipStatus.SpecialEquipGetReward, icon);
                    }
                }
                else
                {
                    specialEquipStausDic[template.id] = SpecialEquipStatus.SpecialEquipCanNotBuild;
                    icon.GrayItem(true);
                }
            }

            UIDragScrollView dragSv = icon.gameObject.AddComponent<UIDragScrollView>();
            dragSv.scrollView = specialEquipsScroll;
            icon.OnClickNotify += OnSpecialEquipClicked;
        }
        specialEquipsGrid.Reposition();

        // On refresh, the grid scrolls so the selected icon is visible. For example, icon 20 of 30
        // gives a vertical drag of 20/30, about 0.67, while the first 12 positions just reset. The
        // icon is then clicked to restore the detail panel.
        if (isRefresh)
        {
            if (indexInGrid <= 12)
            {
                specialEquipsScroll.ResetPosition();
            }
            else
            {
                specialEquipsScroll.SetDragAmount(0f, 1.0f * indexInGrid / specialEquipsGrid.transform.childCount, false);
            }
            selectedSpecialRect.OnClick();
        }
        else
        {
            specialEquipsScroll.ResetPosition();
        }
    }

    /// <summary>
    /// Shows an owned special equipment with its hero and switches the left panel to level-up mode,
    /// hiding the quest and reward parts.
    /// </summary>
    void UpdateSpecialEquipDetail(KEquipment equip)
    {
        specialEquip.InitWithEquip(equip, false, false, false);
        specialEquipInfo.UpdateWithEquipment(equip);

        specialHero.text = KConfig.Txt("ui_build_25") + KConfig.heroTemplates[equip.equipTemplate.heroId].name;

        specialEquipInfo.UpdateWithEquipment(equip);
        questContainer.gameObject.SetActive(false);
        equipRewardButton.gameObject.SetActive(false);
        specialLvUpContainer.gameObject.SetActive(true);
    }

    /// <summary>
    /// Selects a special icon. A second click on the selected icon deselects it, unless a refresh
    /// is re-selecting it. Owned equipment shows the level-up panel. Unowned equipment shows the
    /// reward button at status 4; otherwise it shows the quest list, or a hint when the owning hero
    /// is not high rank. The quest list is refreshed in both of these cases.
    /// </summary>
    void OnSpecialEquipClicked(KUIItemRect r)
    {
        if (!isRefresh && selectedSpecialRect == r)
        {
            selectedSpecialRect = null;
            specialLeftContainer.SetActive(false);
            ShowEmptyTipHideBuild();
            return;
        }

        tipLabel.gameObject.SetActive(false);

        if (selectedSpecialRect != null)
            selectedSpecialRect.Unhighlight();
        isRefresh = false;
        selectedSpecialRect = r;
        specialLeftContainer.SetActive(true);
        specialTipLabel.gameObject.SetActive(false);
        if (r.equip != null)
        {
            UpdateSpecialEquipDetail(r.equip);

            ShowLvUpContainer();
        }
        else
        {
            specialEquip.InitWithEquipTemplate(r.template, false, false);
            specialEquip.UpdateWithEquipTemplate(r.template);

            specialHero.text = KConfig.Txt("ui_build_25") + KConfig.heroTemplates[r.template.heroId].name;
            specialEquipInfo.UpdateWithTemplate(r.template);

            specialLvUpContainer.gameObject.SetActive(false);

            if (KPersist.AsInt(specialIndexData[r.template.id.ToString()]["status"]) == 4)
            {
                questContainer.gameObject.SetActive(false);
                equipRewardButton.gameObject.SetActive(true);
            }
            else
            {
                KCharacter heroForEq = GetHeroForSpecialEquip(r.template.heroId);
                if (heroForEq != null && heroForEq.isHighRank())
                {
                    questContainer.gameObject.SetActive(true);
                }
                else
                {
                    questContainer.gameObject.SetActive(false);
                    specialTipLabel.gameObject.SetActive(true);
                    specialTipLabel.text = string.Format(KConfig.Txt("ui_build_26"), KUtil.ColorToString(KUtil.ColorForRarity(2), KConfig.heroTemplates[r.template.heroId].name + "+ 2"));
                }
                equipRewardButton.gameObject.SetActive(false);
                RefreshQuestList();
            }
        }        
    }

    /// <summary>
    /// Level-up is allowed while the equipment's required level is below both the owning hero's
    /// level and the number of rows in the level-up table. It is false when the hero is not owned.
    /// </summary>
    bool CanSpecialEquipLvUp(int lv, int heroId)
    {
        KCharacter heroForEq = GetHeroForSpecialEquip(heroId);
        return heroForEq != null && lv < heroForEq._heroLvl && lv < KConfig.equipRequiredLvUpData.Count;
    }

    /// <summary>
    /// Draws the materials and gold for the next level-up, using the table row keyed by the current
    /// required level. One material is centred, two sit at ±70, and three at -110, 0 and 110. Gold
    /// does not affect the button; EquipLvUpClicked checks gold. The button needs every material
    /// count met and the equipment not at its top level.
    /// </summary>
    void ShowLvUpContainer()
    {
        int lv = selectedSpecialRect.equip.requiredLv;
        bool isMax = !CanSpecialEquipLvUp(lv, selectedSpecialRect.equip.equipTemplate.heroId);
        JsonData materialJson = null;
        int gold = 0;
        if(KPersist.ContainsKey(KConfig.equipRequiredLvUpData, lv.ToString()))
        {
            materialJson = KConfig.equipRequiredLvUpData[lv.ToString()]["item"];
            gold = KPersist.AsInt(KConfig.equipRequiredLvUpData[lv.ToString()]["gold"]);
        }
        
        KUIItemRect[] materials = new KUIItemRect[]
        {
            specialUpMaterial1,
            specialUpMaterial2,
            specialUpMaterial3
        };
        if (materialJson == null || materialJson.Count == 0)
        {
            specialUpMaterial1.gameObject.SetActive(true);
            specialUpMaterial1.transform.localPosition = new Vector3(0, specialUpMaterial1.transform.localPosition.y, 0);
            specialUpMaterial2.gameObject.SetActive(false);
            specialUpMaterial3.gameObject.SetActive(false);            
            specialUpMaterial1.InitWithItem(null, false, false, true);
        }
        else if (materialJson.Count == 1)
        {
            specialUpMaterial1.gameObject.SetActive(true);
            specialUpMaterial1.transform.localPosition = new Vector3(0, specialUpMaterial1.transform.localPosition.y, 0);
            specialUpMaterial2.gameObject.SetActive(false);
            specialUpMaterial3.gameObject.SetActive(false);
        }
        else if(materialJson.Count == 2)
        {
            specialUpMaterial1.gameObject.SetActive(true);
            specialUpMaterial2.gameObject.SetActive(true);
            specialUpMaterial1.transform.localPosition = new Vector3(-70, specialUpMaterial1.transform.localPosition.y, 0);
            specialUpMaterial2.transform.localPosition = new Vector3(70, specialUpMaterial2.transform.localPosition.y, 0);
            specialUpMaterial3.gameObject.SetActive(false);
        }
        else
        {
            specialUpMaterial1.gameObject.SetActive(true);
            specialUpMaterial2.gameObject.SetActive(true);
            specialUpMaterial3.gameObject.SetActive(true);
            specialUpMaterial1.transform.localPosition = new Vector3(-110, specialUpMaterial1.transform.localPosition.y, 0);
            specialUpMaterial2.transform.localPosition = new Vector3(0, specialUpMaterial2.transform.localPosition.y, 0);
            specialUpMaterial3.transform.localPosition = new Vector3(110, specialUpMaterial3.transform.localPosition.y, 0);
        }

        bool enough = true;
        if (materialJson != null)
        {
            int itemId = 0;
            int count = 0;
            int ownCount = 0;
            int j = 0;
            int stoneMergeCount = 0;
            foreach (DictionaryEntry entry in (System.Collections.Specialized.IOrderedDictionary)materialJson)
            {
                itemId = int.Parse(entry.Key.ToString());
                count = int.Parse(entry.Value.ToString());
                materials[j].InitWithItem(KItem.BuildItem(itemId), false, false, false);
                ownCount = KPlayer.GetInstance().items.ContainsKey(itemId) ? KPlayer.GetInstance().items[itemId].itemCount : 0;
                stoneMergeCount = KItemStone.MergeCountForId(itemId);
                
                if (ownCount < count)
                {
                    specialMatLabels[j++].text = "[ff0000]" + ownCount + "[-]" + "/" + count;
                    enough = false;
                }
                else
                {
                    specialMatLabels[j++].text = ownCount + "/" + count;
                }
            }
        }
        bool canBuy = true;
        if (!isMax)
        {
            spEqLvMaxLabel.gameObject.SetActive(false);
            requireMoney.gameObject.SetActive(true);
            requireMoney.text = gold.ToString();

            if (gold > KPlayer.GetInstance().gold)
            {
                canBuy = false;
                requireMoney.color = Color.red;
            }
            else
            {
                canBuy = true;
                requireMoney.color = Color.white;
            }
        }
        else
        {
            // At the top level, the count labels are cleared and the max label replaces the gold
            // cost.
            foreach (UILabel l in specialMatLabels)
            {
                l.text = string.Empty;
            }
            spEqLvMaxLabel.gameObject.SetActive(true);
            requireMoney.gameObject.SetActive(false);
        }
        SpecialEquipStatus st = isMax ? SpecialEquipStatus.SpecialEquipLvTop : SpecialEquipStatus.SpecialEquipCanLvUp;
        specialEquipStausDic[selectedSpecialRect.equip.equipTemplate.id] = st;
        specialUpBtn.isEnabled = enough && st != SpecialEquipStatus.SpecialEquipLvTop;
        AddStatusSpToItem(specialEquipStausDic[selectedSpecialRect.equip.equipTemplate.id], selectedSpecialRect);
    }

    /// <summary>
    /// Builds one row per "quest1", "quest2", … key of the selected template, stopping at the first
    /// missing number. Status 4 marks every quest finished. A status equal to the quest number
    /// marks it accepted and passes the progress. Otherwise, progress at or above the first
    /// sub-entry's "count" marks it finished. A completed quest re-requests the index with
    /// isRefresh set.
    /// </summary>
    void RefreshQuestList()
    {
        KUIWindow.EmptyGrid(specialQuestsGrid);
        List<KUIEquipQuestItem> childItems = new List<KUIEquipQuestItem>(3);
        bool hasProcessQuests = false;
        foreach(DictionaryEntry entry in (System.Collections.Specialized.IOrderedDictionary)KConfig.equipBuildQuestData)
        {
            JsonData obj = (JsonData)entry.Value;
            if(KPersist.AsInt(obj["id"]) == selectedSpecialRect.template.id)
            {
                int i = 1;
                while(true)
                {
                    string questKey = "quest" + i;
                    if (KPersist.ContainsKey(obj, questKey))
                    {
                        string subKey = null;
                        foreach (DictionaryEntry e in (System.Collections.Specialized.IOrderedDictionary)obj[questKey])
                        {
                            subKey = e.Key.ToString();
                            break;
                        }

                        KUIEquipQuestItem questItem = NGUITools.AddChild(specialQuestsGrid.gameObject, pfQuestItem).GetComponent<KUIEquipQuestItem>();
                        childItems.Add(questItem);
                        KUIEquipQuestItem.QuestStatus status;
                        if (KPersist.AsInt(specialIndexData[selectedSpecialRect.template.id.ToString()]["status"]) == 4)
                        {
                            status = KUIEquipQuestItem.QuestStatus.KEquipQuestFinished;
                        }
                        else if (KPersist.AsInt(specialIndexData[selectedSpecialRect.template.id.ToString()]["status"]) == i)
                        {
                            status = KUIEquipQuestItem.QuestStatus.KEquipQuestAccepted;
                            hasProcessQuests = true;
                        }
                        else if (KPersist.AsInt(specialIndexData[selectedSpecialRect.template.id.ToString()]["process"][i.ToString()]) >= KPersist.AsInt(obj[questKey][subKey]["count"]))
                        {
                            status = KUIEquipQuestItem.QuestStatus.KEquipQuestFinished;
                        }
                        else
                        {
                            status = KUIEquipQuestItem.QuestStatus.KEquipQuestUnaccepted;
                        }
                        questItem.InitWithQuest(obj[questKey], status, status == KUIEquipQuestItem.QuestStatus.KEquipQuestAccepted ? KPersist.AsInt(specialIndexData[selectedSpecialRect.template.id.ToString()]["process"][i.ToString()]) : 0, i, selectedSpecialRect.template.Name, selectedSpecialRect.template.id, delegate ()
                            {
                                isRefresh = true;
                                StartCoroutine(RequestSpecialIndex());
                            });
                    }
                    else
                    {
                        break;
                    }
                    i++;
                }
                break;
            }
        }
        // If any quest is running here, or any other special equipment is in a quest, no row may
        // be accepted, so only one special quest runs at a time.
        if(!hasProcessQuests)
        {
            foreach(var kv in specialEquipStausDic)
            {
                if(kv.Value == SpecialEquipStatus.SpecialEquipInQuest)
                {
                    hasProcessQuests = true;
                    break;
                }
            }
        }
        if(hasProcessQuests)
        {
            foreach(KUIEquipQuestItem item in childItems)
            {
                item.canAccept = false;
            }
        }
        specialQuestsGrid.Reposition();
    }

    /// <summary>
    /// Fetches special equipment statuses. On any code other than 200, it stops without changing
    /// specialIndexData or the grid.
    /// </summary>
    IEnumerator RequestSpecialIndex()
    {
        KConnectorApi api = new KConnectorApi();
        yield return api.Request("logic.specialEquipHandler.index");
        KResponse<JsonData> res = api.LastResponse();
        if (res.code != 200)
        {
            yield break;
        }

        specialIndexData = res.data;

        ShowSpecialEquipsContinue();
    }

    /// <summary>
    /// Recomputes the buildable templates for a slot: level at most the highest hero level plus 6,
    /// matching slot, not hidden, generic (heroId 0), and usable by the hero's class (any class
    /// when no hero is set). CheckCanBuild runs once per template here, and ShowEquipmentsForBuild
    /// reuses the result.
    /// </summary>
    void EquipTemplateForSlot(int slot)
    {
        currentSlotTemplates.Clear();
        foreach (DictionaryEntry entry in (System.Collections.Specialized.IOrderedDictionary)KConfig.equipData)
        {
            JsonData rawData = (JsonData)entry.Value;
            if (KPersist.AsInt(rawData["Lv"]) <= KPlayer.GetInstance().heroHighestLevel + 6 && KPersist.AsInt(rawData["slot"]) == slot)
            {
                KEquipTemplate template = new KEquipTemplate(rawData);
                if (!template.hide && template.heroId == 0)
                {
                    if (hero == null || template.classes.Contains(0) || template.classes.Contains(hero.type))
                    {
                        currentSlotTemplates.Add(template, CheckCanBuild(template));
                    }
                }
            }
        }
    }

    /// <summary>
    /// Marks the chosen slot button with a gold tint and every other one black, closes the level
    /// list, and reloads templates only when forced or when the slot changes. The grid is always
    /// redrawn.
    /// </summary>
    void ChangeToSlot(int slot, bool forceUpdate = false)
    {
        foreach(UIButton b in slotButtons)
        {
            b.transform.GetChild(0).GetComponent<UISprite>().color = Color.black;
        }

        slotButtons[slot].defaultColor = slotButtons[slot].hover = Color.white;
        slotButtons[slot].transform.GetChild(0).GetComponent<UISprite>().color = new Color(193 / 255f, 133 / 255f, 26 / 255f);

        touchPanel.SetActive(false);
        equipDropList.CloseList();

        if (forceUpdate || slot != currentSlot)
        {
            currentSlot = slot;
            EquipTemplateForSlot(currentSlot);
        }

        ShowEquipmentsForBuild();
    }

    /// <summary>
    /// Resets all five tabs to the inactive look, hides the previous tab's containers, and then
    /// activates the new tab. Crystal, paper and stone share crystalBuildContainer. The stone and
    /// special tabs leave currentDropList, and special also leaves currentBuildContainer, as the
    /// previous tab set them. The title text key is the tab label's GameObject name. The loader
    /// runs last, once the container is active.
    /// </summary>
    public void SwitchToType(UpgradeType type)
    {
        if (type == currentType)
        {
            return;
        }

        UIButton equipButton = equipTab.gameObject.GetComponent<UIButton>();
        
        equipButton.normalSprite = specialTab.gameObject.GetComponent<UIButton>().normalSprite =  paperTab.gameObject.GetComponent<UIButton>().normalSprite =  stoneTab.gameObject.GetComponent<UIButton>().normalSprite = crystalTab.gameObject.GetComponent<UIButton>().normalSprite = "UI_Button_08";


        equipTab.width = specialTab.width = paperTab.width = stoneTab.width = crystalTab.width = 130;
        equipTab.height = specialTab.height = paperTab.height = stoneTab.height = crystalTab.height = 68;

        equipTabLabel.gameObject.transform.localPosition = specialTabLabel.gameObject.transform.localPosition = stoneTabLabel.gameObject.transform.localPosition = paperTabLabel.gameObject.transform.localPosition = crystalTabLabel.gameObject.transform.localPosition = new Vector3(0, 0, 0);

        equipTabLabel.color = specialTabLabel.color = paperTabLabel.color = stoneTabLabel.color = crystalTabLabel.color = new Color(1, 1, 1);

        UISprite tab = null;
        UILabel label = null;
        ChangeLevelDel changeTabInit = null;
     
        currentType = type;

        selectedSpecialRect = null;

        topBlackSp.gameObject.SetActive(true);

        if (currentRightContainer != null)
        {
            currentRightContainer.SetActive(false);
            if (currentBuildContainer != null)
            {
                currentBuildContainer.SetActive(false);
            }
        }
        switch (type)
        {
            case UpgradeType.UpgradeEquipment:
                currentBuildContainer = equipBuildContainer;
                currentRightContainer = equipRightContainer;
                currentDropList = equipDropList;
                tab = equipTab;
                label = equipTabLabel;
                changeTabInit = delegate ()
                {
                    ChangeToSlot(currentSlot, true);
                };
                break;
            case UpgradeType.UpgradeCrystal:
                currentBuildContainer = crystalBuildContainer;
                currentRightContainer = crystalRightContainer;
                currentDropList = crystalDropList;
                tab = crystalTab;
                label = crystalTabLabel;
                changeTabInit = delegate ()
                {
                    ChangeItemLevel(2);
                };
                break;
            case UpgradeType.UpgradeDesignPaper:
                currentBuildContainer = crystalBuildContainer;
                currentRightContainer = paperRightContainer;
                currentDropList = paperDropList;
                tab = paperTab;
                label = paperTabLabel;
                changeTabInit = delegate ()
                {
                    ChangeItemLevel(2);
                };
                break;
            case UpgradeType.UpgradeStone:
                currentBuildContainer = crystalBuildContainer;
                currentRightContainer = stoneRightContainer;
                tab = stoneTab;
                label = stoneTabLabel;
                changeTabInit = delegate ()
                {
                    ChangeItemLevel(2);
                };
                break;
            case UpgradeType.UpgradeSpecial:
                tab = specialTab;
                label = specialTabLabel;
                changeTabInit = delegate ()
                {
                    ShowSpecialEquips();
                };
                currentRightContainer = specialEquipContainer;
                specialLeftContainer.SetActive(false);
                break;
        }
        tab.gameObject.GetComponent<UIButton>().normalSprite = "UI_Button_09";
        tab.width = 164;
        tab.height = 72;
        KUtil.HilightLabel(label);
        label.gameObject.transform.localPosition = new Vector3(11, 1, 0);
        titleLabel.text = KConfig.Txt(label.name);

        currentRightContainer.SetActive(true);
        changeTabInit();
    }

    /// <summary>
    /// Sends the merge for the current tab after a gold check. With no fixed target (plus icon),
    /// the picked random materials are sent. With a target and at least 5 lower-tier units, it is
    /// sent directly. Otherwise a merge preview for the missing 5-total units opens first, and
    /// confirming it sends the request.
    /// </summary>
    public void UpgradeClicked()
    {
        switch (currentType)
        {
            case UpgradeType.UpgradeCrystal:
                if (!KMainUI.CheckGoldIsEnough((currentCrystalLevel - 1) * 100))
                    return;

                if (targetEquipIcon.item == null)
                {
                    StartCoroutine(RequestCrystalUpgrade(-1, currentCrystalLevel, randomMaterials));
                }
                else
                {
                    int total = int.Parse(materialCountLabel.text.Substring(8, materialCountLabel.text.Length - 13));
                    if (total >= 5)
                    {
                        KItemCrystal curr = targetEquipIcon.item as KItemCrystal;
                        StartCoroutine(RequestCrystalUpgrade((int)curr.crystalType, currentCrystalLevel, null));
                    }
                    else
                    {
                        KPopMergePreview popup = NGUITools.AddChild(KMainUI.UIRoot().gameObject, pfMergePreview).GetComponent<KPopMergePreview>();
                        popup.Open();
                        int materialId = materialRect.item.itemId;
                        popup.InitWithDict(null, null, KItemCrystal.MergeMaterialForId(materialId, 5 - total), delegate ()
                        {
                            StartCoroutine(RequestCrystalUpgrade((int)(targetEquipIcon.item as KItemCrystal).crystalType, currentCrystalLevel, null));
                        });
                    }
                }

                break;
            case UpgradeType.UpgradeStone:
                if (!KMainUI.CheckGoldIsEnough((materialRect.item.itemId - 4000) * 100))
                    return;

                int totalCount = int.Parse(materialCountLabel.text.Substring(8, materialCountLabel.text.Length - 13));
                if (totalCount >= 5)
                {
                    StartCoroutine(RequestStoneUpgrade((targetEquipIcon.item as KItemStone).level, StoneCallback));
                }
                else
                {
                    KPopMergePreview popup = NGUITools.AddChild(KMainUI.UIRoot().gameObject, pfMergePreview).GetComponent<KPopMergePreview>();
                    popup.Open();
                    int materialId = materialRect.item.itemId;
                    popup.InitWithDict(KItemStone.MergeMaterialForId(materialId, 5 - totalCount), null, null, delegate ()
                    {
                        StartCoroutine(RequestStoneUpgrade((targetEquipIcon.item as KItemStone).level, StoneCallback));
                    });
                }
                break;
            case UpgradeType.UpgradeDesignPaper:
                if (!KMainUI.CheckGoldIsEnough((currentPaperLevel - 1) * 100))
                    return;

                if (targetEquipIcon.item == null)
                {
                    // The first picked material chooses the route. An id of 300000 or above goes
                    // to the advanced merge with level id/100-3000+Step; for example, 302512 gives
                    // 3025-3000+10 = 35.
                    if (randomMaterials[0] >= 300000)
                    {
                        StartCoroutine(RequestAdvancedPaperUpgrade(-1, randomMaterials[0] / 100 - 3000 + Step, currentPaperRarity, randomMaterials, PaperCallback));
                    }
                    else
                    {
                        StartCoroutine(RequestPaperUpgrade(-1, currentPaperLevel, currentPaperRarity, randomMaterials, PaperCallback));
                    }
                }
                else
                {
                    int total = int.Parse(materialCountLabel.text.Substring(8, materialCountLabel.text.Length - 13));
                    if (total >= 5)
                    {
                        KItemPaper paper = targetEquipIcon.item as KItemPaper;
                        if(paper.itemId >= 300000)
                        {
                            // needIds is sent only when targetCategory is -1, so the
                            // randomMaterials list passed here stays on the client.
                            StartCoroutine(RequestAdvancedPaperUpgrade(paper.paperType, paper.showLevel, currentPaperRarity, randomMaterials, PaperCallback));
                        }
                        else
                        {
                            StartCoroutine(RequestPaperUpgrade(paper.paperType, currentPaperLevel, currentPaperRarity, randomMaterials, PaperCallback));
                        }
                    }
                    else
                    {
                        KPopMergePreview popup = NGUITools.AddChild(KMainUI.UIRoot().gameObject, pfMergePreview).GetComponent<KPopMergePreview>();
                        popup.Open();
                        int materialId = materialRect.item.itemId;
                        KItemPaper paper = targetEquipIcon.item as KItemPaper;
                        popup.InitWithDict(null, KItemPaper.MergeMaterialForId(materialId, 5 - total), null, delegate ()
                        {
                            if(paper.itemId >= 300000)
                            {
                                StartCoroutine(RequestAdvancedPaperUpgrade(paper.paperType, paper.showLevel, currentPaperRarity, null, PaperCallback));
                            }
                            else
                            {
                                StartCoroutine(RequestPaperUpgrade(paper.paperType, currentPaperLevel, currentPaperRarity, null, PaperCallback));
                            }                       
                        });
                    }
                }

                break;
        }
    }

    /// <summary>
    /// Applies a paper merge result; advanced merges return their counts under a different key. The
    /// selected item is captured before ChangeItemLevel destroys the grid. The same level does not
    /// rescan papers but redraws them with new counts. The icon with the same item id is then
    /// clicked to restore the selection.
    /// </summary>
    void PaperCallback(JsonData data)
    {
        KItem currentSelectedItem = selectedIcon == null ? null : selectedIcon.item;
        if (KPersist.ContainsKey(data, "remainAdvancedEquipDesignInfo"))
        {
            AfterRequest(data, "remainAdvancedEquipDesignInfo");
        }
        else
        {
            AfterRequest(data, "remainEquipDesignInfo");
        }

        ChangeItemLevel(currentPaperLevel);
        if (currentSelectedItem != null)
        {
            for (int i = 0; i < paperGrid.transform.childCount; i++)
            {
                KUIItemRect rect = paperGrid.GetChild(i).GetComponent<KUIItemRect>();
                if (rect.item.itemId == currentSelectedItem.itemId)
                {
                    rect.OnClick();
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Advanced paper merge request; the callback runs only for a 200 response. Same parameters and
    /// rules as RequestPaperUpgrade.
    /// </summary>
    public static IEnumerator RequestAdvancedPaperUpgrade(int targetCategory, int lv, int color, List<int> needIds, System.Action<JsonData> callback)
    {
        KConnectorApi api = new KConnectorApi();
        Hashtable h = new Hashtable();
        string apiRoute = "logic.itemHandler.mergeAdvancedEquipDesign";
        h["targetCategory"] = targetCategory;
        h["targetLv"] = lv;
        h["targetColor"] = color;
        if (targetCategory == -1)
        {
            h["needIds"] = needIds;
        }
        yield return api.Request(apiRoute, h);
        KResponse<JsonData> res = api.LastResponse();
        if (res.code != 200)
        {
            yield break;
        }
        if (callback != null)
        {
            callback(res.data);
        }
    }

    /// <summary>
    /// Paper merge request. targetCategory -1 means a random merge and is the only case that sends
    /// needIds. The callback runs only for a 200 response.
    /// </summary>
    public static IEnumerator RequestPaperUpgrade(int targetCategory, int lv, int color, List<int> needIds, System.Action<JsonData> callback)
    {
        KConnectorApi api = new KConnectorApi();
        Hashtable h = new Hashtable();
        string apiRoute = "logic.itemHandler.mergeEquipDesign";
        h["targetCategory"] = targetCategory;
        h["targetLv"] = lv;
        h["targetColor"] = color;
        if (targetCategory == -1)
        {
            h["needIds"] = needIds;
        }
        yield return api.Request(apiRoute, h);
        KResponse<JsonData> res = api.LastResponse();
        if (res.code != 200)
        {
            yield break;
        }
        if (callback != null)
        {
            callback(res.data);
        }
    }

    /// <summary>
    /// Writes the returned gold, and every numeric key under data[key] as a new item count stamped
    /// with server time. Keys that do not parse as ints are skipped. The success popup shows the
    /// last item for which UpdateItem returned true, or null if there was none.
    /// </summary>
    void AfterRequest(JsonData data, string key)
    {
        KPlayer.GetInstance().gold = KPersist.AsLong(data["gold"]);
        int id;
        KItem lastItem = null;
        foreach (DictionaryEntry de in (System.Collections.Specialized.IOrderedDictionary)data[key])
        {
            if(int.TryParse(de.Key.ToString(), out id))
            {
                KItem item = KItem.BuildItem(id, KUtil.NowServerDateTime().ToString(), KPersist.AsInt((JsonData)de.Value));
                if (KPlayer.GetInstance().UpdateItem(item))
                {
                    lastItem = item;
                }
            }
        }
        KPopupBuildSuccess popup = NGUITools.AddChild(KMainUI.UIRoot().gameObject, prefabSuccess).GetComponent<KPopupBuildSuccess>();
        popup.Open();
        popup.InitWithItem(lastItem);
    }

    /// <summary>
    /// Crystal merge request with the rebuild inline: on a 200 response, it applies the counts,
    /// redraws the current crystal level and re-clicks the icon holding the previously selected
    /// item id.
    /// </summary>
    IEnumerator RequestCrystalUpgrade(int targetType, int targetLv, List<int> needIds)
    {
        KConnectorApi api = new KConnectorApi();
        Hashtable h = new Hashtable();
        string apiRoute = "logic.itemHandler.mergeCrystal";
        h["targetCategory"] = targetType;
        h["targetLv"] = targetLv;
        if (targetType == -1)
        {
            h["needIds"] = needIds;
        }
        yield return api.Request(apiRoute, h);
        KResponse<JsonData> res = api.LastResponse();
        if (res.code != 200)
        {
            yield break;
        }

        KItem it = selectedIcon == null ? null : selectedIcon.item;
        AfterRequest(res.data, "remainCrystalInfo");
        ChangeItemLevel(currentCrystalLevel);
        if (it != null)
        {
            for (int i = 0; i < crystalGrid.transform.childCount; i++)
            {
                KUIItemRect rect = crystalGrid.GetChild(i).GetComponent<KUIItemRect>();
                if (rect.item.itemId == it.itemId)
                {
                    rect.OnClick();
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Applies a stone merge result and redraws the stone grid (the level argument is ignored
    /// there), then re-selects the previous stone by id.
    /// </summary>
    void StoneCallback(JsonData data)
    {
        KItem currentSelectedItem = selectedIcon == null ? null : selectedIcon.item;
        AfterRequest(data, "remainStoneInfo");
        ChangeItemLevel(0);
        if (currentSelectedItem != null)
        {
            for (int i = 0; i < stoneGrid.transform.childCount; i++)
            {
                KUIItemRect rect = stoneGrid.GetChild(i).GetComponent<KUIItemRect>();
                if (rect.item.itemId == currentSelectedItem.itemId)
                {
                    rect.OnClick();
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Stone merge by target level; the callback runs only for a 200 response.
    /// </summary>
    public static IEnumerator RequestStoneUpgrade(int targetLv, System.Action<JsonData> callback)
    {
        KConnectorApi api = new KConnectorApi();
        Hashtable h = new Hashtable();
        string apiRoute = "logic.itemHandler.mergeStone";
        h["targetLv"] = targetLv;
        yield return api.Request(apiRoute, h);
        KResponse<JsonData> res = api.LastResponse();
        if (res.code != 200)
        {
            yield break;
        }

        if (callback != null)
        {
            callback(res.data);
        }
    }

    /// <summary>
    /// After any success on this page, a hero page underneath is told to refresh its equipment.
    /// Invoke delays that by 0.01 seconds, so the call runs after this close completes.
    /// </summary>
    public override void Close()
    {
        base.Close();
        if(buildSuccess)
        {
            if(navigator.Count > 0 && navigator.Peek().name.StartsWith("PageHero"))
            {
                KPageHero page = navigator.Peek().gameObject.GetComponent<KPageHero>();
                page.Invoke("RefreshEquipments", 0.01f);
            }
            buildSuccess = false;
        }
    }

    /// <summary>
    /// In crystal or paper mode, an empty plus slot opens the chooser for the current level (and
    /// paper rarity). Any other click falls through to MaterialClicked.
    /// </summary>
    void OnBuildRandomClicked(KUIItemRect rect)
    {
        if (currentType == UpgradeType.UpgradeCrystal || currentType == UpgradeType.UpgradeDesignPaper)
        {
            if (rect.contentSp.spriteName == "UI_Plus2" && rect.contentSp.gameObject.activeInHierarchy)
            {
                KPopupChooseCrystal popup = NGUITools.AddChild(KMainUI.UIRoot().gameObject, prefabPopAddtion).GetComponent<KPopupChooseCrystal>();
                popup.Open();
                if (currentType == UpgradeType.UpgradeCrystal)
                {
                    popup.InitWithCrystalLevel(currentCrystalLevel, OnMaterialCrystalSelected);
                }
                else
                {
                    popup.InitWithPaper(currentPaperLevel, currentPaperRarity, OnMaterialCrystalSelected);
                }
                return;
            }
        }
        MaterialClicked(rect);
    }

    /// <summary>
    /// Expects at least five ids and shows them in order in the five random slots. The picked list
    /// is kept for the upgrade request, and the button is enabled.
    /// </summary>
    void OnMaterialCrystalSelected(List<int> materials)
    {
        crystalButton.isEnabled = true;
        randomMaterials = materials;
        for (int i = 0; i < 5; i++)
        {
            randomMaterialRects[i].InitWithItem(KItem.BuildItem(materials[i]), false, false, false);
        }
    }

    /// <summary>
    /// Levels up the selected special equipment. On a 200 response, remaining items and gold are
    /// applied, and a copy carrying the new required level replaces the old entry. If the
    /// equipment's level is above 0, the old effect is removed and the copy's effect applied. The
    /// panel and badge are then redrawn.
    /// </summary>
    IEnumerator RequestSpecialEquipLvUp()
    {
        KConnectorApi api = new KConnectorApi();
        Hashtable h = new Hashtable();
        h["playerEquipId"] = selectedSpecialRect.equip.id;
        yield return api.Request("logic.specialEquipHandler.equipRequiredLvUp", h);
        KResponse<JsonData> res = api.LastResponse();
        if (res.code != 200)
        {
            yield break;
        }
        KMainUI.CreateFloatMsg(KConfig.Txt("ui_speq_7"));

        if (res.data["remainItemInfo"].IsObject)
        {
            foreach (DictionaryEntry de in (System.Collections.Specialized.IOrderedDictionary)res.data["remainItemInfo"])
            {
                JsonData data = (JsonData)de.Value;
                int id = int.Parse(de.Key.ToString());
                KItem item = KItem.BuildItem(id, KUtil.NowServerDateTime().ToString(), KPersist.AsInt(data));
                KPlayer.GetInstance().UpdateItem(item);
            }
        }
        KPlayer.GetInstance().gold = KPersist.AsLong(res.data["gold"]);

        KEquipment eq = new KEquipment(selectedSpecialRect.equip);
        eq.requiredLv = KPersist.AsInt(res.data["newRequiredLv"]);
        if(selectedSpecialRect.equip.level > 0)
        {
            selectedSpecialRect.equip.RemoveEffect();
            eq.ApplyEffect(KPlayer.GetInstance());
        }
        KPlayer.GetInstance().equips[eq.id] = eq;
        selectedSpecialRect.equip = eq;

        UpdateSpecialEquipDetail(eq);
        ShowLvUpContainer();

        buildSuccess = true;
    }

    /// <summary>
    /// Checks the top-level status, gold and every material count again before sending the
    /// level-up. Nothing happens if any check fails.
    /// </summary>
    public void EquipLvUpClicked()
    {
        if(specialEquipStausDic[selectedSpecialRect.equip.equipTemplate.id] != SpecialEquipStatus.SpecialEquipLvTop)
        {
            int lv = selectedSpecialRect.equip.requiredLv;
            JsonData materialJson = KConfig.equipRequiredLvUpData[lv.ToString()];

            int itemId = 0;
            int count = 0;
            int gold = KPersist.AsInt(materialJson["gold"]);

            if (KMainUI.CheckGoldIsEnough(gold))
            {
                bool enough = true;
                foreach (DictionaryEntry entry in (System.Collections.Specialized.IOrderedDictionary)materialJson["item"])
                {
                    itemId = int.Parse(entry.Key.ToString());
                    count = int.Parse(entry.Value.ToString());
                    int ownCount = KPlayer.GetInstance().items.ContainsKey(itemId) ? KPlayer.GetInstance().items[itemId].itemCount : 0;
                    if (ownCount < count)
                    {
                        enough = false;
                    }
                }
                if (enough)
                {
                    StartCoroutine(RequestSpecialEquipLvUp());
                }
            }
        }
    }

    /// <summary>
    /// Claims a finished special equipment. The new equipment is added to the player's equips with
    /// Dictionary.Add, the list reloads with the selection kept, and the result popup opens.
    /// </summary>
    IEnumerator RequestRewardEquip()
    {
        KConnectorApi api = new KConnectorApi();
        Hashtable h = new Hashtable();
        h["equipId"] = selectedSpecialRect.template.id;
        yield return api.Request("logic.specialEquipHandler.finishTask", h);
        KResponse<JsonData> res = api.LastResponse();
        if (res.code != 200)
        {
            yield break;
        }

        KEquipment eq = new KEquipment(res.data);
        eq.isNew = true;
        KPlayer.GetInstance().equips.Add(eq.id, eq);
        isRefresh = true;
        ShowSpecialEquips();
        buildSuccess = true;

        KPopSpecialEquipFinished pop = NGUITools.AddChild(gameObject, pfSpecialEquipFinished).GetComponent<KPopSpecialEquipFinished>();
        pop.InitWithEquip(eq);
        pop.Open();
    }

    /// <summary>
    /// RefreshQuestList runs right away while the reward request is still pending, so it reflects
    /// the state before the response.
    /// </summary>
    public void EquipRewardButtonClicked()
    {
        StartCoroutine(RequestRewardEquip());
        RefreshQuestList();
    }
    
    /// <summary>
    /// Slot button handlers; the numbers follow the order of slotButtons set in Init.
    /// </summary>
    public void ChangeSlot0()
    {
        ChangeToSlot(0);
    }


    public void ChangeSlot1()
    {
        ChangeToSlot(1);
    }

    public void ChangeSlot2()
    {
        ChangeToSlot(2);
    }

    public void ChangeSlot3()
    {
        ChangeToSlot(3);
    }
    
    public void ChangeSlot4()
    {
        ChangeToSlot(4);
    }


    public void ChangeSlot5()
    {
        ChangeToSlot(5);
    }

    #endregion

    /// <summary>
    /// Re-reads inventory after outside changes. On the equipment tab, every icon's buildable flag
    /// and gray state are recomputed, along with the shown template's materials. On item tabs, the
    /// fixed-target material is redrawn. On the special tab, the level-up panel is redrawn if it is
    /// open.
    /// </summary>
    public void UpdateMaterials()
    {
        if (currentType == UpgradeType.UpgradeEquipment)
        {
            KUIItemRect rect = null;
            for (int i = 0; i < equipGrid.transform.childCount; i++)
            {
                rect = equipGrid.transform.GetChild(i).GetComponent<KUIItemRect>();
                if (!CheckCanBuild(rect.template))
                {
                    rect.GrayItem(true);
                    currentSlotTemplates[rect.template] = false;
                }
                else
                {
                    rect.GrayItem(false);
                    currentSlotTemplates[rect.template] = true;
                }
            }
            if (targetEquipIcon.template != null)
            {
                ShowEquipMaterial(targetEquipIcon.template);
            }
        }
        else if (currentType != UpgradeType.UpgradeSpecial)
        {
            if (targetEquipIcon.item != null)
            {
                KItem material = targetEquipIcon.item;
                int matId = currentType == UpgradeType.UpgradeStone ? targetEquipIcon.item.itemId - 1 : currentType == UpgradeType.UpgradeDesignPaper ? (targetEquipIcon.item as KItemPaper).GetLowId() : targetEquipIcon.item.itemId - 100;
                ShowItemMaterial(material, matId);
            }
        }
        else
        {
            if(specialLvUpContainer.activeSelf)
            {
                ShowLvUpContainer();
            }
        }
    }

    /// <summary>
    /// Re-colours the displayed cost against current gold without rebuilding the grid. On the
    /// special tab, the whole level-up panel is redrawn instead. Nothing is done if the cost text
    /// does not parse as an int.
    /// </summary>
    public void UpdateCost()
    {
        if (currentType == UpgradeType.UpgradeEquipment)
            return;

        int crystalCostVal = 0;
        if (currentType == UpgradeType.UpgradeSpecial && specialLvUpContainer.activeSelf)
        {
            if (int.TryParse(requireMoney.text, out crystalCostVal))
            {
                ShowLvUpContainer();
            }
        }
        else
        {
            if (int.TryParse(crystalCost.text, out crystalCostVal))
            {
                crystalCost.color = KPlayer.GetInstance().gold >= crystalCostVal ? Color.white : Color.red;
            }
        }
    }

    /// <summary>
    /// Runs a refresh deferred by RefreshOnShow once, then clears the flag.
    /// </summary>
    public override void Show()
    {
        base.Show();
        if (refreshOnShow)
        {
            refreshOnShow = false;
            RefreshSpecialEquips();
        }
    }

    public void RefreshOnShow()
    {
        refreshOnShow = true;
    }

    /// <summary>
    /// Rebuilds the special list only when that tab is shown with a selection, keeping the
    /// selection through isRefresh.
    /// </summary>
    public void RefreshSpecialEquips()
    {
        if (currentType == UpgradeType.UpgradeSpecial && selectedSpecialRect != null)
        {
            isRefresh = true;
            ShowSpecialEquips();
        }
    }
}
