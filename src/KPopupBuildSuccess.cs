/*
 * Shows the result of building an equipment: the new piece is added to the player's equipment and
 * shown with its stats, and the paper and stone icons show how their counts changed before the
 * inventory is updated. When the page below is an upgrade page with a hero, an equip button is
 * offered. EquipClicked first takes the piece off any other hero, and the coroutines are given
 * EquipOn and AfterEquipOn by name to continue.
 */
using UnityEngine;
using System.Collections.Generic;
using LitJson;

public class KPopupBuildSuccess : KUIPopup {
	
	public KUIItemRect resultIcon;
	public KUIItemRect paperIcon;
	public KUIItemRect stoneIcon;
	
	public KUIEquipInfo equipInfo;
	
	public GameObject equipBtn;
	public GameObject confirmBtn;
	
	private KEquipment equip;
	private KCharacter hero;
	private KEquipment originEquip;
	
	public void InitWithEquipment(KEquipment equip, KItem paper, KItem stone) {
		this.equip = equip;

		if(KUIPage.navigator.Peek() is KPageUpgrade) {
			hero = (KUIPage.navigator.Peek() as KPageUpgrade).hero;
		}
		
		if(hero != null)
		{
			equipBtn.gameObject.SetActive(true);
			// Mirrors the confirm button across the centre from the equip button.
			confirmBtn.transform.localPosition = new Vector3(-equipBtn.transform.localPosition.x, confirmBtn.transform.localPosition.y, 0);
			equipBtn.GetComponent<UIButton>().isEnabled = hero.CanEquip(equip);
		}

		KPlayer.Instance().equips.Add(equip.id, equip);
		equipInfo.UpdateWithEquipment(equip, null);
		
		resultIcon.InitWithEquip(equip, false, false, false);
		paperIcon.InitWithItem(paper, false, true, true);
		stoneIcon.InitWithItem(stone, false, true, true);
		
		KUIItemRect showSR = null;
		int trueNum = 0;
		if(paper == null) {
			paperIcon.gameObject.SetActive(false);
			showSR = stoneIcon;
			trueNum++;
		} else {
			// Shows the change in count, new minus held before, e.g. 5 after holding 8 shows -3.
			// It must be read before UpdateItem writes the new count.
			int before = KPlayer.Instance().items.ContainsKey(paper.itemId) ? 
				KPlayer.Instance().items[paper.itemId].itemCount : 0;
			paperIcon.Count = paper.itemCount - before;
			KPlayer.Instance().UpdateItem(paper);
		} 
		if(stone == null) {
			stoneIcon.gameObject.SetActive(false);
			showSR = paperIcon;
			trueNum++;
		} else {
			int before = KPlayer.Instance().items.ContainsKey(stone.itemId) ? 
				KPlayer.Instance().items[stone.itemId].itemCount : 0;
			stoneIcon.Count = stone.itemCount - before;
			KPlayer.Instance().UpdateItem(stone);
		}
		// When exactly one material is shown, it is centred horizontally.
		if(trueNum == 1) {
			showSR.gameObject.transform.localPosition = new Vector3(
				0, showSR.gameObject.transform.localPosition.y, 0);
		}
		int entryId = 0;
	}
	
	/// <summary>
	/// Closes this popup, and one more when the result was an equipment.
	/// </summary>
	public void ButtonClicked() {
		KUIPopup.CloseTop();
		if(resultIcon.equip != null) {
			KUIPopup.CloseTop();
		}
	}
	
	public void EquipClicked() {
		// Remembers the hero's current piece of the same type so that AfterEquipOn can remove its
		// effect.
		foreach(KEquipment eq in hero.equips) {
			if(eq.equipType == equip.equipType) {
				originEquip = eq;
				break;
			}
		}
		// If the piece is already on this hero, the popups are cleared and the page goes back. If
		// it is on another hero, it is taken off there first, with EquipOn named as the next step.
		if(equip.heroId == hero.id && equip.heroId != 0) {
			KMainUI.ClearPopups();
			KUIPage.Back();
		} else if(equip.heroId > 0){
			KCharacter otherHero = KPlayer.Instance().heroes[equip.heroId];
			StartCoroutine(otherHero.EquipOff(new List<KEquipment>(){equip}, gameObject, "EquipOn"));
		} else if(equip.heroId == 0){
			EquipOn();
		}
	}
	
	private void EquipOn() {
		if(KPageHeroList.instance != null && KPageHeroList.instance.updateMyHeros != null) {
			KPageHeroList.instance.updateMyHeros.Add(hero.id);
		}
		StartCoroutine(hero.EquipOn(new List<KEquipment>(){equip}, gameObject, "AfterEquipOn"));
	}
	
	private void AfterEquipOn() {
		if(originEquip != null) {
			originEquip.RemoveEffect();
		}
		KMainUI.ClearPopups();
		KUIPage.Back();
	}

	/// <summary>
	/// Shows a plain item result without touching the inventory.
	/// </summary>
	public void InitWithItem(KItem item) {
		resultIcon.InitWithItem(item, false, false, false);
		equipInfo.UpdateWithItem(item, false);
	}
}
