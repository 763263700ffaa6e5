/// <summary>
/// Callback signatures for the cancel and OK buttons of a popup notice.
/// </summary>
public delegate void KPopupNoticeCancelEventButtonTouchEvent();

public delegate void KPopupNoticeOkButtonTouchEvent();
