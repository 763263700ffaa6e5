/*
 * Fills one ranking row from a JSON entry: rank, name, level, avatar and the number stored under
 * the key numberStr. The bar shows that number as a fraction of maxLength.
 */
using LitJson;
using UnityEngine;
using System;

public class KRaidRankItem : MonoBehaviour
{
	public UILabel rank;
	public UILabel namelabel;
    public UILabel level;
	public UILabel number;
	public UIProgressBar bar;
	public KUIPlayerIcon avatar;

	public void InitWithJsonData(JsonData data, int maxLength, String numberStr)
	{
		int rankInt = KPersist.AsInt(data["rank"]);
		rank.text = rankInt.ToString();
		namelabel.text = data["name"].ToString();
        level.text = data["level"].ToString();
        int numberInt = KPersist.AsInt(data[numberStr]);
		number.text = numberInt.ToString();
		// For example, 50 with maxLength 200 gives 0.25.
		bar.value = (float)numberInt / (float)maxLength;
		avatar.SetIcon(KPersist.AsInt(data["avatar"]));
	}
}
