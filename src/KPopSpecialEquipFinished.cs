/*
 * Shows a finished special equipment from one KEquipment: a caption naming the owning hero in its
 * rarity colour and the equipment, plus the item icon and the stats panel.
 */
using UnityEngine;

public class KPopSpecialEquipFinished : KUIPopup
{
	public UILabel heroLabel;
	public KUIItemRect rect;
	public KUIEquipInfo equipInfo;

	public void InitWithEquip(KEquipment eq)
	{
		KCharacter hero = KPageUpgrade.GetHeroForSpecialEquip (eq.equipTemplate.heroId);
		// ui_speq_9 is formatted with {0} as the coloured hero name and {1} as the equipment name;
		// the hero comes from the template's heroId.
		heroLabel.text = string.Format (KConfig.Txt ("ui_speq_9"), 
		                                KUtil.ColorToString (KUtil.ColorForFrame (hero.heroTemplate.rarity),
		                                                     hero.Name()),
		                                eq.equipTemplate.Name);
		rect.InitWithEquip (eq);
		equipInfo.UpdateWithEquipment (eq);
	}
}
