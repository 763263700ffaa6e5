/*
 * Shows a notice with a title and scrollable detail text, raising the scroll panel one depth above
 * the popup after it opens.
 */
using LitJson;

public class KPopupPurchaseNotice : KUIPopup
{
	public UILabel title;
	public UILabel detail;
    public UIScrollView scrollView;
	
	public void ShowWithTitleAndDetail(string t, string d) 
	{
        this.title.text = t;
        this.detail.text = d;

		this.Open();
        UIPanel p = scrollView.GetComponent<UIPanel>();
        p.depth = GetComponent<UIPanel>().depth + 1;
	}
}
