/*
 * Fills a popup's grid with one ranking row per numeric key of a JSON object, then opens it.
 * OpenWithRankData sets the title, builds the rows through UpdateList and raises the scroll panel
 * one depth above the popup's panel. UpdateList works in two passes: it first creates the rows and
 * tracks the largest damage, then scales every row's bar against that maximum.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

// Display Discovery Quest Rank Data
public class KPopupGuildDiscvoeryQuestRank : KUIPopup
{
	public UILabel titleLabel;
	public UIScrollView scrollView;
	public UIGrid rectList;

	public void OpenWithRankData(LitJson.JsonData rd)
	{
		titleLabel.text = KConfig.Txt("ui_discovery_96");

		UpdateList(rd);
		Open();

		// set scroll view to overall of popup
		scrollView.GetComponent<UIPanel>().depth = GetComponent<UIPanel>().depth + 1;
	}

	// Update ranking with data
	public void UpdateList(LitJson.JsonData rd)
	{
		KUIWindow.EmptyGrid(rectList);
		List<KGuildDiscoveryQuestRankRect> rankList = new List<KGuildDiscoveryQuestRankRect>();

		// Starts at 1, so the maximum passed to the bars is at least 1 even when no row has
		// damage.
		int maxDamage = 1;
		foreach (System.Collections.DictionaryEntry one in (System.Collections.Specialized.IOrderedDictionary)rd)
		{
			string key = one.Key.ToString();
			int num = 99;
			if (int.TryParse(key, out num))
			{
				// Keys are zero-based, so key "0" becomes rank 1 and also names the row's object;
				// non-numeric keys make no row.
				num++;

				KGuildDiscoveryQuestRankRect rec = NGUITools.AddChild(rectList.gameObject, KPrefabSet.Instance().pfPopupDiscoveryQuestRankRect).GetComponent<KGuildDiscoveryQuestRankRect>();
				rec.gameObject.name = num.ToString();

				rankList.Add(rec);

				LitJson.JsonData jd = (LitJson.JsonData)one.Value;
				if (jd != null)
				{
					rec.InitWithJsonData(jd, num);

					if (KPersist.ContainsKey(jd, "damage"))
					{
						int damage = KPersist.AsInt(jd["damage"]);
						maxDamage = Mathf.Max(damage, maxDamage);
					}
				}
			}
		}

		foreach(KGuildDiscoveryQuestRankRect rec in rankList)
		{
			rec.UpdateBarWithMax(maxDamage);
		}

		rectList.Reposition();
	}
}
