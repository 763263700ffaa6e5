using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Full-screen pages
/// Open pushes the page on the navigator and hides the page below it;
/// Close pops it, Back closes the top page and shows the one below.
/// 实现页面的Open函数时先执行base.Open()
/// </summary>
public class KUIPage : KUIWindow
{
	/// <summary>
	/// The open pages, with the shown page at the head.
	/// </summary>
	public static Stack<KUIPage> navigator = new Stack<KUIPage>();

	public bool showHeaderBar = true;
	public bool showHeaderRes = true;
	/// <summary>
	/// Init runs again each time the page comes back to the top.
	/// </summary>
	public bool refreshOnShowAlways = false;

	public event Action<object> OnShow;

	public override void Open()
	{
		Init();

		if (navigator.Count > 0)
			navigator.Peek().Hide();
		navigator.Push(this);
		Show();
		base.Open();

		KTutorialController.CheckAndShowTutorialWithDelay(0);
	}

	/// <summary>
	/// Does not show the page below: Back (or the caller) does.
	/// </summary>
	public override void Close()
	{
		if (navigator.Count > 0 && navigator.Peek().Equals(this))
		{
			navigator.Pop();
			base.Close();
		}
		else
		{
			// As with popups, when this page is not on top the top page is closed instead.
			Back();
		}
		KTutorialController.CheckAndShowTutorialWithDelay(0);
	}

	public virtual void Show()
	{
		gameObject.SetActive(true);
		// Pages wait off screen (y = 2000) until they are shown.
		transform.localPosition = Vector3.zero;

		KUIHeader header = KMainUI.Instance().uiHeader;
		if (showHeaderBar)
		{
			header.Open();
			header.SetStyle(showHeaderRes);
		}
		else
			header.Close();

		if (OnShow != null)
			OnShow(this);
	}

	public virtual void Hide()
	{
		gameObject.SetActive(false);
	}

	public static void ShowTop()
	{
		if (navigator.Count > 0)
		{
			KUIPage page = navigator.Peek();
			if (page.refreshOnShowAlways)
				page.Init();
			page.Show();
		}
	}

	public static void Back()
	{
		if (navigator.Count > 0)
		{
			navigator.Peek().Close();
			ShowTop();
		}
	}
}
