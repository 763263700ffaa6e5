/*
 * Renders one mail entry from a JSON object and opens its detail popup on click. UpdateWithJson
 * copies each non-null field into private state and labels. Status 0 selects the new-mail look,
 * and any other value selects the opened look. Receive switches an entry to the opened look in
 * place. The attachment flag shows only when an attachment value is present, and its sprite
 * follows the status.
 */
using UnityEngine;
using LitJson;

public class KUIMailGrid : MonoBehaviour {
	public UILabel titleLable;
	public UILabel sendTitle;
	public UILabel sendLable;
	public UILabel dateLable;
	public UILabel statusLable;
	public UISprite statusIcon;
	public UISprite statusFlag;
	public UISprite itemFlag;
	
	int id;
	int receiver;
	int sender;
	string title;
	string content;
	/// <summary>
	/// 0 selects the new-mail sprites in UpdateWithJson; Receive sets it to 1.
	/// </summary>
	public int status;
	string updateTime;
	string recordTime;
	
	
	public JsonData mailData;
	
	public void update()
	{
	}
	
	/// <summary>
	/// A null argument changes nothing. Null-valued keys are skipped, so their fields and labels
	/// keep values from an earlier call.
	/// </summary>
	public void UpdateWithJson(JsonData mailJson)
	{
		if(mailJson == null)
		{
			return;
		}
		mailData =  mailJson;
		sendTitle.text = KConfig.Txt("ui_mail_06");
		
		if(mailJson["id"] != null)
		{
			id = KPersist.AsInt(mailJson["id"]);
		}
		if(mailJson["receiver"] != null)
		{
			receiver = KPersist.AsInt(mailJson["receiver"]);
		}
		if(mailJson["sender"] != null)
		{
			sender = KPersist.AsInt(mailJson["sender"]);
			// A sender of 0 shows a localized text; others show the raw id.
			if(sender == 0)
			{
				sendLable.text =  KConfig.Txt("ui_mail_13");
			}
			else
			{
				sendLable.text = "SenderId = "+sender.ToString();
			}
		}
		if(mailJson["title"] != null)
		{
			title = mailJson["title"].ToString();
			titleLable.text = title;
		}
		if(mailJson["content"] != null)
		{
			content = mailJson["content"].ToString();
		}
		
		if(mailJson["status"] != null)
		{
			status = KPersist.AsInt(mailJson["status"]);
			if(status == 0)
			{
				statusLable.text =  KConfig.Txt("ui_mail_05");
				statusFlag.gameObject.SetActive(true);
				statusIcon.spriteName = "UI_MailNew";
				statusIcon.SetDimensions(80,69);
				
				// Only this branch sets all button colours to white; the opened branch leaves the
				// button colours as they are.
				UIButton btn = GetComponent<UIButton>();
				btn.defaultColor = new Color(1.0f,1.0f,1.0f);
				btn.hover = new Color(1.0f,1.0f,1.0f);
				btn.pressed = new Color(1.0f,1.0f,1.0f);
				btn.disabledColor = new Color(1.0f,1.0f,1.0f);
				
			}
			else
			{
				statusLable.text =  KConfig.Txt("ui_mail_04");
				statusFlag.gameObject.SetActive(false);
				statusIcon.spriteName = "UI_MailOpen";
				statusIcon.SetDimensions(82,94);
			}
		}
		if(mailJson["updateTime"] != null)
		{
			updateTime = mailJson["updateTime"].ToString();
		}
		if(mailJson["recordTime"] != null)
		{
			recordTime = mailJson["recordTime"].ToString();
			dateLable.text = recordTime;
		}
		
		//初始化 图片的显示
		if(mailJson["attachment"] !=null)
		{
			itemFlag.gameObject.SetActive(true);
		}
		else
		{
			itemFlag.gameObject.SetActive(false);
		}
		
		// Runs after status is parsed, so the sprite matches the status just read, or the previous
		// one if status was null.
		if(itemFlag.gameObject.activeSelf)
		{
			if(status == 1)
				itemFlag.spriteName = "UI_Icon05";
			else
				itemFlag.spriteName = "UI_Icon04";	
		}
		
	}
	
	/// <summary>
	/// Passes the whole stored JSON to the mails page's detail popup.
	/// </summary>
	public void OnClick()
	{
		KDebug.Log("Click "+id.ToString() +" mail");
		KPageMails.pageMailsInstance.PopupDetial(mailData);
		
	}
	
	/// <summary>
	/// Repeats the opened branch of UpdateWithJson; with status now 1, a visible attachment flag
	/// switches to UI_Icon05.
	/// </summary>
	public void Receive()
	{
		status = 1;
		statusLable.text =  KConfig.Txt("ui_mail_04");
		statusFlag.gameObject.SetActive(false);
		statusIcon.spriteName = "UI_MailOpen";
		statusIcon.SetDimensions(82,94);
		
		if(itemFlag.gameObject.activeSelf)
		{
			if(status == 1)
				itemFlag.spriteName = "UI_Icon05";
			else
				itemFlag.spriteName = "UI_Icon04";	
		}
	}
}
