/*
 * Lists owned equipment that can be used up as extra material when building a given template, and
 * reports the chosen piece together with the paper, stone and enhance level it adds. A candidate
 * is either a same-level piece of lower rarity or a piece ten levels lower with the same rarity. A
 * piece that is worn by a hero asks for confirmation first.
 */
using System.Collections.Generic;
using UnityEngine;

public class KPopAddtionalEquip : KUIPopup
{
	
	public UIScrollView scrollView;
	public UIGrid grid;
	public GameObject prefabIcon;
	public UILabel titleLabel;
	public OnSelected selectCallback;
	public GameObject noMaterialLabel;
	public delegate void OnSelected(KEquipment eq, int plusPaper, int plusStone, int plusEnhance);
	private KEquipment tempEquip;
	private KEquipTemplate template;
	
	public void InitWithEquipTemplate(KEquipTemplate template, OnSelected callback, int mergePaperCount, int mergeStoneCount)
	{
		selectCallback = callback;
		// The scroll view's panel sits one depth above this popup's panel, so the icons draw on
		// top.
		scrollView.gameObject.GetComponent<UIPanel> ().depth = this.gameObject.GetComponent<UIPanel> ().depth + 1;
		this.template = template;
		int paperCount = KItemPaper.CurrentCountForBuild(template) + mergePaperCount;
		int paperNeed = KItemPaper.NeedCountForBuild(template);
		int stoneCount = KItemStone.CurrentCountForBuild(template) + mergeStoneCount;
		int stoneNeed = KItemStone.StoneForBuild(template);
		List<KEquipment> equipList = new List<KEquipment>();
		// When the player already has enough of both, every matching piece qualifies; otherwise
		// the piece's own contribution must cover the shortfall.
		bool isNormal = paperCount >= paperNeed && stoneCount >= stoneNeed;
		foreach (var kvp in KPlayer.Instance().equips)
		{
			//equip buidler equip not include
			if (kvp.Value.equipTemplate.heroId != 0) continue;
			var tp = kvp.Value.equipTemplate;
			// Same-level pieces of lower rarity also need enough paper already, since they add
			// stone only.
			if(paperCount >= paperNeed && tp.lv == template.lv  && tp.type == template.type && tp.rarity < template.rarity)
			{
				if(isNormal || KItemStone.StoneForBuild(tp) + stoneCount >= stoneNeed)
					equipList.Add(kvp.Value);
			}
			else if(template.lv > 1 && tp.lv == (template.lv -10) && tp.type == template.type && tp.rarity == template.rarity)
			{
				// A piece ten levels lower adds a fifth of its stone and paper with integer
				// division, so 14 stone counts as 2. Because && binds tighter than ||, both sums
				// are checked only when isNormal is false.
				if(isNormal || KItemStone.StoneForBuild(tp)/5 + stoneCount >= stoneNeed
				   && KItemPaper.NeedCountForBuild(tp)/5 + paperCount >= paperNeed )
					equipList.Add(kvp.Value);
			}
		}
		foreach (var kvp in equipList)
		{
			KUIItemRect rect = NGUITools.AddChild (grid.gameObject, prefabIcon).GetComponent<KUIItemRect> ();

			rect.InitWithEquip (kvp, kvp.heroId == 0, true, true);
			UIDragScrollView dsv = rect.gameObject.AddComponent<UIDragScrollView> ();
			dsv.scrollView = scrollView;
			rect.OnClickNotify += new KUIItemRect.Action (SelectConfrim);
		}
		grid.Reposition ();
		// With no qualifying pieces the grid stays empty and the no-material label is shown.
		if (grid.transform.childCount == 0) {
			noMaterialLabel.gameObject.SetActive(true);
		}
	}
	
	private void SelectConfrim (KUIItemRect rect)
	{
		tempEquip = rect.equip;
		// For a worn piece, the confirmation dialog calls SelectConfirmDone by name on this popup;
		// tempEquip holds the choice until then.
		if (rect.equip.heroId > 0) {
			KPopupMessage.Create (KConfig.Txt ("ui_hero_18"),
				string.Format (KConfig.Txt ("ui_build_66"), KPlayer.Instance().heroes [rect.equip.heroId].Name ()),
				true, this, "SelectConfirmDone", null);
		} else {
			SelectConfirmDone ();
		}
	}

	private void SelectConfirmDone ()
	{
		int plusPaper, plusStone, plusEnhance;
		PlusStonePaperEnhance (out plusPaper, out plusStone, out plusEnhance, tempEquip, template);
		selectCallback (tempEquip, plusPaper, plusStone, plusEnhance);
		CloseTop ();
	}

	public static void PlusStonePaperEnhance (out int plusPaper, out int plusStone, out int plusEnhance, KEquipment equip,KEquipTemplate buildTemplate)
	{
		KEquipTemplate tp = equip.equipTemplate;
		// Matches the candidate rules: a same-level piece gives its full stone and no paper, and a
		// lower-level piece gives a fifth of each. The enhance bonus is the piece's level.
		if (tp.lv == buildTemplate.lv) {
			plusStone = KItemStone.StoneForBuild (tp);
			plusPaper = 0;
		} else {
			plusStone = KItemStone.StoneForBuild (tp) / 5; 
			plusPaper = KItemPaper.NeedCountForBuild (tp) / 5;
		}
		plusEnhance = equip.level;
	}
}
