/*
 * Displays one slot that can show an item, an equipment, an equipment template, a hero template's
 * fragment icon or a bare icon name, and it responds to click, drag and long press. Each Init
 * method sets flags and then calls the matching Update method. Each Update method replaces the
 * shown object reference and clears the level badge and new mark through RemovePaperLv. It then
 * reconfigures contentSp, equipBg and countLabel for that kind of content. A long press builds a
 * tooltip panel reparented under the main UI, which is removed on release, on touch movement over
 * 30 on either axis, or on destruction.
 */
using UnityEngine;
using System;

public class KUIItemRect : MonoBehaviour
{
	public UISprite equipMark;
	public UISprite contentSp;
	public UISprite equipBg;
	public UILabel countLabel;
	public GameObject highlightSp;
	public UISprite grayMask;
	public GameObject pfPaperLv;
	public UISprite iconFrame;

	/// <summary>
	/// The item, equipment and template Update methods each set one of these three and clear the
	/// other two; InitWithName clears all three.
	/// </summary>
	public KItem item;
	public KEquipment equip;
	public KEquipTemplate template;
	public KHeroTemplate heroTemplate;	//hero representation of an EquipTemplate, use it if you want to change a hero's portrait.
	public KCharacter hero;

	public delegate void Action(KUIItemRect r);
	/// <summary>
	/// Raised by OnClick before the highlight toggles.
	/// </summary>
	public event Action OnClickNotify;

	public delegate void OnItemDrag(KUIItemRect r);
	/// <summary>
	/// Invoked with this slot from NGUI's OnDrag message, when set.
	/// </summary>
	public OnItemDrag onDrag;

	/// <summary>
	/// Gates Highlight and Unhighlight; InitWithName forces it off.
	/// </summary>
	public bool canHighlight;
	/// <summary>
	/// Read by UpdateMark: the equip mark appears only when this is set and the shown equipment's
	/// heroId is above 0.
	/// </summary>
	public bool showEquipMark;

	//long press ignore 
	public bool enableLongPress;

	/// <summary>
	/// Instance of pfEquipNew added by UpdateWithEquip for new equipment; destroyed by
	/// RemoveNewMark.
	/// </summary>
	private GameObject newEqMark;
	/// <summary>
	/// Badge from AddLvWithText; only the latest one is tracked, so RemovePaperLv must run before
	/// another badge is added.
	/// </summary>
	private GameObject paperLv;
	/// <summary>
	/// Tooltip shown while pressing; it is reparented to the main UI, so OnDestroy must destroy it
	/// explicitly.
	/// </summary>
	private UIPanel longPressPanel;

	/// <summary>
	/// Restored to contentSp whenever content is rebuilt, undoing tints such as a paper's colour.
	/// </summary>
	Color defaultColor = Color.white;

	/// <summary>
	/// Sets the countLabel layout once; ShowEquipEnchanceLv later narrows the width to 38 and the
	/// Count setter widens it back to 78.
	/// </summary>
	void Start()
	{
		if (countLabel != null)
		{
			countLabel.transform.localPosition = new Vector3(39, -36, 0);
			countLabel.width = 78;
			countLabel.height = 23;
			countLabel.fontSize = 16;
			countLabel.effectStyle = UILabel.Effect.Outline;
		}
	}

	/// <summary>
	/// Count visibility is decided last by showCount, so it overrides what UpdateWithItem left,
	/// even for a null item.
	/// </summary>
	public void InitWithItem(KItem item, bool highlightOnClick=false, bool showCount=false, bool enableLongPress = true)
	{
		this.canHighlight = highlightOnClick;

		this.enableLongPress = enableLongPress;
		UpdateWithItem(item);
		SetShowCount(showCount);
	}

	/// <summary>
	/// showEquipMark is set first because UpdateWithEquip ends with UpdateMark, which reads it.
	/// </summary>
	public void InitWithEquip(KEquipment equip, bool highlightOnClick = false, bool showMark = false, bool enableLongPress = true)
	{
		this.canHighlight = highlightOnClick;
		this.showEquipMark = showMark;
		this.enableLongPress = enableLongPress;
		UpdateWithEquip(equip);
	}

	/// <summary>
	/// showEquipMark is left unchanged, but UpdateWithEquipTemplate clears equip, so UpdateMark
	/// hides the mark anyway.
	/// </summary>
	public void InitWithEquipTemplate(KEquipTemplate template, bool highlightOnClick, bool enableLongPress = true)
	{
		this.enableLongPress = enableLongPress;
		canHighlight = highlightOnClick;
		UpdateWithEquipTemplate(template);
	}

	/// <summary>
	/// Shows an icon looked up by name in the icon atlas with no backing object; because all three
	/// references end up null, a long press shows nothing and UpdateCount would write 0. The slot
	/// is also ungrayed.
	/// </summary>
	public void InitWithName(string name, bool showCount = false, bool enableLongPress = true)
	{
		this.enableLongPress = enableLongPress;
		//clear anything
		equipBg.gameObject.SetActive(false);
		RemovePaperLv();
		showEquipMark = false;
		UpdateMark();
		canHighlight = false;
		contentSp.color = defaultColor;

		contentSp.atlas = KPrefabSet.Instance().pfIconAtlas;
		contentSp.width = contentSp.height = 80;
		contentSp.spriteName = KItem.ItemSpriteName(name);
		contentSp.gameObject.SetActive(true);
		SetShowCount(showCount);
		item = null;
		equip = null;
		template = null;
		GrayItem (false);
	}

	public void SetShowCount(bool show)
	{
		countLabel.gameObject.SetActive(show);
	}

	/// <summary>
	/// The setter also blanks the level label child that ShowEquipEnchanceLv may have created under
	/// countLabel, and restores the width that method narrows.
	/// </summary>
	public int Count
	{
		get
		{
			return int.Parse(countLabel.text);
		}
		set
		{
			countLabel.width = 78;
			countLabel.text = value.ToString();
			if (countLabel.transform.childCount > 0) {
				countLabel.transform.GetChild(0).GetComponent<UILabel>().text = string.Empty;
			}
		}
	}

	/// <summary>
	/// Writes item.itemCount, or 0 when no item is shown; only the text changes, not visibility.
	/// </summary>
	public void UpdateCount()
	{
		if (item != null)
			Count = item.itemCount;
		else
			Count = 0;
	}

	public void UpdateWithHero(KCharacter h)
	{
		hero = h;
	}

	/// <summary>
	/// Only equip is cleared here; item and template keep their values. The count text is refreshed
	/// and then hidden.
	/// </summary>
	public void UpdateWithHeroTemplate(KHeroTemplate ht)
	{
		this.heroTemplate = ht;
		this.equip = null;
		RemovePaperLv();
		if (equipMark != null)
		{
			equipMark.gameObject.SetActive(false);
		}
		equipBg.gameObject.SetActive(false);
		if (heroTemplate != null)
		{
			UIAtlas atlas;
			// The sprite and its atlas come from the fragment id derived from ht.id, not from
			// ht.id itself.
			contentSp.spriteName = KItem.ItemSpriteName(KItem.FragmentId(ht.id), out atlas);
			contentSp.atlas = atlas;
			contentSp.width = contentSp.height = 80;
			contentSp.gameObject.SetActive(true);
			contentSp.color = defaultColor;
			UpdateCount();
			SetShowCount(false);
		}
		else
		{
			contentSp.gameObject.SetActive(false);
			SetShowCount(false);
		}
	}

	/// <summary>
	/// Starts from a plain 80x80 icon and then specialises by item class. Fragments get a
	/// background and a 68 icon, papers get a tint and a level badge, crystals and stones get a
	/// badge, and random items swap icon and background. Count text is refreshed at the end, but
	/// its visibility is left to the caller.
	/// </summary>
	public void UpdateWithItem(KItem item)
	{
		this.item = item; this.equip = null; this.template = null;
		RemovePaperLv();
		if (equipMark != null)
		{
			equipMark.gameObject.SetActive(false);
		}
		equipBg.gameObject.SetActive(false);
		if (item != null)
		{
			UIAtlas atlas;
			contentSp.spriteName = KItem.ItemSpriteName(item.itemId, out atlas);
			contentSp.atlas = atlas;
			contentSp.width = contentSp.height = 80;
			contentSp.gameObject.SetActive(true);
			contentSp.color = defaultColor;
			
			if (item is KItemFragment)
			{
				// The background atlas is reported by ItemBgName; the icon shrinks to 68 inside
				// it.
				equipBg.gameObject.SetActive(true);
				equipBg.spriteName = KItem.ItemBgName(item.itemId, out atlas);
				equipBg.atlas = atlas;

				contentSp.width = contentSp.height = 68;
			}
			else if (item is KItemPaper)
			{
				var ItemPaper = item as KItemPaper;
				contentSp.color = ItemPaper.Color;
				int lv = ItemPaper.showLevel;
				AddLvWithText( "LV" + lv.ToString(), false);
			}
			else if (item is KItemCrystal || item is KItemStone)
			{
				// Stone levels map through level*10-9, so level 1 shows LV1 and level 3 shows
				// LV21; crystal levels show unchanged.
				int lv;
				if(item is KItemCrystal)
					lv = (item as KItemCrystal).level;
				else
					lv = (item as KItemStone).level*10-9;
				AddLvWithText( "LV" + lv.ToString(), false);
			}
			//if item is random item
			else if (item is KItemRandom)
			{
				// The item's own icon moves to equipBg and contentSp becomes a 60 overlay sprite;
				// the level text depends on which type the negated item id belongs to.
				equipBg.gameObject.SetActive(true);
				equipBg.atlas = contentSp.atlas;
				equipBg.spriteName = contentSp.spriteName;

				contentSp.atlas = KPrefabSet.Instance().pfIconAtlas;
				contentSp.spriteName = "UI_Point01";
				contentSp.width = contentSp.height = 60;

				// add lv text

				if (KItem.IsItemType(KItem.ItemType.Paper, -item.itemId))
				{
					// A temporary paper built from the negated id supplies the tint and the shown
					// level.
					var temp = new KItemPaper( -item.itemId, null, 0);

					equipBg.color = temp.Color;

					AddLvWithText("LV" + temp.showLevel.ToString(), true);
				}
				else if (KItem.IsItemType(KItem.ItemType.Stone, -item.itemId))
				{
					// Level is the negated id modulo 100, e.g. id -305 gives 305 % 100 = LV5.
					AddLvWithText("LV" + ((-item.itemId) % 100).ToString(), true);
				}
				else if (KItem.IsItemType(KItem.ItemType.Crystal, -item.itemId))
				{
					// Level is the negated id divided by 100, minus 200, e.g. id -20512 gives 205
					// - 200 = LV5.
					AddLvWithText("LV" + ((-item.itemId / 100 - 200)).ToString(), true);
				}
			}

			UpdateCount();
		}
		else
		{
			contentSp.gameObject.SetActive(false);
			SetShowCount(false);
		}
	}
	
	public void AddLvWithText(string text, bool adjustDepth)
	{
		// Adds a new badge at (-20, 28) and writes the text into its first child label; an earlier
		// badge is not removed here. With adjustDepth, sprite and label depths are set to 70 and
		// 71.
		paperLv = NGUITools.AddChild(gameObject, pfPaperLv);
		paperLv.transform.GetChild(0).GetComponent<UILabel>().text = text;
		paperLv.transform.localPosition = new Vector3(-20, 28,0);

		if(adjustDepth)
		{
			paperLv.GetComponent<UISprite>().depth = 70;
			paperLv.transform.GetChild(0).GetComponent<UILabel>().depth = 71;
		}
	}
		
	/// <summary>
	/// Both sprites switch to the equipment atlases. A null equipment hides the icon but leaves the
	/// background active with an empty sprite name.
	/// </summary>
	public void UpdateWithEquip(KEquipment eq)
	{
		this.equip = eq;
		this.item = null;
		this.template = null;
		contentSp.atlas = KPrefabSet.Instance().pfEquipAtlas;
		contentSp.width = contentSp.height = 80;
		RemovePaperLv();
		SetShowCount(false);
		equipBg.atlas = KPrefabSet.Instance().pfEquipBgAtlas;
		contentSp.color = defaultColor;
		equipBg.gameObject.SetActive(true);

		if (eq != null)
		{
			contentSp.gameObject.SetActive(true);
			contentSp.spriteName = eq.equipTemplate.icon;
			// NGUI returns null here when the sprite name is absent from the atlas, which triggers
			// the baseIcon fallback.
			if (contentSp.GetAtlasSprite() == null)
			{
				contentSp.spriteName = eq.equipTemplate.baseIcon;
			}
			equipBg.spriteName = eq.equipTemplate.bgIcon;
			ShowEquipEnchanceLv(eq.requiredLv, eq.level);
			//new
			if(eq.isNew)
			{
				// RemovePaperLv earlier in this method destroyed any previous mark, so at most one
				// exists.
				newEqMark = NGUITools.AddChild(gameObject, KPrefabSet.Instance().pfEquipNew);
				UISprite sp = newEqMark.GetComponent<UISprite>();
				newEqMark.transform.localPosition = new Vector3(17, 33, 0);
				sp.depth = 78;
			}
		}
		else
		{
			contentSp.gameObject.SetActive(false);
			equipBg.spriteName = string.Empty; ;
		}

		UpdateMark();
	}

	/*
	 * @param lv
	 * the hero lv or the item lv
	 */
	 public void ShowEquipEnchanceLv(int lv, int enhanceLv)
	 {
		// countLabel carries two texts: the green "+n" enhancement, and in a child label "LV" plus
		// lv. Either text is blank when its value is 0 or less, e.g. (12, 0) shows only LV12.
		SetShowCount(true);
		countLabel.text = enhanceLv > 0 ? string.Concat("[00ff00]+", enhanceLv.ToString(), "[-]") : string.Empty;
		countLabel.width = 38;

		UILabel lbLv = null;
		// The child label is created once, styled from countLabel, then reused by later calls and
		// blanked by the Count setter.
		if (countLabel.transform.childCount == 0) {
			lbLv = NGUITools.AddChild(countLabel.gameObject).AddComponent<UILabel>();
			lbLv.fontSize = 16;
			lbLv.width = countLabel.width; 
			lbLv.height = 23;
			lbLv.pivot = countLabel.pivot;
			lbLv.trueTypeFont = countLabel.trueTypeFont;
			lbLv.alignment = NGUIText.Alignment.Left;
			lbLv.transform.localPosition = new Vector3 (-40, 0, 0);
			lbLv.effectStyle = UILabel.Effect.Outline;
			lbLv.depth = countLabel.depth;
		} else {
			lbLv = countLabel.transform.GetChild (0).GetComponent<UILabel> ();
		}
		lbLv.text = lv > 0 ? "LV" + lv.ToString() : string.Empty;
	 }

	public void UpdateMark()
	{
		// The mark shows only for equipment with a heroId above 0 while showEquipMark is set;
		// otherwise it is hidden when present.
		if (equip != null && showEquipMark && equip.heroId > 0)
		{
			equipMark.gameObject.SetActive(true);
		}
		else if (equipMark != null)
		{
			equipMark.gameObject.SetActive(false);
		}
	}

	/// <summary>
	/// Same layout as UpdateWithEquip but built from a template with no enhancement; UpdateMark
	/// runs after equip is cleared, so the mark is hidden.
	/// </summary>
	public void UpdateWithEquipTemplate(KEquipTemplate templ)
	{
		this.equip = null;
		this.item = null;
		this.template = templ;

		contentSp.atlas = KPrefabSet.Instance().pfEquipAtlas;
		
		RemovePaperLv();
		SetShowCount(false);
		UpdateMark();

		equipBg.gameObject.SetActive(true);
		contentSp.color = defaultColor;
		contentSp.width = contentSp.height = 80;
		
		if (template != null)
		{
			contentSp.gameObject.SetActive(true);
			contentSp.spriteName = templ.icon;
			if (contentSp.GetAtlasSprite() == null)
			{
				contentSp.spriteName = templ.baseIcon;
			}
			equipBg.spriteName = templ.bgIcon;
			// Only templates whose heroId is 0 show a level; others pass 0, which blanks the level
			// text.
			int lv = (templ.heroId == 0 ? templ.lv : 0);
			ShowEquipEnchanceLv (lv, 0);
		}
		else
		{
			contentSp.gameObject.SetActive(false);
			equipBg.spriteName = string.Empty;
		}
	}
		
	public void Highlight()
	{
		// Toggles only when canHighlight is set and an icon is visible, so an empty slot never
		// highlights.
		if (canHighlight && !highlightSp.activeSelf && contentSp.gameObject.activeSelf)
			highlightSp.SetActive(true);
	}

	public void Unhighlight()
	{
		if (canHighlight && highlightSp.activeSelf && contentSp.gameObject.activeSelf)
			highlightSp.SetActive(false);
	}

	public bool isHighlight
	{
		// Uses activeInHierarchy, so a highlight under an inactive parent reads as off, while
		// Highlight and Unhighlight check activeSelf.
		get { return highlightSp.activeInHierarchy; }
	}

	/// <summary>
	/// Listeners run before the highlight toggles, so during the callback isHighlight still holds
	/// the old state.
	/// </summary>
	public void OnClick()
	{
		if (OnClickNotify != null)
		{
			// Clicking clears the new mark and sets equip.isNew to false, but only when a click
			// listener is attached.
			RemoveNewMark(true);
			OnClickNotify(this);
		}

		if (isHighlight) Unhighlight();
		else Highlight();
	}

	public void ShowClickSp(bool show)
	{
		transform.GetChild(0).gameObject.SetActive(show);
	}

	public void GrayItem(bool gray)
	{
		grayMask.gameObject.SetActive(gray);
	}

	public bool isGray()
	{
		return grayMask.gameObject.activeSelf;
	}

	/// <summary>
	/// Clears the level badge and the new mark without changing equip.isNew; every method that
	/// swaps the slot's content calls this first.
	/// </summary>
	void RemovePaperLv()
	{
		if (paperLv != null) {
			GameObject.Destroy (paperLv);
			paperLv = null;
		}
		RemoveNewMark(false);
	}

	/// <summary>
	/// With old true, the equipment is also marked not new, so the next UpdateWithEquip does not
	/// recreate the mark.
	/// </summary>
	public void RemoveNewMark(bool old)
	{
		if (newEqMark != null)
		{
			Destroy(newEqMark);
			newEqMark = null;
			//trigger ref
			if (old && equip!=null)
			{
				equip.isNew = false;
			}
		}
	}

	void OnDrag()
	{
		if (onDrag != null)
			onDrag(this);
	}

	/// <summary>
	/// isPressing is polled by Update, and touch holds the touch that started the press.
	/// </summary>
	bool isPressing;
	float pressStartTime;
	UICamera.MouseOrTouch touch;
	/// <summary>
	/// On press, the touch is recorded and, if no tooltip exists, one is built from the item (name
	/// and message), the equipment (name, enhancement, required level, rarity colour) or the
	/// template. With nothing shown, the press is cancelled. On release, the tooltip is destroyed.
	/// </summary>
	void OnPress(bool state)
	{
		if (!enableLongPress) 
			return;

		isPressing = state;
		if (state) 
		{
			touch = UICamera.currentTouch;
			if (longPressPanel == null)
			{		
				string content = string.Empty;
				Color txtColor = Color.white;
				int width = 0, addition = 0;
				if (item != null)
				{
					content = item.itemName + "\n" + item.itemMsg;
				}
				else if (equip != null)
				{
					content = equip.equipTemplate.Name  + (equip.level > 0? "+ " + equip.level.ToString() : string.Empty) + " LV" + equip.requiredLv;
					txtColor = KUtil.ColorForRarity(equip.equipTemplate.rarity);

					width = 50;
					addition = 50;
				}
				else if (template != null)
				{
					content = template.Name + " LV" + template.lv;
					txtColor = KUtil.ColorForRarity(template.rarity);

					width = 50;
					addition = 50;

				}
				else
				{
					//Tip: we don't have to show some desc but we enable long press and press the mouse button,
					//in this case, we just do nothing.
					//just return
					isPressing = false;
					return;
				}
				// Placed 100 above the slot while still a child; setting transform.parent keeps
				// the world position, and the panel, label and label's first child take the main
				// UI's layer.
				longPressPanel = NGUITools.AddChild(gameObject, KPrefabSet.Instance().pfItemIconText).GetComponent<UIPanel>();
				var label = longPressPanel.transform.GetChild(0).GetComponent<UILabel>();
				label.text = content;
				label.color = txtColor;
				longPressPanel.transform.localPosition = new Vector3(0, 100, 0);
				longPressPanel.transform.parent = KMainUI.Instance().transform;
				longPressPanel.gameObject.layer = KMainUI.Instance().gameObject.layer;
				label.gameObject.layer = KMainUI.Instance().gameObject.layer;
				label.transform.GetChild(0).gameObject.layer = KMainUI.Instance().gameObject.layer;
				longPressPanel.transform.localScale = new Vector3(1, 1, 0);

				// Equipment and template tooltips widen the label and its first-child sprite by 50
				// each.
				if (width > 0)
					label.width += width;
				if (addition > 0)
					label.transform.GetChild(0).GetComponent<UISprite>().width += addition;
			}
		}
		else
		{
			if (longPressPanel != null)
			{
				Destroy(longPressPanel.gameObject);
				longPressPanel = null;
				touch = null;
			}
		}
	}
	
	void OnDestroy()
	{
		// The tooltip is no longer a child of this slot, so without this it would outlive the
		// slot.
		if (longPressPanel!=null)
		{
			longPressPanel.transform.parent = null;
			Destroy(longPressPanel.gameObject);
			longPressPanel = null;
		}
	}

	void Update()
	{
		if (isPressing)
		{
			// Moving the touch more than 30 on either axis acts as a release and removes the
			// tooltip.
			if (Math.Abs(touch.totalDelta.y) > 30 || Math.Abs(touch.totalDelta.x) > 30)
			{
				OnPress(false);
			}
		}
	}

	public void UpdateIconFrameColor(Color fc)
	{
		iconFrame.color = fc;
	}
}
