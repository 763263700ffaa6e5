/*
 * Drives the hero detail page: it shows one KCharacter's stats, skills, crystal slots, star
 * progress and equipment, and sends upgrade requests to the server. Init attaches click handlers
 * to the six equipment slots, fills the filter drop list and starts loading the 3D model. After
 * that, UpdatePage and UpdateContent redraw every section from pageShowHero and the KPlayer
 * singleton. The server calls (class level up, rank level up, set crystal, skill level up) run as
 * coroutines through KConnectorApi, change local hero and player state on a 200 reply, and redraw.
 * Equipment actions go through selectedItemRect and equipDetailType, and finish in success
 * callbacks named by string. A heroId of -1, and a hero missing from KPlayer.heroes, each get a
 * reduced layout.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using LitJson;

public partial class KPageHero : KUIPage
{
	/// <summary>
	/// Smallest number of bag cells showEquipmens keeps. The real size is max(20, equips + 1 + 6):
	/// with 5 equips that is 20, with 30 equips it is 37.
	/// </summary>
	private const int EmptyBagCount = 20;
	/// <summary>
	/// Vertical positions UpdateDetailPanel picks for the equipment detail panel. A clamped arrow Y
	/// above 111 uses HighY, below -111 uses LowY, and anything between uses MidY.
	/// </summary>
	private const int LowY  = -70;
	private const int MidY  = 0;
	private const int HighY = 60;

	/// <summary>
	/// What the detail panel's action button will do. SetEquipDetailType writes it, and
	/// EquipUseClicked reads it to choose the equip, unequip or replace flow.
	/// </summary>
	private enum EquipDetailType
	{
		EquipOn,
		EquipOff,
		EquipReplace
	}	

	/// <summary>
	/// The hero being shown. Nearly every method reads it, and nextHero/prevHero replace it before
	/// calling UpdatePage.
	/// </summary>
	public KCharacter     pageShowHero;
	public GameObject     heroCamera;

	/// <summary>
	/// Flag and plus-sprite objects that setCrystalIcon adds to the crystal buttons. UpdateCrystals
	/// destroys them all and clears the list before each redraw, so flags never pile up across
	/// redraws.
	/// </summary>
	private List<GameObject> crystalFlags = new List<GameObject>();
	
	public UILabel labelHeroName;
	public UILabel labelHeroDesTitle;
	public UILabel labelHeroDes;
	public UILabel labelHeroAtrTitle;
	
	public UISprite iconRarity1;
	public UISprite iconRarity2;
	public UISprite iconRarity3;

	public UISlider heroExpBar;
	public UISprite iconClassLv;
	public UILabel labelLvTitle;
	public UILabel labelLv;
	public UILabel labelMaxLv;
	public UILabel labelExp;
	public UILabel labelClassLvPlus;

	// military
	public UILabel labelAttackTitle;
	public UILabel labelAttack;
	
	public UILabel labelHpTitle;
	public UILabel labelHp;
	
	public UILabel labelPDefTitle;
	public UILabel labelPDef;
	
	public UILabel labelMDefTitle;
	public UILabel labelMDef;
	
	public KUIItemRect        equipSlotWeapon;
	public KUIItemRect        equipSlotArmour;
	public KUIItemRect        equipSlotShoes;
	public KUIItemRect        equipSlotHelmet;
	public KUIItemRect        equipSlotRing;
	public KUIItemRect        equipSlotNecklace;
	
	public UIAtlas            equipBuildAtlas;
	
	public UILabel            labelPower;
	
	public UIGrid gridAttrs;
	public UIGrid gridSkills;
	public UIGrid gridEquibments;
	
	public GameObject prefabAttrLabel;
	public GameObject prefabSkillGrid;
	public GameObject prefabEquibmentGrid;
	public GameObject prefabUpgrade;
	
	public GameObject  closeButton;
	
	public KUIDropList equipDropList;
	public GameObject prefabEquipDetailItem;
	
	public UIButton   equipTabButton;
	
	public UIScrollView equipScroll;
	public KEquipDetailPanel equipDetail;
	public GameObject equipDetailPanel;
	
	/// <summary>
	/// Controller on the instantiated hero model. ShowHeroCallBack creates it, and it is destroyed
	/// before every reload and in Close.
	/// </summary>
	public KCharacterController cc;
	
	public Transform  ground;

	/// <summary>
	/// Set by UpdatePage when the shown heroId differs from the loaded model. UpdateContent then
	/// reloads the model and resets the flag.
	/// </summary>
	private bool       needChangeDisplay = false;		
	/// <summary>
	/// heroId whose model ShowHeroCallBack last set up. UpdatePage compares it with
	/// pageShowHero.heroId.
	/// </summary>
	private int        nowDisplayHeroId = 0;
	
	/// <summary>
	/// True while a model load is pending. Close, nextHero and prevHero return early while it is
	/// set. ShowHeroCallBack clears it, and UpdatePage also clears it when the hero did not change.
	/// </summary>
	private bool       isChangingDisplay = false;

	// crystal
	private int selectCrystalIndex;
	/// <summary>
	/// Together with selectCrystalIndex, set in crystalSelected and sent by addCrystalApi. The
	/// index is 1-based, so addCrystalApi writes CRSTL_NUM[index - 1].
	/// </summary>
	private int selectCrystalId;
	
	public UISprite crystalButton1;
	public UISprite crystalButton2;
	public UISprite crystalButton3;
	public UISprite crystalButton4;
	public UISprite crystalButton5;
	public UISprite crystalButton6;
	public UISprite crystalButton7;
	public UISprite crystalButton8;

	public UISprite crystalIcon1;
	public UISprite crystalIcon2;
	public UISprite crystalIcon3;
	public UISprite crystalIcon4;
	public UISprite crystalIcon5;
	public UISprite crystalIcon6;
	public UISprite crystalIcon7;
	public UISprite crystalIcon8;

	public UISprite star1;
	public UISprite star2;
	public UISprite star3;
	public UISprite star4;
	public UISprite star5;
	public UISprite star6;
	public UISprite star7;
	
	public GameObject starIconsBg;

	public UISprite starLine;
	
	public UIAtlas atlas_Crystal;
	public UIAtlas atlas_CrystalBackground;
	public UIAtlas atlas_CrystalAddIcon;


	public UISprite arrow;
	
	public UILabel equipOnText;
	public UILabel starLable;
	
	public UIButton starUpButton;
	public UIButton getStoreButton;
	public UIButton crystalUpButton;
	public UILabel crystalUpNeedLv;
	public UILabel crystalUpNeedGold;

	public UIPanel leftPanel;
	public UIPanel touchPanel;
	public GameObject touchDropPanel;

	// tabbar	
	public int currentTabIndex;
	
	public GameObject containerAttrs;
	
	public GameObject containerSkill;
		
	public GameObject containerCrystal;
	
	public GameObject containerEquipment;
	
	public GameObject containerSpecial;
	
	// skill detail
	public UISprite skillDetailArrow;
	public UILabel skillDetailLabel;
	
	public KUIPageHeroTabButton attrsTabButton;
	public KUIPageHeroTabButton skillTabButton;
	public KUIPageHeroTabButton crystalTabButton;
	public KUIPageHeroTabButton equipmentTabButton;
	public KUIPageHeroTabButton specialTabButton;
	
	public UIButton addExpButton;
	
	public UIButton prevButton;
	public UIButton nextButton;
	
	public GameObject skillLvUpEffect;
	
	public GameObject pfAdvanced;
	public GameObject pfEnergyAdvanced;
	public GameObject pfErrorMessage;
	
	public GameObject pfPopupAddExp;
	public GameObject pfPopupWhereGetStore;
	public GameObject pfWhereGetStorePanel;
	
	/// <summary>
	/// Shown in place of the detail panel by UpgradeClicked. Its onSuccess is set to
	/// UpgradeFinished each time UpdateDetailPanel runs.
	/// </summary>
	public KUIUpgradeView upgradeView;
	
	public GameObject pfEffectCrystalUp;
	public GameObject pfEffectStarUp;
	
	public UISprite classIcon1;
	public UISprite classIcon2;
	public UISprite classIcon3;
	public UISprite classIcon4;
	
	public UILabel classLabel1;
	public UILabel classLabel2;
	public UILabel classLabel3;
	public UILabel classLabel4;

	public UISprite storeBgSprite;
	public UISprite storeHeadSprite;

	public UILabel crystalUpTips;
	public UILabel crystalUpNeedLvTitle;
	public UILabel crystalUpButtonLabel;
	public UILabel starUpButtonLabel;
	public UILabel heroDesTitle;
	public UILabel heroAtrTitle;
	public UILabel hintFlagExp;
	public UILabel hintFlagRankAndClass;
	public UILabel hintFlagSkill;

	public UILabel nowGoldTitle;
	public UILabel nowGoldLabel;

	public UILabel newEquipCount;
    public UILabel spEqLabel;
    public UILabel advPanelLbClassLvPlus;

	/// <summary>
	/// Bag cells under gridEquibments, created on demand by showEquipmens. The layout is: owned
	/// equipment in KPlayer.equips order, one synthesis cell, grayed special-equipment templates,
	/// then hidden spare cells.
	/// </summary>
	public List<KUIItemRect>  bags = null;
	/// <summary>
	/// Filled in the order helmet, necklace, armour, ring, shoes, weapon. UpdateHeroEquipsSlot
	/// compares the list index with equipTemplate.type, and the slot click switch maps the index to
	/// a filter, so reordering this list changes which slot gets markers and which filter opens.
	/// </summary>
	List<KUIItemRect>  equipSlots = null;
	/// <summary>
	/// Slot or bag cell whose detail panel is open. ToggleDetailPanel sets it, and the equip,
	/// unequip, replace and upgrade callbacks read its equip after their server calls return.
	/// </summary>
	KUIItemRect        selectedItemRect;

    /// <summary>
    /// Templates of this hero's special equipment that the player does not own. UpdateContent
    /// rebuilds the list only for rarity 5 and above, and only when it is empty or its first entry
    /// belongs to another hero template.
    /// </summary>
    public List<KEquipTemplate> spEqTemplates = new List<KEquipTemplate>(6);
    public bool showSpEq = false;

	/// <summary>
	/// Number of skill rows whose level-up button SetSkill showed during the last UpdateSkills. It
	/// drives hintFlagSkill.
	/// </summary>
	private int canLevelUpSkill = 0;
	/// <summary>
	/// Number of crystal slots setCrystalIcon flagged as addable during the last UpdateCrystals.
	/// UpdateContent uses it for hintFlagRankAndClass.
	/// </summary>
	private int canAddCrystal = 0;
	/// <summary>
	/// Stops skillLevelUp from starting a second request while one is in flight. skillLevelUpApi
	/// clears it once the reply is handled.
	/// </summary>
	private bool isBeingLevelUpSkill = false;

	/// <summary>
	/// Skill row objects keyed by skillIndex 1 to 6. SetSkill creates each row once and afterwards
	/// only shows, hides or rewrites it.
	/// </summary>
	private Dictionary<int, GameObject> skillGrids = new Dictionary<int, GameObject>();
	
	private EquipDetailType       equipDetailType;

	/// <summary>
	/// Filter used by the bag list; EquipTypeMax means all types. RefreshEquipments and
	/// ToggleDetailPanel read it to re-apply the filter or pick the build slot.
	/// </summary>
	private KEquipment.EquipType  showingEquipType = KEquipment.EquipType.EquipTypeMax;
	
 	/// <summary>
 	/// Runs the setup steps in order: static texts, blocker taps, camera, slot handlers, content,
 	/// layout, starting tab, model load, drop list, and the new-equipment badge.
 	/// </summary>
 	public override void Init ()
	{
		base.Init ();

		UpdateUITexts();

        // A tap on the blocker behind the detail panel hides the blocker and closes the selection.
        this.touchPanel.gameObject.transform.GetChild(0).GetComponent<KForbidTouchLayer>().layerClicked = delegate {
			this.touchPanel.gameObject.SetActive(false);

			ClearSelectedItem();
		};

		// A tap on the blocker behind the drop list hides that blocker and closes the list.
		this.touchDropPanel.gameObject.transform.GetChild(0).GetComponent<KForbidTouchLayer>().layerClicked = delegate {
            touchDropPanel.SetActive(false);
			equipDropList.CloseList();
		};
		
		// The camera and ground come from KMainUI. The camera is switched on here and off again in
		// Hide and Close.
		heroCamera = KMainUI.Instance().heroCamera;
		ground    = KMainUI.Instance().heroGround;
		heroCamera.SetActive(true);
		
		showHeaderBar = false;
		needChangeDisplay = false;
		nowDisplayHeroId = 0;
					
		
		// Slot handlers are attached only while equipSlots is still null, so a second Init does
		// not attach them twice.
		if (equipSlots == null) {
			equipSlots = new List<KUIItemRect>(6);
			equipSlots.Add(equipSlotHelmet);
			equipSlots.Add(equipSlotNecklace);
			equipSlots.Add(equipSlotArmour);
			equipSlots.Add(equipSlotRing);
			equipSlots.Add(equipSlotShoes);
			equipSlots.Add(equipSlotWeapon);
			for (int index = 0; index < equipSlots.Count; index++) {
				KUIItemRect eq = equipSlots[index];
				// Copies the loop index so each lambda keeps its own slot number. A C# for-loop
				// variable is shared, so capturing index directly would give every handler the
				// final value 6.
				int _tmp = index;
				eq.OnClickNotify += (KUIItemRect r) => {
					// Slot clicks do nothing for the heroId -1 layout.
					if (pageShowHero.heroId == -1) {
						return;
					}

					if (KPlayer.Instance().heroes.ContainsKey(pageShowHero.heroId)) {
						// For an owned hero, a slot click first switches to the equipment tab
						// (index 4) and builds the bag list, so the filter below has cells to work
						// on.
						if (currentTabIndex != 4) {
							equipTabButton.gameObject.GetComponent<KUIPageHeroTabButton>().OnClick();
							currentTabIndex = 4;
							showEquipmens();
						}
							
						if (selectedItemRect != null && selectedItemRect != eq) {
							selectedItemRect.Unhighlight();
						}

						// Tapping an empty slot while the panel is open only closes the panel.
						if (eq.equip == null && touchPanel.gameObject.activeSelf) {
							touchPanel.gameObject.SetActive(false);
							ClearSelectedItem();
							return;
						}
						// Choosing a different slot filters the bags to that slot's type. The
						// cases follow equipSlots order: 0 helmet, 1 necklace, 2 armour, 3 ring, 4
						// shoes, 5 weapon.
						if (selectedItemRect != eq) {
							switch (_tmp) {
							case 3: {
								ListRingClicked();
								break;
							}
							case 2: {
								ListArmourClicked();
								break;
							}
							case 0: {
								ListHelmetClicked();
								break;
							}
							case 1: {
								ListNecklaceClicked();
								break;
							}
							case 5: {
								ListWeaponClicked();
								break;
							}
							case 4: {
								ListShoeClicked();
								break;
							}
							}
						}						
							
						// Refreshes the bag cell that holds the same equipment as the clicked
						// slot. The scan stops at the first bag whose id is lower than the slot's,
						// so it assumes bags are ordered by descending equipment id.
						if (r.equip != null && bags != null) {
							foreach (KUIItemRect bag in bags) {
								if (bag.equip != null) {
									if (bag.equip.id < r.equip.id) {
										break;
									}
									if (bag.equip == r.equip) {
										bag.UpdateWithEquip(bag.equip);
										break;
									}
								}
							}
						}
					} else {
						// For a hero the player does not own, the blocker is moved under the
						// page's second child and centred instead.
						touchPanel.transform.parent = transform.GetChild(1);
						touchPanel.transform.localPosition = Vector3.zero;
					}

					// Slot clicks pass isSlot true, so UpdateDetailPanel places the arrow and
					// panel to the right of the slot and sets the detail type.
					ToggleDetailPanel(r, true);

                    equipDropList.CloseList();
				};
			}
		}
		
		UpdateContent();
		UpdateEnabled();

		// The heroId -1 layout opens tab 5 and every other hero opens tab 1. switchTabWithType
		// does not write currentTabIndex, so the check below uses whatever value it already holds.
		if (pageShowHero.heroId == -1) {
			switchTabWithType(5);
		} else {
			switchTabWithType(1);
		}

		// Set before the load starts, so Close and next/prev wait until ShowHeroCallBack clears
		// it.
		isChangingDisplay = true;
		firstDisplayHero(pageShowHero);
		// Entries are bound by method name through EventDelegate, so renaming any List method
		// breaks its entry. Entry 0 toggles the blocker, and the rest are all, helmet, weapon,
		// necklace, ring, shoe and armour.
		equipDropList.InitWithTitleAndCallback(new List<KeyValuePair<string, EventDelegate>> {
            new KeyValuePair<string, EventDelegate>(String.Empty, new EventDelegate(this, "ListButtonClicked")),
            new KeyValuePair<string, EventDelegate>(String.Empty, new EventDelegate(this, "ListAllEquips")),
            new KeyValuePair<string, EventDelegate>(String.Empty, new EventDelegate(this, "ListHelmetClicked")),
            new KeyValuePair<string, EventDelegate>(String.Empty, new EventDelegate(this, "ListWeaponClicked")),
            new KeyValuePair<string, EventDelegate>(String.Empty, new EventDelegate(this, "ListNecklaceClicked")),
            new KeyValuePair<string, EventDelegate>(String.Empty, new EventDelegate(this, "ListRingClicked")),
            new KeyValuePair<string, EventDelegate>(String.Empty, new EventDelegate(this, "ListShoeClicked")),
            new KeyValuePair<string, EventDelegate>(String.Empty, new EventDelegate(this, "ListArmourClicked"))
		});
		if (currentTabIndex == 4) {
			showEquipmens();
		}

		UpdateNewEquipCount();
	}

	/// <summary>
	/// Hides the badge when the count is zero; otherwise shows the count as text.
	/// </summary>
	private void UpdateNewEquipCount ()
	{
		int count = KPlayer.Instance().NewEquipCount();
		if (count == 0) {
			newEquipCount.gameObject.SetActive(false);
		} else {
			newEquipCount.gameObject.SetActive(true);
			newEquipCount.text = count.ToString();
		}
	}

    /// <summary>
    /// Fills static captions from KConfig.Txt keys. Init calls it once.
    /// </summary>
    public void UpdateUITexts()
    {
        labelHpTitle.text = KConfig.Txt("ui_hero_01");
        labelPDefTitle.text = KConfig.Txt("ui_hero_02");
        labelMDefTitle.text = KConfig.Txt("ui_hero_03");
        labelLvTitle.text = KConfig.Txt("ui_hero_04");

        classLabel1.text = KConfig.Txt("ui_hero_05");
        classLabel2.text = KConfig.Txt("ui_hero_06");
        classLabel3.text = KConfig.Txt("ui_hero_07");
        classLabel4.text = KConfig.Txt("ui_hero_08");

        crystalUpTips.text = KConfig.Txt("ui_hero_09");
        crystalUpNeedLvTitle.text = KConfig.Txt(string.Empty);
        crystalUpButtonLabel.text = KConfig.Txt("ui_hero_10");


        heroDesTitle.text = KConfig.Txt("ui_hero_14");
        heroAtrTitle.text = KConfig.Txt("ui_hero_15");

        nowGoldTitle.text = KConfig.Txt(string.Empty);
    }
	
	/// <summary>
	/// Turns the camera back on and refreshes gold-dependent labels through UpdateCost.
	/// </summary>
	public override void Show ()
	{
		base.Show();
		heroCamera.SetActive(true);

		UpdateCost();
	}

	public override void Hide ()
	{
		base.Hide();
		heroCamera.SetActive(false);
	}

	/// <summary>
	/// The first drop-list entry. The blocker is shown when the list container was not active and
	/// hidden when it was, so a tap outside an open list reaches the touchDropPanel handler.
	/// </summary>
	public void ListButtonClicked() {
		bool beClicked = equipDropList.container.activeInHierarchy;
        touchDropPanel.SetActive(!beClicked);
	}

	/// <summary>
	/// Common redraw after any change. If the hero id changed, needChangeDisplay makes
	/// UpdateContent reload the model. Otherwise no load will follow, so isChangingDisplay is
	/// cleared here; for example, nextHero with only one hero lands on the same id.
	/// </summary>
	public void UpdatePage() {
		if (nowDisplayHeroId != pageShowHero.heroId) {
			needChangeDisplay = true;
		} else {
			isChangingDisplay = false;
		}

		// Queues the hero id on the hero list page so that page can refresh this hero.
		if (KPageHeroList.instance != null) {
			KPageHeroList.instance.updateMyHeros.Add(pageShowHero.heroId);
		}

		UpdateContent();
		UpdateEnabled();
		ResetScrollerView();
	}
	
	/// <summary>
	/// Chooses one of three layouts. For heroId -1, only the special and skill tabs show, at y 200
	/// and 105. For an owned hero, every tab except special shows and the skill tab sits at -10.
	/// For any other hero the equipment tab is also hidden and addExpButton is left untouched.
	/// </summary>
	public void UpdateEnabled() {
		if (pageShowHero.heroId == -1) {
			specialTabButton.gameObject.SetActive(true);		
			Vector3 v1 = specialTabButton.gameObject.transform.localPosition;
			specialTabButton.gameObject.transform.localPosition = new Vector3(v1.x, 200, v1.z);

			crystalTabButton.gameObject.SetActive(false);
			equipmentTabButton.gameObject.SetActive(false);
			attrsTabButton.gameObject.SetActive(false);

			v1 = skillTabButton.gameObject.transform.localPosition;
			skillTabButton.gameObject.transform.localPosition = new Vector3(v1.x, 105, v1.z);
			
			addExpButton.isEnabled = false;
			prevButton.gameObject.SetActive(false);
			nextButton.gameObject.SetActive(false);
		} else if (KPlayer.Instance().heroes.ContainsKey(pageShowHero.heroId)) {

			specialTabButton.gameObject.SetActive(false);
			Vector3 v1 = specialTabButton.gameObject.transform.localPosition;
			specialTabButton.gameObject.transform.localPosition = new Vector3(v1.x, -180, v1.z);

			crystalTabButton.gameObject.SetActive(true);
			equipmentTabButton.gameObject.SetActive(true);
			attrsTabButton.gameObject.SetActive(true);

			v1 = skillTabButton.gameObject.transform.localPosition;
			skillTabButton.gameObject.transform.localPosition = new Vector3(v1.x, -10, v1.z);

			addExpButton.isEnabled = true;
			prevButton.gameObject.SetActive(true);
			nextButton.gameObject.SetActive(true);
		} else {
			specialTabButton.gameObject.SetActive(false);		
			Vector3 v1 = specialTabButton.gameObject.transform.localPosition;
			specialTabButton.gameObject.transform.localPosition = new Vector3(v1.x, -180, v1.z);

			crystalTabButton.gameObject.SetActive(true);
			equipmentTabButton.gameObject.SetActive(false);
			attrsTabButton.gameObject.SetActive(true);

			v1 = skillTabButton.gameObject.transform.localPosition;
			skillTabButton.gameObject.transform.localPosition = new Vector3(v1.x, -10, v1.z);
			
			prevButton.gameObject.SetActive(false);
			nextButton.gameObject.SetActive(false);
		}
	}
	
	/// <summary>
	/// Scrolls the attribute, skill and equipment lists back to their start; a grid without a
	/// parent scroll view is skipped.
	/// </summary>
	public void ResetScrollerView() {
		UIScrollView sv = gridAttrs.GetComponentInParent<UIScrollView>();
		if (sv != null) {
			sv.ResetPosition();
		}
		sv = gridSkills.GetComponentInParent<UIScrollView>();
		if (sv != null) {
			sv.ResetPosition();
		}
		sv = gridEquibments.GetComponentInParent<UIScrollView>();
		if (sv != null) {
			sv.ResetPosition();
		}		
	}

	/// <summary>
	/// Main redraw. UpdateCrystals and updateStars must run before the hint check below, because
	/// they set crystalUpButton.isEnabled, starUpButton.isEnabled and canAddCrystal.
	/// </summary>
	public void UpdateContent () {
		if (pageShowHero == null) {
			return;	
		}
		if (pageShowHero.isLevelUp) {
			pageShowHero.isLevelUp = false;
		}
		
		labelHeroDesTitle.text = KConfig.Txt("ui_hero_37");
		labelHeroAtrTitle.text = KConfig.Txt("ui_hero_38");

		KHeroTemplate tem = KHeroTemplate.GetHeroTemplate(pageShowHero.heroTemplate.id);
		// The name gets "+rankLv" when the rank level is positive; rank level 2 gives "Name+2",
		// and 0 adds nothing.
		labelHeroName.text = tem.name + (pageShowHero._rankLv > 0 ? "+" + pageShowHero._rankLv.ToString () : string.Empty);
		labelHeroName.color = KUtil.ColorForRarity(pageShowHero._heroRank);
		labelHeroDes.text = KConfig.Txt ("hd_" + pageShowHero.heroTemplate.id.ToString ());

		storeHeadSprite.atlas = KPrefabSet.Instance().pfHeroFaceAtlas;
		storeHeadSprite.spriteName = "pIcon_" + tem.id.ToString();
		
		labelLv.text = pageShowHero._heroLvl.ToString ();
		labelPower.text = pageShowHero._heroPower.ToString ();
		labelClassLvPlus.text = pageShowHero._classLvPlus > 0 ? "+" + pageShowHero._classLvPlus.ToString () : string.Empty;

		UpdateClassIcon (pageShowHero);
		UpdateRarity (tem.rarity);
		UpdateExp(pageShowHero);
		UpdateAttrs (pageShowHero);
		UpdateCrystals (pageShowHero);
		updateStars(pageShowHero);

		if (crystalUpButton.isEnabled || starUpButton.isEnabled || canAddCrystal > 0) {
			hintFlagRankAndClass.gameObject.SetActive(true);
		} else {
			hintFlagRankAndClass.gameObject.SetActive(false);
		}

		UpdateSkills(pageShowHero);

        // The special-equipment list is cached per hero template. Paging between heroes of the
        // same template, or redrawing the same hero, keeps the existing list.
        if (pageShowHero.heroTemplate.rarity >= 5)
        {
            if (spEqTemplates.Count == 0 || spEqTemplates[0].heroId != pageShowHero.heroTemplate.id)
            {
                spEqTemplates.Clear();
                showSpEq = false;
                // find my specail equip
                List<KEquipTemplate> mySpEq = new List<KEquipTemplate>();
                foreach (KeyValuePair<int, KEquipment> pair in KPlayer.Instance().equips) {
                    if (pair.Value.equipTemplate.heroId == pageShowHero.heroTemplate.id) {
                        mySpEq.Add(pair.Value.equipTemplate);
                    }
                }

                JsonData tmp = null;
                // Walks every equipment config entry in order and keeps those whose heroId matches
                // this template and that are not in mySpEq.
                foreach (System.Collections.DictionaryEntry enm in (System.Collections.Specialized.IOrderedDictionary)KConfig.equipData) {
                    tmp = (JsonData)enm.Value;
                    if (KPersist.AsInt(tmp["heroId"]) == pageShowHero.heroTemplate.id) {
                        KEquipTemplate eq = KEquipTemplate.GetTemplate(KPersist.AsInt(tmp["id"]));
                        if (mySpEq.IndexOf(eq) < 0) {
                            spEqTemplates.Add(eq);
                            showSpEq = true;
                        }
                    }
                }
            }
        }
        else
        {
            spEqTemplates.Clear();
            showSpEq = false;
        }

        // The label shows only when the list has entries.
        spEqLabel.gameObject.SetActive(showSpEq && spEqTemplates.Count > 0);

		// On the equipment tab, scans from the end for the last active cell without a template,
		// then rewrites the six cells after it. For example, if that cell is 10 and two templates
		// exist with no filter, cells 11 and 12 get the templates and cells 13 to 16 are cleared
		// and hidden.
		if (currentTabIndex == 4) {
			for (int i = bags.Count - 1; i >= 0; --i) {
				if (bags[i].gameObject.activeSelf && bags[i].template == null) {
					for (int m = 0; m < 6; ++m) {
                        if (showSpEq && i + 1 + m < bags.Count && m < spEqTemplates.Count) {
							if (showingEquipType == KEquipment.EquipType.EquipTypeMax || 
                                (int)showingEquipType == spEqTemplates[m].type)
							{
								bags[i+1 + m].gameObject.SetActive(true);
                                bags[i + 1 + m].InitWithEquipTemplate(spEqTemplates[m], false, false);
								bags[i+1 + m].GrayItem(true);
							} else {
								bags[i+1 + m].UpdateWithEquip(null);
								bags[i+1 + m].gameObject.SetActive(false);
							}
						} else {
							bags[i + 1 + m].UpdateWithEquip(null);
							bags[i+1 + m].gameObject.SetActive(false);
						}
					}
					
					break;
				}
			}
			
			gridEquibments.Reposition();
		}
				      
		// UpdateHeroEquipsSlot ends with yield break and never waits, so StartCoroutine runs its
		// whole body before returning.
		StartCoroutine(UpdateHeroEquipsSlot(pageShowHero));
		
		// Only acts while currentTabIndex is 4.
		GrayEquipsBag();
		
		// The model reload requested by UpdatePage happens here, followed by clearing any
		// selection.
		if (needChangeDisplay) {
			DisplayHeroImmediately(pageShowHero);
			ClearSelectedItem();
			
			needChangeDisplay = false;
		}

		nowGoldLabel.text = KPlayer.Instance().gold.ToString();
	}

	/// <summary>
	/// Shows only the icon for hero type 1 to 4; any other type shows none.
	/// </summary>
	public void UpdateClassIcon(KCharacter hero)
	{
		classIcon1.gameObject.SetActive(hero.type == 1);
		classIcon2.gameObject.SetActive(hero.type == 2);
		classIcon3.gameObject.SetActive(hero.type == 3);
		classIcon4.gameObject.SetActive(hero.type == 4);
	}

	/// <summary>
	/// Hides the exp display and add button for heroes the player does not own. needExp comes from
	/// heroExpData keyed by the level as text and stays 0 if the entry is missing or not positive.
	/// Exp 150 with need 600 gives a bar value of 0.25.
	/// </summary>
	public void UpdateExp(KCharacter hero) {
		if (!KPlayer.Instance().heroes.ContainsKey(hero.heroId)) {
			labelExp.gameObject.SetActive(false);
			addExpButton.gameObject.SetActive(false);
			return;
		}
		labelExp.gameObject.SetActive(true);
		addExpButton.gameObject.SetActive(true);
		
		int heroExp = hero.exp;
		int needExp = 0;
		string lv = hero._heroLvl.ToString();
		if (KPersist.ContainsKey(KConfig.heroExpData, lv) && KConfig.heroExpData[lv] != null &&
			KPersist.ContainsKey(KConfig.heroExpData[lv], "exp") && KPersist.AsInt(KConfig.heroExpData[lv]["exp"]) > 0) {
			needExp = KPersist.AsInt(KConfig.heroExpData[lv]["exp"]);
		}			
		
		float expValue = (float)heroExp / (float)needExp;		
		heroExpBar.value = expValue;
		labelExp.text = heroExp.ToString() + "/" + needExp.ToString();

		if (pageShowHero.heroId != -1) {
			// The hint shows when the hero can still gain exp (exp below need, or level below the
			// account-rank minimum) and the player holds a positive count of item id 1, 2 or 3.
			if (heroExp < needExp ||  hero._heroLvl < KCharacter.GetHeroLvMinForAccountRank ()) {
                if ((KPlayer.Instance().items.ContainsKey(1) && KPlayer.Instance().items[1].itemCount > 0) ||
                    (KPlayer.Instance().items.ContainsKey(2) && KPlayer.Instance().items[2].itemCount > 0) ||
                    (KPlayer.Instance().items.ContainsKey(3) && KPlayer.Instance().items[3].itemCount > 0)) {
					hintFlagExp.gameObject.SetActive(true);
				} else {
					hintFlagExp.gameObject.SetActive(false);
				}
			} else {
				hintFlagExp.gameObject.SetActive(false);
			}
		} else {
			hintFlagExp.gameObject.SetActive(false);
		}
	}
	
	/// <summary>
	/// Rarity 5 shows three UI_S_3 icons with the gold stone, rarity 4 shows two UI_S_2 icons with
	/// the silver stone, and any other value shows one UI_S_1 icon with the copper stone.
	/// </summary>
	public void UpdateRarity(int rarity) {
		if (rarity == 5) {
			iconRarity1.spriteName = "UI_S_3";
			iconRarity2.spriteName = "UI_S_3";
			iconRarity3.spriteName = "UI_S_3";
			iconRarity1.gameObject.SetActive(true);
			iconRarity2.gameObject.SetActive(true);
			iconRarity3.gameObject.SetActive(true);

			storeBgSprite.spriteName = "Icon_stoneGold";
		} else if (rarity == 4) {
			iconRarity1.spriteName = "UI_S_2";
			iconRarity2.spriteName = "UI_S_2";
			iconRarity1.gameObject.SetActive(true);
			iconRarity2.gameObject.SetActive(true);
			iconRarity3.gameObject.SetActive(false);

			storeBgSprite.spriteName = "Icon_stoneSilver";
		} else {
			iconRarity1.spriteName = "UI_S_1";
			iconRarity1.gameObject.SetActive(true);
			iconRarity2.gameObject.SetActive(false);
			iconRarity3.gameObject.SetActive(false);

			storeBgSprite.spriteName = "Icon_stoneCapper";
		}
	}

	/// <summary>
	/// A non-zero attackType shows Att_MD under ui_hero_16; zero shows Att_AD under ui_hero_17. The
	/// grid below is emptied and rebuilt each call.
	/// </summary>
	public void UpdateAttrs(KCharacter hero)
	{
		KHeroTemplate tmp = KHeroTemplate.GetHeroTemplate(hero.heroTemplate.id);
		if (tmp.attackType != 0) {
			labelAttackTitle.text = KConfig.Txt ("ui_hero_16");
			labelAttack.text = hero.Att_MD.Total().ToString();
		} else {
			labelAttackTitle.text = KConfig.Txt ("ui_hero_17");
			labelAttack.text = hero.Att_AD.Total().ToString();
		}

		labelHp.text = hero.Att_Max_Hp.Total().ToString();
		labelPDef.text = hero.Att_ADefence.Total().ToString();
		labelMDef.text = hero.Att_MDefence.Total().ToString();

		KUIWindow.EmptyGrid(gridAttrs);
		// The first four rows pass basic = true, which keeps the default name colour and gives
		// their delta a yellow tint.
		SetAttrLabel(KConfig.Txt(""), hero.Att_Str, true, false);
		SetAttrLabel(KConfig.Txt("8_con"), hero.Att_Con, true, false);
		SetAttrLabel(KConfig.Txt("9_dex"), hero.Att_Dex, true, false);
		SetAttrLabel(KConfig.Txt("10_int"), hero.Att_Int, true, false);
		
		SetAttrLabel(KConfig.Txt("11_hp"), hero.Att_Max_Hp, false, false);
		// Only one attack row is added, matching the attackType choice above.
		if (tmp.attackType == 0) {
            SetAttrLabel(KConfig.Txt("12_phyAtk"), hero.Att_AD, false, false);
		}
        else
        {
			SetAttrLabel(KConfig.Txt("14_magAtk"), hero.Att_MD, false, false);
		}
        SetAttrLabel(KConfig.Txt("13_phyDef"), hero.Att_ADefence, false, false);
        SetAttrLabel(KConfig.Txt("15_magDef"), hero.Att_MDefence, false, false);

		SetAttrLabel(KConfig.Txt("16_hit"), hero.Att_Hit, false, false);
		SetAttrLabel(KConfig.Txt("17_dodge"), hero.Att_Dodge, false, false);
		SetAttrLabel(KConfig.Txt("18_critical"), hero.Att_Critical, false, false);
		SetAttrLabel(KConfig.Txt("21_parry"), hero.Att_Parry, false, false);
		
		SetAttrLabel(KConfig.Txt("ui_bag_21"), hero.Att_AntiCritical, false, false);
		SetAttrLabel(KConfig.Txt("ui_bag_20"), hero.Att_AntiParry, false, false);
		
		gridAttrs.Reposition();
	}
	
	/// <summary>
	/// Reads up to six skill ids from heroSkillData keyed "templateId+classLv"; template 1003 at
	/// class level 2 uses "1003+2". Missing or non-positive entries stay 0, and SetSkill hides
	/// those rows.
	/// </summary>
	public void UpdateSkills(KCharacter hero) {
		canLevelUpSkill = 0;

        // The grid is emptied only while no rows are cached, so rows stored in skillGrids stay
        // attached.
        if (skillGrids.Count == 0) {
            KUIWindow.EmptyGrid(gridSkills);
        }

		string key = hero.heroTemplate.id.ToString() + "+" + hero._classLv.ToString();
        int[] skillIds = new int[6];
		if (KPersist.ContainsKey(KConfig.heroSkillData, key)) {
			JsonData data = KConfig.heroSkillData[key];
			key ="skill1";
			if (KPersist.ContainsKey(data, key) && KPersist.AsInt(data[key]) > 0) {
                skillIds[0] = KPersist.AsInt(data[key]);
			}
			key ="skill2";
			if (KPersist.ContainsKey(data, key) && KPersist.AsInt(data[key]) > 0) {
                skillIds[1] = KPersist.AsInt(data[key]);
			}
			key ="skill3";
			if (KPersist.ContainsKey(data, key) && KPersist.AsInt(data[key]) > 0) {
                skillIds[2] = KPersist.AsInt(data[key]);
			}
			key ="skill4";
			if (KPersist.ContainsKey(data, key) && KPersist.AsInt(data[key]) > 0) {
                skillIds[3] = KPersist.AsInt(data[key]);
			}
			key = "mkSkill";
			if (KPersist.ContainsKey(data, key) && KPersist.AsInt(data[key]) > 0)
			{
                skillIds[4] = KPersist.AsInt(data[key]);
			}
			key = "pSkill";
			if (KPersist.ContainsKey(data, key) && KPersist.AsInt(data[key]) > 0)
			{
                skillIds[5] = KPersist.AsInt(data[key]);
			}
		}

		// Each call pairs a skill id slot with a skillIndex and a type: index 2 uses
		// activeSkills[1] (type 1), index 5 the first must-kill skill (type 3), index 1
		// activeSkills[0] (type 4), indexes 3 and 4 activeSkills[2] and [3] (type 1), and index 6
		// the passive (type 2). A missing skill object counts as level 1.
		KActiveSkill skill01 = hero.activeSkills[1];
        SetSkill( skillIds[1], 
                  skill01 == null ? 1 : skill01.lv,
                  2, 
                  1, 
                  checkSkillIsLock(hero, 2), 
			      skill01);

		KActiveSkill skill02 = hero.mustKillSkills[0];
        SetSkill( skillIds[4],
				skill02 == null ? 1 : skill02.lv,
                  5,
                  3,
                  checkSkillIsLock(hero, 5),
			      skill02);
		
		KActiveSkill skill03 = hero.activeSkills[0];
        SetSkill( skillIds[0],
				skill03 == null ? 1 : skill03.lv,
                  1,
                  4,
                  checkSkillIsLock(hero, 1),
			      skill03);

		KActiveSkill skill04 = hero.activeSkills[2];
        SetSkill( skillIds[2],
				skill04 == null ? 1 : skill04.lv,
                  3,
                  1,
                  checkSkillIsLock(hero, 3),
				  skill04);

		KActiveSkill skill05 = hero.activeSkills[3];
        SetSkill( skillIds[3],
				skill05 == null ? 1 : skill05.lv,
                  4,
                  1,
                  checkSkillIsLock(hero, 4),
				  skill05);

		KPassiveSkill skill06 = hero.passiveSkills[0];
        SetSkill( skillIds[5],
				skill06 == null ? 1 : skill06.lv,
                  6,
                  2,
                  checkSkillIsLock(hero, 6),
				  skill06);
		
		gridSkills.Reposition();
		
		// Shows the hint only when at least one row counted a level-up button.
		hintFlagSkill.gameObject.SetActive(canLevelUpSkill > 0);
	}

	/// <summary>
	/// Adds one row to gridAttrs and fills its children by name; a zero total adds nothing. Value
	/// shows attr.baseValue, and Delta shows Total minus BaseValue only when positive, so total 130
	/// with base 100 shows "+30". With empty set, all three texts are blank.
	/// </summary>
	public void SetAttrLabel(string name, KAttribute attr, bool basic = false, bool empty = false) {
		if (attr.Total() == 0)
		{
            return;
        }

		GameObject rowObj = NGUITools.AddChild(gridAttrs.gameObject, prefabAttrLabel);
		
		for (int i = 0; i < rowObj.transform.childCount; i++) {			

			UILabel label = rowObj.transform.GetChild(i).GetComponent<UILabel>();
			if (label == null) {
				continue;
			}			
			
			if (rowObj.transform.GetChild(i).name == "Label Name") {
				if (empty) {
					label.text = String.Empty;
				}
				else {
					label.text = name;	
					if (basic == false) {
						// Non-basic attribute names are tinted blue (78, 149, 255).
						label.color = new Color(78f/255f, 149f/255f, 1f);
					}
				}
			} else if (rowObj.transform.GetChild(i).name == "Label Value") {
				if (empty) {
					label.text = String.Empty;
				}
				else {
					label.text = attr.baseValue.ToString();
				}
			} else if (rowObj.transform.GetChild(i).name == "Label Delta") {
				if (empty) {
					label.text = String.Empty;
				}
				else {
					int val = attr.Total () - attr.BaseValue;
                    if (val > 0)
					{
						label.text = "+" + val.ToString();
					}
                    else
					{
						label.text = String.Empty;
					}
					label.color = basic ? new Color(1f, 1f, 0.498f) : new Color(0, 1, 0);
				}
			}
		}			
	}

    /// <summary>
    /// skillIndex is 1-based here, while IsActiveSkillUnlocked takes a 0-based index, so index 1
    /// checks 0.
    /// </summary>
    private bool checkSkillIsLock(KCharacter hero, int skillIndex)
	{
		return !hero.IsActiveSkillUnlocked(skillIndex - 1);
	}

    /// <summary>
    /// Gold cost of the next level, keyed by skillIndex. Adding 0.1 before truncating keeps a power
    /// that should be whole from dropping one. For example, index 1 at level 4 gives 4^1.5 = 8,
    /// +0.1, truncated to 8, so 800. Index 3 at level 4 gives about 9.85 + 0.1, truncated to 9, so
    /// 1100. Any other index costs 0.
    /// </summary>
    private int getNeedGoldForSkillLevelup(int nowLv, int skillIndex)
    {
        if (skillIndex == 1 || skillIndex == 2)   // A技能, 回複
        {
            float res = Mathf.Pow(nowLv, 1.5f) + 0.1f;
            int c = (int)res;
            return c * 100;
        }
        else if (skillIndex == 3 || skillIndex == 4)  // B,D
        {
            float res = Mathf.Pow(nowLv, 1.65f) + 0.1f;
            int c = (int)res;
            return c * 100 + 200;
        }
        else if (skillIndex == 5)  // MK
        {
            // Index 5 at level 2: 2^1.75 ≈ 3.36, +0.1 ≈ 3.46, ×1.2 ≈ 4.16, truncated to 4, so the
            // cost is 400 + 400 = 800.
            float res = Mathf.Pow(nowLv, 1.75f) + 0.1f;
            res *= 1.2f;
            int c = (int)res;
            return c * 100 + 400;
        }
        else if (skillIndex == 6)  // PSV
        {
            // Index 6 at level 2: 2^1.8 ≈ 3.48, +0.1 ≈ 3.58, ×1.3 ≈ 4.66, truncated to 4, so the
            // cost is 400 + 700 = 1100.
            float res = Mathf.Pow(nowLv, 1.8f) + 0.1f;
            res *= 1.3f;
            int c = (int)res;
            return c * 100 + 700;
        }

        return 0;
    }

	/// <summary>
	/// Reuses or creates the row for skillIndex; a skillId of 0 or less hides any existing row and
	/// stops. Each child is then configured by name, so renamed prefab children are silently
	/// skipped.
	/// </summary>
	public void SetSkill(int skillId, int skillLv, int skillIndex, int type, bool isLock, KSkill skill) {		
		GameObject skillGridObj = null;
		
		if (skillId <= 0) {
			if (skillGrids.ContainsKey(skillIndex)) {
				skillGridObj = skillGrids[skillIndex];
				skillGridObj.SetActive(false);
			}
			return;
		} else {
			if (skillGrids.ContainsKey(skillIndex)) {
				skillGridObj = skillGrids[skillIndex];
				skillGridObj.SetActive(true);
			} else {
				//creat new skill Obj
				skillGridObj = NGUITools.AddChild(gridSkills.gameObject, prefabSkillGrid);
				skillGrids[skillIndex] = skillGridObj;
			}
		}
		
		for(int i = 0; i < skillGridObj.transform.childCount; i++) {
			if (skillGridObj.transform.GetChild(i).name == "skill_name") {
				string name = KConfig.Txt("sk_" + skillId.ToString());
				skillGridObj.transform.GetChild(i).GetComponent<UILabel>().text = name;
                skillGridObj.transform.GetChild(i).GetComponent<UILabel>().color = KUtil.GetSkillNameColorWithId(skillId);
			} else if (skillGridObj.transform.GetChild(i).name == "skill_type") {
				if (isLock) {
					skillGridObj.transform.GetChild(i).gameObject.SetActive(false);	
				} else {
					skillGridObj.transform.GetChild(i).gameObject.SetActive(true);	
				}
				
				if (type == 1) {
					skillGridObj.transform.GetChild(i).GetComponent<UILabel>().text = KConfig.Txt ("28_as");
				}
				else if (type == 2) {
					skillGridObj.transform.GetChild(i).GetComponent<UILabel>().text = KConfig.Txt ("29_ps");	
				}
				else if (type == 3) {
					skillGridObj.transform.GetChild(i).GetComponent<UILabel>().text = KConfig.Txt ("27_aas");	
				}
				else if (type == 4) {
					skillGridObj.transform.GetChild(i).GetComponent<UILabel>().text = KConfig.Txt ("48_ss");	
				}
			} else if (skillGridObj.transform.GetChild(i).name == "skill_lv") {
				if (isLock) {
					skillGridObj.transform.GetChild(i).gameObject.SetActive(false);	
				} else {
					skillGridObj.transform.GetChild(i).gameObject.SetActive(true);	
				}
				
				skillGridObj.transform.GetChild(i).GetComponent<UILabel>().text = skillLv.ToString();
			} else if (skillGridObj.transform.GetChild(i).name == "lvlup_btn") {
				// The level-up button needs a hero level above the skill level, an unlocked skill,
				// a type other than 4, and an owned hero. At hero level 30 a level 29 skill shows
				// it, and a level 30 skill shows the disabled button instead.
				if (pageShowHero._heroLvl > skillLv && !isLock && type != 4 && KPlayer.Instance().heroes.ContainsKey(pageShowHero.heroId)) {
					skillGridObj.transform.GetChild(i).gameObject.SetActive(true);
					canLevelUpSkill++;
				} else {
					skillGridObj.transform.GetChild(i).gameObject.SetActive(false);
				}
				
				KUIHeroSkillLevelUpButton btn = skillGridObj.transform.GetChild(i).GetComponent<KUIHeroSkillLevelUpButton>();
				btn.skillId = skillId;
				btn.skillInex = skillIndex;
                btn.needGold = getNeedGoldForSkillLevelup(skillLv, skillIndex);
				btn.skillGrid = skillGridObj;
			} else if (skillGridObj.transform.GetChild(i).name == "lvlup_btn_unable") {
				// The disabled button also appears for the heroId -1 layout once the skill level
				// has reached the hero level.
				if (pageShowHero._heroLvl <= skillLv && !isLock && type != 4 && 
				    (KPlayer.Instance().heroes.ContainsKey(pageShowHero.heroId) || pageShowHero.heroId == -1))
				{
					skillGridObj.transform.GetChild(i).gameObject.SetActive(true);
				} else {
					skillGridObj.transform.GetChild(i).gameObject.SetActive(false);
				}
			} else if (skillGridObj.transform.GetChild(i).name == "skill_lock") {
				if (isLock) {
					skillGridObj.transform.GetChild(i).gameObject.SetActive(true);	
				}
				else {
					skillGridObj.transform.GetChild(i).gameObject.SetActive(false);
				}
			} else if (skillGridObj.transform.GetChild(i).name == "skill_lock_label") {
				// Only skill indexes 3, 4 and 6 get a lock text; other locked rows keep whatever
				// text the label already had.
				if (isLock) {
					skillGridObj.transform.GetChild(i).gameObject.SetActive(true);
					if (skillIndex == 3) {
						skillGridObj.transform.GetChild(i).gameObject.GetComponent<UILabel>().text = KConfig.Txt("44_sl1");
					}
					else if (skillIndex == 4) {
                        skillGridObj.transform.GetChild(i).gameObject.GetComponent<UILabel>().text = KConfig.Txt("46_sl3");
					}
					else if (skillIndex == 6) {
						skillGridObj.transform.GetChild(i).gameObject.GetComponent<UILabel>().text = KConfig.Txt("45_sl2");
					}
				}
				else {
					skillGridObj.transform.GetChild(i).gameObject.SetActive(false);
				}
			} else if (skillGridObj.transform.GetChild(i).name == "skill_lv_title") {
				if (isLock) {
					skillGridObj.transform.GetChild(i).gameObject.SetActive(false);	
				}
				else {
					skillGridObj.transform.GetChild(i).gameObject.SetActive(true);
				}
			} else if (skillGridObj.transform.GetChild(i).name == "skill_gold") {
				// Type 4 rows never show a gold cost. The cost text turns red when it exceeds the
				// player's gold.
				if (isLock || type == 4) {
					skillGridObj.transform.GetChild(i).gameObject.SetActive(false);					
				} else {
					skillGridObj.transform.GetChild(i).gameObject.SetActive(true);
				}
                int needGold = getNeedGoldForSkillLevelup(skillLv, skillIndex);
                skillGridObj.transform.GetChild(i).GetComponent<UILabel>().text = needGold.ToString();
                if (needGold > KPlayer.Instance().gold)
                {
                    skillGridObj.transform.GetChild(i).GetComponent<UILabel>().color = Color.red;

                }
                else
                {
                    skillGridObj.transform.GetChild(i).GetComponent<UILabel>().color = Color.white;
                }
			} else if (skillGridObj.transform.GetChild(i).name == "skill_gold_icon") {
				if (isLock || type == 4) {
					skillGridObj.transform.GetChild(i).gameObject.SetActive(false);
				} else {
					skillGridObj.transform.GetChild(i).gameObject.SetActive(true);
				}
			} else if (skillGridObj.transform.GetChild(i).name == "skill_icon") {
				UISprite tex = skillGridObj.transform.GetChild(i).GetComponentInChildren<UISprite>();
				if (isLock) {
					tex.color = new Color(0.2f, 0.2f, 0.2f);
				} else {
					tex.color = new Color(1f, 1f, 1f);
				}
			} else if (skillGridObj.transform.GetChild(i).name == "skill_icon_img") {
				UITexture tex = skillGridObj.transform.GetChild(i).gameObject.AddMissingComponent<UITexture>();
                // Without a skill object, a temporary passive or active skill is built just to
                // read its icon id. Icon 1 is used when that also yields -1, and again when the
                // resource cannot be loaded.
                int iconId = skill != null ? skill.iconId : -1;
                if (iconId == -1)
                {
                    if (type == 2)
                    {
                        KPassiveSkill passiveTemp = KPassiveSkill.Create(skillId, skillLv, pageShowHero.heroTemplate.id);
                        iconId = passiveTemp.iconId;
                    }
                    else
                    {
                        KActiveSkill activeTemp = KActiveSkill.Build(skillId, skillLv, pageShowHero.heroTemplate.id);
                        iconId = activeTemp.iconId;
                    }
                    if (iconId == -1)
                    {
                        iconId = 1;
                    }
                }
                tex.mainTexture = (Texture2D)Resources.Load(KAssetLoader.getPath(iconId, KAssetType.SkillIcon), typeof(Texture));
				if (tex.mainTexture == null) {
					tex.mainTexture = (Texture2D)Resources.Load(KAssetLoader.getPath(1, KAssetType.SkillIcon), typeof(Texture));
				}
                tex.depth = 0 + 59;
                tex.transform.localScale = new Vector3(0.82f, 0.82f, 1f);
				if (isLock) {
					tex.color = new Color(0.2f, 0.2f, 0.2f);
				} else {
					tex.color = new Color(1f, 1f, 1f);
				}
			} else if (skillGridObj.transform.GetChild(i).name == "skill_icon_bg") {
				// The icon button keeps the skill data, which it uses to open the detail box.
				KUIHeroSkillIconButton btn = skillGridObj.transform.GetChild(i).GetComponentInChildren<KUIHeroSkillIconButton>();
				btn.skill = skill;
				btn.skillId = skillId;
				btn.skillIndex = skillIndex; 
			}
		}
	}

	/// <summary>
	/// Returns without closing while a model load is pending; otherwise turns the camera off and
	/// destroys the model before the base close.
	/// </summary>
	public override void Close ()
	{
		if (isChangingDisplay) {
			return;
		}

		heroCamera.SetActive(false);

		if (cc != null) {
			Destroy(cc.gameObject);
			cc = null;
		}
		
		base.Close();
	}
	
	private void firstDisplayHero(KCharacter hero) {
		StartCoroutine(DisplayHero(hero));
	}
	
	/// <summary>
	/// Destroys any current model, waits 0.01 seconds, then starts the load.
	/// </summary>
	private IEnumerator DisplayHero(KCharacter hero)
	{
		if (cc != null) {
			Destroy(cc.gameObject);
			cc = null;
		}
		yield return new WaitForSeconds(0.01f);
		DisplayHeroImmediately(hero);
	}
	
	/// <summary>
	/// The callback is bound by method name. Only its second parameter (the hero) is set here, and
	/// ShowHeroCallBack expects the loaded prefab in the first.
	/// </summary>
	private void DisplayHeroImmediately(KCharacter hero)
	{
		if (cc != null) {
			Destroy(cc.gameObject);
			cc = null;
		}
		
		EventDelegate cb = new EventDelegate(this, "ShowHeroCallBack");
		cb.parameters[1] = new EventDelegate.Parameter(hero);
		KAssetLoader.LoadCharacter(hero.heroTemplate.id, cb, 0.05f);
	}
	
	/// <summary>
	/// The model starts with rendering switched off, stands on the ground point facing -z, and
	/// plays "idle2". The id is recorded and isChangingDisplay cleared even when the prefab is
	/// null, so a failed load still unblocks Close and paging.
	/// </summary>
	private void ShowHeroCallBack(GameObject prefabHero, KCharacter hero)
	{
		if (prefabHero != null) {
			cc = ((GameObject)Instantiate(prefabHero)).AddComponent<KCharacterController>();
			cc.character = hero;
			cc.SetRenderEnabled(false);
			cc.transform.position = ground.position;
			cc.transform.LookAt(new Vector3(cc.transform.position.x, cc.transform.position.y, cc.transform.position.z - 1));
			cc.transform.animation.Play("idle2");
		}
		nowDisplayHeroId = hero.heroId;
		isChangingDisplay = false;
	}
			
	/// <summary>
	/// Adds a "Build" marker only if the rect's last child is not already one. AddPlusOnRect and
	/// the two remove methods likewise look only at the last child.
	/// </summary>
	private void AddBuildOnRect(KUIItemRect rect)
	{
		if (rect.transform.GetChild(rect.transform.childCount - 1).name != "Build") {
			KItemEquipFlag obj = NGUITools.AddChild(rect.gameObject, KPrefabSet.Instance().pfItemEquipFlag).GetComponent<KItemEquipFlag>();
			obj.SetTextForCanCombine();
			obj.transform.localPosition = new Vector3(0, -34, 0);
			obj.name = "Build";
			
			UISprite sp = NGUITools.AddSprite(obj.gameObject, KPrefabSet.Instance().pfIconAtlas, "UI_Plus2");
			sp.width = sp.height = 47;
			sp.transform.localPosition = new Vector3(25, 59, 0);
		}
	}
	
	private void AddPlusOnRect(KUIItemRect rect)
	{
		if (rect.transform.GetChild(rect.transform.childCount - 1).name != "Plus") {
			KItemEquipFlag obj = NGUITools.AddChild(rect.gameObject, KPrefabSet.Instance().pfItemEquipFlag).GetComponent<KItemEquipFlag>();
			obj.SetTextForCanEquip();
			obj.transform.localPosition = new Vector3(0, -34, 0);
			obj.name = "Plus";
			
			UISprite sp = NGUITools.AddSprite(obj.gameObject, KPrefabSet.Instance().pfIconAtlas, "UI_Plus2");
			sp.width = sp.height = 47;
			sp.transform.localPosition = new Vector3(25, 59, 0);
		}
	}
	
	private void RemovePlusOnRect(KUIItemRect rect)
	{
		GameObject obj = rect.transform.GetChild(rect.transform.childCount - 1).gameObject;
		if (obj.name == "Plus") {
			// Unparenting before Destroy drops the child count at once; Destroy itself only takes
			// effect at frame end, so a later last-child check in the same frame would still see
			// the marker.
			obj.transform.parent = null;
			Destroy(obj);
		}
	}

	private void RemoveCanBuild(KUIItemRect rect)
	{
		GameObject obj = rect.transform.GetChild(rect.transform.childCount - 1).gameObject;
		if (obj.name == "Build") {
			obj.transform.parent = null;
			Destroy(obj);
		}
	}
	
	/// <summary>
	/// Clears every slot and its markers, then refills the slots from pageShowHero's equipment. For
	/// an owned hero, an empty slot i gets "Plus" when some unequipped item (heroId 0) of template
	/// type i can be worn. Failing that, it gets "Build" when KPageUpgrade.CanBuildForHeroSlot
	/// allows it.
	/// </summary>
	private IEnumerator UpdateHeroEquipsSlot(KCharacter hero)
	{			                  
        for (int i = 0; i < equipSlots.Count; i++)
        {
            equipSlots[i].UpdateWithEquip(null);
            RemovePlusOnRect(equipSlots[i]);
            RemoveCanBuild(equipSlots[i]);
        }
                                
		foreach (KEquipment eq in pageShowHero.equips) {
			KUIItemRect rect = EquipmentSlot(eq.equipType);
			rect.UpdateWithEquip(eq);
		}

		if (pageShowHero.heroId != -1 && KPlayer.Instance().heroes.ContainsKey(pageShowHero.heroId)) {
			// show plus for usable equipment
			for(int i = 0; i < equipSlots.Count; i++) {
				if (equipSlots[i].equip == null) {
					bool havePlus = false;
					foreach (KeyValuePair<int, KEquipment> pair in KPlayer.Instance().equips) {
						if (pair.Value.heroId == 0 && pair.Value.equipTemplate.type == i && pageShowHero.CanEquip(pair.Value)) {
							AddPlusOnRect(equipSlots[i]);
							havePlus = true;
							break;
						}
					}
					
					
					if (!havePlus && KPageUpgrade.CanBuildForHeroSlot(pageShowHero._heroLvl, pageShowHero.type, i)) {
						AddBuildOnRect(equipSlots[i]);							
					}
					
				} 
			}			
		}				
		
		yield break;
	}
	
	/// <summary>
	/// Maps an equipment type to its slot rect; EquipTypeMax or any other value returns null.
	/// </summary>
	private KUIItemRect EquipmentSlot(KEquipment.EquipType type) {
		KUIItemRect rect = null;
		switch (type) {
		case KEquipment.EquipType.Armour:
			rect = equipSlotArmour;
			break;
		case KEquipment.EquipType.Ring:
			rect = equipSlotRing;
			break;
		case KEquipment.EquipType.Shoes:
			rect = equipSlotShoes;
			break;
		case KEquipment.EquipType.Helmet:
			rect = equipSlotHelmet;
			break;
		case KEquipment.EquipType.Weapon:
			rect = equipSlotWeapon;
			break;
		case KEquipment.EquipType.Necklace:
			rect = equipSlotNecklace;
			break;
		}
		return rect;
	}

	/// <summary>
	/// Ignored while a model change is pending. The next id from KPageHeroList indexes
	/// KPlayer.heroes directly, and UpdatePage then reloads the model.
	/// </summary>
	public void nextHero() {
		if (isChangingDisplay) return;
		isChangingDisplay = true;

		pageShowHero = KPlayer.Instance().heroes[KPageHeroList.GetNextHeroId(pageShowHero.heroId)];
		UpdatePage();
	}

	public void prevHero() {
		if (isChangingDisplay) return;
		isChangingDisplay = true;

		pageShowHero = KPlayer.Instance().heroes[KPageHeroList.GetPrevHeroId(pageShowHero.heroId)];
		UpdatePage();
	}



	/// <summary>
	/// Resets the filter to all and closes popups. It then sizes bags to max(20, equips + 1 + 6):
	/// one synthesis cell plus room for up to six templates, so 25 equips give 32 cells. Extra
	/// cells are destroyed from the end, and missing ones are created with click and drag handlers.
	/// </summary>
	public void showEquipmens() {		
		showingEquipType = KEquipment.EquipType.EquipTypeMax;
		
		disShowEquipmens();
		
		equipDropList.title.text = KConfig.Txt("ui_bag_34");
		ClearSelectedItem();
		int bag_size = Math.Max(EmptyBagCount, KPlayer.Instance().equips.Count + 1 + 6);
		if (bags == null) {
			bags = new List<KUIItemRect>(bag_size);
		}
		
		if (bags.Count > bag_size) {
			do {
				GameObject obj = bags[bags.Count - 1].gameObject;
				bags.RemoveAt(bags.Count - 1);
				obj.SetActive(false);
				Destroy(obj);
			} while (bags.Count != bag_size);
		} else if (bags.Count < bag_size) {
			do {
				KUIItemRect bag = NGUITools.AddChild(gridEquibments.gameObject, prefabEquibmentGrid).GetComponent<KUIItemRect>();
				UIDragScrollView dragScrollView = bag.gameObject.AddComponent<UIDragScrollView>();
				dragScrollView.scrollView = equipScroll;
				bag.InitWithEquip(null, true, true, false);
				// Bag clicks pass isSlot false, so the panel opens to the left of the cell. If the
				// clicked equipment is already in its slot, that slot is refreshed too.
				bag.OnClickNotify += (KUIItemRect rect) => {
					if (selectedItemRect != null && selectedItemRect != bag) {
						selectedItemRect.Unhighlight();
					}
					if (rect.equip == null && touchPanel.gameObject.activeSelf) {
						touchPanel.gameObject.SetActive(false);
					}
					
					ToggleDetailPanel(rect, false);
					
					if (rect.equip != null && EquipmentSlot(rect.equip.equipType).equip == rect.equip) {
						EquipmentSlot(rect.equip.equipType).UpdateWithEquip(rect.equip);
					}
				};
				// Starting a drag on a cell closes the selection and detail panel.
				bag.onDrag = (KUIItemRect rect) => {
					ClearSelectedItem();
				};
				bags.Add(bag);
			} while (bags.Count != bag_size);
		}

        // Example with 3 equips and 2 templates: cells 0 to 2 hold equipment, 3 is the synthesis
        // cell, 4 and 5 are grayed templates, and the rest are cleared and hidden.
        int _i = 0;
		foreach (KeyValuePair<int, KEquipment> pair in KPlayer.Instance().equips) {
			KEquipment equip = pair.Value;
            KUIItemRect rect = bags[_i++];
            rect.gameObject.SetActive(true);
			rect.InitWithEquip(equip, true, true, false);
		}

        bags[_i].gameObject.SetActive(true);
        bags[_i].GrayItem(false);
        bags[_i++].InitWithName("UI_Icon_Synthesis", false, true);

        if (showSpEq && spEqTemplates.Count > 0)
        {
            foreach (KEquipTemplate eqtmp in spEqTemplates)
            {
                bags[_i].gameObject.SetActive(true);
                bags[_i].InitWithEquipTemplate(eqtmp, false, false);
                bags[_i++].GrayItem(true);
            }
        }

        for (; _i < bags.Count; _i++)
        {
            bags[_i].UpdateWithEquip(null);
            bags[_i].gameObject.SetActive(false);
        }

		gridEquibments.Reposition();
		
		GrayEquipsBag();
	}
	
	/// <summary>
	/// Redraws after an outside equipment change and re-applies the current filter through its List
	/// method. On the equipment tab, that rebuilds the bag cells.
	/// </summary>
	public void RefreshEquipments() {
		UpdateNewEquipCount();
		UpdateAttrs(pageShowHero);
		labelPower.text = pageShowHero._heroPower.ToString();
		StartCoroutine(UpdateHeroEquipsSlot(pageShowHero));
		if (currentTabIndex == 4) {
			if (showingEquipType == KEquipment.EquipType.Armour) {
				ListArmourClicked();
			} else if (showingEquipType == KEquipment.EquipType.EquipTypeMax) {
				ListAllEquips();
			} else if (showingEquipType == KEquipment.EquipType.Helmet) {
				ListHelmetClicked();
			} else if (showingEquipType == KEquipment.EquipType.Necklace) {
				ListNecklaceClicked();
			} else if (showingEquipType == KEquipment.EquipType.Ring) {
				ListRingClicked();
			} else if (showingEquipType == KEquipment.EquipType.Shoes) {
				ListShoeClicked();
			} else if (showingEquipType == KEquipment.EquipType.Weapon) {
				ListWeaponClicked();
			}
		}
	}

	/// <summary>
	/// Hides both blockers and the drop list, clearing the selection first if there is one.
	/// </summary>
	public void disShowEquipmens() {		
		
		if (selectedItemRect != null) {
			ClearSelectedItem();
		}
		touchPanel.gameObject.SetActive(false);
		touchDropPanel.gameObject.SetActive(false);
		equipDropList.CloseList();
	}
	
	/// <summary>
	/// Adds one bag prefab to gridEquibments without adding it to bags.
	/// </summary>
	public void addEquibment () {
		GameObject rowObj = NGUITools.AddChild(gridEquibments.gameObject, prefabEquibmentGrid);
		
	}

	/// <summary>
	/// index is the 1-based button number. Non-owned heroes are ignored, and a slot the current
	/// rank does not define (id 0) opens no popup. The popup is told whether the slot is already
	/// filled.
	/// </summary>
	public void crystalSelected(int index) {
		
		if (!KPlayer.Instance ().heroes.ContainsKey (pageShowHero.heroId)) {
			return;
		}
		
		selectCrystalIndex = index;
		selectCrystalId = showCrystalIdWithIndex (index - 1, pageShowHero);	
		
		KDebug.Log (selectCrystalIndex.ToString () + "    " + selectCrystalId.ToString ());

		if (selectCrystalId <= 0) {
			return;
		}
		
		KPopupAddCrystal popupAddCrystal = NGUITools.AddChild(transform.gameObject, KPrefabSet.Instance().pfAssemblyGem).GetComponent<KPopupAddCrystal>();
		if(pageShowHero.heroId != -1)
		{
			popupAddCrystal.showWithType(selectCrystalId, hasAddCrystalWithIndex(index - 1, pageShowHero), false);
		}
		else {
			popupAddCrystal.showWithType(selectCrystalId, true, true);
		}
	}
	
	/// <summary>
	/// Rebuilds all eight crystal buttons and works out whether the rank-up button is enabled.
	/// Controls and old flags are reset first, so canAddCrystal counts only this pass.
	/// </summary>
	public void UpdateCrystals(KCharacter hero) {		
		if (hero.heroId == -1 || !KPlayer.Instance().heroes.ContainsKey(hero.heroId)) {
			crystalUpNeedLv.gameObject.SetActive(false);
			crystalUpNeedGold.gameObject.SetActive(false);
			crystalUpButton.gameObject.SetActive(false);
		} else {
			crystalUpNeedLv.gameObject.SetActive(true);
			crystalUpNeedGold.gameObject.SetActive(true);
			crystalUpButton.gameObject.SetActive(true);
		}
		
		for (int i = 0; i < crystalFlags.Count; ++i) {
			GameObject o = crystalFlags[i];
			o.SetActive(false);
			o.transform.parent = null;
			Destroy(o);
		}
		crystalFlags.Clear();
		canAddCrystal = 0;
		
		bool isupable = true;
		if (hero.heroId == -1 || !KPlayer.Instance().heroes.ContainsKey(hero.heroId)) {
			isupable = false;
		}
		
		
		// Each slot keeps isupable true only if it is filled or undefined (id 0). Six filled slots
		// plus two undefined ones pass; one defined empty slot fails.
		int cId = showCrystalIdWithIndex (0, pageShowHero);
		bool hasAdd = hasAddCrystalWithIndex (0, pageShowHero);
		isupable = isupable && (cId > 0 && hasAdd || cId == 0);
		setCrystalIcon (crystalIcon1, cId, hasAdd, canAddCrystalWithCrystalId(cId));
		
		cId = showCrystalIdWithIndex (1, pageShowHero);
		hasAdd = hasAddCrystalWithIndex (1, pageShowHero);
		isupable = isupable && (cId > 0 && hasAdd || cId == 0);
		setCrystalIcon (crystalIcon2, cId, hasAdd, canAddCrystalWithCrystalId(cId));
		
		cId = showCrystalIdWithIndex (2, pageShowHero);
		hasAdd = hasAddCrystalWithIndex (2, pageShowHero);
		isupable = isupable && (cId > 0 && hasAdd || cId == 0);
		setCrystalIcon (crystalIcon3, cId, hasAdd, canAddCrystalWithCrystalId(cId));
		
		cId = showCrystalIdWithIndex (3, pageShowHero);
		hasAdd = hasAddCrystalWithIndex (3, pageShowHero);
		isupable = isupable && (cId > 0 && hasAdd || cId == 0);
		setCrystalIcon (crystalIcon4, cId, hasAdd, canAddCrystalWithCrystalId(cId));
		
		cId = showCrystalIdWithIndex (4, pageShowHero);
		hasAdd = hasAddCrystalWithIndex (4, pageShowHero);
		isupable = isupable && (cId > 0 && hasAdd || cId == 0);
		setCrystalIcon (crystalIcon5, cId, hasAdd, canAddCrystalWithCrystalId(cId));
		
		cId = showCrystalIdWithIndex (5, pageShowHero);
		hasAdd = hasAddCrystalWithIndex (5, pageShowHero);
		isupable = isupable && (cId > 0 && hasAdd || cId == 0);
		setCrystalIcon (crystalIcon6, cId, hasAdd, canAddCrystalWithCrystalId(cId));
		
		cId = showCrystalIdWithIndex (6, pageShowHero);
		hasAdd = hasAddCrystalWithIndex (6, pageShowHero);
		isupable = isupable && (cId > 0 && hasAdd || cId == 0);
		setCrystalIcon (crystalIcon7, cId, hasAdd, canAddCrystalWithCrystalId(cId));
		
		cId = showCrystalIdWithIndex (7, pageShowHero);
		hasAdd = hasAddCrystalWithIndex (7, pageShowHero);
		isupable = isupable && (cId > 0 && hasAdd || cId == 0);
		setCrystalIcon (crystalIcon8, cId, hasAdd, canAddCrystalWithCrystalId(cId));
		
		
		// Required level comes from the next rank level "template+rank+(rankLv+1)", otherwise from
		// the next rank's level 0, otherwise defaults to 1. Template 1003 at rank 2, rank level 3
		// tries "1003+2+4", then "1003+3+0".
		int reqLv = 1;
		
		
		JsonData heroRankData = KConfig.heroRankData;
		string key = hero.heroTemplate.id.ToString() + "+" + hero._heroRank.ToString() + "+" + (hero._rankLv + 1).ToString();
		if (KPersist.ContainsKey(heroRankData, key) && heroRankData[key] != null)
		{
			if (heroRankData[key]["requireLv"] != null && KPersist.AsInt(heroRankData[key]["requireLv"]) > 0)
			{
				reqLv = KPersist.AsInt(heroRankData[key]["requireLv"]);
			}
		} else {
			key = hero.heroTemplate.id.ToString() + "+" + (hero._heroRank + 1).ToString() + "+" + 0.ToString();
			if (KPersist.ContainsKey(heroRankData, key) && heroRankData[key] != null &&
			    heroRankData[key]["requireLv"] != null && KPersist.AsInt(heroRankData[key]["requireLv"]) > 0)
			{
				reqLv = KPersist.AsInt(heroRankData[key]["requireLv"]);
			}
		}
		
		// NGUI colour tags wrap the level in red when the hero is below it, and the button is then
		// disabled.
		string reqColor = String.Empty;
		string reqColorClose = String.Empty;
		if (hero._heroLvl >= reqLv) {
			isupable = isupable && true;
		} else {
			isupable = false;
			reqColor = "[FF0000]";
			reqColorClose = "[-]";
		}
		
		crystalUpNeedLv.text = KConfig.Txt("ui_hero_12") + reqColor + reqLv.ToString() + reqColorClose + KConfig.Txt("ui_hero_13");
		
		
		// The cost uses the current "rank+rankLv" key, not the next one. Gold does not affect the
		// enabled state; crystalUp checks gold before sending.
		int needGold = 0;		
		key = hero._heroRank.ToString() + "+" + hero._rankLv.ToString();
		if (KPersist.ContainsKey(KConfig.heroRankGoldData, key) && 
		    KPersist.ContainsKey(KConfig.heroRankGoldData[key], "needGold")) {
			needGold = KPersist.AsInt(KConfig.heroRankGoldData[key]["needGold"]);
		}
		crystalUpNeedGold.text = needGold.ToString();
		if (needGold > KPlayer.Instance().gold) {
			crystalUpNeedGold.color = Color.red;
		} else {
			crystalUpNeedGold.color = Color.white;
		}
		
		crystalUpButton.isEnabled = isupable;
	}
	
	
	/// <summary>
	/// index is 0-based and reads "crystal{index+1}" from the current rank entry, so index 0 reads
	/// "crystal1". Returns 0 when the entry or value is missing or not positive.
	/// </summary>
	public static int showCrystalIdWithIndex(int index, KCharacter hero) {
		JsonData data = KConfig.heroRankData;
		string key = hero.heroTemplate.id.ToString() + "+" + hero._heroRank.ToString() + "+" + hero._rankLv.ToString();
		
		if (KPersist.ContainsKey(data, key) && data[key] != null)
		{
			string c = "crystal" + (index + 1).ToString();
			if (KPersist.ContainsKey(data[key], c) && data[key][c] != null && KPersist.AsInt(data[key][c]) > 0)
			{
				return KPersist.AsInt(data[key][c]);
			}
		}  	
		return 0;
	}
	
	/// <summary>
	/// A positive id stored in CRSTL_NUM at the 0-based index means the slot is filled.
	/// </summary>
	public static  bool hasAddCrystalWithIndex(int index, KCharacter hero) {
		int cryId = hero.CRSTL_NUM[index];
		if (cryId > 0) {
			return true;
		}
		return false;
	}

	/// <summary>
	/// Returns 1 when the player holds the crystal and 2 when it can be composed; the held check
	/// comes first, so 1 wins when both hold. Returns 0 for heroes the player does not own, or when
	/// neither applies.
	/// </summary>
	public int canAddCrystalWithCrystalId(int cId) {
		if (pageShowHero.heroId == -1 || !KPlayer.Instance().heroes.ContainsKey(pageShowHero.heroId)) {
			return 0;
		}
		if (KPlayer.Instance().items.ContainsKey (cId) && KPlayer.Instance().items[cId] != null &&
		    KPlayer.Instance().items[cId].itemCount > 0) {
			return 1;
		} else if (KPopupAddCrystal.CanComposeWithItemId(cId) > 0) {
			return 2;
		}
		return 0;
	}
	
	/// <summary>
	/// A filled slot shows the crystal at full alpha. An unfilled slot with no crystal defined
	/// shows the chain sprite. An unfilled defined slot shows the crystal at 0.3 alpha plus, when
	/// canAdd is 1 or 2, a text flag and plus sprite added to crystalFlags. The sprite name pads
	/// the id to four digits, so 57 becomes "I0057".
	/// </summary>
	public void setCrystalIcon(UISprite sp, int cId, bool hasAdd, int canAdd) {
		if (hasAdd) {
			if (cId > 0) {
				sp.atlas = atlas_Crystal;
				sp.spriteName = string.Format("I{0:D4}", cId);
				sp.SetDimensions(78, 79);
				sp.alpha = 1;
			} else {
				sp.atlas = atlas_Crystal;
				sp.spriteName = "";
				sp.SetDimensions(78, 79);
				sp.alpha = 1;
			}
		} else {
			if (cId <= 0) {
				sp.atlas = atlas_CrystalBackground;
				sp.spriteName = "UI_Chain2";
				sp.SetDimensions(101, 53);
				sp.alpha = 1;				
			} else {
				sp.atlas = atlas_Crystal;
				sp.spriteName = string.Format("I{0:D4}", cId);
				sp.SetDimensions(78, 79);
				sp.alpha = 0.3f;			
					
				switch(canAdd) {
				case 0: break;
				case 1:
				{
						KItemEquipFlag flag = NGUITools.AddChild(
							sp.GetComponentInParent<UIButton>().gameObject,
							KPrefabSet.Instance ().pfItemEquipFlag).GetComponent<KItemEquipFlag>();
						flag.SetTextForCanEquip();
						crystalFlags.Add(flag.gameObject);
						flag.transform.localPosition = new Vector3 (0, -26);
						flag.GetComponent<UISprite>().depth = 99;
						UISprite equipFlag = NGUITools.AddSprite(sp.GetComponentInParent<UIButton>().gameObject, 
						                                         atlas_CrystalAddIcon, 
						                                         "UI_Plus2");
						crystalFlags.Add(equipFlag.gameObject);
						equipFlag.SetDimensions(38, 38);
						equipFlag.alpha = 1;
						equipFlag.transform.localPosition = new Vector3(15, 18);
						equipFlag.depth = 99;
						canAddCrystal++;
						break;
				}
				case 2:
				{
						KItemEquipFlag flag = NGUITools.AddChild(sp.GetComponentInParent<UIButton>().gameObject, 
						                                         KPrefabSet.Instance ().pfItemEquipFlag).GetComponent<KItemEquipFlag>();
						flag.SetTextForCanCombine();
						crystalFlags.Add(flag.gameObject);
						flag.transform.localPosition = new Vector3 (0, -26);
						flag.GetComponent<UISprite>().depth = 99;
						UISprite equipFlag = NGUITools.AddSprite(sp.GetComponentInParent<UIButton>().gameObject, 
						                                         atlas_CrystalAddIcon, 
						                                         "UI_Plus2");
						crystalFlags.Add(equipFlag.gameObject);
						equipFlag.SetDimensions(38, 38);
						equipFlag.alpha = 1;
						equipFlag.transform.localPosition = new Vector3(15, 18);
						equipFlag.depth = 99;
						canAddCrystal++;
						break;
				}
				}
			}
		}
	}

	/// <summary>
	/// Lights the first classLv stars in both rows, so class level 3 lights s1 to s3. For owned
	/// heroes it also fills the fragment bar toward the next class level, or toward the extra level
	/// once the class level is 7 or more.
	/// </summary>
	public void updateStars(KCharacter hero)
	{
		int c = 0;
		c = hero._classLv;
		advPanelLbClassLvPlus.text = pageShowHero._classLvPlus > 0 ? "+" + pageShowHero._classLvPlus.ToString () : string.Empty;
		
		for (int i = 1; i <= 7; ++i)
		{
			UISprite sp = starIconsBg.transform.FindChild ("s" + i.ToString()).GetComponent<UISprite>();
			if (sp != null)
			{
				sp.gameObject.SetActive (c >= i);
			}
		}
		
		star1.transform.GetChild (0).gameObject.SetActive (c >= 1);
		star2.transform.GetChild (0).gameObject.SetActive (c >= 2);
		star3.transform.GetChild (0).gameObject.SetActive (c >= 3);
		star4.transform.GetChild (0).gameObject.SetActive (c >= 4);
		star5.transform.GetChild (0).gameObject.SetActive (c >= 5);
		star6.transform.GetChild (0).gameObject.SetActive (c >= 6);
		star7.transform.GetChild (0).gameObject.SetActive (c >= 7);

		if (!KPlayer.Instance().heroes.ContainsKey(hero.heroId)) {
			starLine.transform.parent.gameObject.SetActive(false);
			starUpButton.gameObject.SetActive(false);
			starUpButton.isEnabled = false;
			return;
		}
		else {
			starLine.transform.parent.gameObject.SetActive(true);
			starUpButton.gameObject.SetActive(true);
		}
		
		
		int llh = 27;
		int lw = 248;
		int max = 10;
		int cur = 0;

		KItem existA = null;
		// Fragments are counted from the item whose id is KItem.FragmentId of the hero template;
		// none held counts as 0.
		if (KPlayer.Instance().items.ContainsKey(KItem.FragmentId(hero.heroTemplate.id))) {
			existA = KPlayer.Instance().items[KItem.FragmentId(hero.heroTemplate.id)];
		}
		if (existA != null) {
			cur = existA.itemCount;
		}

		if (c >= 7) {		
			starUpButton.GetComponentInChildren<UILabel>().text = KConfig.Txt("ui_hero_47");
			// At class level 7 or more, max comes from ExtraStarFragment when a plus level is
			// possible. Otherwise the bar is drawn full with no text and both buttons are
			// disabled.
			if (pageShowHero.isCanClassLvPlusUp()) {
				max = pageShowHero.ExtraStarFragment();
			} else {
				starLine.SetDimensions(lw, llh);
				starLable.text = string.Empty;
				starUpButton.isEnabled = false;
				getStoreButton.isEnabled = false;
				return;
			}
		} else {
			starUpButton.GetComponentInChildren<UILabel>().text = KConfig.Txt("ui_hero_11");			
			JsonData data = KConfig.heroClassLvData;
			// The heroId -1 layout reads its current class level; other heroes read the next one.
			// max stays 10 when the entry has no positive fragment value.
			string key = hero.heroTemplate.id.ToString() + "+" + (pageShowHero.heroId == -1 ? hero._classLv.ToString() : (hero._classLv + 1).ToString());
	        if (KPersist.ContainsKey(data, key) && data[key] != null && data[key]["fragment"] != null
	             && KPersist.AsInt(data[key]["fragment"]) > 0)
	        {
	            max = KPersist.AsInt(data[key]["fragment"]);
	        }
		}
        
		// Bar width is cur/max of lw, capped at lw. 15 of 30 gives 124; 40 of 30 would give 330,
		// which is capped to 248.
		int w = (int)((float)cur / (float)max * lw);
		w = lw < w ? lw : w;
		starLine.SetDimensions(w, llh);
		
		starLable.text = cur.ToString () + "/" + max.ToString ();
		starUpButton.isEnabled = cur >= max;
		getStoreButton.isEnabled = true;
	}
	
	/// <summary>
	/// The button is disabled before the request so it cannot be sent twice; UpdatePage recomputes
	/// it afterwards.
	/// </summary>
	public void starUp() {
		starUpButton.isEnabled = false;
		StartCoroutine (starUpApi ());	
	}

	/// <summary>
	/// Records "o" values before the server values are applied and "t" values after, for the
	/// promotion popup. The popup stays inactive until the effect ends. UpdatePage runs whatever
	/// the reply code.
	/// </summary>
	public IEnumerator starUpApi()
	{
		Hashtable h = new Hashtable();
		h ["heroId"] = pageShowHero.heroId;
		KConnectorApi api = new KConnectorApi ();
		yield return api.Request ("logic.heroHandler.classLvUp", h);
		KResponse<JsonData> rs = api.LastResponse ();
		if (rs.code == 200) {
			Hashtable showData = new Hashtable();
			showData["level"] = pageShowHero._heroLvl;
			showData["templateId"] = pageShowHero.heroTemplate.id;
			showData["rank"] = pageShowHero._heroRank;
			showData["rankLv"] = pageShowHero._rankLv;
			showData["oclassLv"] = pageShowHero._classLv;
			showData["oclassLvPlus"] = pageShowHero._classLvPlus;
			showData["ostr"] = pageShowHero.Att_Str.Total();
			showData["oint"] = pageShowHero.Att_Int.Total();
			showData["odex"] = pageShowHero.Att_Dex.Total();
			showData["ocon"] = pageShowHero.Att_Con.Total();
			if (KPersist.ContainsKey(rs.data, "classLv")) {
				pageShowHero.ClassLvUp(KPersist.AsInt(rs.data["classLv"]));
			}
			if (KPersist.ContainsKey(rs.data, "classLvPlus")) {
				pageShowHero.ClassLvPlusUp(KPersist.AsInt(rs.data["classLvPlus"]));
			}
			if (KPersist.ContainsKey(rs.data, "fragmentCount")) {
				KPlayer.Instance().items[KItem.FragmentId(pageShowHero.heroId)].itemCount = KPersist.AsInt(rs.data["fragmentCount"]);
			}
			showData["tclassLv"] = pageShowHero._classLv;
			showData["tclassLvPlus"] = pageShowHero._classLvPlus;
			showData["tstr"] = pageShowHero.Att_Str.Total();
			showData["tint"] = pageShowHero.Att_Int.Total();
			showData["tdex"] = pageShowHero.Att_Dex.Total();
			showData["tcon"] = pageShowHero.Att_Con.Total();
			KPopupPromotionComplete endPopup = NGUITools.AddChild(gameObject, pfAdvanced).GetComponent<KPopupPromotionComplete>();
			endPopup.UpdateInfosWithShowData(showData);
			endPopup.gameObject.SetActive(false);
			ShowStarUpEffect(endPopup);
		}
		UpdatePage();
	}
	
	public void ShowStarUpEffect (KPopupPromotionComplete endPopup)
	{
		StartCoroutine (StarUpEffect (endPopup));
	}
	
	/// <summary>
	/// The effect gets a panel at depth 99999 and a 2000 by 2000 collider child that takes all
	/// input for 3.2 seconds. It is then destroyed and the promotion popup opened.
	/// </summary>
	public IEnumerator StarUpEffect (KPopupPromotionComplete endPopup)
	{
		GameObject ef = NGUITools.AddChild (gameObject, pfEffectStarUp);
		ef.SetActive (false);
		ef.AddComponent<UIPanel>().depth = 99999;
		GameObject go = NGUITools.AddChild (ef);
		go.AddComponent<UIWidget> ();
		BoxCollider box = go.AddComponent<BoxCollider> ();
		box.size = new Vector3 (2000, 2000, 0);
		ef.SetActive (true);
		yield return new WaitForSeconds (3.2f);
		Destroy (ef);
		endPopup.gameObject.SetActive(true);
		endPopup.Open();
	}
	
	public void getStoreButtonClicked() {
		KPopupWhereGetStore popup =NGUITools.AddChild(gameObject, pfPopupWhereGetStore).GetComponent<KPopupWhereGetStore>();
		
		popup.OpenWithHeroTemplateId(pageShowHero.heroTemplate.id);
	}


	/// <summary>
	/// Gold for the current rank level is checked before the request; when CheckGoldIsEnough fails,
	/// nothing is sent.
	/// </summary>
	public void crystalUp() {		
		int nowHeroRank = pageShowHero._heroRank;
		int nowHeroRankLevel = pageShowHero._rankLv;

		string key =  nowHeroRank.ToString() + "+" + nowHeroRankLevel.ToString();
		int needGold = 
			KPersist.ContainsKey(KConfig.heroRankGoldData, key) && 
				KPersist.ContainsKey(KConfig.heroRankGoldData[key], "needGold") ? 
				KPersist.AsInt(KConfig.heroRankGoldData[key]["needGold"]) : 0;
		
		if (!KMainUI.CheckGoldIsEnough(needGold)) {
			return;
		}
		
		StartCoroutine(crystalUpApi());
	}
	
	/// <summary>
	/// On success, records the old values, reads the new rank and rank level from heroInfo (missing
	/// or negative values keep the current ones), updates gold, clears crystals, applies RankUp and
	/// builds the result popup. UpdatePage runs whatever the reply code.
	/// </summary>
	public IEnumerator crystalUpApi()
	{
		Hashtable h = new Hashtable();		
		int heroId = pageShowHero.heroId;		
		h ["heroId"] = heroId;
		
		KConnectorApi api = new KConnectorApi ();
		yield return api.Request ("logic.heroHandler.rankLvUp", h);
		
		KResponse<JsonData> rs = api.LastResponse ();
		
		if (rs.code == 200){
			int nowRank = pageShowHero._heroRank;
			int nowRankLv = pageShowHero._rankLv;

			Hashtable showData = new Hashtable();
			showData["level"] = pageShowHero._heroLvl;
			showData["templateId"] = pageShowHero.heroTemplate.id;
			showData["orank"] = pageShowHero._heroRank;
			showData["orankLv"] = pageShowHero._rankLv;
			showData["classLv"] = pageShowHero._classLv;
			showData["classLvPlus"] = pageShowHero._classLvPlus;
			KHeroTemplate temptmp = KHeroTemplate.GetHeroTemplate(pageShowHero.heroTemplate.id);
			showData["rarity"] = temptmp.rarity;
			showData["opower"] = pageShowHero._heroPower;
			string kstarLv = pageShowHero.GetUnlockSkills();

			KTutorialController.CheckAndFinishTutorial(4);

			if (KPersist.ContainsKey(rs.data, "heroInfo")) {
				if (KPersist.ContainsKey(rs.data["heroInfo"], "rank") && rs.data["heroInfo"]["rank"] != null &&
				    KPersist.AsInt(rs.data["heroInfo"]["rank"]) >= 0) {
					nowRank = KPersist.AsInt(rs.data["heroInfo"]["rank"]);
				}
				if (KPersist.ContainsKey(rs.data["heroInfo"], "rankLv") && rs.data["heroInfo"]["rankLv"] != null &&
				    KPersist.AsInt(rs.data["heroInfo"]["rankLv"]) >= 0) {
					nowRankLv = KPersist.AsInt(rs.data["heroInfo"]["rankLv"]);
				}
			}

			if (KPersist.ContainsKey(rs.data, "gold")) {
				long gold = KPersist.AsLong(rs.data["gold"]);
				KPlayer.Instance().gold = gold;
				UpdateCost();
			}

			// del current crystals			
			for (int i = 0; i < pageShowHero.CRSTL_NUM.Length; ++i) {
				KItemCrystal current = (KItemCrystal)KItem.BuildItem(pageShowHero.CRSTL_NUM[i], null, 0);
				if (current == null || current.itemType != KItem.ItemType.Crystal) {
					pageShowHero.CRSTL_NUM[i] = 0;
					continue;	
				}
				if (current.attrDict != null)
				{
					foreach (KeyValuePair<int, KAttributeModifier> pair in current.attrDict)
					{
						KAttribute attr = pageShowHero.GetAttrWithIndex(pair.Key);
						attr.modifier.Subtract(pair.Value);
					}
				}
				pageShowHero.CRSTL_NUM[i] = 0;
			}
			
			// append new crystals
			pageShowHero.RankUp(nowRank, nowRankLv);

			showData["trank"] = pageShowHero._heroRank;
			showData["trankLv"] = pageShowHero._rankLv;
			showData["tpower"] = pageShowHero._heroPower;
			string ks = pageShowHero.GetUnlockSkills();
			// The code treats the before and after unlock strings as numbers and uses the digit
			// count of their difference to find the new skill. Difference 10000 has 5 digits,
			// giving step 2 and activeSkills[1]. Difference 10 gives step 5 (must-kill), and 1
			// gives step 6 (passive).
			if (kstarLv.CompareTo(ks) != 0) {
				int tmpStep = 0;
				int n = int.Parse(ks) - int.Parse(kstarLv);
				while (n > 0) {
					n = n / 10;
					tmpStep ++;
				}
				tmpStep = 6 - tmpStep + 1;
				tmpStep = Mathf.Max(tmpStep, 0);
				
				string tmpSkillStr = null;
				int tmpSkillId = 0;
				
				if (tmpStep == 5) {
					tmpSkillStr = KConfig.Txt("sk_" + pageShowHero.mustKillSkills[0].id.ToString());
					tmpSkillId = pageShowHero.mustKillSkills[0].id;
				} else if (tmpStep == 6) {
					tmpSkillStr = KConfig.Txt("sk_" + pageShowHero.passiveSkills[0].id.ToString());
					tmpSkillId = pageShowHero.passiveSkills[0].id;
				} else {
                    tmpSkillStr = KConfig.Txt("sk_" + pageShowHero.activeSkills[tmpStep - 1].id.ToString());
                    tmpSkillId = pageShowHero.activeSkills[tmpStep - 1].id;
				}
				
				if (tmpSkillStr == null) {
					tmpSkillStr = string.Empty;
					tmpSkillId = 0;
				}
				
				showData["unlockSk"] = tmpSkillStr;
				showData["unlockSkId"] = tmpSkillId;
			}
			
			KPopupTransitionComplete endPopup = NGUITools.AddChild(
				gameObject, pfEnergyAdvanced).GetComponent<KPopupTransitionComplete>();
			endPopup.UpdateInfosWithShowData(showData);
			endPopup.gameObject.SetActive(false);
			
			ShowCrystalUpEffect(endPopup);
		}
		
		UpdatePage();
	}
	
	public void ShowCrystalUpEffect (KPopupTransitionComplete endPopup)
	{
		StartCoroutine (CrystalUpEffect (endPopup));
	}
	
	/// <summary>
	/// Same input-blocking effect as StarUpEffect, held for 5.5 seconds before the rank popup
	/// opens.
	/// </summary>
	public IEnumerator CrystalUpEffect (KPopupTransitionComplete endPopup)
	{
		GameObject ef = NGUITools.AddChild (gameObject, pfEffectCrystalUp);
		ef.SetActive (false);
		ef.AddComponent<UIPanel>().depth = 99999;
		GameObject go = NGUITools.AddChild (ef);
		go.AddComponent<UIWidget> ();
		BoxCollider box = go.AddComponent<BoxCollider> ();
		box.size = new Vector3 (2000, 2000, 0);
		ef.SetActive (true);
		yield return new WaitForSeconds (5.5f);
		Destroy (ef);
		endPopup.gameObject.SetActive(true);
		endPopup.Open();
	}

	public void addCrystal() {
        StartCoroutine (addCrystalApi ());		
    }
    
    /// <summary>
    /// Sends the hero, crystal id and 1-based position. On success, updates the item count, stores
    /// the id in CRSTL_NUM, and adds the crystal's modifiers (the reverse of the subtraction in
    /// crystalUpApi). It then closes the top popup and redraws. On failure nothing changes and the
    /// popup stays open.
    /// </summary>
    public IEnumerator addCrystalApi()
    {
		Hashtable args = new Hashtable();
        args["heroId"] = pageShowHero.heroId;
        args["itemId"] = selectCrystalId;
        args["position"] = selectCrystalIndex;
		
        KConnectorApi api = new KConnectorApi();
        yield return api.Request("logic.heroHandler.setCrystal", args);

		KResponse<JsonData> rs = api.LastResponse();
 
        if (rs.code == 200)
		{
			if (rs.data["itemCount"] != null && KPersist.AsInt(rs.data["itemCount"]) >= 0) {
				KItem item = KPlayer.Instance().items[selectCrystalId];
				item.itemCount = KPersist.AsInt(rs.data["itemCount"]);
			}

			pageShowHero.CRSTL_NUM[selectCrystalIndex - 1] = selectCrystalId;

			KItemCrystal crystal = (KItemCrystal)KItem.BuildItem(selectCrystalId, null, 0);
			if (crystal.attrDict != null)
			{
				foreach (KeyValuePair<int, KAttributeModifier> pair in crystal.attrDict)
				{
					KAttribute attr = pageShowHero.GetAttrWithIndex(pair.Key);
					attr.modifier.Add(pair.Value);
				}
			}

			KUIPopup.CloseTop();
			
			UpdatePage();

			KMainUI.CreateFloatMsg(KConfig.Txt("ui_hero_26"), 0, 0, 0);
		}
	}

	/// <summary>
	/// Hides both blockers and unhighlights the current cell. ToggleDetailPanel(null) then hides
	/// the detail and sets selectedItemRect to null.
	/// </summary>
	private void ClearSelectedItem() {
		touchDropPanel.SetActive(false);
		touchPanel.gameObject.SetActive(false);
		if (selectedItemRect != null) {
			selectedItemRect.Unhighlight();
		}
		ToggleDetailPanel(null, false);
	}

	/// <summary>
	/// Sets the button caption for the type and stores the type for EquipUseClicked.
	/// </summary>
	private void SetEquipDetailType(EquipDetailType type) {
		switch (type) {
		case EquipDetailType.EquipOn:
			equipOnText.text = KConfig.Txt("ui_bag_5");
			break;
		case EquipDetailType.EquipOff:
			equipOnText.text = KConfig.Txt("ui_bag_4");
			break;
		case EquipDetailType.EquipReplace:
			equipOnText.text = KConfig.Txt("ui_bag_10");
			break;
		}
		equipDetailType = type;
	}

	/// <summary>
	/// Converts the cell's world position into the arrow parent's space and clamps the arrow Y to
	/// [-290, 225]. A cell at y 150 gives arrow 150 and panel 60; a cell at -400 gives arrow -290
	/// and panel -70.
	/// </summary>
	private void UpdateDetailPanel(KEquipment equip, bool arrowLeft, Transform rect) {
		Vector3 pos = arrow.transform.parent.InverseTransformPoint(rect.position);
		float arrowY = Math.Min(Math.Max(pos.y, -290f), 225f);
		int panelY;
		if (arrowY > 111) {
			panelY = HighY;
		} else if (arrowY < -111) {
			panelY = LowY;
		} else {
			panelY = MidY;
		}

		arrow.gameObject.SetActive(true);
		touchPanel.gameObject.SetActive(true);
		equipDetailPanel.gameObject.SetActive(true);
		upgradeView.gameObject.SetActive(false);
		upgradeView.onSuccess = UpgradeFinished;

		// Slot clicks flip the arrow half a turn about Y, put it 50 to the right and the panel 275
		// to the right, and raise leftPanel above touchPanel (13 over 12). Bag clicks mirror this
		// to the left, with touchPanel above leftPanel.
		if (arrowLeft) {
			arrow.gameObject.transform.localRotation = new Quaternion(0, 1, 0, 0);
			arrow.transform.localPosition = new Vector3(pos.x + 50, arrowY, 0);
			equipDetailPanel.gameObject.transform.localPosition = new Vector3(pos.x + 50 + 225, panelY, 0);
			equipOnText.text = KConfig.Txt("ui_bag_10");
			leftPanel.depth = 13;
			touchPanel.depth = 12;
		} else {
			arrow.gameObject.transform.localRotation = new Quaternion(0, 0, 0, 0);
			equipDetailPanel.gameObject.transform.localPosition = new Vector3(pos.x - 50 - 225, panelY, 0);
			arrow.transform.localPosition = new Vector3(pos.x - 50, arrowY, 0);
			leftPanel.depth = 8;
			touchPanel.depth = 9;
		}

		// Equipment worn by any hero (heroId > 0) gets Off. An unworn item gets Replace when its
		// slot holds something else, and On otherwise.
		KEquipment slotEquip = EquipmentSlot(equip.equipType).equip;
		if (equip.heroId > 0) {
			SetEquipDetailType(EquipDetailType.EquipOff);
		} else if (slotEquip != null && slotEquip != equip) {
			SetEquipDetailType(EquipDetailType.EquipReplace);
		} else {
			SetEquipDetailType(EquipDetailType.EquipOn);
		}

		UpdateEquipDetail(equip);
	}

	/// <summary>
	/// For Replace, builds per-attribute differences, new minus current, and splits each into a
	/// flat row and a rate row ordered by attribute key. New flat 50 against old flat 30 on the
	/// same key gives +20. Attributes only the current equipment has are left out.
	/// </summary>
	private void UpdateEquipDetail(KEquipment eq) {
		if (equipDetailType == EquipDetailType.EquipReplace) {
			SortedDictionary<int, KAttributeModifier> diff = new SortedDictionary<int, KAttributeModifier>();
			foreach (KeyValuePair<int, KAttributeModifier> pair in eq.Attributes) {
				diff.Add(pair.Key, new KAttributeModifier(pair.Value.flat.Value, pair.Value.rate.Value / 1000f));
			}

			KEquipment slotEquip = EquipmentSlot(eq.equipType).equip;
			foreach (KeyValuePair<int, KAttributeModifier> pair in slotEquip.Attributes) {
				if (diff.ContainsKey(pair.Key)) {
					diff[pair.Key].Subtract(pair.Value);
				}
			}

			List<KeyValuePair<int, KAttributeModifier>> changes = new List<KeyValuePair<int, KAttributeModifier>>();
			foreach (KeyValuePair<int, KAttributeModifier> pair in diff) {
				if (pair.Value.flat.Value != 0) {
					changes.Add(new KeyValuePair<int, KAttributeModifier>(pair.Key, new KAttributeModifier(pair.Value.flat.Value, 0f)));
				}
				if (pair.Value.rate.Value != 0) {
					changes.Add(new KeyValuePair<int, KAttributeModifier>(pair.Key, new KAttributeModifier(0, pair.Value.rate.Value / 1000f)));
				}
			}

			equipDetail.UpdateWithEquip(eq, pageShowHero, changes);
		} else {
			equipDetail.UpdateWithEquip(eq, pageShowHero, null);
		}
	}

	/// <summary>
	/// A cell whose content sprite is not from pfEquipAtlas opens the build page for the filtered
	/// slot type (5 when showing all). A template cell opens the special build. Both return before
	/// selectedItemRect changes. Clicking the same cell with the same equipment while the panel is
	/// open closes it.
	/// </summary>
	public void ToggleDetailPanel(KUIItemRect rect, bool isSlot = false) {
		UpdateNewEquipCount();

		if (rect != null && rect.contentSp.gameObject.GetComponent<UISprite>().atlas != KPrefabSet.Instance().pfEquipAtlas) {
			int slotType = showingEquipType == KEquipment.EquipType.EquipTypeMax ? 5 : (int)showingEquipType;
			KMainUI.OpenBuild(KPageUpgrade.UpgradeType.UpgradeEquipment, pageShowHero, slotType, 0);
			equipDetail.gameObject.SetActive(false);
			touchPanel.gameObject.SetActive(false);
			return;
		}

		if (rect != null && rect.template != null) {
			KMainUI.OpenBuild(KPageUpgrade.UpgradeType.UpgradeSpecial, null, 0, rect.template.id);
			return;
		}

		bool detailShown = equipDetail.gameObject.activeInHierarchy;
		if (rect != null) {
			if (rect.equip != null) {
				bool changed = selectedItemRect == null || rect != selectedItemRect || rect.equip != selectedItemRect.equip;
				if (detailShown && !changed) {
					equipDetail.gameObject.SetActive(false);
					touchPanel.gameObject.SetActive(false);
				} else {
					equipDetail.gameObject.SetActive(true);
					UpdateDetailPanel(rect.equip, isSlot, rect.gameObject.transform);
				}
			} else {
				equipDetail.gameObject.SetActive(false);
			}
		} else {
			equipDetail.gameObject.SetActive(false);
		}

		selectedItemRect = rect;
	}

	/// <summary>
	/// Lays out cells like showEquipmens but keeps only equipment and templates of the given type.
	/// It does not resize bags, and relies on showEquipmens having made at least equips + 7 cells.
	/// </summary>
	private void OnlyShowType(string spriteName, KEquipment.EquipType type) {
		showingEquipType = type;
		ClearSelectedItem();

		int index = 0;
		foreach (KeyValuePair<int, KEquipment> pair in KPlayer.Instance().equips) {
			KUIItemRect bag = bags[index];
			KEquipment equip = pair.Value;
			if (equip.equipType == type) {
				bag.gameObject.SetActive(true);
				bag.InitWithEquip(equip, true, true, false);
				index++;
			}
		}

		bags[index].gameObject.SetActive(true);
		bags[index++].InitWithName("UI_Icon_Synthesis", false, true);

		if (showSpEq && spEqTemplates.Count > 0) {
			foreach (KEquipTemplate eqtmp in spEqTemplates) {
				if (eqtmp.type == (int)type) {
					bags[index].gameObject.SetActive(true);
					bags[index].InitWithEquipTemplate(eqtmp, false, false);
					bags[index++].GrayItem(true);
				}
			}
		}

		for (; index < bags.Count; index++) {
			bags[index].UpdateWithEquip(null);
			bags[index].gameObject.SetActive(false);
		}

		equipDropList.CloseList();
		equipDropList.title.text = spriteName;
		gridEquibments.Reposition();
		equipScroll.ResetPosition();
		GrayEquipsBag();
	}

	/// <summary>
	/// Rebuilds the unfiltered list and closes the drop list.
	/// </summary>
	public void ListAllEquips() {
		showEquipmens();
		equipDropList.CloseList();
	}

	public void ListHelmetClicked() {
		OnlyShowType(KConfig.Txt("ui_bag_28"), KEquipment.EquipType.Helmet);
	}

	public void ListWeaponClicked() {
		OnlyShowType(KConfig.Txt("ui_bag_29"), KEquipment.EquipType.Weapon);
	}

	public void ListNecklaceClicked() {
		OnlyShowType(KConfig.Txt("ui_bag_30"), KEquipment.EquipType.Necklace);
	}

	public void ListRingClicked() {
		OnlyShowType(KConfig.Txt("ui_bag_31"), KEquipment.EquipType.Ring);
	}

	public void ListShoeClicked() {
		OnlyShowType(KConfig.Txt("ui_bag_32"), KEquipment.EquipType.Shoes);
	}

	public void ListArmourClicked() {
		OnlyShowType(KConfig.Txt("ui_bag_33"), KEquipment.EquipType.Armour);
	}

	/// <summary>
	/// A null list equips selectedItemRect's equipment. The last argument comes back to
	/// EquipOnSuccess as its parameter, where null means the single-item case.
	/// </summary>
	private IEnumerator EquipOn(List<KEquipment> equips) {
		if (equips == null) {
			yield return StartCoroutine(pageShowHero.EquipOn(new List<KEquipment> { selectedItemRect.equip }, gameObject, "EquipOnSuccess", null));
		} else {
			yield return StartCoroutine(pageShowHero.EquipOn(equips, gameObject, "EquipOnSuccess", equips));
		}
	}

	/// <summary>
	/// Single item: its slot loses the Plus marker and shows it. List: each slot and its bag mark
	/// are updated. Both paths then clear the selection and redraw.
	/// </summary>
	private void EquipOnSuccess(object o) {
		List<KEquipment> equips = o as List<KEquipment>;
		if (equips == null) {
			KUIItemRect slot = EquipmentSlot(selectedItemRect.equip.equipType);
			RemovePlusOnRect(slot);
			slot.UpdateWithEquip(selectedItemRect.equip);
			selectedItemRect.UpdateMark();
		} else {
			foreach (KEquipment equip in equips) {
				KUIItemRect slot = EquipmentSlot(equip.equipType);
				RemovePlusOnRect(slot);
				slot.UpdateWithEquip(equip);
				for (int i = 0; i < bags.Count; i++) {
					if (bags[i].equip == equip) {
						bags[i].UpdateMark();
						break;
					}
				}
			}
		}
		ClearSelectedItem();
		UpdateContent();
	}

	/// <summary>
	/// A single item is removed from whichever hero wears it, which can be a hero other than the
	/// one shown. Its id is passed boxed, so EquipOffSuccess can tell it apart from the list case
	/// with "o is int".
	/// </summary>
	private IEnumerator EquipOff(List<KEquipment> equips) {
		if (equips == null) {
			int originId = selectedItemRect.equip.heroId;
			object o = originId;
			yield return StartCoroutine(KPlayer.Instance().heroes[originId].EquipOff(new List<KEquipment> { selectedItemRect.equip }, gameObject, "EquipOffSuccess", o));
		} else {
			yield return StartCoroutine(pageShowHero.EquipOff(equips, gameObject, "EquipOffSuccess", equips));
		}
	}

	private void EquipOffSuccess(object o) {
		List<KEquipment> equips;
		// If the item came off the shown hero, its slot is cleared and marked Plus. If it came off
		// another hero, the slot is marked only when empty and the item is wearable. That hero's
		// id is queued on the hero list page.
		if (o is int) {
			int originId = (int)o;
			equips = new List<KEquipment>();
			equips.Add(selectedItemRect.equip);
			KUIItemRect slot = EquipmentSlot(selectedItemRect.equip.equipType);
			if (originId == pageShowHero.heroId) {
				slot.UpdateWithEquip(null);
				AddPlusOnRect(slot);
			} else if (slot.equip == null && pageShowHero.CanEquip(selectedItemRect.equip)) {
				AddPlusOnRect(slot);
			}
			if (KPageHeroList.instance != null) {
				KPageHeroList.instance.updateMyHeros.Add(originId);
			}
		} else {
			equips = (List<KEquipment>)o;
			// For a list, every occupied slot gets Plus and then all six slots are cleared.
			for (KEquipment.EquipType type = KEquipment.EquipType.Helmet; (int)type < 6; type++) {
				KUIItemRect slot = EquipmentSlot(type);
				if (slot.equip != null) {
					AddPlusOnRect(slot);
				}
				slot.UpdateWithEquip(null);
			}
		}

		foreach (KEquipment equip in equips) {
			for (int i = 0; i < bags.Count; i++) {
				if (bags[i].equip == equip) {
					bags[i].UpdateMark();
					break;
				}
			}
		}
		ClearSelectedItem();
		UpdateContent();
	}

	/// <summary>
	/// Replace takes two server calls: first remove the slot's current item, then
	/// EquipOnAfterSuccess marks that item's bag and starts ReplaceOn. selectedItemRect must stay
	/// unchanged until ReplaceSuccess runs.
	/// </summary>
	private IEnumerator EquipReplace() {
		KEquipment slotEquip = EquipmentSlot(selectedItemRect.equip.equipType).equip;
		yield return StartCoroutine(pageShowHero.EquipOff(new List<KEquipment> { slotEquip }, gameObject, "EquipOnAfterSuccess", null));
	}

	private void EquipOnAfterSuccess() {
		KEquipment slotEquip = EquipmentSlot(selectedItemRect.equip.equipType).equip;
		for (int i = 0; i < bags.Count; i++) {
			if (bags[i].equip == slotEquip) {
				bags[i].UpdateMark();
				break;
			}
		}
		StartCoroutine(ReplaceOn());
	}

	private IEnumerator ReplaceOn() {
		yield return StartCoroutine(pageShowHero.EquipOn(new List<KEquipment> { selectedItemRect.equip }, gameObject, "ReplaceSuccess", null));
	}

	private void ReplaceSuccess() {
		EquipmentSlot(selectedItemRect.equip.equipType).UpdateWithEquip(selectedItemRect.equip);
		selectedItemRect.UpdateMark();
		ClearSelectedItem();
		UpdateContent();
	}

	/// <summary>
	/// On and Replace check CanEquip first and show a message instead when it fails; Off goes
	/// straight to the request.
	/// </summary>
	public void EquipUseClicked() {
		switch (equipDetailType) {
		case EquipDetailType.EquipOn:
			if (pageShowHero.CanEquip(selectedItemRect.equip)) {
				StartCoroutine(EquipOn(null));
			} else {
				ClearSelectedItem();
				KPopupMessage.Create(KConfig.Txt("ui_hero_18"), KConfig.Txt("ui_hero_19"), false, null, null, null);
			}
			break;
		case EquipDetailType.EquipOff:
			StartCoroutine(EquipOff(null));
			break;
		case EquipDetailType.EquipReplace:
			if (pageShowHero.CanEquip(selectedItemRect.equip)) {
				StartCoroutine(EquipReplace());
			} else {
				ClearSelectedItem();
				KPopupMessage.Create(KConfig.Txt("ui_hero_18"), KConfig.Txt("ui_hero_19"), false, null, null, null);
			}
			break;
		}
	}

	/// <summary>
	/// Collects every player item whose heroId equals the shown hero and removes them in one
	/// request; nothing is sent when none are found.
	/// </summary>
	public void AutoEquipOffClicked() {
		List<KEquipment> equips = new List<KEquipment>(6);
		foreach (KeyValuePair<int, KEquipment> pair in KPlayer.Instance().equips) {
			if (pair.Value.heroId == pageShowHero.heroId) {
				equips.Add(pair.Value);
			}
		}
		if (equips.Count > 0) {
			StartCoroutine(EquipOff(equips));
		}
	}

	/// <summary>
	/// Considers only slot types the hero has empty and picks the unworn, wearable item with the
	/// highest AttributeGain. Scores start at 0 with a &lt;= test, so ties go to the later item and
	/// items with negative scores are never picked. Types with no candidate are dropped.
	/// </summary>
	public void AutoEquipOnClicked() {
		int[] bestScores = new int[6];
		Dictionary<KEquipment.EquipType, KEquipment> candidates = new Dictionary<KEquipment.EquipType, KEquipment>(6);
		for (KEquipment.EquipType type = KEquipment.EquipType.Helmet; (int)type < 6; type++) {
			candidates.Add(type, null);
		}
		foreach (KEquipment eq in pageShowHero.equips) {
			candidates.Remove(eq.equipType);
		}
		foreach (KeyValuePair<int, KEquipment> pair in KPlayer.Instance().equips) {
			if (pair.Value.heroId == 0 && candidates.ContainsKey(pair.Value.equipType) && pageShowHero.CanEquip(pair.Value)) {
				int score = pair.Value.AttributeGain(pageShowHero);
				if (bestScores[(int)pair.Value.equipType] <= score) {
					candidates[pair.Value.equipType] = pair.Value;
					bestScores[(int)pair.Value.equipType] = score;
				}
			}
		}
		List<KEquipment> equips = new List<KEquipment>(candidates.Count);
		foreach (KeyValuePair<KEquipment.EquipType, KEquipment> pair in candidates) {
			if (pair.Value != null) {
				equips.Add(pair.Value);
			}
		}
		if (equips.Count > 0) {
			StartCoroutine(EquipOn(equips));
		}
	}

	/// <summary>
	/// Ignored while another skill request is pending.
	/// </summary>
	public void skillLevelUp(int skillId, int skillIndex, GameObject grid) {
		KDebug.Log("skill level up   skill id : " + skillId.ToString() + "    skillIndex :" + skillIndex.ToString());
		if (isBeingLevelUpSkill) {
			return;
		}
		isBeingLevelUpSkill = true;
		StartCoroutine(skillLevelUpApi(skillId, skillIndex, grid));
	}

	/// <summary>
	/// skillType is the index as text for 1 to 4, "p" for 6 and "mk" for 5. On success the new
	/// level goes to the passive, the must-kill skill or the active skill with the matching id, and
	/// gold is updated. The redraw, effect and flag reset run whatever the reply code.
	/// </summary>
	public IEnumerator skillLevelUpApi(int skillId, int skillIndex, GameObject grid) {
		Hashtable p = new Hashtable();
		p["heroId"] = pageShowHero.heroId;
		string skillType = skillIndex.ToString();
		if (skillIndex == 6) {
			skillType = "p";
		} else if (skillIndex == 5) {
			skillType = "mk";
		}
		p["skillType"] = skillType;

		KConnectorApi api = new KConnectorApi();
		yield return api.Request("logic.heroHandler.skillLvUp", p);

		KResponse<JsonData> rs = api.LastResponse();
		if (rs.code == 200) {
			if (skillIndex == 6) {
				KPassiveSkill psk = pageShowHero.passiveSkills[0];
				psk.LvUp(KPersist.AsInt(rs.data["newLv"]));
			} else if (skillIndex == 5) {
				KActiveSkill mksk = pageShowHero.mustKillSkills[0];
				mksk.LvUp(KPersist.AsInt(rs.data["newLv"]));
			} else {
				for (int i = 0; i < pageShowHero.activeSkills.Length; i++) {
					KActiveSkill ask = pageShowHero.activeSkills[i];
					if (ask != null && ask.id == skillId) {
						ask.LvUp(KPersist.AsInt(rs.data["newLv"]));
						break;
					}
				}
			}

			if (rs.data["gold"] != null && KPersist.AsLong(rs.data["gold"]) >= 0) {
				KPlayer.Instance().gold = KPersist.AsLong(rs.data["gold"]);
				UpdateCost();
			}
		}

		UpdateSkills(pageShowHero);
		SkillLvUpEffect(grid);
		labelPower.text = pageShowHero._heroPower.ToString();
		KTutorialController.CheckAndShowTutorial();
		isBeingLevelUpSkill = false;
	}

	public void SkillLvUpEffect(GameObject grid) {
		StartCoroutine(PlaySkillLvUpEffect(grid));
	}

	/// <summary>
	/// Places the effect on the row at x -140 and removes it after 1.3 seconds, unless the row was
	/// already destroyed.
	/// </summary>
	public IEnumerator PlaySkillLvUpEffect(GameObject grid) {
		GameObject eft = NGUITools.AddChild(grid, skillLvUpEffect);
		eft.transform.localPosition = new Vector3(-140, 0, 5);
		yield return new WaitForSeconds(1.3f);
		if (eft != null) {
			eft.SetActive(false);
			Destroy(eft);
		}
	}

	/// <summary>
	/// Box height is the description height plus 40. pY is raised by 40; if the box would reach
	/// below -320, it flips to a bottom pivot and moves down 80. Input -200 gives -160, and -160 -
	/// 200 = -360 flips it to -240; input 0 stays top-pivoted at 40.
	/// </summary>
	public void showSkillDetail(KSkill skill, int sIndex, float pY) {
		skillDetailLabel.text = skill.Description;
		int height = skillDetailLabel.height + 10 + 30;
		skillDetailArrow.height = height;
		skillDetailArrow.gameObject.SetActive(true);

		UISprite bgSprite = null;
		UILabel nameLabel = null;
		UILabel typeLabel = null;
		// The background, name and type labels are found by child name; the placement below needs
		// all three to exist.
		for (int i = 0; i < skillDetailArrow.transform.childCount; i++) {
			Transform child = skillDetailArrow.transform.GetChild(i);
			if (child.name == "Sprite") {
				bgSprite = child.GetComponent<UISprite>();
			} else if (child.name == "Skill Name Label") {
				nameLabel = child.GetComponent<UILabel>();
				nameLabel.text = skill.Name;
				nameLabel.color = KUtil.GetSkillNameColorWithId(skill.id);
			} else if (child.name == "Skill Type Label") {
				typeLabel = child.GetComponent<UILabel>();
				if (sIndex == 2 || sIndex == 3 || sIndex == 4) {
					typeLabel.text = KConfig.Txt("28_as");
				} else if (sIndex == 6) {
					typeLabel.text = KConfig.Txt("29_ps");
				} else if (sIndex == 5) {
					typeLabel.text = KConfig.Txt("");
				} else if (sIndex == 1) {
					typeLabel.text = KConfig.Txt("48_ss");
				} else {
					typeLabel.text = string.Empty;
				}
			}
		}

		pY += 40;
		if (pY - height < -320) {
			skillDetailArrow.pivot = UIWidget.Pivot.Bottom;
			bgSprite.transform.localPosition = new Vector3(bgSprite.transform.localPosition.x, 40, bgSprite.transform.localPosition.z);
			skillDetailLabel.pivot = UIWidget.Pivot.Bottom;
			skillDetailLabel.transform.localPosition = new Vector3(skillDetailLabel.transform.localPosition.x, 0, skillDetailLabel.transform.localPosition.z);
			pY -= 80;
			skillDetailArrow.transform.localPosition = new Vector3(skillDetailArrow.transform.localPosition.x, pY, skillDetailArrow.transform.localPosition.z);
			nameLabel.transform.localPosition = new Vector3(nameLabel.transform.localPosition.x, height - 15, nameLabel.transform.localPosition.z);
			typeLabel.transform.localPosition = new Vector3(typeLabel.transform.localPosition.x, height - 15, typeLabel.transform.localPosition.z);
		} else {
			skillDetailArrow.pivot = UIWidget.Pivot.Top;
			bgSprite.transform.localPosition = new Vector3(bgSprite.transform.localPosition.x, -40, bgSprite.transform.localPosition.z);
			skillDetailLabel.pivot = UIWidget.Pivot.Top;
			skillDetailLabel.transform.localPosition = new Vector3(skillDetailLabel.transform.localPosition.x, -40, skillDetailLabel.transform.localPosition.z);
			skillDetailArrow.transform.localPosition = new Vector3(skillDetailArrow.transform.localPosition.x, pY, skillDetailArrow.transform.localPosition.z);
			nameLabel.transform.localPosition = new Vector3(nameLabel.transform.localPosition.x, -15, nameLabel.transform.localPosition.z);
			typeLabel.transform.localPosition = new Vector3(typeLabel.transform.localPosition.x, -15, typeLabel.transform.localPosition.z);
		}
	}

	public void disshowSkillDetail() {
		KDebug.Log("disshowSkillDetail()");
		skillDetailArrow.gameObject.SetActive(false);
	}

	/// <summary>
	/// Hides every container by moving it to y 2000 rather than deactivating it, then brings the
	/// chosen one back (the special tab sits at x 205). Gold shows only on the crystal and skill
	/// tabs for owned heroes, and currentTabIndex is not changed.
	/// </summary>
	public void switchTabWithType(int tabType) {
		containerAttrs.transform.localPosition = new Vector3(0, 2000, 0);
		containerSkill.transform.localPosition = new Vector3(0, 2000, 0);
		containerCrystal.transform.localPosition = new Vector3(0, 2000, 0);
		containerEquipment.transform.localPosition = new Vector3(0, 2000, 0);
		containerSpecial.transform.localPosition = new Vector3(0, 2000, 0);

		attrsTabButton.onUnSelected();
		skillTabButton.onUnSelected();
		crystalTabButton.onUnSelected();
		equipmentTabButton.onUnSelected();
		specialTabButton.onUnSelected();

		nowGoldTitle.gameObject.SetActive(false);

		switch (tabType) {
		case 1:
			containerCrystal.transform.localPosition = new Vector3(0, 0, 0);
			crystalTabButton.onSelected();
			if (KPlayer.Instance().heroes.ContainsKey(pageShowHero.heroId)) {
				nowGoldTitle.gameObject.SetActive(true);
				nowGoldLabel.text = KPlayer.Instance().gold.ToString();
			}
			break;
		case 2:
			containerAttrs.transform.localPosition = new Vector3(0, 0, 0);
			attrsTabButton.onSelected();
			break;
		case 3:
			containerSkill.transform.localPosition = new Vector3(0, 0, 0);
			skillTabButton.onSelected();
			if (KPlayer.Instance().heroes.ContainsKey(pageShowHero.heroId)) {
				nowGoldTitle.gameObject.SetActive(true);
				nowGoldLabel.text = KPlayer.Instance().gold.ToString();
			}
			break;
		case 4:
			containerEquipment.transform.localPosition = new Vector3(0, 0, 0);
			equipmentTabButton.onSelected();
			break;
		case 5:
			containerSpecial.transform.localPosition = new Vector3(205, 0, 0);
			specialTabButton.onSelected();
			break;
		default:
			containerAttrs.transform.localPosition = new Vector3(0, 0, 0);
			attrsTabButton.onSelected();
			break;
		}
	}

	public void popupWithError(string err) {
		KPopupError popup = NGUITools.AddChild(gameObject, pfErrorMessage).GetComponent<KPopupError>();
		popup.showWithMessage(err);
	}

	public void AddExpButtonClicked() {
		KPopupHeroAddExp popup = NGUITools.AddChild(gameObject, pfPopupAddExp).GetComponent<KPopupHeroAddExp>();
		popup.OpenWithHeroId(pageShowHero.heroId);
	}
	
	/// <summary>
	/// Loads equipUpgradeData from equipUpgrade.json on first use, then swaps the detail panel and
	/// arrow for the upgrade view.
	/// </summary>
	public void UpgradeClicked() {
		KEquipment eq = selectedItemRect.equip;

		if (KConfig.equipUpgradeData == null) {
			KConfig.equipUpgradeData = KResManager.LoadJsonData("equipUpgrade.json");
		}

		equipDetailPanel.gameObject.SetActive(false);
		upgradeView.gameObject.SetActive(true);
		arrow.gameObject.SetActive(false);
		upgradeView.UpdateUpgradeInfo(eq, true);
	}
	
	/// <summary>
	/// Refreshes the selected cell, the matching bag cell, and the slot if it holds the same item,
	/// then attributes and power.
	/// </summary>
	private void UpgradeFinished(KEquipment eq) {
		selectedItemRect.UpdateWithEquip(eq);
		if (bags != null) {
			foreach (KUIItemRect bag in bags) {
				if (bag.equip.id == eq.id) {
					bag.UpdateWithEquip(eq);
					break;
				}
			}
		}
		KEquipment tmpEq = EquipmentSlot(eq.equipType).equip;
		if (tmpEq != null && tmpEq.id == eq.id)
		{
			EquipmentSlot(eq.equipType).UpdateWithEquip(eq);
		}
		UpdateAttrs(pageShowHero);
		labelPower.text = pageShowHero._heroPower.ToString();
	}
	
	/// <summary>
	/// Only on the equipment tab; grays each equipment cell the shown hero cannot wear.
	/// </summary>
	private void GrayEquipsBag()
	{
		if (currentTabIndex == 4) {
			foreach (KUIItemRect rect in bags) {
				if (rect.equip != null) {
					rect.GrayItem(!pageShowHero.CanEquip(rect.equip));
				}
			}
		}
	}
	
	/// <summary>
	/// The panel is created and set up once inside containerSpecial, then reused; each call
	/// refreshes its list for the current template.
	/// </summary>
	public void ShowContainerWhereGetStore() {
		KUIWhereGetStorePanel where= containerSpecial.GetComponentInChildren<KUIWhereGetStorePanel>();
		if (where == null) {
			where = NGUITools.AddChild(containerSpecial.gameObject, pfWhereGetStorePanel).GetComponent<KUIWhereGetStorePanel>();
			where.DismissFrame(true);
			where.ShowHeroDescription();
		}
		
		where.UpdateListWithHeroTemplateId(pageShowHero.heroTemplate.id);
	}
	
	public void DisShowContainerWhereGetStore() {
		KUIWhereGetStorePanel where= containerSpecial.GetComponentInChildren<KUIWhereGetStorePanel>();
		if (where != null) {
		}
	}
	
	/// <summary>
	/// Called after gold changes. The crystal cost colour is recomputed by parsing the label text
	/// UpdateCrystals wrote, and skill rows are rebuilt when the page is active so their cost
	/// colours follow.
	/// </summary>
	public void UpdateCost() {
		if (upgradeView.gameObject.activeSelf) {
			upgradeView.UpdateCost();
		}
		
		if (nowGoldTitle.gameObject.activeSelf) {
			nowGoldLabel.text = KPlayer.Instance().gold.ToString();
		}
		
		if (crystalUpNeedGold.gameObject.activeSelf) {
			if (int.Parse( crystalUpNeedGold.text) > KPlayer.Instance().gold) {
				crystalUpNeedGold.color = Color.red;
			} else {
				crystalUpNeedGold.color = Color.white;
			}
		}
		
		if (gameObject.activeSelf) {
			UpdateSkills(pageShowHero);
		}
	}
	
	/// <summary>
	/// True only when the top navigator page is a KPageHero with its skill detail, upgrade view or
	/// equipment detail open, or with any KUIPopup on the stack.
	/// </summary>
	public static bool HasPopupOnPageHero() {
		if (navigator.Count > 0 && navigator.Peek() is KPageHero) {
			KPageHero page = navigator.Peek() as KPageHero;
			if (page.skillDetailArrow.gameObject.activeSelf) {
				return true;
			}
			if (page.upgradeView.gameObject.activeInHierarchy) {
				return true;
			}
			if (page.equipDetailPanel.gameObject.activeInHierarchy) {
				return true;
			}
			if (KUIPopup.popupStack.Count > 0) {
				return true;
			}
		}
		return false;
	}
	
	/// <summary>
	/// Opens the special build for the first equipment config entry tied to this hero template, in
	/// config order and whether or not it is owned; nothing happens when no entry matches.
	/// </summary>
	public void OnSpEqLabelClicked() {
        int templateId = 0;
		foreach (System.Collections.DictionaryEntry enm in (System.Collections.Specialized.IOrderedDictionary)KConfig.equipData) {
			JsonData tmp = (JsonData)enm.Value;
			if (KPersist.AsInt(tmp["heroId"]) == pageShowHero.heroTemplate.id) {
				KEquipTemplate eq = KEquipTemplate.GetTemplate(KPersist.AsInt(tmp["id"]));
                templateId = eq.id;
				break;
			}
		}
        if (templateId > 0) {
            KMainUI.OpenBuild(KPageUpgrade.UpgradeType.UpgradeSpecial, null, 0, templateId);
        }
	}
}
