/*
 * Shows a text popup for sharing a message to the world or guild chat and passes the typed text
 * back, by SendMessage, to an object and method given by the caller. lastText and lastChannel are
 * static, so the last text and the chosen channel stay readable after the popup closes. The price
 * line shows either the world chat price, in red when the player's soul is short, or the number of
 * free messages left. The OK button later checks that red color.
 */
using UnityEngine;

public class KPopupInputToShare: KUIPopup
{
	public UILabel lbTitle;
	public UILabel lbBtnOk;
	public UILabel lbBtnCancel;
	public UIInput ipContent;

	public UILabel lbBtnWorld;
	public UILabel lbBtnGuild;

	public UISprite spWorldFlag;
	public UISprite spGuildFlag;

	public static string lastText = string.Empty;
	public static string lastChannel = "world";

	public GameObject priceContent;

	public GameObject cbkObj;
	public string cbkFunc;
	
	private int lastInputCount = 0;

	/// <summary>
	/// Creates the popup under the UI root from its prefab and sets it up in one call.
	/// </summary>
	public static void CreateAndPopupToInputShare(GameObject callbackObj, string callbackFunc)
	{
		KPopupInputToShare pop = NGUITools.AddChild(KMainUI.UIRoot().gameObject, KPrefabSet.Instance().pfPopupInputToShare).GetComponent<KPopupInputToShare>();
		pop.PopupToInput(callbackObj, callbackFunc);
	}

	public void PopupToInput(GameObject callbackObj, string callbackFunc)
	{
		cbkObj = callbackObj;
		cbkFunc = callbackFunc;
		
		spWorldFlag.gameObject.SetActive(true);
		spGuildFlag.gameObject.SetActive(false);
		// The channel is reset to world on each popup, even when the world flag is then hidden
		// because the player has not joined that channel.
		lastChannel = "world";
		
		lbBtnWorld.text = KConfig.Txt("ui_chat_01");
		lbBtnGuild.text = KConfig.Txt("ui_chat_02");
		lbTitle.text = KConfig.Txt("ui_pvp_37");
		lbBtnOk.text = KConfig.Txt("23_confirm");
		lbBtnCancel.text = KConfig.Txt("24_cancel");
		ipContent.defaultText = KConfig.Txt("ui_chat_06");
		ipContent.label.overflowMethod = UILabel.Overflow.ClampContent;
		
		ipContent.onChange.Add(new EventDelegate(this, "InputOnChange"));
		
		if (!KChatTools.joinWorldChannel)
		{
			spWorldFlag.gameObject.SetActive(false);
			lbBtnWorld.color = Color.gray;
		}
		else
		{
			lbBtnWorld.color = Color.white;
		}
		
		if (!KChatTools.joinGuildChannel)
		{
			lbBtnGuild.color = Color.gray;
		}
		else
		{
			lbBtnGuild.color = Color.white;
		}


		UILabel priceLabel = priceContent.GetComponentInChildren<UILabel>();
		if (priceLabel != null) 
		{ 
			UISprite icon = priceContent.transform.FindChild("Icon").GetComponent<UISprite>();

			if (KChatTools.freeChatCount == 0) 
			{
				priceLabel.text = KChatTools.worldChatPrice.ToString();
				if(icon != null)
				{
					// While free messages remain, the icon is hidden by scaling its width to 0; it
					// is restored to 1 when the price applies.
					icon.transform.localScale = new Vector3(1f, 1, 1);
				}

				if (KPlayer.GetInstance().soul < KChatTools.worldChatPrice)
				{
					priceLabel.color = Color.red;
				}


			}
			else
			{
				priceLabel.text = KConfig.Txt("ui_gacha_07") + KConfig.Txt("ui_mail_11") + KChatTools.freeChatCount + KConfig.Txt("ui_mail_12"); 
				if(icon != null)
				{
					icon.transform.localScale = new Vector3(0f, 1, 1);
				}
			}


		} 
		
		Open();
	}
	
	public void ButtonOkClicked()
	{
		if (lastChannel == "world")
		{
			UILabel priceLabel = priceContent.GetComponentInChildren<UILabel>();
			// A red price label means the soul is short. In battle only a message is shown, and
			// elsewhere CheckSoulIsEnough is called; nothing is sent in either case.
			if (priceLabel.color == Color.red)
			{
				if (KBattleController.isInBattleScene())
				{
					KPopupMessage.Create(string.Empty, KConfig.Txt("ui_player_27"), false, null, null, null);
					return;
				}
				else
				{
					KMainUI.CheckSoulIsEnough(KChatTools.worldChatPrice);
					return;
				}
			}
		}
		
		

		lastText = ipContent.label.text;
		// The placeholder text is not kept as the last text, but the callback still receives the
		// label's text as shown.
		if (lastText == KConfig.Txt("ui_chat_06"))
		{
			lastText = string.Empty;
		}
		
		// With DontRequireReceiver, a missing callback method is ignored rather than reported.
		cbkObj.SendMessage(cbkFunc, ipContent.label.text, SendMessageOptions.DontRequireReceiver);
		Close();
	}
	
	public void ButtonCancelClicked()
	{
		Close();
	}
	
	public void SelectWorld()
	{
		if (!KChatTools.joinWorldChannel)
		{
			return;
		}
		spWorldFlag.gameObject.SetActive(true);
		spGuildFlag.gameObject.SetActive(false);
		lastChannel = "world";
	}
	
	public void SelectGuild()
	{
		if (!KChatTools.joinGuildChannel)
		{
			return;
		}
		spWorldFlag.gameObject.SetActive(false);
		spGuildFlag.gameObject.SetActive(true);
		lastChannel = "guild";
	}
	
	public void InputOnChange()
	{
		KUtil.OnInputChange(ipContent);
		
		// The warning needs the length to be at least 50 on this change and on the one before, so
		// the first change that reaches 50 passes without it.
		if (ipContent.text.Length >= 50 && lastInputCount >= 50)
		{
			KPopupMessage.Create(string.Empty, KConfig.Txt("ui_chat_06"), false, null, null, null);
			ipContent.RemoveFocus();
		}
		lastInputCount = ipContent.text.Length;
	}
}
