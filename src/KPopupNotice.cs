/*
 * Two-button notice popup. ShowNoticeWith sets the message and button texts, then opens it, and
 * UpdateTexts can change them later. Each button invokes its event before closing, so handlers run
 * while the popup is still open.
 */
using UnityEngine;

public class KPopupNotice : KUIPopup
{
	public UILabel content;
	public UILabel okBtnText;
	public UILabel cancelBtnText;

	public KPopupNoticeOkButtonTouchEvent okEvent;
	public KPopupNoticeCancelEventButtonTouchEvent cancelEvent;
	
	public void ShowNoticeWith(string contentStr, string okStr, string cancelStr)
	{
		UpdateTexts(contentStr,okStr,cancelStr);
		
		base.Open();
	}
	
	public void UpdateTexts(string contentStr, string okStr, string cancelStr)
	{
		content.text = contentStr;
		okBtnText.text = okStr;
		cancelBtnText.text = cancelStr;
	}
	
	public void OkButtonClicked()
	{	
		okEvent.Invoke();
		
		Close();
	}
	
	public void CancelButtonClicked()
	{
		cancelEvent.Invoke();	
	
		Close();
	}
}
