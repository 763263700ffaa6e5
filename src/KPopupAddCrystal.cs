/*
 * Shows a popup for one crystal, design paper or stone. The left panel shows its count, its
 * attributes or description, and the lower-level material needed to compose it. The right panel
 * lists the quests it drops from, and the bottom button equips it, composes it or closes the
 * popup. showWithType fills the popup through UpdateWith, which resolves the item and then runs
 * UpdateInfos and ShowDropFrom. Clicking the material icon pushes the current id onto tempIdList
 * and shows the material; clicking the result icon pops back to it. Compose requests end in
 * callbacks that apply the returned gold and item counts and rerun UpdateInfos.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using LitJson;



public class KPopupAddCrystal : KUIPopup {

	
	/// <summary>
	/// Final local positions for the two panels and the close button, applied in showWithType after
	/// the content has been filled.
	/// </summary>
	private Vector3 leftEndPos = new Vector3(160f, 0f, 0f);
	private Vector3 rightEndPos = new Vector3(190f, 0f, 0f);
	private Vector3 closeEndPos = new Vector3(410f, 280f, 0f);

	private KItem item;
	/// <summary>
	/// onlyShow is the flag the caller passed to showWithType. cOnlyShow applies to the item
	/// currently shown: it is false while browsing into a material and takes onlyShow back only
	/// when tempIdList is empty again.
	/// </summary>
	private bool onlyShow;
	private bool cOnlyShow;
	/// <summary>
	/// Action code read by addButtonClicked outside source mode: 0 disabled, 1 compose from enough
	/// direct materials, 2 equip, 3 compose after a material preview. Only the crystal branch of
	/// UpdateInfos sets it.
	/// </summary>
	private int crystalCanAdd;

	/// <summary>
	/// Stack of item ids shown before the current one while drilling into materials; the last entry
	/// is the item to return to.
	/// </summary>
	List<int> tempIdList = new List<int>();

	public UIPanel popupPanel;
	public UIPanel PanelLeft;
	public UIPanel PanelRight;

	public UIAtlas atlas_Crystal;

	// panel left //
	public KUIItemRect crystalIcon;
	public KUIItemRect crystalIconResouce;
	public KUIItemRect crystalIconResult;
	public UILabel nameTitle;
	public UIButton addCrystalButton;
	public UILabel addCrystalButtonText;
	public UISprite arrow;
	public UISprite boxResouce;
	public UISprite boxResult;
	public KItemEquipFlag canComposeIcon;

	public UILabel numberTile;
	public UILabel numberLabel;
	public UILabel resourceLabel;

	public UILabel atrNameLabel1;
	public UILabel atrNumLabel1;
	public UILabel atrNameLabel2;
	public UILabel atrNumLabel2;

	// panel right //
	public UIScrollView scrollView;
	public UIGrid rectList;
	public GameObject pfWhereRect;
	public UILabel itemTitle;
	public UILabel titleLable;
	public UILabel noWhereLabel;

	// panel buttom //
	public UIButton closeBtn;
	public UILabel costLabel;
	public GameObject pfMergePreview;
	/// <summary>
	/// In source mode the button only composes or closes and never equips, and crystalCanAdd is not
	/// consulted.
	/// </summary>
	private bool isSource;

	public void showWithType(int type, bool oShow, bool isSource) {
		this.isSource = isSource;
		onlyShow = oShow;

		PanelLeft.transform.localPosition = new Vector3(350,0,0);
		PanelRight.gameObject.SetActive(true);
		// UpdateWith runs while PanelRight is active, so the drop-source list is filled as well.
		UpdateWith(type, oShow);

		PanelLeft.transform.localPosition = leftEndPos;
		PanelRight.transform.localPosition = rightEndPos;
		closeBtn.transform.localPosition = closeEndPos;

		// The material icon drills down into the lower-level item and the result icon steps back
		// up.
		crystalIconResouce.OnClickNotify += new KUIItemRect.Action(OnResourceItemClick);
		crystalIconResult.OnClickNotify += new KUIItemRect.Action(OnResultItemClick);
		Open();
		// Raises the sub-panels relative to popupPanel once the popup is open.
		updateDepth();
	}


	private void UpdateWith(int type, bool oShow) {
		// Uses the player's own instance when one exists, so itemCount reflects the inventory;
		// otherwise it builds an item with count 0.
		if(KPlayer.Instance().items.ContainsKey(type) && KPlayer.Instance().items[type] != null) {
			item = KPlayer.Instance().items[type];
		} else {
			item = KItem.BuildItem(type, null, 0);
		}
		cOnlyShow = oShow;
		UpdateInfos();
		if(PanelRight.gameObject.activeSelf) {
			// UpdateInfos has just set crystalIconResult.item to item, so the drop list follows
			// the item now shown.
			ShowDropFrom(crystalIconResult.item.itemId);
		}
	}

	/// <summary>
	/// Redraws every widget from item and decides the button text, enabled state and cost.
	/// addButtonClicked later reads the button text and costLabel back, so both must stay in step
	/// with this method.
	/// </summary>
	private void UpdateInfos() {
		itemTitle.text = KConfig.Txt("ui_hero_20");
		titleLable.text = KConfig.Txt("ui_hero_21");
		
		// panel left //
		numberTile.text = KConfig.Txt("26_count");
		int itemNum = item.itemCount;
		numberLabel.text = itemNum.ToString();
		nameTitle.text = item.itemName;
		crystalIcon.InitWithItem(item, false, false, true);
		crystalIconResult.InitWithItem(item, false, false, true);
		crystalIcon.ShowClickSp(false);
		crystalIconResouce.ShowClickSp(false);
		crystalIconResult.ShowClickSp(false);

		if(item is KItemCrystal) {
			KItemCrystal crystal = (KItemCrystal)item;
			int crystalLevel = (crystal).level;
			int crystalType = (int)crystal.crystalType;
			if(crystalLevel > 1) {
				// The material is the same crystal one level lower: for id 20305 this builds (203
				// - 1) * 100 + 5 = 20205, which equals itemId - 100.
				crystalIconResouce.InitWithItem(
					KItem.BuildItem((item.itemId / 100 - 1) * 100 + item.itemId % 100, null, 0), 
					false, false, true);
				ActiveResource(true);
			} else {
				crystalIconResouce.InitWithItem(null, false, false, true);
			}
			atrNameLabel1.gameObject.SetActive(false);
			atrNameLabel2.gameObject.SetActive(false);
			int i = 0;
			// Only the first two attribute entries are shown; any further ones are skipped.
			foreach(KeyValuePair<int, KAttributeModifier> kp in crystal.attrDict) {
				i++;
				if(i > 2) {
					break;
				}
				if(i == 1) {
					atrNameLabel1.gameObject.SetActive(true);
					atrNameLabel1.text = KUtil.GetAttributeKeyText(kp.Key);
					if(kp.Value.rate.Value == 0) {
						atrNumLabel1.text = "+" + kp.Value.flat.Value;
					} else {
						// A nonzero rate is stored in thousandths, so 1500 is shown as
						// +1.5%.
						atrNumLabel1.text = "+" + (kp.Value.rate.Value / 1000f) + "%";
					}
				} else if(i == 2) {
					atrNameLabel2.gameObject.SetActive(true);
					atrNameLabel2.text = KUtil.GetAttributeKeyText(kp.Key);
					if(kp.Value.rate.Value == 0) {
						atrNumLabel2.text = "+" + kp.Value.flat.Value;
					} else {
						atrNumLabel2.text = "+" + (kp.Value.rate.Value / 1000f) + "%";
					}
				}
			}
			
			int resourceNum = 0;
			// Five items of the next lower level are needed to compose one.
			int needResouceCount = 5;
			// Nonzero when the whole lower-level chain, as counted by CanComposeWithItemId, can
			// produce this crystal.
			bool canCompose_3 = (CanComposeWithItemId(item.itemId) > 0);
			if(crystalLevel > 1) {
				if(KPlayer.Instance().items.ContainsKey(item.itemId-100)
				   && KPlayer.Instance().items[item.itemId-100] != null) {
					resourceNum = KPlayer.Instance().items[item.itemId-100].itemCount;
				}
				// Shown as have/need, e.g. 3/5, with the held count in red until at least 5 are
				// held.
				resourceLabel.text = ((resourceNum < needResouceCount) ? KUtil.ColorToString(Color.red, resourceNum.ToString()) : resourceNum.ToString()) + "/" + needResouceCount.ToString();
				// The flag on the material icon tells whether that material can itself be
				// composed.
				if(CanComposeWithItemId(item.itemId-100) > 0) {
					SetCombineFlagActive(true);
				} else {
					SetCombineFlagActive(false);
				}
			} else {
				resourceLabel.text = string.Empty;
				SetCombineFlagActive(false);
			}

			// In source mode, only a crystal above level 1 that has materials gets the compose
			// text and a cost of (level - 1) * 100, e.g. 200 gold at level 3.
			if(isSource) {
				if(crystalLevel == 1) {
					addCrystalButtonText.text = KConfig.Txt("23_confirm");
					costLabel.gameObject.SetActive(false);
				} else if(resourceNum >= needResouceCount || canCompose_3) {
					addCrystalButton.isEnabled = true;
					addCrystalButtonText.text = KConfig.Txt("30_cb");
					ShowCostLabel((crystal.level - 1) * 100);
				} else {
					addCrystalButton.isEnabled = false;
					addCrystalButtonText.text = KConfig.Txt("23_confirm");
					costLabel.gameObject.SetActive(false);
				}
			} else if(cOnlyShow) {
				addCrystalButton.isEnabled = true;
				addCrystalButtonText.text = KConfig.Txt("23_confirm");
				costLabel.gameObject.SetActive(false);
			} else if(itemNum > 0 && tempIdList.Count == 0) {
				addCrystalButton.isEnabled = true;
				addCrystalButtonText.text = KConfig.Txt("31_eq");
				costLabel.gameObject.SetActive(false);
				crystalCanAdd = 2;
			} else if(resourceNum >= needResouceCount) {
				addCrystalButton.isEnabled = true;
				addCrystalButtonText.text = KConfig.Txt("30_cb");
				crystalCanAdd = 1;
				ShowCostLabel((crystal.level - 1) * 100);
			} else if(canCompose_3) {
				addCrystalButton.isEnabled = true;
				addCrystalButtonText.text = KConfig.Txt("30_cb");
				crystalCanAdd = 3;
				ShowCostLabel((crystal.level - 1) * 100);
			} else {
				addCrystalButton.isEnabled = false;
				addCrystalButtonText.text = KConfig.Txt("31_eq");
				crystalCanAdd = 0;
				costLabel.gameObject.SetActive(false);
			}

		} else {
			SetCombineFlagActive(false);
			addCrystalButtonText.text = KConfig.Txt("23_confirm");
			atrNameLabel2.gameObject.SetActive(false);
			atrNumLabel1.gameObject.SetActive(false);
			atrNameLabel1.color = Color.white;
			atrNameLabel1.text = item.itemMsg;
			atrNameLabel1.pivot = UIWidget.Pivot.TopLeft;
			atrNameLabel1.width = 310;
			atrNameLabel1.height = 70;
			int num = 0;
			int nextItemId = 0;
			
			int needResouceCount = 5;

			int itemLevel = 0;
			if(item is KItemPaper) {
				itemLevel = ((KItemPaper)item).showLevel;
				// Papers above showLevel 10 take their material id from GetLowId; lower papers
				// have no material.
				if(itemLevel > 10) {
					nextItemId = ((KItemPaper)item).GetLowId();
					crystalIconResouce.InitWithItem(KItem.BuildItem(
						nextItemId, 
						null, 0), 
					                                false, false, true);
					ActiveResource(true);
					if(KPlayer.Instance().items.ContainsKey(nextItemId)) {
						num = KPlayer.Instance().items[nextItemId].itemCount;
					} else {
						num = 0;
					}
				} else {
					crystalIconResouce.InitWithItem(null, false, false, true);
				}
			} else if(item is KItemRareStone) {
				ActiveResource(false);
			} else {
				// Any other item is handled as a stone whose material is the id one lower, e.g.
				// 4003 uses 4002; level 1 has no material.
				itemLevel = ((KItemStone)item).level;
				nextItemId = item.itemId - 1;
				if(itemLevel != 1) {
					crystalIconResouce.InitWithItem(KItem.BuildItem(
						nextItemId, 
						null, 0), 
					                                false, false, true);
					ActiveResource(true);
					if(KPlayer.Instance().items.ContainsKey(nextItemId)) {
						num = KPlayer.Instance().items[nextItemId].itemCount;
					} else {
						num = 0;
					}
				} else {
					crystalIconResouce.InitWithItem(null, false, false, true);
				}
			}
			
			// The have/need label appears only when a material exists: for non-paper items not at
			// level 1, or for papers above showLevel 10.
			if((!(item is KItemPaper) && itemLevel != 1) || (item is KItemPaper && (item as KItemPaper).showLevel > 10)) {
				resourceLabel.text = ((num < needResouceCount) ? KUtil.ColorToString(Color.red, num.ToString()) : num.ToString()) + "/" + needResouceCount.ToString();
			} else {
				resourceLabel.text = string.Empty;
			}
			SetCombineFlagActive((CanComposeWithItemId(nextItemId) > 0));
			
			// The button stays enabled in both cases; only its text and the cost label change.
			if(num >= needResouceCount || CanComposeWithItemId(item.itemId) > 0) {
				addCrystalButton.isEnabled = true;
				addCrystalButtonText.text = KConfig.Txt("30_cb");
				ShowCostLabel((itemLevel - 1) * 100);
			} else {
				addCrystalButton.isEnabled = true;
				addCrystalButtonText.text = KConfig.Txt("23_confirm");
				costLabel.gameObject.SetActive(false);
			}
		}
	}

	/// <summary>
	/// Returns to the item shown before the current one. onlyShow is restored only once the stack
	/// is empty, so intermediate items stay interactive.
	/// </summary>
	private void OnResultItemClick(KUIItemRect r) {
		if(r.item != null && tempIdList.Count > 0) {
			int id = tempIdList[tempIdList.Count - 1];
			tempIdList.RemoveAt(tempIdList.Count - 1);
			UpdateWith(id, (tempIdList.Count == 0 && onlyShow));
		}
	}

	/// <summary>
	/// Drills into the material: pushes the current id, then shows the material as an interactive
	/// item.
	/// </summary>
	private void OnResourceItemClick(KUIItemRect r) {
		if(r.item != null) {
			int num = 0;
			if(r.item is KItemCrystal) {
				num = ((KItemCrystal)r.item).level;
			} else if(r.item is KItemPaper) {
				num = ((KItemPaper)r.item).level;
			} else if(r.item is KItemStone) {
				num = ((KItemStone)r.item).level;
			}
			tempIdList.Add(item.itemId);
			UpdateWith(r.item.itemId, false);
		}
	}


	/// <summary>
	/// Rebuilds the list of quests that drop id, looked up in KConfig.itemDropPreviewData by the id
	/// as a string. nw stays true when there is no entry, the entry is not an array or the array is
	/// empty; a type-specific message is then shown instead.
	/// </summary>
	private void ShowDropFrom(int id) {

		bool nw = true;
		KUIWindow.EmptyGrid(rectList);
		JsonData dropItems = KConfig.itemDropPreviewData;
		if(KPersist.ContainsKey(dropItems, id.ToString())) {
			JsonData dropData = dropItems[id.ToString()];
			if(dropData.IsArray) {
				for(int i = 0; i < dropData.Count; i++) {
					nw = false;
					int questId = KPersist.AsInt(dropData[i]);
					KUIWhereGetStoreRect whereRect = rectList.gameObject.AddChild(pfWhereRect).GetComponent<KUIWhereGetStoreRect>();
					whereRect.UpdateWithQuestId(questId);
					// Lets a drag on any row scroll the list.
					whereRect.gameObject.AddComponent<UIDragScrollView>().scrollView = scrollView;
				}
			}
		}

		noWhereLabel.gameObject.SetActive(nw);
		if(nw) {
			if(item is KItemCrystal) {
				noWhereLabel.text = KConfig.Txt("ui_hero_23");
			} else if(item is KItemStone) {
				noWhereLabel.text = KConfig.Txt("ui_hero_24");
			} else if(item is KItemRareStone) {
				noWhereLabel.text = KConfig.Txt("ui_hero_44");
			}else if(item is KItemPaper) {
				noWhereLabel.text = KConfig.Txt("ui_hero_45");
			} else {
				noWhereLabel.text = KConfig.Txt("ui_hero_46");
			}
		}

		// Lays out the rows just added to the grid.
		rectList.Reposition();
	}

	/// <summary>
	/// Shows or hides the material box and arrow, and moves the result box to suit whether the
	/// material is shown.
	/// </summary>
	private void ActiveResource(bool active) {
		boxResouce.gameObject.SetActive(active);
		arrow.gameObject.SetActive(active);
		Transform t = boxResult.gameObject.transform;
		if(active) {
			t.localPosition = new Vector3(-248, -86.5f, 0);
		} else {
			t.localPosition = new Vector3(-346, -88f, 0);
		}
	}

	/// <summary>
	/// Sub-panels draw one level above the popup, and the scroll view and close button two levels
	/// above, so the list and the button sit on top.
	/// </summary>
	private void updateDepth() {
		PanelLeft.depth = popupPanel.depth + 1;
		PanelRight.depth = popupPanel.depth + 1;
		scrollView.GetComponent<UIPanel>().depth = this.GetComponent<UIPanel>().depth + 2;

		UIPanel bp = closeBtn.GetComponentInParent<UIPanel>();
		if(bp != null) {
			bp.depth = popupPanel.depth + 2;
		}
	}

	/// <summary>
	/// Refreshes the page tagged PageHero, if one exists, then closes.
	/// </summary>
	public void closeButtonClicked() {
		GameObject g = GameObject.FindWithTag("PageHero");
		if(g != null) {
			KPageHero pageHero = g.GetComponent<KPageHero>();
			pageHero.UpdatePage();
		}
		Close();
	}

	/// <summary>
	/// Acts on what UpdateInfos set. In source mode it compares the button text with the compose
	/// text and reads the cost from costLabel; otherwise it switches on crystalCanAdd.
	/// </summary>
	public void addButtonClicked() {
		if(isSource) {
			if(addCrystalButtonText.text == KConfig.Txt("30_cb")) {
				// Stops here if the player lacks the gold shown on costLabel.
				if(!KMainUI.CheckGoldIsEnough(int.Parse(costLabel.text))) {
					return;
				}
				// Code 2 means lower levels must be merged first, so a preview popup lists those
				// materials and runs the merge on confirm. Any other code merges directly.
				int onlyComposeCode_2 = CanComposeWithItemId(item.itemId);
				if(item is KItemCrystal) {
					if(onlyComposeCode_2 == 2) {
						KPopMergePreview pop = KMainUI.UIRoot().gameObject.AddChild(pfMergePreview).GetComponent<KPopMergePreview>();
						Dictionary<int, int> tempidmap_3 = KItemCrystal.MergeMaterialForId(item.itemId, 1);
						// The direct material is removed from the preview map, leaving only the
						// lower levels that get converted.
						tempidmap_3.Remove(item.itemId - 100);
						pop.InitWithDict(null, null, tempidmap_3, composeCrystal);
						pop.Open();
					} else {
						composeCrystal();
					}
				} else if(item is KItemPaper) {
					if(onlyComposeCode_2 == 2) {
						KPopMergePreview pop = KMainUI.UIRoot().gameObject.AddChild(pfMergePreview).GetComponent<KPopMergePreview>();
						Dictionary<int, int> tempidmap_3 = KItemPaper.MergeMaterialForId(item.itemId, 1);
						tempidmap_3.Remove((item as KItemPaper).GetLowId());
						pop.InitWithDict(null, tempidmap_3, null,
						                 delegate() {
							KItemPaper p_item = item as KItemPaper;
							// Ids at or above 300000 use the advanced request with showLevel; all
							// others use level.
							if(p_item.itemId >= 300000) {
								StartCoroutine(KPageUpgrade.RequestAdvancedPaperUpgrade(
									p_item.paperType, p_item.showLevel, (int)p_item.color, null, MergePaperCallback));
							} else {
								StartCoroutine(KPageUpgrade.RequestPaperUpgrade(
									p_item.paperType, p_item.level, (int)p_item.color, null, MergePaperCallback));
							}
						});
						pop.Open();
					} else {
						KItemPaper p_item = item as KItemPaper;
						if(p_item.itemId >= 300000) {
							StartCoroutine(KPageUpgrade.RequestAdvancedPaperUpgrade(
								p_item.paperType, p_item.showLevel, (int)p_item.color, null, MergePaperCallback));
						} else {
							StartCoroutine(KPageUpgrade.RequestPaperUpgrade(
								p_item.paperType, p_item.level, (int)p_item.color, null, MergePaperCallback));
						}
					}
				} else if(item is KItemStone) {
					if(onlyComposeCode_2 == 2) {
						KPopMergePreview pop = KMainUI.UIRoot().gameObject.AddChild(pfMergePreview).GetComponent<KPopMergePreview>();
						Dictionary<int, int> tempidmap_3 = KItemStone.MergeMaterialForId(item.itemId, 1);
						tempidmap_3.Remove(item.itemId - 1);
						pop.InitWithDict(tempidmap_3, null, null,
						                 delegate() {
							StartCoroutine(KPageUpgrade.RequestStoneUpgrade(
								(item as KItemStone).level, MergeStoneCallback));
						});
						pop.Open();
					} else {
						StartCoroutine(KPageUpgrade.RequestStoneUpgrade(
							(item as KItemStone).level, MergeStoneCallback));
					}
				}
			} else {
				Close();
			}
		} else if(!cOnlyShow) {
			// Outside source mode, an interactive item acts on crystalCanAdd: 2 equips through the
			// hero page, 1 merges after a gold check, and 3 opens the preview first. A read-only
			// item just closes.
			if(crystalCanAdd == 2) {
				GameObject g = GameObject.FindWithTag("PageHero");
				if(g != null) {
					KPageHero pageHero = g.GetComponent<KPageHero>();
					pageHero.addCrystal();
				}
			} else if(crystalCanAdd == 1){
				if(!KMainUI.CheckGoldIsEnough(int.Parse(costLabel.text))) {
					return;
				}
				composeCrystal();
			} else if(crystalCanAdd == 3) {
				KPopMergePreview pop = KMainUI.UIRoot().gameObject.AddChild(pfMergePreview).GetComponent<KPopMergePreview>();
				Dictionary<int, int> tempidmap_3 = KItemCrystal.MergeMaterialForId(item.itemId, 1);
				tempidmap_3.Remove(item.itemId - 100);
				pop.InitWithDict(null, tempidmap_3, null, composeCrystal);
				pop.Open();
			}
		} else {
			Close();
		}
	}

	/// <summary>
	/// Applies a merge response. It sets gold from data["gold"], writes each numeric key under
	/// data[key] as an item id with its new count, then reloads item from the inventory so it
	/// carries the new count.
	/// </summary>
	private void UpdateGold(JsonData data, string key) {
		KPlayer.Instance().gold = KPersist.AsLong(data["gold"]);
		int itemId;
		KItem remainItem = null;
		foreach(DictionaryEntry de in (IOrderedDictionary)data[key]) {
			// Keys that do not parse as integers are skipped.
			if(int.TryParse(de.Key.ToString(), out itemId)) {
				KItem tempItem = KItem.BuildItem(itemId, KUtil.NowServerDateTime().ToString(), 
				                                            KPersist.AsInt((JsonData)de.Value));
				if(KPlayer.Instance().UpdateItem(tempItem)) {
					remainItem = tempItem;
				}
			}
		}
		item = KPlayer.Instance().items[item.itemId];
	}

	/// <summary>
	/// Advanced paper responses carry their counts under a different key from ordinary paper
	/// responses.
	/// </summary>
	private void MergePaperCallback(JsonData data) {
		if(KPersist.ContainsKey(data, "remainAdvancedEquipDesignInfo")) {
			UpdateGold(data, "remainAdvancedEquipDesignInfo");
		} else {
			UpdateGold(data, "remainEquipDesignInfo");
		}
		UpdateInfos();
		KMainUI.CreateFloatMsg(KConfig.Txt("ui_hero_27"));
	}
	
	private void MergeStoneCallback(JsonData data) {
		UpdateGold(data, "remainStoneInfo");
		UpdateInfos();
		KMainUI.CreateFloatMsg(KConfig.Txt("ui_hero_27"));
	}

	/// <summary>
	/// Merges only when CheckUnlock passes for UnlockBuild.
	/// </summary>
	public void composeCrystal() {
		if(KUnlock.CheckUnlock(KUnlock.UnlockStatus.UnlockBuild, true)) {
			StartCoroutine(composeCrystalApi());
		}
	}

	/// <summary>
	/// Asks the server to merge one crystal of item's category and level.
	/// </summary>
	public IEnumerator composeCrystalApi() {
		Hashtable ht = new Hashtable();
		KItemCrystal tempCrystal = new KItemCrystal(item.itemId, null, 0);
		ht["targetCategory"] = tempCrystal.crystalType;
		ht["targetLv"] = tempCrystal.level;
		KConnectorApi api = new KConnectorApi();
		yield return api.Request("logic.itemHandler.mergeCrystal", ht);
		KResponse<JsonData> rs = api.LastResponse();
		// Any other response code leaves gold, the inventory and the panel unchanged.
		if(rs.code == 200) {
			long gold = KPlayer.Instance().gold;
			// A missing or negative gold value keeps the current gold.
			if(KPersist.ContainsKey(rs.data, "gold") && KPersist.AsLong(rs.data["gold"]) >= 0) {
				gold = KPersist.AsLong(rs.data["gold"]);
			}
			KPlayer.Instance().gold = gold;
			
			if(KPersist.ContainsKey(rs.data, "remainCrystalInfo") && rs.data["remainCrystalInfo"].IsObject) {
				// Each returned id gets its new count, and item is reassigned on every entry, so
				// it ends on the last one.
				foreach(DictionaryEntry de in (IOrderedDictionary)rs.data["remainCrystalInfo"]) {
					int iId = int.Parse(de.Key.ToString());
					int count = int.Parse(de.Value.ToString());
					
					KItem it = KItem.BuildItem(iId, KUtil.NowServerDateTime().ToString(), count);
					KPlayer.Instance().UpdateItem(it);
					item = it;
				}
			}
			
			UpdateInfos();
			
			GameObject g = GameObject.FindWithTag("PageHero");
			if(g != null) {
				KPageHero pageHero = g.GetComponent<KPageHero>();
				pageHero.UpdatePage();
			}

			KMainUI.CreateFloatMsg(KConfig.Txt("ui_hero_27"));
		}
	}

	// 0 - cannot compose
	// 1 - enough materials of the next lower level
	// 2 - lower-level materials have to be converted first
	public static int CanComposeWithItemId(int id) {
		// Walks down from the target's level. needed is how many of the level above are still
		// missing, and each level below needs five times that. For a level 3 crystal with 3 of
		// level 2 and 10 of level 1: 5 of level 2 are needed, 3 are held and 2 are missing; then
		// 10 of level 1 are needed and 10 are held, so it returns 2.
		int level = 0;
		IdFunc idFunc = null;
		if(KItem.IsItemType(KItem.ItemType.Crystal, id)) {
			// Crystal ids carry the level in the hundreds: 20305 gives 203 - 200 = 3, and
			// idFunc(2) maps back to 20205.
			level = id / 100 - 200;
			idFunc = delegate(int n) {
				return (n + 200) * 100 + id % 100;
			};
		} else if(KItem.IsItemType(KItem.ItemType.Paper, id)) {
			if(id >= 300000) {
				// Advanced papers group showLevel in tens: showLevel 25 gives 24 / 10 + 1 = 3, and
				// idFunc(n) builds (299 + n) * 1000 plus the last three digits.
				level = ((KItem.BuildItem(id, null, 0) as KItemPaper).showLevel - 1) / 10 + 1;
				idFunc = delegate(int n) {
					return (300 + n - 1) * 1000 + id % 1000;
				};
			} else {
				level = (KItem.BuildItem(id, null, 0) as KItemPaper).level;
				idFunc = delegate(int n) {
					return (n + 300) * 100 + id % 100;
				};
			}
		} else if(KItem.IsItemType(KItem.ItemType.Stone, id)) {
			// A stone's level is the last two digits of its id, and idFunc(n) is 4000 + n.
			level = id % 100;
			idFunc = delegate(int n) {
				return 4000 + n;
			};
		}
		// Level 1 cannot be composed, nor can an id of no listed type (level stays 0); this return
		// also keeps idFunc from being called while null.
		if(level <= 1) {
			return 0;
		}
		int needed = 1;
		for(int i = 1; i < level; i++) {
			int numForOneOverItem = needed * 5;
			int idForOneOverItem = idFunc(level - i);
			int numForOneOverItemHas = KPlayer.Instance().items.ContainsKey(idForOneOverItem) ? KPlayer.Instance().items[idForOneOverItem].itemCount : 0;
			if(numForOneOverItemHas >= numForOneOverItem) {
				return (i == 1) ? 1 : 2;
			}
			needed = numForOneOverItem - numForOneOverItemHas;
		}
		return 0;
	}

	private delegate int IdFunc(int id);


	/// <summary>
	/// After closing, refreshes the material counts on the upgrade page or the confirm-build popup
	/// when either is on top.
	/// </summary>
	public override void Close() {
		base.Close();
		if(KUIPage.navigator.Count > 0) {
			if(KUIPage.navigator.Peek() is KPageUpgrade) {
				(KUIPage.navigator.Peek() as KPageUpgrade).UpdateMaterials();
			}
		}
		if(KUIPopup.popupStack.Count > 0) {
			if(KUIPopup.popupStack.Peek() is KPopConfirmBuild) {
				(KUIPopup.popupStack.Peek() as KPopConfirmBuild).UpdateMaterialCount();
			}
		}
	}

	/// <summary>
	/// Creates the flag under the material icon on first use and reuses it afterwards.
	/// </summary>
	public void SetCombineFlagActive(bool a) {
		if(canComposeIcon == null) {
			canComposeIcon = crystalIconResouce.gameObject.AddChild(KPrefabSet.Instance().pfItemEquipFlag).GetComponent<KItemEquipFlag>();
			canComposeIcon.SetTextForCanCombine();
			canComposeIcon.transform.localPosition = new Vector3(0, -34, 0);
		}
		canComposeIcon.gameObject.SetActive(a);
	}

	private void ShowCostLabel(int num) {
		costLabel.gameObject.SetActive(true);
		costLabel.text = num.ToString();
		UpdateCost();
	}

	/// <summary>
	/// Colours the cost red when it exceeds current gold; does nothing while the cost label is
	/// hidden.
	/// </summary>
	public void UpdateCost() {
		if(costLabel.gameObject.activeSelf) {
			costLabel.color = ((int.Parse(costLabel.text) <= KPlayer.Instance().gold) ? Color.white : Color.red);
		}
	}

	/// <summary>
	/// Redraws the counts when returning from a quest.
	/// </summary>
	public void UpdateBackFromQuest() {
		UpdateInfos();
	}
}
