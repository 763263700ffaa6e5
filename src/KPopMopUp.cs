/*
 * Popup that reveals a results list one row at a time, then refreshes the quest page and may chain
 * a level-up popup when closed. Opening it starts ShowResults. ShowResults adds one prefab row per
 * entry in bonusDetails, waiting interval seconds before each, and then adds a final row built
 * from extBonusDetails. Each row's children are filled according to their names. The caller sets
 * bonusDetails, extBonusDetails, pageQuest, preLv and preMaxSta before Open. Close compares preLv
 * with the player's current level to decide whether to open the level-up popup.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using LitJson;

public class KPopMopUp : KUIPopup
{
	/// <summary>
	/// Read as an array of objects, each with "items" (item template id to count), "gold" and
	/// "exp"; each element becomes one numbered row.
	/// </summary>
	public JsonData bonusDetails;
	/// <summary>
	/// A single object whose "items" map fills the last row; that row's gold and exp labels are
	/// hidden.
	/// </summary>
	public JsonData extBonusDetails;
	public KPageQuest pageQuest;
	public UIScrollView scrollView;
	public UIGrid grid;
	public GameObject pfResultUnit;
	/// <summary>
	/// Level before these results; the level-up popup opens only when the current level is higher,
	/// and it also receives preMaxSta.
	/// </summary>
	public int preLv;
	public int preMaxSta;
	/// <summary>
	/// Seconds waited before each row appears, and once more before the final scroll reset.
	/// </summary>
	public float interval = 0.25f;

	public IEnumerator ShowResults()
	{
		// Marks the data as a JSON array before Count and indexing are used on it.
		bonusDetails.SetJsonType(JsonType.Array);
		for (int i = 0; i < bonusDetails.Count; i++)
		{
			yield return new WaitForSeconds (interval);
			GameObject unit = Instantiate (pfResultUnit) as GameObject;
			unit.name = i.ToString ();
			for (int j = 0; j < unit.transform.childCount; j++) {
				Transform child = unit.transform.GetChild (j);
				switch (child.name) {
				case "Label":
					// Row titles are 1-based: the entry at i = 2 gets "{0}" replaced by "3".
					child.GetComponent<UILabel> ().text = KConfig.Txt ("ui_quest_21").Replace ("{0}", (i + 1).ToString ());
					break;
				case "Grid":
					foreach (DictionaryEntry entry in (IOrderedDictionary)bonusDetails[i]["items"]) {
						int tid, count;
						// Entries whose key or value doesn't parse as an integer are skipped
						// without a row icon.
						if (int.TryParse (entry.Key.ToString (), out tid) && int.TryParse (entry.Value.ToString (), out count)) {
							KItem kitem = KItem.BuildItem (tid, count: count);
							KUIItemRect rect = NGUITools.AddChild (child.gameObject, KPrefabSet.Instance ().pfItemIcon).GetComponent<KUIItemRect> ();
							rect.InitWithItem (kitem, showCount: true);
							rect.transform.localScale = new Vector3 (0.8f, 0.8f, 1.0f);
						}
					}
					// Lays out the icons just added to this row's own grid.
					child.GetComponent<UIGrid> ().Reposition ();
					break;
				case "Label Gold":
					child.GetComponent<UILabel> ().text = bonusDetails[i]["gold"].ToString ();
					break;
				case "Label Exp":
					child.GetComponent<UILabel> ().text = bonusDetails[i]["exp"].ToString ();
					break;
				}
			}
			grid.AddChild (unit.transform);
			// From the fifth row (i = 4) onward, the scrollbar is nudged by 0.5 per row to follow
			// new entries.
			if (i >= 4)
				scrollView.verticalScrollBar.value += 0.5f;
		}

		yield return new WaitForSeconds (interval);
		// The extra row reuses the same prefab but takes a fixed title text instead of a number.
		GameObject unit2 = Instantiate (pfResultUnit) as GameObject;
		for (int j = 0; j < unit2.transform.childCount; j++) {
			Transform child = unit2.transform.GetChild (j);
			switch (child.name) {
			case "Label":
				child.GetComponent<UILabel> ().text = KConfig.Txt ("ui_quest_22");
				break;
			case "Grid":
				foreach (DictionaryEntry entry in (IOrderedDictionary)extBonusDetails["items"]) {
					int tid, count;
					if (int.TryParse (entry.Key.ToString (), out tid) && int.TryParse (entry.Value.ToString (), out count)) {
						KItem kitem = KItem.BuildItem (tid, count: count);
						KUIItemRect rect = NGUITools.AddChild (child.gameObject, KPrefabSet.Instance ().pfItemIcon).GetComponent<KUIItemRect> ();
						rect.InitWithItem (kitem, showCount: true);
						rect.transform.localScale = new Vector3 (0.8f, 0.8f, 1.0f);
					}
				}
				child.GetComponent<UIGrid> ().Reposition ();
				break;
			case "Label Gold":
				child.gameObject.SetActive (false);
				break;
			case "Label Exp":
				child.gameObject.SetActive (false);
				break;
			}
		}
		grid.AddChild (unit2.transform);
		// With two or more regular rows, the view scrolls once more, waits one interval, then
		// resets and pins the scrollbar to 1.0.
		if (bonusDetails.Count >= 2) {
			scrollView.verticalScrollBar.value += 0.5f;
			yield return new WaitForSeconds (interval);
			scrollView.ResetPosition ();
			scrollView.verticalScrollBar.value = 1.0f;
		}
	}

	public override void Open ()
	{
		base.Open ();
		// The coroutine runs on this component, so the first row appears only after one interval.
		StartCoroutine (ShowResults ());
	}

	public override void Close ()
	{
		base.Close ();
		// The quest page is refreshed before any level-up popup is created.
		pageQuest.UpdateExecuteInfo ();
		if (KPlayer.Instance().level > preLv) {
			KPopupPLvUp pop = NGUITools.AddChild (KMainUI.UIRoot ().gameObject, KPrefabSet.Instance ().pfPlayerLvUp).GetComponent<KPopupPLvUp> ();
			pop.UpdateData (preLv, preMaxSta);
			pop.Open ();
		}
	}
}
