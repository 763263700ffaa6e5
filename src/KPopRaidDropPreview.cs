/*
 * Lays out raid reward icons grouped by reward type into four containers, centres each group
 * horizontally, then repositions the table. InitWithJson first adds one holder object under every
 * container. Each item then goes into the holder picked by its rewardType. Containers with no
 * items are hidden together with their labels.
 */
using UnityEngine;
using LitJson;

public class KPopRaidDropPreview : KUIPopup
{
	public UIWidget dropContainer;
	public UIWidget finderContainer;
	public UIWidget hitContainer;
	public UIWidget contriContainer;
	public GameObject pfItemIcon;
	public UITable table;
	public UIScrollView scroll;
	public UILabel label1;
	public UILabel label2;
	public UILabel label3;
	public UILabel label4;

	private const int HDistance = 100;
	private const int VDistance = 105;

	public void InitWithJson (JsonData data, int bossId)
	{
		// rewardType indexes these arrays as 0 hit, 1 drop, 2 finder, 3 contribution; labels is
		// ordered to match, and a value outside 0–3 throws.
		UIWidget[] containers = new UIWidget[]{
			hitContainer, dropContainer, finderContainer, contriContainer
		};
		UILabel[] labels = new UILabel[]{
			label3, label1, label2, label4
		};
		for (int i = 0; i < containers.Length; i++) {
			// The holder becomes the container's child at index 0, which later steps read with
			// GetChild(0).
			GameObject temp = new GameObject ();
			temp.transform.parent = containers [i].transform;
			temp.transform.localPosition = new Vector3 (0f, 0f, 0f); 
			temp.transform.localScale = new Vector3 (1f, 1f, 0f); 
		}
		for (int n = 0; n < data.Count; n++) {
			var item = data [n];
			GameObject containerobject = containers [KPersist.AsInt (item ["rewardType"])].transform.GetChild (0).gameObject;
			var containerChild = containerobject.transform.childCount;
			var icon = NGUITools.AddChild (containerobject, pfItemIcon).GetComponent<KUIItemRect> ();
			icon.gameObject.AddComponent<UIDragScrollView> ().scrollView = scroll;
			// Five icons per row: the eighth icon (7 already present) lands at x = 60 + 100*2 =
			// 260, y = -60 - 105 = -165.
			icon.transform.localPosition = new Vector3 (60 + HDistance * (containerChild % 5), -60 - containerChild / 5 * VDistance, 0f);
			// "con" shows the honor icon; any other value is read as an item template id.
			if (item ["bossDrop"].ToString () == "con") {
				icon.InitWithName ("honor");
			} else {
				icon.InitWithItem (KItem.BuildItem (KPersist.AsInt (item ["bossDrop"])));
			}
			icon.ShowClickSp (false);
		}
		// 重新排序，居中对齐
		for (int m = 0; m < containers.Length; m++) {
			if (containers [m].transform.childCount > 0) {
				var trans = containers [m].transform.GetChild (0);
				var cc = trans.childCount;
				if (cc > 0) {
					// Group width is 520 for a full row, otherwise the last icon's x plus 60;
					// three icons give 320, so the holder shifts left by 160.
					int temp = cc >= 5 ? 520 : (int)trans.GetChild (cc - 1).localPosition.x + 60;
					trans.localPosition = new Vector3 (-temp / 2, 0f, 0f);	// 520宽度 ：5个item ，位置为 60 + 100*n，
				} else {
					// A type with no rewards hides both its container and its paired label.
					containers [m].gameObject.SetActive (false);
					labels [m].gameObject.SetActive (false);
				}
			}
		}
		table.Reposition ();
	}

}
