using UnityEngine;

/// <summary>
/// News popup (a popup despite its name: the tutorial looks for it on the popup stack). It shows
/// KConfig.newsList one article at a time; links in the content label open through its
/// KUINewsContent.
/// </summary>
public class KPageNews : KUIPopup
{
	public UILabel titleLabel;
	public UILabel contentLabel;
	public UILabel timeLabel;
	public UILabel pageLabel;

	/// <summary>
	/// Time.time of the last news fetched through the session; 0 means fetch again (set at login
	/// and logout).
	/// </summary>
	private static float updateTime = 0f;

	private int index;

	public static bool NeedUpdate()
	{
		return updateTime == 0f;
	}

	public static void SetUpdateTime(float t)
	{
		updateTime = t;
	}

	public override void Open()
	{
		if (KUIPage.navigator.Count > 0 && KUIPage.navigator.Peek() is KPageHome)
			KPageHome.isNewsShown = true;
		base.Open();
		ShowNews(0);
	}

	void ShowNews(int i)
	{
		index = i;
		int count = KConfig.newsList == null ? 0 : KConfig.newsList.Count;
		pageLabel.text = count == 0 ? string.Empty : (i + 1).ToString() + "/" + count.ToString();
		if (count == 0)
		{
			titleLabel.text = contentLabel.text = timeLabel.text = string.Empty;
			return;
		}
		KNews news = KConfig.newsList[i];
		titleLabel.text = news.title;
		contentLabel.text = news.content;
		timeLabel.text = news.recordTime.ToString("yyyy-MM-dd");
	}

	public void NextClicked()
	{
		if (KConfig.newsList != null && index + 1 < KConfig.newsList.Count)
			ShowNews(index + 1);
	}

	public void PrevClicked()
	{
		if (index > 0)
			ShowNews(index - 1);
	}
}
