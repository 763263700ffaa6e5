/*
 * Shows an equipment's details for a chosen hero and decides which actions are enabled: equip,
 * level build, rarity build and upgrade. UpdateWithEquip stores the equipment, and it must run
 * before LvBuildClicked or RarityBuildClicked, which read that stored copy. These handlers scan
 * KConfig.equipData for the target template and hand it to PopConfirmBuild. PopConfirmBuild opens
 * a confirmation popup whose success refreshes the hero page.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System;

public class KEquipDetailPanel : MonoBehaviour {
	public GameObject OnHeroBg;
	public UILabel OnHeroLabel;
	public UILabel lvRestrict;
	public UILabel classRestrict;
	public Transform arrow;
	public KUIEquipInfo equipInfo;
	public UIButton button;
	public UIButton lvBuild,rarityBUild,upgradeBtn;
	private KEquipment equip;
	public GameObject pfConfirmBuild;

	public void UpdateWithEquip(KEquipment equip,KCharacter hero,List<KeyValuePair<int,KAttributeModifier>> compareList = null){
		this.equip = equip;
		equipInfo.UpdateWithEquipment (equip,compareList);
		// Equipment held by a hero id absent from the player's heroes gets every button and
		// restriction label hidden.
		if (equip.heroId > 0 && !KPlayer.Instance().heroes.ContainsKey (equip.heroId)) {
			rarityBUild.gameObject.SetActive (false);
			lvBuild.gameObject.SetActive (false);
			upgradeBtn.gameObject.SetActive (false);
			button.gameObject.SetActive (false);
			lvRestrict.gameObject.SetActive(false);
			classRestrict.gameObject.SetActive(false);
			OnHeroBg.SetActive(false);
			return;
		}
		// Rarity build needs the equipment to be unowned or on this hero, rarity below 4, and an
		// equippable hero.
		rarityBUild.isEnabled = (equip.heroId == hero.id || equip.heroId == 0) && equip.equipTemplate.rarity < 4 && hero.CanEquip(equip);
		if (equip.equipTemplate.lv == 0) {
			// Level build for lv 0 templates needs equip.level + 10 not above the hero level, a
			// class match (0 accepts any class), and a new level at most 6 above the player's
			// highest hero. For example, level 20, hero 30 and highest 25 gives 30 <= 30 and 30 <=
			// 31, so it is enabled.
			lvBuild.isEnabled = (equip.heroId == hero.id || equip.heroId == 0) && (equip.equipTemplate.lv == 0 && equip.level + 10 <= hero._heroLvl) && (equip.equipTemplate.classes.Contains(0) || equip.equipTemplate.classes.Contains(hero.heroTemplate.type)) && !(equip.level + 10 > KPlayer.Instance().heroHighestLevel + 6);
		} else {
			// For other templates only ownership is checked; LvBuildClicked sends them to the
			// special upgrade page.
			lvBuild.isEnabled = equip.heroId == hero.id || equip.heroId == 0;
		}
		upgradeBtn.isEnabled = equip.heroId == hero.id || equip.heroId == 0;

		if (equip.heroId > 0) {
			OnHeroBg.SetActive(true);
			OnHeroLabel.text = KConfig.Txt("ui_bag_2")+KHeroTemplate.GetHeroTemplate(KPlayer.Instance().heroes[equip.heroId].heroId).name;
			lvRestrict.gameObject.SetActive(false);
			classRestrict.gameObject.SetActive(false);
			button.isEnabled = hero.CanEquip(equip);
			button.transform.GetChild(0).gameObject.GetComponent<UILabel>().color = Color.white;

		} else {
			bool flag = true;
			// A nonzero template lv is compared with the hero template id, and a mismatch disables
			// equipping.
			if ( equip.equipTemplate.lv !=0  &&  equip.equipTemplate.lv != hero.heroTemplate.id) {
				flag = false;
			}
			OnHeroBg.SetActive(false);
			// The class warning sits at y -50, or -85 when the level warning is also shown above
			// it.
			float pY = -50;
			if(hero._heroLvl < equip.level){
				lvRestrict.gameObject.SetActive(true);
				lvRestrict.text = KConfig.Txt("ui_bag_39")+equip.level;
				pY -= 35;
				flag = false;
			}else{
				lvRestrict.gameObject.SetActive(false);
			}
			if (!equip.equipTemplate.classes.Contains (0) && !equip.equipTemplate.classes.Contains (hero.heroTemplate.type)) {
				classRestrict.gameObject.SetActive(true);
				classRestrict.text = KConfig.Txt("ui_bag_40");
				classRestrict.transform.localPosition = new Vector3(0,pY,0);
				flag = false;
			}else{
				classRestrict.gameObject.SetActive(false);
			}
			
			button.isEnabled = flag;
		}
	}

	public void LvBuildClicked(){
		if (equip.equipTemplate.lv != 0) {
			KMainUI.OpenBuild(KPageUpgrade.UpgradeType.UpgradeSpecial, null, 5, equip.equipId);
			return;
		}
		// Linear scan in dictionary order; the first entry with level + 10 and the same type, slot
		// and rarity wins. With no match nothing opens.
		foreach (DictionaryEntry i in (IOrderedDictionary)KConfig.equipData) {
			LitJson.JsonData item = (LitJson.JsonData)i.Value;
			if (KPersist.AsInt (item ["Lv"]) == equip.level + 10 && KPersist.AsInt (item ["type"]) == equip.equipTemplate.type && KPersist.AsInt (item ["slot"]) == equip.equipTemplate.slot && KPersist.AsInt (item ["rarity"]) == equip.equipTemplate.rarity) {
				PopConfirmBuild (new KEquipTemplate (item));
				break;
			}
		}
	}

	public void RarityBuildClicked(){
		foreach (DictionaryEntry i in (IOrderedDictionary)KConfig.equipData) {
			LitJson.JsonData item = (LitJson.JsonData)i.Value;
			// Same search at the current level but with rarity one higher.
			if (KPersist.AsInt (item ["Lv"]) == equip.level && KPersist.AsInt (item ["type"]) == equip.equipTemplate.type && KPersist.AsInt (item ["slot"]) == equip.equipTemplate.slot && KPersist.AsInt (item ["rarity"]) == equip.equipTemplate.rarity + 1) {
				PopConfirmBuild (new KEquipTemplate (item));
				break;
			}
		}
	}

	private void PopConfirmBuild(KEquipTemplate template){
		// Returns silently when building is still locked.
		if (!KUnlock.CheckUnlock (KUnlock.UnlockStatus.UnlockBuild, true)) {
			return;
		}

		KPopConfirmBuild pop = NGUITools.AddChild (KMainUI.UIRoot ().gameObject, pfConfirmBuild).GetComponent<KPopConfirmBuild> ();
		// A paper id of 0 passes a null paper item.
		pop.InitWithEquipToBuild (template, (KItemPaper.IdForEquipBuild(template) ==0?null:KItem.BuildItem(KItemPaper.IdForEquipBuild(template))),KItem.BuildItem(KItemStone.IdForEquipLevel(template)),true);
		int stoneId;
		int paperId;
		int coinvalue;
		// Fills the paper, stone and coin values through its out parameters before the popup is
		// told about them.
		KPopAddtionalEquip.PlusStonePaperEnhance (out paperId, out stoneId, out coinvalue,equip,template);
		pop.UpdateCanBuild (equip.equipTemplate);
		pop.OnSelectedAddtion (equip, paperId, stoneId, coinvalue);
		pop.Open ();
		// Assumes the top page is a KPageHero; it fires the first touch-layer child's click
		// delegate and refreshes equipments after 0.01 s.
		pop.onSuccess = delegate {
			KPageHero page = KUIPage.navigator.Peek() as KPageHero;
			page.touchPanel.transform.GetChild(0).GetComponent<KForbidTouchLayer>().layerClicked();
			page.Invoke("RefreshEquipments",0.01f);
		};
	}
}
