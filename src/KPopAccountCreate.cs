/*
 * Popup form that checks a name, password, confirmation and optional email, then does one of three
 * things: creates an account through the page title, binds a tourist account, or updates the email
 * of an existing account. Setting isBind prefills and locks fields for a non-tourist account.
 * ConfirmClicked runs its checks in order and stops with a message at the first failure. Bind and
 * UpdateInfo are coroutines that write the result back into the account singleton and close the
 * popup on a 200 response.
 */
using LitJson;
using System.Collections;
using UnityEngine;
using System.Text.RegularExpressions;

public class KPopAccountCreate : KUIPopup
{
	
	public UIInput nameInput;
	public UIInput pwdInput;
	public UIInput confirmPwdInput;
	public UIInput mailInput;
	public UIButton confirmBtn;
	public KPageTitle pageTitle;

	private bool _isBind;
	public bool isBind
	{
		// For a non-tourist bind, the name and both password inputs are filled and their colliders
		// destroyed so they cannot be edited; an existing email also locks the mail input and
		// disables confirm. Both password fields get the same fixed text, so the length and match
		// checks in ConfirmClicked pass; that path sends only the email.
		set{
			_isBind = value;
			if (_isBind)
			{
				if(!KAccount.Instance().IsTourist)
				{
					if(KAccount.Instance().email != null && KAccount.Instance ().email.Length > 0)
					{
						Destroy(mailInput.GetComponent<BoxCollider>());
						mailInput.value = KAccount.Instance ().email;
						confirmBtn.isEnabled = false;
					}
					nameInput.value = KAccount.Instance ().name;
					pwdInput.value = confirmPwdInput.value = "123456";
					Destroy(nameInput.GetComponent<BoxCollider>());
					Destroy(pwdInput.GetComponent<BoxCollider>());
					Destroy(confirmPwdInput.GetComponent<BoxCollider>());
				}
			}
			
		}
		get{return _isBind;}
	}
	
	public override void Init ()
	{
		base.Init ();
		nameInput.defaultText = KConfig.Txt ("ui_login_15");
		pwdInput.defaultText = KConfig.Txt ("ui_login_16");
		confirmPwdInput.defaultText = KConfig.Txt ("ui_login_18");
		mailInput.defaultText = KConfig.Txt ("ui_login_19");
		nameInput.onChange.Add (new EventDelegate (this, "OnNameInputChange"));
		mailInput.onChange.Add (new EventDelegate (this, "OnMailInputChange"));

	}

	void OnNameInputChange ()
	{
		KUtil.OnInputChange (nameInput);
	}

	void OnMailInputChange ()
	{
		KUtil.OnInputChange (mailInput);
	}

	public void ConfirmClicked ()
	{
		if (nameInput.value.Length == 0 || pwdInput.value.Length == 0) {
			KPopupMessage.Create (string.Empty, KConfig.Txt ("ui_login_17"), false, null, null, null);
			return;
		}
		// Name must be 4 to 12 ASCII letters or digits, so 'abc1' passes and 'ab_c' fails; the
		// password pattern below allows 6 to 10.
		Regex regName = new Regex("^[a-zA-Z0-9]{4,12}$");
		if(!regName.IsMatch(nameInput.value))
		{
			KPopupMessage.Create (string.Empty, KConfig.Txt ("ui_login_20"), false, null, null, null);
			return;
		}
		Regex regPw = new Regex("^[a-zA-Z0-9]{6,10}$");
		if(!regPw.IsMatch(pwdInput.value))
		{
			KPopupMessage.Create (string.Empty, KConfig.Txt ("ui_login_21"), false, null, null, null);
			return;
		}
		if (pwdInput.value != confirmPwdInput.value) {
			KPopupMessage.Create (string.Empty, KConfig.Txt ("ui_login_22"), false, null, null, null);
			return;
		}

		Hashtable ht = new Hashtable ();
		ht ["name"] = nameInput.value;
		ht ["pass"] = pwdInput.value;
		bool hasMail = false;
		// A non-empty email that fails the pattern is left out of the request here; each branch
		// below decides whether that counts as an error.
		if (mailInput.value.Length > 0) {
			string strReg = @"^\s*[\w\-\+_']+(\.[\w\-\+_']+)*\@[A-Za-z0-9]([\w\.-]*[A-Za-z0-9])?\.[A-Za-z][A-Za-z\.]*[A-Za-z]$";
			Regex reg = new Regex (strReg, RegexOptions.IgnoreCase);
			if (reg.IsMatch (mailInput.value)) {
				hasMail = true;
				ht ["email"] = mailInput.value;
			}
		} 
		if(isBind)
		{
			if(KAccount.Instance().IsTourist)
			{
				if(mailInput.value.Length > 0 && !hasMail)
				{
					KPopupMessage.Create (string.Empty, KConfig.Txt ("ui_login_23"), false, null, null, null);
					return;
				}
				StartCoroutine (Bind (ht));	
				
			} else
			{
				// Binding an existing account requires a valid email, since updating it is the
				// only change sent.
				if(!hasMail)
				{
					KPopupMessage.Create (string.Empty, KConfig.Txt ("ui_login_23"), false, null, null, null);
					return;
				}
				StartCoroutine (UpdateInfo());
			}
		}
		else
		{
			if (mailInput.value.Length > 0 && !hasMail) {
				KPopupMessage.Create (string.Empty, KConfig.Txt ("ui_login_23"), false, null, null, null);
				return;
			}
			// The coroutine runs on the page title, so it keeps going even if this popup is
			// destroyed.
			pageTitle.StartCoroutine (pageTitle.CreateAccount (ht));
		}
	}

	public void CancelClicked ()
	{
		Close ();
	}

	IEnumerator Bind (Hashtable t)
	{
		KConnectorApi api = new KConnectorApi ();

		yield return api.Request ("account.accountHandler.bindAccount", t);
		KResponse<JsonData> res = api.LastResponse ();
		// Two codes get their own messages; any other non-200 code ends with no feedback and
		// leaves the popup open.
		if (res.code == 2014) {
			KPopupMessage.Create (KConfig.Txt ("ui_hero_18"), KConfig.Txt ("ui_login_12"), false, null, null, null);
			yield break;
		}
		if (res.code == 2015){
			KPopupMessage.Create (KConfig.Txt ("ui_hero_18"), KConfig.Txt ("ui_player_18"), false, null, null, null);
			yield break;
		}
		if (res.code != 200) {
			yield break;
		}

		KMainUI.CreateFloatMsg (KConfig.Txt ("ui_player_16"),0,0,0);
		KAccount.Instance ().name = nameInput.value;
		if (mailInput.value.Length > 0) {
			// The email key exists only when the mail matched the pattern, and the tourist branch
			// has already rejected any non-empty mail that did not.
			KAccount.Instance ().email = t ["email"].ToString ();
		}
		Close ();
	}

	IEnumerator UpdateInfo()
	{
		Hashtable t = new Hashtable ();
		t ["email"] = mailInput.value;
		KConnectorApi api = new KConnectorApi ();
		yield return api.Request ("account.accountHandler.updateAccount", t);
		KResponse<JsonData> res = api.LastResponse ();
		if (res.code != 200) {
			yield break;
		}
		KAccount.Instance ().email = mailInput.value;
		Close ();
	}
}
