/*
 * Login popup that sends a non-empty name and password to the page title's login coroutine, and
 * can replace itself with the create-account or forgotten-password popup.
 */
using LitJson;
using System.Collections;
using UnityEngine;

public class KPopAccountLogin : KUIPopup
{
	
	public UIInput nameInput;
	public UIInput pwdInput;
	public GameObject pfCreate;
	public UIButton loginBtn;
	public UIButton newAccountBtn;
	public GameObject pfForgetPwd;
	public KPageTitle pageTitle;
	
	public override void Init ()
	{
		base.Init ();
		nameInput.defaultText = KConfig.Txt ("ui_login_15");
		pwdInput.defaultText = KConfig.Txt ("ui_login_16");
		loginBtn.transform.GetChild (0).GetComponent<UILabel> ().text = KConfig.Txt ("ui_login_11");
		newAccountBtn.transform.GetChild (0).GetComponent<UILabel> ().text = KConfig.Txt ("ui_login_28");
		nameInput.onChange.Add (new EventDelegate (this, "OnNameInputChange"));
	}

	void OnNameInputChange ()
	{
		KUtil.OnInputChange (nameInput);
	}

	public void Login ()
	{		
		if (nameInput.value.Length > 0 && pwdInput.value.Length > 0) {
			Hashtable ht = new Hashtable ();
			ht ["name"] = nameInput.value;
			ht ["pass"] = pwdInput.value;
			// Started on the page title, so the login continues after this popup closes.
			pageTitle.StartCoroutine(pageTitle.LoginAccount(ht));
		} else {
			KPopupMessage.Create (string.Empty, KConfig.Txt ("ui_login_17"), false, null, null, null);
		}
	}

	public void CreateAccountClicked ()
	{
		// The new popup is added as a sibling under this popup's parent and given the page title,
		// which its confirm path needs; this popup closes before the new one opens.
		var pop = NGUITools.AddChild (transform.parent.gameObject, pfCreate).GetComponent<KPopAccountCreate> ();
		pop.pageTitle = pageTitle;
		Close ();
		pop.Open ();
	}

	public void ForgetClicked ()
	{
		var pop = NGUITools.AddChild (transform.parent.gameObject, pfForgetPwd).GetComponent<KPopFogetPassword> ();
		Close ();
		pop.Open ();
	}
}
