/*
 * Crystal item whose level and stat type come from its id, and whose attribute modifiers, keyed by
 * attr, are read from the item's config entry.
 */
using System.Collections.Generic;
using LitJson;

public class KItemCrystal : KItem
{
	public int level;
	public KItemCrystal.CrystalType crystalType;
	public Dictionary<int, KAttributeModifier> attrDict;
	
	public KItemCrystal(int tid, string recordStr = null, int count = 0)  : base(tid, recordStr, count)
	{
		itemType = KItem.ItemType.Crystal;
		// For example, 20305 gives 203 − 200 = level 3, and 20305 % 100 = 5 gives Hp.
		level = itemId / 100 - 200;
		crystalType = (KItemCrystal.CrystalType)(itemId % 100);
		// The base constructor already threw for a missing entry, so the entry exists here. A var
		// or mul absent from an attribute is read as 0.
		JsonData attrData = KConfig.itemData [tid.ToString ()] ["attributes"];
		int c = attrData.Count;
		attrDict = new Dictionary<int, KAttributeModifier> (c);
		for (int i = 0; i < c; i++) {
			int var;
			if (KPersist.ContainsKey (attrData [i], "var")) {
				var = KPersist.AsInt (attrData [i]["var"]);
			} else {
				var = 0; 
			}
			float mul;
			if (KPersist.ContainsKey (attrData [i], "mul")) {
				mul = KPersist.AsFloat (attrData [i]["mul"]);
			} else {
				mul = 0f;
			}
			KAttributeModifier am = new KAttributeModifier (var, mul);
			// A repeated attr key makes Add throw, and BuildItem then returns null.
			attrDict.Add (KPersist.AsInt (attrData [i] ["attr"]), am);
		}
	}

	public static Dictionary<int, int> MergeMaterialForId(int id, int count)
	{
		// Passes count as the need and level as the tier count, so the walk takes level − 1 steps.
		// For 20305 needing 1, with 3 owned of 20205 and 20 of 20105, the result is {20205: 3,
		// 20105: 10}.
		return KItem.MergeMaterialForId (id, count, 100, id / 100 - 200);
	}

	public enum CrystalType
	{
		PhysicalAttack = 1,
		MagicalAttack,
		PhysicalDefence,
		MagicalDefence,
		Hp,
		HitChance,
		DodgeChance,
		CriticalChance,
		ParryChance
	}
}
