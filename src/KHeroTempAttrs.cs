using LitJson;

/// <summary>
/// A row of heroParam.json: a hero's primary stats at one class level, each a value at hero level 1
/// plus a growth per level above 1.
/// </summary>
public class KHeroTempAttrs
{
	public float str;
	public float strGro;
	public float con;
	public float conGro;
	public float dex;
	public float dexGro;
	public float intel;
	public float intGro;

	public KHeroTempAttrs(JsonData json)
	{
		str = KPersist.AsFloat(json["str"]);
		strGro = KPersist.AsFloat(json["strGro"]);
		con = KPersist.AsFloat(json["con"]);
		conGro = KPersist.AsFloat(json["conGro"]);
		dex = KPersist.AsFloat(json["dex"]);
		dexGro = KPersist.AsFloat(json["dexGro"]);
		intel = KPersist.AsFloat(json["int"]);
		intGro = KPersist.AsFloat(json["intGro"]);
	}

	public int Strength(int lv)
	{
		return (int)(str + (lv - 1) * strGro);
	}

	public int Constitution(int lv)
	{
		return (int)(con + (lv - 1) * conGro);
	}

	public int Dexterity(int lv)
	{
		return (int)(dex + (lv - 1) * dexGro);
	}

	public int Intelligence(int lv)
	{
		return (int)(intel + (lv - 1) * intGro);
	}
}
