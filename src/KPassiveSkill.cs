/// <summary>
/// A passive skill whose attribute modifier comes from pSkillData by id and grows with level.
/// Create sets id and level, then InitWithJson reads the values from the first element of "attrs",
/// and UpdateWithLv builds the modifier from them; LvUp rebuilds it. FormatDescription replaces
/// placeholders in the description with the modifier's values.
/// </summary>
public class KPassiveSkill : KSkill
{
	public int[] targets;

	public int value;

	public float valueGrowth;

	public float multiplier;

	public float multiplierGrowth;

	public KAttributeModifier modifier;

	/// <summary>
	/// Stays -1 when the data has no "attribute" key.
	/// </summary>
	public int attribute = -1;

	public static KPassiveSkill Create(int id, int lv, int extra)
	{
		KPassiveSkill skill = new KPassiveSkill();
		skill.id = id;
		skill.lv = lv;
		// An id missing from pSkillData returns the skill with no modifier built.
		if (KPersist.ContainsKey(KConfig.pSkillData, id.ToString()))
		{
			skill.InitWithJson(KConfig.pSkillData[id.ToString()]);
			skill.UpdateWithLv();
		}
		return skill;
	}

	public void InitWithJson(LitJson.JsonData json)
	{
		if (json == null || !json.IsObject)
		{
			return;
		}
		System.Collections.IDictionary root = json;
		if (root.Contains("attrs"))
		{
			// "attrs" is forced to an array and only its first element is read. Icon and attribute
			// are read only when "attrs" exists.
			json["attrs"].SetJsonType(LitJson.JsonType.Array);
			LitJson.JsonData attrs = json["attrs"][0];
			System.Collections.IDictionary attrsDict = attrs;
			if (root.Contains("icon"))
			{
				iconId = KPersist.AsInt(json["icon"]);
			}
			if (root.Contains("attribute"))
			{
				attribute = KPersist.AsInt(json["attribute"]);
			}
			if (attrsDict.Contains("var"))
			{
				value = KPersist.AsInt(attrs["var"]);
			}
			if (attrsDict.Contains("varGro"))
			{
				valueGrowth = KPersist.AsFloat(attrs["varGro"]);
			}
			if (attrsDict.Contains("varMul"))
			{
				multiplier = KPersist.AsFloat(attrs["varMul"]);
			}
			if (attrsDict.Contains("varMulGro"))
			{
				multiplierGrowth = KPersist.AsFloat(attrs["varMulGro"]);
			}
			if (attrsDict.Contains("target"))
			{
				int single;
				string text = attrsDict["target"].ToString();
				// "target" is either one integer or a comma-separated list: "1,3," gives {1, 3},
				// and an entry that fails to parse becomes 0.
				if (int.TryParse(text, out single))
				{
					targets = new int[] { single };
				}
				else
				{
					string[] parts = text.Split(new char[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries);
					targets = new int[parts.Length];
					for (int i = 0; i < parts.Length; i++)
					{
						int.TryParse(parts[i], out targets[i]);
					}
				}
			}
		}
	}

	public void UpdateWithLv()
	{
		if (lv > 0)
		{
			// With value 10, valueGrowth 2.5 and lv 3, the flat part is 10 + 2 × 2.5 = 15. The
			// cast truncates, so lv 2 gives 12.5 → 12. At lv 0 or below the modifier is not
			// rebuilt.
			modifier = new KAttributeModifier((int)(value + (lv - 1) * valueGrowth), multiplier + (lv - 1) * multiplierGrowth);
		}
	}

	public override void LvUp(int lv)
	{
		base.LvUp(lv);
		UpdateWithLv();
	}

	public bool IsEffective()
	{
		if (lv > 0 && targets != null && targets.Length > 0)
		{
			return true;
		}
		return false;
	}

	/// <summary>
	/// Group 1 is lowercased: "var" yields the absolute flat value, "varmul" the absolute rate, and
	/// any other key "-".
	/// </summary>
	private string ValueTxt(System.Text.RegularExpressions.Match match)
	{
		KDebug.Log(match.Value);
		string text = "-";
		string key = match.Groups[1].Value.ToLower();
		switch (key)
		{
		case "var":
			text = System.Math.Abs(modifier.flat.Value).ToString();
			break;
		case "varmul":
			text = UnityEngine.Mathf.Abs(modifier.Rate).ToString();
			break;
		}
		return text;
	}

	protected override string FormatDescription(string description)
	{
		// Matches "$p{p0:name}$" with word characters in name, ignoring case; "$p{p0:var}$"
		// becomes 15 for the lv 3 example above.
		string pattern = "\\$p\\{p0:(\\w+)\\}\\$";
		System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex(pattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
		return regex.Replace(description, new System.Text.RegularExpressions.MatchEvaluator(ValueTxt));
	}
}
