/*
 * Parses an equipment skill string into an attribute rate modifier and adds it to or removes it
 * from a character attribute.
 */
using System;

public class KEquipSkill
{
	public int enhanceLv;
	public int targetType;
	public int attrId;
	public KAttributeModifier mod;

	/// <summary>
	/// "2,5,0.1" gives targetType 2, attrId 5, and a rate of 0.1 times the enhancement multiplier
	/// with flat 0.
	/// </summary>
	public KEquipSkill(string str, int enhanceLv)
	{
		this.enhanceLv = enhanceLv;
		string[] arr = str.Split(',');
		targetType = int.Parse(arr[0]);
		attrId = int.Parse(arr[1]);
		mod = new KAttributeModifier(0, (float)(float.Parse(arr[2]) * KEquipment.LevelMultiplier(enhanceLv)));
	}
}

public class KEquipSkillAttrMod
{
	public KAttribute attr;
	public KAttributeModifier mod;

	public KEquipSkillAttrMod(KAttribute attr, KAttributeModifier mod)
	{
		this.attr = attr;
		this.mod = mod;
	}

	public void Add()
	{
		if (attr != null)
		{
			attr.modifier.Plus(mod);
		}
	}

	public void Remove()
	{
		if (attr != null)
		{
			attr.modifier.Minus(mod);
		}
	}
}
