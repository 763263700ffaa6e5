/*
 * Shows the player's bag as a scrollable four-column grid of item or equipment icons, with a left
 * detail panel for the selected entry and actions to sell, use, equip, unequip, upgrade and
 * decompose it. The grid holds at most 28 reused icon rects, and Update moves whole rows of them
 * from one end to the other while the scroll view has momentum, tracking in beginIndex which list
 * entry the first rect shows. showingEquipment chooses both the backing list (allEquips or
 * allItems) and the active drop-down, and currentListType lets a repeated filter choice just
 * reselect the first entry instead of rebuilding. Init must run first, because it creates the rect
 * pool and, through ActivateItemView, the item list. Server-backed actions run as coroutines and
 * then refresh the grid and panel through CheckItemCount or UpdateEquipHero.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class KPageBag : KUIPage
{
	/// <summary>
	/// Selects the equipment list, equipment drop-down and equipment detail layout when true, and
	/// the item versions when false; most methods branch on it.
	/// </summary>
	private bool showingEquipment = true;

	public UIPanel panelLeft;

	public UIPanel panelRight;

	public UIPanel dropPanel;

	public UIScrollView scrollView;

	public UIButton sellButton;

	public UIButton frameEquip;

	public UIButton frameItem;

	public UILabel equipUseLabel;

	public UISprite useLabel;

	public GameObject equipLabels;

	public GameObject useButton;

	public GameObject popupSelectHero;

	public GameObject prefPopupSell;

	public GameObject itemButtonContainer;

	public GameObject equipButtonsContainer;

	public GameObject equipHeroBg;

	public GameObject touchPanel;

	public KUIDropList itemsDropDownList;

	public KUIDropList equipDropDownList;

	public UILabel priceLabel;

	public UILabel equipHeroLabel;

	public UILabel newEqCountLabel;

	public KUIEquipInfo equipInfo;

	public KUIItemRect itemRect;

	public KUIUpgradeView upgradeView;

	public GameObject panelUpgrade;

	public GameObject sellContainer;

	public GameObject decomposeContainer;

	public GameObject pfDecompose;

	/// <summary>
	/// Quantity chosen in the sell flow, kept between the count popup, the confirmation popup and
	/// RequestSell.
	/// </summary>
	private int sellCount;

	/// <summary>
	/// Rect whose entry fills the detail panel, or null; Update moves it to another rect when
	/// recycling changes which rect shows the selected entry.
	/// </summary>
	private KUIItemRect selectedItemRect;

	private bool initCompleted;

	/// <summary>
	/// Set while an item use request is pending so UseItem ignores further calls until the request
	/// returns.
	/// </summary>
	private bool isRequesting;

	private List<KItem> allItems;

	private List<KEquipment> allEquips;

	/// <summary>
	/// Pool of icon rects in display order: index 0 shows list entry beginIndex, and each following
	/// rect shows the next entry.
	/// </summary>
	private List<KUIItemRect> bags;

	/// <summary>
	/// Index in the current list of the entry shown by bags[0]; reset to 0 on every rebuild and
	/// shifted by Update when rows are recycled.
	/// </summary>
	private int beginIndex;

	/// <summary>
	/// Parent object of all icon rects under the scroll view; its UIWidget height is set to the
	/// full list's row height so the scroll bounds cover entries that have no rect yet.
	/// </summary>
	private GameObject rectParent;

	/// <summary>
	/// Key of the list that was last built, compared before rebuilding so repeating the same filter
	/// only reselects the first entry.
	/// </summary>
	private string currentListType;

	/// <summary>
	/// Hero chosen in EquipOnHero, kept until the replace confirmation calls ConfirmReplace.
	/// </summary>
	private int replaceId;

	/// <summary>
	/// Set when UseClicked opens the build page, so OnEnable rebuilds the item list when this page
	/// becomes active again.
	/// </summary>
	private bool goToBuild;

	private readonly Color ItemColor = new Color(0.7411765f, 0.43137255f, 0.14901961f);

	private const int TitleMidX = 12;

	/// <summary>
	/// Size of the rect pool, 7 rows of 4; the same value appears as the literal 28 in Init, Update
	/// and the list builders.
	/// </summary>
	private const int ItemCount = 28;

	/// <summary>
	/// Grid geometry: 4 columns spaced 106 apart and rows spaced 100 apart, also written as
	/// literals in Update and the list builders.
	/// </summary>
	private const int ColCount = 4;

	private const float ColDist = 106f;

	private const float RowDist = 100f;

	private const float RectHeight = 100f;

	/// <summary>
	/// Creates one pooled icon rect under rectParent, lets it drag the scroll view, registers it in
	/// bags and routes its clicks to ClickAction.
	/// </summary>
	private KUIItemRect AddItemToBag()
	{
		KUIItemRect rect = NGUITools.AddChild(rectParent, KPrefabSet.Instance().pfItemIcon).GetComponent<KUIItemRect>();
		UIDragScrollView dragScroll = ((Component)rect).gameObject.AddComponent<UIDragScrollView>();
		// Starts empty; UpdateItemList, UpdateEquipList or Update fill it with an entry.
		rect.InitWithItem(null, true, true, false);
		dragScroll.scrollView = scrollView;
		bags.Add(rect);
		rect.OnClickNotify += ClickAction;
		return rect;
	}

	/// <summary>
	/// Handles a rect click: removes the highlight from the previous selection when it is a
	/// different rect, then opens, refills or closes the detail panel and refreshes the
	/// new-equipment badge.
	/// </summary>
	private void ClickAction(KUIItemRect rect)
	{
		if ((UnityEngine.Object)selectedItemRect != (UnityEngine.Object)null && (UnityEngine.Object)selectedItemRect != (UnityEngine.Object)rect)
		{
			selectedItemRect.Unhighlight();
		}
		ToggleDetailPanel(rect);
		UpdateNewEquipCount();
	}

	/// <summary>
	/// Hides the badge when KPlayer reports zero new equipment and otherwise shows the count, for
	/// example 3 shows as "3".
	/// </summary>
	private void UpdateNewEquipCount()
	{
		int count = KPlayer.Instance().NewEquipCount();
		if (count == 0)
		{
			((Component)newEqCountLabel).gameObject.SetActive(false);
			return;
		}
		((Component)newEqCountLabel).gameObject.SetActive(true);
		newEqCountLabel.text = count.ToString();
	}

	/// <summary>
	/// Removes the entry shown in the detail panel from the current list and rebuilds the grid,
	/// which resets the scroll and selects the first entry.
	/// </summary>
	private void RemoveItemFromBag()
	{
		if (showingEquipment)
		{
			allEquips.Remove(itemRect.equip);
			UpdateEquipList();
		}
		else
		{
			allItems.Remove(itemRect.item);
			UpdateItemList();
		}
		// Runs after the rebuild, so the page ends with the detail panel closed and nothing
		// selected even though the rebuild selected the first entry.
		ClearSelectedItem();
		selectedItemRect = null;
	}

	/// <summary>
	/// Runs once, guarded by initCompleted: wires the click layers and drop-downs, creates or
	/// empties rectParent, creates the pools and builds the item view.
	/// </summary>
	public override void Init()
	{
		if (!initCompleted)
		{
			base.Init();
			((Component)touchPanel.gameObject.transform.GetChild(0)).GetComponent<KForbidTouchLayer>().layerClicked = delegate
			{
				// A click on the layer behind an open drop-down hides the layer and closes
				// whichever drop-down belongs to the current view.
				touchPanel.gameObject.SetActive(false);
				(showingEquipment ? equipDropDownList : itemsDropDownList).CloseList();
			};
			((Component)panelLeft).gameObject.SetActive(false);
			((Component)panelUpgrade.transform.GetChild(0)).GetComponent<KForbidTouchLayer>().layerClicked = delegate
			{
				// Clicking the layer behind the upgrade panel closes that panel.
				panelUpgrade.SetActive(false);
			};
			// The callbacks are bound by method name, so renaming any List method breaks its
			// entry; entry 0 is the title button that opens the list, and the others are filters
			// in the order listed.
			itemsDropDownList.InitWithTitleAndCallback(new List<KeyValuePair<string, EventDelegate>>
			{
				new KeyValuePair<string, EventDelegate>(string.Empty, new EventDelegate(this, "ListButtonClicked")),
				new KeyValuePair<string, EventDelegate>(string.Empty, new EventDelegate(this, "ListAllItems")),
				new KeyValuePair<string, EventDelegate>(string.Empty, new EventDelegate(this, "ListCrystalClicked")),
				new KeyValuePair<string, EventDelegate>(string.Empty, new EventDelegate(this, "ListFragmentClicked")),
				new KeyValuePair<string, EventDelegate>(string.Empty, new EventDelegate(this, "ListMaterialClicked")),
				new KeyValuePair<string, EventDelegate>(string.Empty, new EventDelegate(this, "ListOthersClicked"))
			});
			equipDropDownList.InitWithTitleAndCallback(new List<KeyValuePair<string, EventDelegate>>
			{
				new KeyValuePair<string, EventDelegate>(string.Empty, new EventDelegate(this, "ListButtonClicked")),
				new KeyValuePair<string, EventDelegate>(string.Empty, new EventDelegate(this, "ListAllEquips")),
				new KeyValuePair<string, EventDelegate>(string.Empty, new EventDelegate(this, "ListHelmetClicked")),
				new KeyValuePair<string, EventDelegate>(string.Empty, new EventDelegate(this, "ListWeaponClicked")),
				new KeyValuePair<string, EventDelegate>(string.Empty, new EventDelegate(this, "ListNecklaceClicked")),
				new KeyValuePair<string, EventDelegate>(string.Empty, new EventDelegate(this, "ListRingClicked")),
				new KeyValuePair<string, EventDelegate>(string.Empty, new EventDelegate(this, "ListShoeClicked")),
				new KeyValuePair<string, EventDelegate>(string.Empty, new EventDelegate(this, "ListArmourClicked"))
			});
			// Created only once; the 1x1 widget with a top-right pivot is the object whose height
			// the list builders set to size the scrollable area.
			if ((UnityEngine.Object)rectParent == (UnityEngine.Object)null)
			{
				rectParent = new GameObject();
				Transform transform = rectParent.transform;
				transform.parent = ((Component)scrollView).transform;
				transform.localPosition = new Vector3(-247f, 36f, 0f);
				transform.localRotation = Quaternion.identity;
				transform.localScale = Vector3.one;
				UIWidget widget = rectParent.AddComponent<UIWidget>();
				widget.width = (widget.height = 1);
				widget.pivot = UIWidget.Pivot.TopRight;
			}
			// Each child is detached before Destroy because Destroy only takes effect at the end
			// of the frame; without detaching, childCount would not drop and the loop would never
			// end.
			while (rectParent.transform.childCount > 0)
			{
				Transform child = rectParent.transform.GetChild(0);
				child.parent = null;
				UnityEngine.Object.Destroy((UnityEngine.Object)((Component)child).gameObject);
			}
			// Capacity matches the 28-rect pool size.
			bags = new List<KUIItemRect>(28);
			allEquips = new List<KEquipment>(KPlayer.Instance().equips.Count);
			// Builds allItems through ListAllItems, which creates the list on its first call.
			ActivateItemView();
			initCompleted = true;
			UpdateNewEquipCount();
		}
	}

	/// <summary>
	/// Layers the child panels above the page's own panel: side panels at depth+1, the scroll view
	/// at depth+2 and the drop panel at depth+3, so the open drop list draws above the grid.
	/// </summary>
	public override void Open()
	{
		base.Open();
		int depth = ((Component)this).gameObject.GetComponent<UIPanel>().depth;
		panelLeft.depth = depth + 1;
		panelRight.depth = depth + 1;
		((Component)scrollView).gameObject.GetComponent<UIPanel>().depth = depth + 2;
		dropPanel.depth = depth + 3;
	}

	/// <summary>
	/// Hides the drop-down click layer, removes the highlight from the selected rect and closes the
	/// detail panel; selectedItemRect ends up null through ToggleDetailPanel.
	/// </summary>
	private void ClearSelectedItem()
	{
		touchPanel.gameObject.SetActive(false);
		if ((UnityEngine.Object)selectedItemRect != (UnityEngine.Object)null)
		{
			selectedItemRect.Unhighlight();
		}
		ToggleDetailPanel(null);
	}

	/// <summary>
	/// Shows the click layer when the active drop list's container is not active in the hierarchy
	/// and hides it otherwise, so a click outside the open list closes it.
	/// </summary>
	public void ListButtonClicked()
	{
		KUIDropList dropList = showingEquipment ? equipDropDownList : itemsDropDownList;
		bool activeInHierarchy = dropList.container.activeInHierarchy;
		touchPanel.SetActive(!activeInHierarchy);
	}

	/// <summary>
	/// Gives the equipment tab the wide highlighted look and the item tab the narrow plain one,
	/// then switches the view to the full equipment list.
	/// </summary>
	public void ActivateEquipView()
	{
		frameEquip.normalSprite = "UI_Button_09";
		((Component)frameEquip).transform.GetChild(0).localPosition = new Vector3(11f, 0f, 0f);
		((Component)frameEquip).gameObject.GetComponent<UISprite>().width = 164;
		((Component)newEqCountLabel).transform.localPosition = new Vector3(78f, 31f, 0f);
		KUtil.HilightLabel(((Component)((Component)frameEquip).transform.GetChild(0)).GetComponent<UILabel>());
		frameItem.normalSprite = "UI_Button_08";
		((Component)frameItem).transform.GetChild(0).localPosition = new Vector3(0f, 0f, 0f);
		((Component)frameItem).gameObject.GetComponent<UISprite>().width = 130;
		((Component)((Component)frameItem).transform.GetChild(0)).GetComponent<UILabel>().color = Color.white;
		// Must be set before ListAllEquips, because ClearSelectedItem and ShowFirst inside it
		// branch on this flag.
		showingEquipment = true;
		ListAllEquips();
		itemsDropDownList.CloseList();
		((Component)equipDropDownList).gameObject.SetActive(true);
		((Component)itemsDropDownList).gameObject.SetActive(false);
	}

	/// <summary>
	/// Mirror of ActivateEquipView for items; it also moves the badge for the narrower equipment
	/// tab and closes the upgrade panel, which applies only to equipment.
	/// </summary>
	public void ActivateItemView()
	{
		frameItem.normalSprite = "UI_Button_09";
		((Component)frameItem).transform.GetChild(0).localPosition = new Vector3(11f, 0f, 0f);
		((Component)frameItem).gameObject.GetComponent<UISprite>().width = 164;
		KUtil.HilightLabel(((Component)((Component)frameItem).transform.GetChild(0)).GetComponent<UILabel>());
		frameEquip.normalSprite = "UI_Button_08";
		((Component)frameEquip).transform.GetChild(0).localPosition = new Vector3(0f, 0f, 0f);
		((Component)frameEquip).gameObject.GetComponent<UISprite>().width = 130;
		((Component)((Component)frameEquip).transform.GetChild(0)).GetComponent<UILabel>().color = Color.white;
		((Component)newEqCountLabel).transform.localPosition = new Vector3(61f, 31f, 0f);
		showingEquipment = false;
		ListAllItems();
		equipDropDownList.CloseList();
		((Component)equipDropDownList).gameObject.SetActive(false);
		((Component)itemsDropDownList).gameObject.SetActive(true);
		panelUpgrade.gameObject.SetActive(false);
	}

	/// <summary>
	/// Zeroing momentum also stops Update from recycling rows after the position jump.
	/// </summary>
	private void ResetScrollPosition()
	{
		scrollView.ResetPosition();
		scrollView.currentMomentum = Vector3.zero;
	}

	/// <summary>
	/// Recycles rect rows while the scroll view has momentum, so 28 rects can page through a list
	/// of any length; it stops recycling and lets the scroll view clamp at either end of the list.
	/// </summary>
	private void Update()
	{
		if (scrollView.currentMomentum != Vector3.zero)
		{
			int count = bags.Count;
			// The two lists share this path through the non-generic IList, and entries are cast
			// back by showingEquipment.
			IList list = (!showingEquipment) ? ((IList)allItems) : ((IList)allEquips);
			// Negative y momentum reveals earlier entries, so rects move from the end of the pool
			// to its front.
			if (scrollView.currentMomentum.y < 0f)
			{
				// At the top of the list nothing is left to reveal, so the scroll view is clamped
				// to the panel again.
				if (beginIndex == 0)
				{
					scrollView.restrictWithinPanel = true;
					return;
				}
				scrollView.restrictWithinPanel = false;
				// Recycles only when the last rect has scrolled out of view.
				if (count > 0 && !((Component)bags[count - 1]).GetComponent<UISprite>().isVisible)
				{
					float posY = ((Component)bags[0]).transform.localPosition.y;
					float posX = ((Component)bags[0]).transform.localPosition.x;
					int i = 0;
					int rowCount;
					// Fills the row above the first one; when beginIndex is not a multiple of 4
					// that row is partial, for example beginIndex 6 moves 2 rects for entries 5
					// and 4, and beginIndex 8 moves 4 rects for entries 7 to 4.
					if (beginIndex % 4 == 0)
					{
						rowCount = 4;
					}
					else
					{
						rowCount = beginIndex % 4;
					}
					int limit = rowCount;
					while (i < limit)
					{
						int index = beginIndex - 1 - i;
						if (index < 0)
						{
							break;
						}
						KUIItemRect rect = bags[count - 1];
						if ((UnityEngine.Object)rect == (UnityEngine.Object)selectedItemRect)
						{
							selectedItemRect = null;
							rect.Unhighlight();
						}
						if (showingEquipment)
						{
							rect.showEquipMark = true;
							rect.UpdateWithEquip((KEquipment)list[index]);
							if (((Component)panelLeft).gameObject.activeSelf && rect.equip == itemRect.equip)
							{
								selectedItemRect = rect;
								selectedItemRect.Highlight();
							}
						}
						else
						{
							rect.UpdateWithItem((KItem)list[index]);
							rect.SetShowCount(true);
							if (((Component)panelLeft).gameObject.activeSelf && rect.item == itemRect.item)
							{
								selectedItemRect = rect;
								selectedItemRect.Highlight();
							}
						}
						// Positions run right to left: from column x 0 the next slot is x 318 (3 ×
						// 106) one row up (y + 100), otherwise one column left, so entries 7 to 4
						// above a first rect at (0, -450) land at (318, -350) through (0, -350).
						if (Math.Abs(posX) < 0.1f)
						{
							posX = 318f;
							posY += 100f;
						}
						else
						{
							posX -= 106f;
						}
						((Component)rect).transform.localPosition = new Vector3(posX, posY, 0f);
						// Moving the last rect to the front keeps bags in display order.
						bags.RemoveAt(count - 1);
						bags.Insert(0, rect);
						i++;
					}
					// beginIndex drops by the number of rects moved, for example 8 becomes 4.
					beginIndex -= i;
				}
			}
			else
			{
				// Stops when the pool already shows the list's last entry, for example beginIndex
				// 7 with 35 entries.
				if (beginIndex + 28 >= list.Count)
				{
					scrollView.restrictWithinPanel = true;
					return;
				}
				scrollView.restrictWithinPanel = false;
				// Recycles only when the first rect has scrolled out of view.
				if (bags.Count > 0 && !((Component)bags[0]).GetComponent<UISprite>().isVisible)
				{
					// New rects go one row (100) below the current last rect, in columns 0 to 3.
					float nextY = ((Component)bags[bags.Count - 1]).transform.localPosition.y - 100f;
					int j;
					for (j = 0; j < 4; j++)
					{
						// Stops when the list runs out, for example 35 entries and beginIndex 4
						// moves entries 32 to 34 and leaves j at 3.
						int index = beginIndex + 28 + j;
						if (index == list.Count)
						{
							break;
						}
						KUIItemRect rect = bags[0];
						if ((UnityEngine.Object)rect == (UnityEngine.Object)selectedItemRect)
						{
							rect.Unhighlight();
							selectedItemRect = null;
						}
						if (showingEquipment)
						{
							rect.showEquipMark = true;
							rect.UpdateWithEquip((KEquipment)list[index]);
							if (((Component)panelLeft).gameObject.activeSelf && rect.equip == itemRect.equip)
							{
								selectedItemRect = rect;
								selectedItemRect.Highlight();
							}
						}
						else
						{
							rect.UpdateWithItem((KItem)list[index]);
							rect.SetShowCount(true);
							if (((Component)panelLeft).gameObject.activeSelf && rect.item == itemRect.item)
							{
								selectedItemRect = rect;
								selectedItemRect.Highlight();
							}
						}
						((Component)rect).transform.localPosition = new Vector3((float)j * 106f, nextY, 0f);
						bags.RemoveAt(0);
						bags.Add(rect);
					}
					// beginIndex rises by the rects moved, 4 for a full row.
					beginIndex += j;
				}
			}
		}
	}

	/// <summary>
	/// Rebuilds the grid for allItems from the top: it fills up to 28 rects, reusing pooled ones
	/// and creating more as needed, destroys any surplus, sizes rectParent for the whole list and
	/// selects the first entry.
	/// </summary>
	public void UpdateItemList()
	{
		ResetScrollPosition();
		beginIndex = 0;
		int shownCount = Math.Min(28, allItems.Count);
		int i;
		// Rect i sits at column i % 4, x = 106 × column, and row i / 4, y = -100 × row - 50, for
		// example i = 5 goes to (106, -150).
		for (i = 0; i < shownCount; i++)
		{
			KUIItemRect rect;
			if (i > bags.Count - 1)
			{
				rect = AddItemToBag();
			}
			else
			{
				rect = bags[i];
				((Component)rect).gameObject.SetActive(true);
			}
			((Component)rect).transform.localPosition = new Vector3((float)(i % 4) * 106f, (float)(-(float)(i / 4)) * 100f - 50f, 0f);
			rect.UpdateWithItem(allItems[i]);
			rect.SetShowCount(true);
		}
		// Removes surplus rects from the end until the pool matches the shown count, so a shorter
		// list shrinks the pool.
		while (i < bags.Count)
		{
			Transform transform = ((Component)bags[bags.Count - 1]).transform;
			bags.RemoveAt(bags.Count - 1);
			// Detached at once, because Destroy only takes effect at the end of the frame.
			transform.parent = null;
			UnityEngine.Object.Destroy((UnityEngine.Object)((Component)transform).gameObject);
		}
		ResetScrollPosition();
		// Height equals the number of rows in the full list times 100: 10 entries give 0 + 2 rows
		// + 100 = 300, and 8 entries give -1 + 2 rows + 100 = 200.
		if (bags.Count > 0)
		{
			UIWidget widget = rectParent.GetComponent<UIWidget>();
			int extraRow;
			if (allItems.Count % 4 > 0)
			{
				extraRow = 0;
			}
			else
			{
				extraRow = -1;
			}
			widget.height = (int)((float)(extraRow + allItems.Count / 4) * 100f + 100f);
		}
		// Selects the first entry through the rect's own click path.
		if (bags.Count > 0 && bags[0].item != null)
		{
			bags[0].OnClick();
		}
	}

	/// <summary>
	/// Same rebuild as UpdateItemList for allEquips, marking each rect as equipment and selecting
	/// the first entry through ShowFirst.
	/// </summary>
	public void UpdateEquipList()
	{
		ResetScrollPosition();
		beginIndex = 0;
		int shownCount = Math.Min(28, allEquips.Count);
		int i;
		for (i = 0; i < shownCount; i++)
		{
			KUIItemRect rect;
			if (i > bags.Count - 1)
			{
				rect = AddItemToBag();
			}
			else
			{
				rect = bags[i];
			}
			((Component)rect).transform.localPosition = new Vector3((float)(i % 4) * 106f, (float)(-(float)(i / 4)) * 100f - 50f, 0f);
			rect.showEquipMark = true;
			rect.UpdateWithEquip(allEquips[i]);
		}
		while (i < bags.Count)
		{
			Transform transform = ((Component)bags[bags.Count - 1]).transform;
			bags.RemoveAt(bags.Count - 1);
			transform.parent = null;
			UnityEngine.Object.Destroy((UnityEngine.Object)((Component)transform).gameObject);
		}
		ResetScrollPosition();
		if (bags.Count > 0)
		{
			UIWidget widget = rectParent.GetComponent<UIWidget>();
			int extraRow;
			if (allEquips.Count % 4 > 0)
			{
				extraRow = 0;
			}
			else
			{
				extraRow = -1;
			}
			widget.height = (int)((float)(extraRow + allEquips.Count / 4) * 100f + 100f);
		}
		ShowFirst();
	}

	/// <summary>
	/// Selects bags[0] when it holds an entry of the current kind; ClickAction leaves the passed
	/// rect's highlight unchanged, so the highlight is flipped here.
	/// </summary>
	private void ShowFirst()
	{
		if (bags.Count > 0)
		{
			bool hasContent;
			if (showingEquipment)
			{
				hasContent = bags[0].equip != null;
			}
			else
			{
				hasContent = (bags[0].item != null);
			}
			if (hasContent)
			{
				ClickAction(bags[0]);
				if (bags[0].isHighlight)
				{
					bags[0].Unhighlight();
				}
				else
				{
					bags[0].Highlight();
				}
			}
		}
	}

	/// <summary>
	/// Builds allItems from the player's items whose type is in types and whose count is above 0,
	/// then rebuilds the grid and shows spriteName as the drop-down title.
	/// </summary>
	private void OnlyShowType(string spriteName, params KItem.ItemType[] types)
	{
		itemsDropDownList.CloseList();
		ClearSelectedItem();
		// spriteName is the cache key, so choosing the filter already shown only reselects the
		// first entry.
		if (currentListType == spriteName)
		{
			ShowFirst();
			return;
		}
		allItems.Clear();
		foreach (KeyValuePair<int, KItem> pair in KPlayer.Instance().items)
		{
			KItem.ItemType[] array = types;
			for (int i = 0; i < array.Length; i++)
			{
				KItem.ItemType itemType = array[i];
				// The break stops after the first matching type, so an entry is added once even if
				// a type appears twice in types.
				if (pair.Value.itemType == itemType && pair.Value.itemCount > 0)
				{
					allItems.Add(pair.Value);
					break;
				}
			}
		}
		UpdateItemList();
		itemsDropDownList.title.text = spriteName;
		ResetScrollPosition();
		currentListType = spriteName;
	}

	/// <summary>
	/// Equipment variant of the filter; it has no count check, so every owned piece of a listed
	/// type is shown.
	/// </summary>
	private void OnlyShowType(string spriteName, params KEquipment.EquipType[] types)
	{
		equipDropDownList.CloseList();
		ClearSelectedItem();
		if (currentListType == spriteName)
		{
			ShowFirst();
			return;
		}
		ClearSelectedItem();
		allEquips.Clear();
		foreach (KeyValuePair<int, KEquipment> pair in KPlayer.Instance().equips)
		{
			KEquipment.EquipType[] array = types;
			for (int i = 0; i < array.Length; i++)
			{
				KEquipment.EquipType equipType = array[i];
				if (pair.Value.equipType == equipType)
				{
					allEquips.Add(pair.Value);
					break;
				}
			}
		}
		UpdateEquipList();
		equipDropDownList.title.text = spriteName;
		ResetScrollPosition();
		currentListType = spriteName;
	}

	/// <summary>
	/// Fills the detail panel for an item: icon, info, sell price and the use button, and hides the
	/// equipment-only parts.
	/// </summary>
	private void UpdateDetailPanel(KItem item)
	{
		itemRect.InitWithItem(item, false, false, false);
		equipHeroBg.SetActive(false);
		itemButtonContainer.SetActive(true);
		equipButtonsContainer.SetActive(false);
		equipInfo.UpdateWithItem(item, true);
		priceLabel.text = item.price.ToString();
		sellContainer.SetActive(true);
		decomposeContainer.SetActive(false);
		// These item types get no use button.
		if (item.itemType == KItem.ItemType.Skip || item.itemType == KItem.ItemType.Summon || item.itemType == KItem.ItemType.Fragment || item.itemType == KItem.ItemType.RareStone)
		{
			useButton.SetActive(false);
			return;
		}
		useButton.SetActive(true);
		// Potions and all other usable types get different label texts on the same button.
		if (item.itemType == KItem.ItemType.Potion)
		{
			((Component)useButton.transform.GetChild(0)).gameObject.GetComponent<UILabel>().text = KConfig.Txt("ui_bag_3");
			return;
		}
		((Component)useButton.transform.GetChild(0)).gameObject.GetComponent<UILabel>().text = KConfig.Txt("30_cb");
	}

	/// <summary>
	/// Hides the sell container and shows which hero wears the equipment, with the matching button
	/// text; unequipped pieces hide the hero background.
	/// </summary>
	private void UpdateEquipHero(KEquipment eq)
	{
		sellContainer.SetActive(false);
		if (eq.heroId > 0)
		{
			equipHeroBg.SetActive(true);
			// eq.heroId keys KPlayer's hero table, and that hero's heroId keys the template that
			// supplies the name.
			equipHeroLabel.text = KConfig.Txt("ui_bag_2") + KHeroTemplate.GetHeroTemplate(KPlayer.Instance().heroes[eq.heroId].heroId).name;
			equipUseLabel.text = KConfig.Txt("ui_bag_4");
		}
		else
		{
			equipHeroBg.SetActive(false);
			equipUseLabel.text = KConfig.Txt("ui_bag_5");
		}
	}

	/// <summary>
	/// Fills the detail panel for equipment: icon, price from Cost(), stats, the equip or unequip
	/// text and the hero line.
	/// </summary>
	private void UpdateDetailPanel(KEquipment eq)
	{
		itemRect.InitWithEquip(eq, false, false, false);
		itemButtonContainer.SetActive(false);
		equipButtonsContainer.SetActive(true);
		priceLabel.text = eq.Cost().ToString();
		equipInfo.UpdateWithEquipment(eq, null);
		if (eq.heroId > 0)
		{
			equipUseLabel.text = KConfig.Txt("ui_bag_4");
		}
		else
		{
			equipUseLabel.text = KConfig.Txt("ui_bag_5");
		}
		// Decompose is offered only when the equipment's template has heroId 0.
		decomposeContainer.SetActive(eq.equipTemplate.heroId == 0);
		UpdateEquipHero(eq);
	}

	/// <summary>
	/// Opens the detail panel for a rect that holds an entry, or closes it when the same entry is
	/// clicked again while the panel is open; a null or empty rect closes it.
	/// </summary>
	public void ToggleDetailPanel(KUIItemRect rect)
	{
		if (rect != null)
		{
			bool hasContent;
			if (showingEquipment)
			{
				hasContent = (rect.equip != null);
			}
			else
			{
				hasContent = (rect.item != null);
			}
			if (hasContent)
			{
				bool activeInHierarchy = ((Component)panelLeft).gameObject.activeInHierarchy;
				bool differs;
				if (showingEquipment)
				{
					differs = (rect.equip != itemRect.equip);
				}
				else
				{
					differs = (rect.item != itemRect.item);
				}
				bool isDifferent = differs;
				// The comparison is against the entry currently in the detail panel, so a click on
				// any other entry refills the open panel instead of closing it.
				if (activeInHierarchy && !isDifferent)
				{
					((Component)panelLeft).gameObject.SetActive(false);
				}
				else
				{
					((Component)panelLeft).gameObject.SetActive(true);
					if (showingEquipment)
					{
						UpdateDetailPanel(rect.equip);
					}
					else
					{
						UpdateDetailPanel(rect.item);
					}
				}
			}
			else
			{
				((Component)panelLeft).gameObject.SetActive(false);
			}
		}
		else
		{
			((Component)panelLeft).gameObject.SetActive(false);
		}
		// Records the rect even when it is null or the panel closed, and closes both drop lists.
		selectedItemRect = rect;
		equipDropDownList.CloseList();
		itemsDropDownList.CloseList();
	}

	/// <summary>
	/// Refreshes the page after a sell, use or decompose: sold or decomposed equipment and items
	/// whose count reached 0 leave the grid; otherwise the info panel, the rect count and any open
	/// hero-select popup are updated.
	/// </summary>
	private void CheckItemCount()
	{
		KItem item = itemRect.item;
		// Every equipment action that leads here consumes the piece, so equipment is always
		// removed.
		if (showingEquipment || item.itemCount == 0)
		{
			RemoveItemFromBag();
			ToggleDetailPanel(null);
			return;
		}
		equipInfo.UpdateWithItem(item, true);
		if ((UnityEngine.Object)selectedItemRect != (UnityEngine.Object)null)
		{
			selectedItemRect.UpdateCount();
		}
		// The hero-select popup is found by tag because UseClicked does not keep a reference to
		// it.
		GameObject popup = GameObject.FindWithTag("PopSelectHero");
		if ((UnityEngine.Object)popup != (UnityEngine.Object)null)
		{
			KPopupSelectHero selectHero = popup.GetComponent<KPopupSelectHero>();
			selectHero.updateCount(item.itemCount);
		}
	}

	/// <summary>
	/// Sells the detail panel's entry, whole for equipment or count units for items, waits for the
	/// request to finish and then refreshes through CheckItemCount.
	/// </summary>
	private IEnumerator RequestSell(int count)
	{
		if (showingEquipment)
		{
			yield return base.StartCoroutine(itemRect.equip.Sell());
		}
		else
		{
			yield return base.StartCoroutine(itemRect.item.Sell(count));
		}
		CheckItemCount();
	}

	/// <summary>
	/// Invoked by name from the confirmation popup; closes it and sells sellCount units.
	/// </summary>
	public void ConfirmSell()
	{
		KUIPopup.CloseTop();
		base.StartCoroutine(RequestSell(sellCount));
	}

	/// <summary>
	/// The confirmation calls back "ConfirmSell" on this page by name.
	/// </summary>
	private void PopConfirmSell()
	{
		KPopupMessage.Create(KConfig.Txt("ui_hero_18"), KConfig.Txt("ui_bag_6"), true, this, "ConfirmSell", null);
	}

	/// <summary>
	/// Callback from the sell-count popup: closes it, stores the chosen count and asks for
	/// confirmation.
	/// </summary>
	public void SellWithCount(int count)
	{
		KUIPopup.CloseTop();
		sellCount = count;
		PopConfirmSell();
	}

	/// <summary>
	/// Requires the sell unlock; equipment and single items go straight to confirmation with a
	/// count of 1, and larger stacks first open a popup to choose how many.
	/// </summary>
	public void SellClicked()
	{
		if (!KUnlock.CheckUnlock(KUnlock.UnlockStatus.UnlockSell, true))
		{
			return;
		}
		if (showingEquipment || (!showingEquipment && itemRect.item.itemCount == 1))
		{
			sellCount = 1;
			PopConfirmSell();
			return;
		}
		KPopupSell popupSell = NGUITools.AddChild(base.gameObject, prefPopupSell).GetComponent<KPopupSell>();
		popupSell.InitWithItem(itemRect.item);
		popupSell.Open();
		popupSell.itemCount = new KPopupSell.ItemCount(SellWithCount);
	}

	/// <summary>
	/// Uses count units of the detail panel's item, optionally on a hero, then shows the result on
	/// the hero rect and refreshes the page.
	/// </summary>
	private IEnumerator UseItem(int count, int heroId = -1, KUIHeroUseItemRect rect = null)
	{
		// A call made while a request is pending does nothing.
		if (!isRequesting)
		{
			if (itemRect.item != null && itemRect.item.itemCount > 0)
			{
				isRequesting = true;
				int lvBefore = 0;
				float expRateBefore = 0f;
				KCharacter hero = null;
				// Items with id 3 or lower act on a hero, so the hero's level and experience ratio
				// are read first, for example 40 of 200 gives 0.2, to show the change afterward.
				if (itemRect.item.itemId <= 3)
				{
					hero = KPlayer.Instance().heroes[heroId];
					lvBefore = hero._heroLvl;
					expRateBefore = (float)hero.exp / (float)hero.getMaxExp();
				}
				// isRequesting stays true until this request finishes.
				yield return base.StartCoroutine(itemRect.item.Use(count, heroId));
				isRequesting = false;
				if (rect != null)
				{
					// The effect animation plays only for a single use; the rect's values refresh
					// in every case.
					if (count == 1)
					{
						rect.ShowEffect(lvBefore, hero._heroLvl, itemRect.item.effectValue, expRateBefore, (float)hero.exp / (float)hero.getMaxExp());
					}
					rect.UpdateValues();
				}
				CheckItemCount();
			}
			else
			{
				KPopupMessage.Create(KConfig.Txt("ui_hero_18"), KConfig.Txt("ui_bag_7"), false, null, null, null);
			}
		}
	}

	/// <summary>
	/// Callback from the hero-select popup for item use.
	/// </summary>
	public void UseOnHero(int heroId, int count, KUIHeroUseItemRect rect)
	{
		base.StartCoroutine(UseItem(count, heroId, rect));
	}

	/// <summary>
	/// Routes the use button: equipment opens the upgrade panel, potions with id 4 or higher are
	/// used at once, lower potion ids pick a hero first, and crystal, paper and stone open the
	/// build page's matching upgrade mode.
	/// </summary>
	public void UseClicked()
	{
		KItem item = itemRect.item;
		if (item == null)
		{
			if (itemRect.equip != null)
			{
				panelUpgrade.SetActive(true);
				upgradeView.UpdateUpgradeInfo(itemRect.equip, true);
				upgradeView.onSuccess = OnUpgradeSuccess;
			}
		}
		else if (item.itemType == KItem.ItemType.Potion)
		{
			if (item.itemId >= 4)
			{
				base.StartCoroutine(UseItem(1, -1, null));
			}
			else
			{
				KPopupSelectHero selectHero = NGUITools.AddChild(base.gameObject, popupSelectHero).GetComponent<KPopupSelectHero>();
				selectHero.ShowMyHeroList(KUIHeroUseItemRect.Mode.useItem, item, null, null);
				selectHero.listClicked = new KPopupSelectHero.OnSelect(UseOnHero);
				selectHero.Open();
			}
		}
		else if (item.itemType == KItem.ItemType.Crystal || item.itemType == KItem.ItemType.Paper || item.itemType == KItem.ItemType.Stone)
		{
			KPageUpgrade.UpgradeType upgradeType = KPageUpgrade.UpgradeType.UpgradeEquipment;
			if (item.itemType == KItem.ItemType.Crystal)
			{
				upgradeType = KPageUpgrade.UpgradeType.UpgradeCrystal;
			}
			else if (item.itemType == KItem.ItemType.Paper)
			{
				upgradeType = KPageUpgrade.UpgradeType.UpgradeDesignPaper;
			}
			else if (item.itemType == KItem.ItemType.Stone)
			{
				upgradeType = KPageUpgrade.UpgradeType.UpgradeStone;
			}
			// Marks the page so OnEnable rebuilds the item list when it is shown again.
			goToBuild = true;
			KMainUI.OpenBuild(upgradeType, null, 5, 0);
		}
	}

	/// <summary>
	/// Equips the detail panel's equipment on a hero; the hero calls EquipOnSuccess on this object
	/// by name when the request succeeds.
	/// </summary>
	private IEnumerator EquipOn(int heroId)
	{
		yield return base.StartCoroutine(KPlayer.Instance().heroes[heroId].EquipOn(new List<KEquipment>
		{
			itemRect.equip
		}, base.gameObject, "EquipOnSuccess", null));
	}

	/// <summary>
	/// After equipping, finds the piece that was in the same slot on the same hero, removes its
	/// effect and refreshes its rect's mark, then refreshes the selected rect, the hero line, and
	/// closes the top popup.
	/// </summary>
	private void EquipOnSuccess()
	{
		KEquipment equip = itemRect.equip;
		foreach (KeyValuePair<int, KEquipment> pair in KPlayer.Instance().equips)
		{
			// Only the first match is handled because of the break.
			if (pair.Value.heroId == equip.heroId && pair.Value.equipTemplate.slot == equip.equipTemplate.slot && equip != pair.Value)
			{
				pair.Value.RemoveEffect();
				foreach (KUIItemRect bag in bags)
				{
					if (bag.equip == pair.Value)
					{
						bag.UpdateMark();
						break;
					}
				}
				break;
			}
		}
		if ((UnityEngine.Object)selectedItemRect != (UnityEngine.Object)null)
		{
			selectedItemRect.UpdateMark();
		}
		UpdateEquipHero(equip);
		KUIPopup.CloseTop();
	}

	/// <summary>
	/// Callback from the hero-select popup: rejects equipment the hero cannot wear, asks before
	/// replacing a piece in the same slot, and otherwise equips at once.
	/// </summary>
	public void EquipOnHero(int heroId, int count, KUIHeroUseItemRect rect = null)
	{
		if (!KPlayer.Instance().heroes[heroId].CanEquip(itemRect.equip))
		{
			KPopupMessage.Create(KConfig.Txt("ui_hero_18"), KConfig.Txt("ui_bag_8"), false, null, null, null);
			return;
		}
		// Any worn piece in the same slot triggers the confirmation, which calls ConfirmReplace by
		// name.
		foreach (KEquipment equip in KPlayer.Instance().heroes[heroId].equips)
		{
			if (equip.equipTemplate.slot == itemRect.equip.equipTemplate.slot)
			{
				replaceId = heroId;
				KPopupMessage.Create(KConfig.Txt("ui_hero_18"), KConfig.Txt("ui_bag_9"), true, this, "ConfirmReplace", KConfig.Txt("ui_bag_10"));
				return;
			}
		}
		base.StartCoroutine(EquipOn(heroId));
	}

	/// <summary>
	/// Equips on the hero stored by EquipOnHero.
	/// </summary>
	private void ConfirmReplace()
	{
		base.StartCoroutine(EquipOn(replaceId));
	}

	/// <summary>
	/// Removes the detail panel's equipment from its hero, then refreshes that equipment's rect
	/// mark and the hero line.
	/// </summary>
	private IEnumerator EquipOff()
	{
		// The hero is looked up through the equipment's heroId before the request runs.
		yield return base.StartCoroutine(KPlayer.Instance().heroes[itemRect.equip.heroId].EquipOff(new List<KEquipment>
		{
			itemRect.equip
		}, null, null, null));
		foreach (KUIItemRect bag in bags)
		{
			if (bag.equip == itemRect.equip)
			{
				bag.UpdateMark();
				break;
			}
		}
		UpdateEquipHero(itemRect.equip);
	}

	public void EquipOffHero()
	{
		base.StartCoroutine(EquipOff());
	}

	/// <summary>
	/// Toggles by current state: worn equipment is taken off; otherwise a hero-select popup in
	/// equip mode opens.
	/// </summary>
	public void EquipClicked()
	{
		if (itemRect.equip.heroId > 0)
		{
			EquipOffHero();
			return;
		}
		KPopupSelectHero selectHero = NGUITools.AddChild(base.gameObject, popupSelectHero).GetComponent<KPopupSelectHero>();
		selectHero.ShowMyHeroList(KUIHeroUseItemRect.Mode.equip, null, itemRect.equip, null);
		selectHero.listClicked = new KPopupSelectHero.OnSelect(EquipOnHero);
		selectHero.Open();
	}

	/// <summary>
	/// Shows every owned piece of equipment; the cache key adds "equip" to the title so it differs
	/// from the all-items key with the same title.
	/// </summary>
	public void ListAllEquips()
	{
		equipDropDownList.CloseList();
		ClearSelectedItem();
		equipDropDownList.title.text = KConfig.Txt("ui_bag_34");
		string listType = equipDropDownList.title.text + "equip";
		if (listType == currentListType)
		{
			ShowFirst();
			return;
		}
		allEquips.Clear();
		// Copies all of KPlayer's equipment without filtering.
		allEquips.AddRange(KPlayer.Instance().equips.Values);
		UpdateEquipList();
		currentListType = listType;
	}

	/// <summary>
	/// Shows every item with a count above 0, sorted by type; the key adds "item" to the title.
	/// </summary>
	public void ListAllItems()
	{
		itemsDropDownList.CloseList();
		ClearSelectedItem();
		itemsDropDownList.title.text = KConfig.Txt("ui_bag_34");
		string listType = itemsDropDownList.title.text + "item";
		if (listType == currentListType)
		{
			ShowFirst();
			return;
		}
		// allItems is created here on the first call, which Init reaches through ActivateItemView.
		if (allItems == null)
		{
			allItems = new List<KItem>(KPlayer.Instance().items.Count);
		}
		else
		{
			allItems.Clear();
		}
		foreach (KeyValuePair<int, KItem> pair in KPlayer.Instance().items)
		{
			if (pair.Value.itemCount > 0)
			{
				allItems.Add(pair.Value);
			}
		}
		// Items with a larger itemType come first.
		allItems.Sort(delegate(KItem x, KItem y)
		{
			if (x.itemType > y.itemType)
			{
				return -1;
			}
			return 1;
		});
		UpdateItemList();
		currentListType = listType;
	}

	/// <summary>
	/// Called by the upgrade view: puts the upgraded object into the selected rect and into
	/// allEquips, matched by id, so later rebuilds show it, and refills the detail panel.
	/// </summary>
	private void OnUpgradeSuccess(KEquipment eq)
	{
		if ((UnityEngine.Object)selectedItemRect != (UnityEngine.Object)null)
		{
			selectedItemRect.UpdateWithEquip(eq);
		}
		if (allEquips != null)
		{
			for (int i = 0; i < allEquips.Count; i++)
			{
				if (allEquips[i].id == eq.id)
				{
					allEquips[i] = eq;
					break;
				}
			}
		}
		UpdateDetailPanel(eq);
	}

	/// <summary>
	/// Each filter handler passes its drop-down title and the item or equipment types it shows to
	/// OnlyShowType.
	/// </summary>
	public void ListCrystalClicked()
	{
		OnlyShowType(KConfig.Txt("ui_bag_25"), new KItem.ItemType[]
		{
			KItem.ItemType.Crystal
		});
	}

	public void ListFragmentClicked()
	{
		OnlyShowType(KConfig.Txt("ui_bag_26"), new KItem.ItemType[]
		{
			KItem.ItemType.Fragment
		});
	}

	/// <summary>
	/// Materials combine two item types in one list.
	/// </summary>
	public void ListMaterialClicked()
	{
		OnlyShowType(KConfig.Txt("ui_bag_44"), new KItem.ItemType[]
		{
			KItem.ItemType.Paper,
			KItem.ItemType.Stone
		});
	}

	public void ListOthersClicked()
	{
		OnlyShowType(KConfig.Txt("ui_bag_27"), new KItem.ItemType[]
		{
			KItem.ItemType.Potion,
			KItem.ItemType.Skip,
			KItem.ItemType.Summon,
			KItem.ItemType.RareStone,
			KItem.ItemType.GachaTicket
		});
	}

	public void ListHelmetClicked()
	{
		OnlyShowType(KConfig.Txt("ui_bag_28"), new KEquipment.EquipType[]
		{
			KEquipment.EquipType.Helmet
		});
	}

	public void ListWeaponClicked()
	{
		OnlyShowType(KConfig.Txt("ui_bag_29"), new KEquipment.EquipType[]
		{
			KEquipment.EquipType.Weapon
		});
	}

	public void ListNecklaceClicked()
	{
		OnlyShowType(KConfig.Txt("ui_bag_30"), new KEquipment.EquipType[]
		{
			KEquipment.EquipType.Necklace
		});
	}

	public void ListRingClicked()
	{
		OnlyShowType(KConfig.Txt("ui_bag_31"), new KEquipment.EquipType[]
		{
			KEquipment.EquipType.Ring
		});
	}

	public void ListShoeClicked()
	{
		OnlyShowType(KConfig.Txt("ui_bag_32"), new KEquipment.EquipType[]
		{
			KEquipment.EquipType.Shoes
		});
	}

	public void ListArmourClicked()
	{
		OnlyShowType(KConfig.Txt("ui_bag_33"), new KEquipment.EquipType[]
		{
			KEquipment.EquipType.Armour
		});
	}

	/// <summary>
	/// Returning from the build page clears the cache key so ListAllItems rebuilds instead of only
	/// reselecting the first entry.
	/// </summary>
	private void OnEnable()
	{
		if (goToBuild)
		{
			goToBuild = false;
			currentListType = null;
			ListAllItems();
		}
	}

	/// <summary>
	/// Refreshes upgrade costs only while the upgrade panel is shown.
	/// </summary>
	public void UpdateCost()
	{
		if (panelUpgrade.activeSelf)
		{
			upgradeView.UpdateCost();
		}
	}

	/// <summary>
	/// Equipment worn by a hero needs confirmation, which calls DecomposeConfirmed by name; unworn
	/// equipment goes straight to the decompose popup.
	/// </summary>
	public void DecomposeClicked()
	{
		if (itemRect.equip.heroId > 0)
		{
			KPopupMessage.Create(KConfig.Txt("ui_hero_18"), KConfig.Txt("ui_bag_49"), true, this, "DecomposeConfirmed", null);
		}
		else
		{
			DecomposeConfirmed();
		}
	}

	/// <summary>
	/// Opens the decompose popup for the detail panel's equipment and passes CheckItemCount as its
	/// callback, which removes the equipment from the grid.
	/// </summary>
	private void DecomposeConfirmed()
	{
		KPopupDecompose decompose = NGUITools.AddChild(base.gameObject, pfDecompose).GetComponent<KPopupDecompose>();
		decompose.InitWithEquip(itemRect.equip, new Action(CheckItemCount));
		decompose.Open();
	}
}
