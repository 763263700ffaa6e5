/*
 * Shows a record list, adding one pfRecordRect child per array entry after the grid is emptied,
 * then repositions the grid and resets the scroll view to its start.
 */
using UnityEngine;

using LitJson;

public class KPopupPVPRecordList : KUIPopup {

	public UIGrid recordsList;

	public UILabel titleLabel;

	bool isPvp3 = false;

	public GameObject pfRecordRect;
	
	public void ShowWithRecordListInfos(JsonData recordlist, bool isPvp3) 
	{
		this.isPvp3 = isPvp3;
		UpdateList(recordlist);
		Open();
		UIScrollView scrollView = recordsList.GetComponentInParent<UIScrollView>();
		// The scroll panel is raised one depth above the popup's own panel so the list draws on
		// top of it.
		scrollView.GetComponent<UIPanel>().depth = GetComponent<UIPanel>().depth + 1;
	}

	public override void Open()
	{
		titleLabel.text = (isPvp3? KConfig.Txt("ui_pvp_45") : KConfig.Txt("ui_pvp_13"));
		base.Open();
	}

	public void UpdateList(JsonData recordlist) 
	{
		EmptyGrid(recordsList);
		
		if(recordlist.IsArray)
		{
			for(int i=0; i<recordlist.Count; i++)
			{
				JsonData recordData = recordlist[i];

				AddRecordRect(recordData);
			}
		}
		recordsList.Reposition();
		UIScrollView scrollView = recordsList.GetComponentInParent<UIScrollView>();
		scrollView.ResetPosition();
	}
	
	public void AddRecordRect(JsonData recordData) 
	{
		KUIPVPRecordListRect r = NGUITools.AddChild(recordsList.gameObject, pfRecordRect).GetComponent<KUIPVPRecordListRect>();
		r.UpdateRecordRectInfo(recordData, isPvp3);
	}
}
