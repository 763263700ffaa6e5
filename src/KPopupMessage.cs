/*
 * Builds a message popup under the UI root from the shared prefab, using the internal_33 text as
 * title when none is given. The full Create optionally adds a cancel button, adds a confirm button
 * that calls methodName on target, lays out the buttons and opens the popup. The two-argument
 * Create only fills the labels and leaves buttons and opening to the caller.
 */
using UnityEngine;
using System;

public class KPopupMessage : KUIPopup
{
	public UILabel labelTitle;
	public UILabel labelContent;
	public static KPopupMessage Create(string title, string content, bool withCancelBtn, MonoBehaviour target = null, string methodName = null, string confirmText = null)
	{
		//source 	prefab
		KPopupMessage kpm = NGUITools.AddChild(KMainUI.UIRoot().gameObject, KPrefabSet.Instance().pfPopupMessage).GetComponent<KPopupMessage>();
		if (title == null || title == String.Empty) title = KConfig.Txt("internal_33");
		kpm.labelTitle.text = title;
		kpm.labelContent.text = content;

		if (withCancelBtn) kpm.AddCancelButton();

		kpm.AddConfirmButton(new EventDelegate(target,methodName), confirmText, true);
		kpm.RepositionButtons();
		
	
		kpm.Open();

		return kpm;
	}

	public static KPopupMessage Create(string title, string content)
	{
		KPopupMessage kpm = NGUITools.AddChild(KMainUI.UIRoot().gameObject, KPrefabSet.Instance().pfPopupMessage).GetComponent<KPopupMessage>();
		if (title == null || title == String.Empty) title = KConfig.Txt("internal_33");
		kpm.labelTitle.text = title;
		kpm.labelContent.text = content;

		return kpm;
	}
}
