using System.Collections;
using UnityEngine;
using LitJson;

/// <summary>
/// Panel shown while the buy-gold tip is held: one line per gold multiplier and its chance.
/// </summary>
public class KUIBuyGoldDetail : MonoBehaviour
{
	public UILabel detailLabel;

	public void InitWithData(JsonData probData)
	{
		string text = string.Empty;
		if (probData != null && probData.IsObject)
		{
			foreach (DictionaryEntry e in (IDictionary)probData)
				text += "x" + e.Key + "  " + e.Value + "\n";
		}
		detailLabel.text = text;
	}
}
