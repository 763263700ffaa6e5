using UnityEngine;
using LitJson;

/// <summary>
/// Mail list. Rows come from KMailTools' cached list; mails deleted this session are left out and
/// mails read this session show as read. A row opens KPopupMailDetail, whose collect and delete
/// buttons call back UpdateMailList.
/// </summary>
public class KPageMails : KUIPage
{
	public static KPageMails pageMailsInstance;

	public UIGrid mailGrid;
	public UIScrollView scrollView;
	public GameObject pfMailGrid;
	public GameObject pfMailDetail;
	public UILabel noMailLabel;

	public void OpenWithMailsData(JsonData data)
	{
		pageMailsInstance = this;
		Open();
		UpdateMailList(data);
	}

	public void UpdateMailList()
	{
		UpdateMailList(KMailTools.GetMailsData());
	}

	void UpdateMailList(JsonData data)
	{
		EmptyGrid(mailGrid);
		int shown = 0;
		int unread = 0;
		if (data != null && data.IsArray)
		{
			for (int i = 0; i < data.Count; i++)
			{
				int id = KPersist.AsInt(data[i]["id"]);
				if (KMailTools.GetHasDeleteList().Contains(id))
					continue;
				KUIMailGrid row = NGUITools.AddChild(mailGrid.gameObject, pfMailGrid).GetComponent<KUIMailGrid>();
				row.UpdateWithJson(data[i]);
				row.gameObject.AddComponent<UIDragScrollView>().scrollView = scrollView;
				if (KMailTools.GetHasReadList().Contains(id))
					row.Receive();
				if (row.status == 0)
					unread++;
				shown++;
			}
		}
		KMailTools.SetUnReadMailCount(unread);
		noMailLabel.gameObject.SetActive(shown == 0);
		mailGrid.Reposition();
	}

	public void PopupDetial(JsonData mailData)
	{
		KPopupMailDetail popup = NGUITools.AddChild(gameObject, pfMailDetail).GetComponent<KPopupMailDetail>();
		popup.UpdateWithJson(mailData);
		popup.Open();
	}
}
