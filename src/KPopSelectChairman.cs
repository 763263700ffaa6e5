/*
 * Lists guild members as selectable rows for choosing a chairman, leaving out the player's own
 * entry, and sorts them alphabetically. InitWithJson must run before Open, which uses the scroll
 * view found there.
 */
using UnityEngine;

public class KPopSelectChairman : KUIPopup
{
	public UILabel title;
	public UIGrid grid;
	public GameObject pfMemberItem;

	UIScrollView scroll;

	public void InitWithJson (LitJson.JsonData data)
	{
		title.text = KConfig.Txt ("ui_guild_79");
		scroll = grid.transform.parent.gameObject.GetComponent <UIScrollView>();
		// Non-array data leaves the grid empty and its sorting unchanged.
		if (data.IsArray) {

			for (int i = 0; i < data.Count; i ++) {
				// Skips the current player's own entry.
				if (KPersist.AsInt(data[i]["id"]) == KPlayer.Instance().id)
					continue;
				var temp = NGUITools.AddChild (grid.gameObject, pfMemberItem).GetComponent <KUIGuildMemberItem>();
				temp.InitWithJson(data[i], KPopGuildManageDetail.GuildManageType.SelectChairman, null, null);
				temp.gameObject.AddComponent <UIDragScrollView>().scrollView = scroll;
			}
			// Alphabetic sorting orders the rows by their GameObject names.
			grid.sorting = UIGrid.Sorting.Alphabetic;
			grid.Reposition ();
		}
	}

	public override void Open ()
	{
		base.Open ();
		// Keeps the list panel one depth level above the popup.
		scroll.gameObject.GetComponent<UIPanel> ().depth = Depth + 1;
	}
}
