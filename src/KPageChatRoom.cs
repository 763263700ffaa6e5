/*
 * A chat popup with three channels: world (1), guild (2) and private (3). Opening it with a tab
 * registers this GameObject with KChatTools, then switches tab. Switching restyles the buttons,
 * resets the input and rebuilds the message list from KChatTools' cached data for that channel.
 * UpdateChatList is the incremental path: it drops rects older than the oldest cached message and
 * appends ones newer than the last shown. chatRects holds the shown rects in the order they were
 * added, and each rect's GameObject name comes from its message index so the grid sorts them by
 * name.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using LitJson;

public class KPageChatRoom : KUIPopup
{
	public static bool isGoToPvpReplay = false;

	public static void OpenChatRoom(int tabIndex = 1)
	{
		if(KChatTools.chatHost.CompareTo(string.Empty) == 0 || KChatTools.chatPort == 0){
			return;
		}
		KMainUI.OpenChatRoom(tabIndex);
	}

	public UIGrid chatList;
	public GameObject pfChatListRect;
	public UIInput chatInput;
	public UILabel targetLabel;
	public UIScrollView scrollView;
	public GameObject priceContent;

	public UIButton worldButton;
	public UIButton guildButton;
	public UIButton privateButton;
	public UIButton sendButton;

	public UILabel worldButtonLabel;
	public UILabel guildButtonLabel;
	public UILabel privateButtonLabel;
	public UILabel sendButtonLabel;

	/// <summary>
	/// Starts at 0, which matches no tab, so the first SwitchToTab call with 1, 2 or 3 always gets
	/// past its same-tab check.
	/// </summary>
	private int curType = 0;
	//存取目前顯示的chatListRect
	private List<GameObject> chatRects = new List<GameObject>();
	//目前是第幾個chat訊息
	private int firstMessageIndex = 0;

	private int selectTargetId = 0;
	private string selectTargetName = string.Empty;

	/// <summary>
	/// Input length after the previous change. InputOnChange uses it so the limit warning appears
	/// only on a further change while already at 50 characters.
	/// </summary>
	private int lastInputCount = 0;

	public override void Init()
	{
		base.Init();
		chatInput.defaultText = KConfig.Txt("ui_chat_06"); // 短文本
		chatInput.onChange.Add(new EventDelegate(this, "InputOnChange"));

		worldButtonLabel.text = KConfig.Txt("ui_chat_01");
		guildButtonLabel.text = KConfig.Txt("ui_chat_02");
		privateButtonLabel.text = KConfig.Txt("ui_chat_03");

		sendButtonLabel.text = KConfig.Txt("ui_chat_05");
	}

	public void OpenWithTabIndex(int tabIndex = 1)
	{
		base.Open();
		// Puts the scroll view's panel one depth above this popup's Depth, so the message list
		// draws over the popup.
		scrollView.gameObject.GetComponent<UIPanel>().depth = Depth + 1;
		// Registers this page with KChatTools before the first tab switch. Close unregisters it
		// through ClosePageChatRoom.
		KChatTools.OpenPageChatRoom(this.gameObject);
		SwitchToTab(tabIndex);
		chatInput.characterLimit = 50;
		targetLabel.text = KConfig.Txt("ui_chat_04");
	}

	public override void Close()
	{
		KChatTools.ClosePageChatRoom();
		base.Close();
	}

	public void SwitchToTab(int tType){
		// Clicking the tab that is already open returns here, so the typed text and the list are
		// kept.
		if(curType == tType){
			return;
		}

		//設定目前的頻道
		curType = tType;

		//操作UI
		UpdatePage();
		// Restores the placeholder. SendButtonClicked treats label text equal to defaultText as
		// having nothing to send.
		chatInput.label.text = chatInput.defaultText; 
		chatInput.value = string.Empty;

		//重置並更新聊天訊息
		ResetAndUpdateChatList();

		//滾到底部
		scrollView.ResetPosition();
	}

	//更新頻道按鈕的外觀
	public void UpdatePage()
	{
		// All three tabs are first reset to the unselected sprite and the send colour is reset, so
		// a greyed send button from the guild tab does not carry over. The current tab is then
		// highlighted below.
		worldButton.normalSprite = "UI_Button_016";
		guildButton.normalSprite = "UI_Button_016";
		privateButton.normalSprite = "UI_Button_016";
		sendButton.ResetDefaultColor();
		if(curType == 1){//world
			UISprite bkSp = chatInput.GetComponent<UISprite>();
			// The world tab narrows the input to 400 to make room for the price box. The other
			// tabs use 560 and hide the box.
			bkSp.SetDimensions(400,50);
			priceContent.SetActive(true);
			UILabel priceLabel = priceContent.GetComponentInChildren<UILabel>();
			if(priceLabel != null){
				UISprite cSp = priceContent.transform.FindChild("Icon").GetComponent<UISprite>();
				// With no free chats left, the label shows the world chat price next to its icon.
				// Otherwise it shows the remaining free count and flattens the icon to zero X
				// scale.
				if(KChatTools.freeChatCount == 0){
					priceLabel.text = KChatTools.worldChatPrice.ToString();
					if(cSp != null){
						cSp.transform.localScale = new Vector3(1f,1f,1f);
					}
				}
				else{
					priceLabel.text = KConfig.Txt("ui_gacha_07") + KConfig.Txt("ui_mail_11") + KChatTools.freeChatCount.ToString() + KConfig.Txt("ui_mail_12");
					if(cSp != null){
						cSp.transform.localScale = new Vector3(0f,1f,1f);
					}
				}
			}
			worldButton.normalSprite = "UI_Button_017";
		}
		else{
			UISprite bkSp = chatInput.GetComponent<UISprite>();
			bkSp.SetDimensions(560,50);
			priceContent.SetActive(false);
			if(curType == 2){//guild
				guildButton.normalSprite = "UI_Button_017";
				// The greyed colour is only a look: the button still calls SendButtonClicked,
				// which shows the no-guild message.
				if(KChatTools.joinGuildChannel == false){
					sendButton.defaultColor = sendButton.disabledColor;
				}
			}
			else{//private
				privateButton.normalSprite = "UI_Button_017";
			}
		}
	}

	//清空頻道訊息列表
	public void ResetAndUpdateChatList()
	{
		EmptyGrid(chatList);
		// chatRects is emptied together with the grid's children so it mirrors what is shown.
		chatRects.RemoveRange(0,chatRects.Count);

		List<Dictionary<string, object>> chatDatas = KChatTools.GetChatListDataWithChannel(GetKeyWithType(curType));
		if(chatDatas != null){
			for(int i = 0; i < chatDatas.Count; i++){
				Dictionary<string, object> tDic = chatDatas[i];
				KChatListRect chatListRect = AddRectWithData(tDic);
				//複正順
				int tIndex = int.Parse(tDic["index"].ToString());
				// Example: index 5 gives the name "9995" and index 6 gives "9994". Among names
				// with the same digit count, a higher index gives a smaller name.
				chatListRect.gameObject.name = (10000 - tIndex).ToString();
			}
		}
		
		//如果chatList複正順排列
		chatList.sorting = UIGrid.Sorting.Alphabetic;
		chatList.repositionNow = true;
		chatList.Reposition();
	}
	
	//更新頻道訊息列表
	public void UpdateChatList()
	{
		List<Dictionary<string, object>> chatDatas = KChatTools.GetChatListDataWithChannel(GetKeyWithType(curType));
		if(chatDatas != null){
			if(chatDatas.Count > 0){
				// The first cached entry is the oldest message still held. Rects with a lower
				// index are removed, and AddRect then appends anything newer than the last rect.
				// An empty list changes nothing.
				int firId = int.Parse(chatDatas[0]["index"].ToString());
					RemoveRect(firId);
					AddRect();
					
					//如果chatList複正順排列
					chatList.sorting = UIGrid.Sorting.Alphabetic;
					chatList.repositionNow = true;
					chatList.Reposition();
			}
		}
	}

	//根據訊息data增加新的訊息列表項目
	public KChatListRect AddRectWithData(Dictionary<string, object> dic)
	{
		KChatListRect chatListRect = NGUITools.AddChild(chatList.gameObject, pfChatListRect).GetComponent<KChatListRect>();
		chatListRect.UpdateWithData(dic);
		// AddRect reads the last element as the newest message shown, so rects must be appended in
		// index order.
		chatRects.Add(chatListRect.gameObject);
		
		// Wires the rect to the scroll view so that dragging on a message scrolls the list.
		UIDragScrollView dsv =  chatListRect.GetComponent<UIDragScrollView>();
		dsv.scrollView = scrollView;
		chatListRect.AddDragScroll(scrollView);
		return chatListRect;
	}

	//增加新的訊息列表項目
	public void AddRect()
	{
		// Stays 0 when nothing is shown, so every cached message up to the newest counts as new.
		int lastRectId = 0;
		
		if(chatRects.Count > 0){
			KChatListRect chatRect = chatRects[chatRects.Count - 1].GetComponent<KChatListRect>();
			lastRectId = int.Parse(chatRect.RectInfo["index"].ToString());
		}
		
		List<Dictionary<string, object>> chatDatas = KChatTools.GetChatListDataWithChannel(GetKeyWithType(curType));
		// Requires a non-null, non-empty list; UpdateChatList checks this before calling.
		int maxRectId = int.Parse(chatDatas[chatDatas.Count - 1]["index"].ToString());
		
		// Example: last shown index 12 and newest cached index 15 give addCount 3, so the last
		// three cached entries (positions Count-3 to Count-1) are appended. This relies on cached
		// indices being consecutive.
		int addCount = maxRectId - lastRectId;
		if(addCount <= 0){
			return;
		}
		
		for(int i = 0; i < addCount; i++){
			int dIndex = chatDatas.Count - addCount + i;
			Dictionary<string, object> dic = chatDatas[dIndex];
			KChatListRect chatListRect = AddRectWithData(dic);
			//複正順
			int tIndex = int.Parse(dic["index"].ToString());
			chatListRect.gameObject.name = (10000 - tIndex).ToString();
		}
	}

	//移除訊息列表項目
	public void RemoveRect(int fIndex)
	{
		List<GameObject> removeList = new List<GameObject>();
		
		// Scans from the end and collects matching rects, then removes them from chatRects after
		// the scan. Destroy takes effect later in the frame, so SetActive(false) hides each rect
		// at once.
		for(int i = chatRects.Count; i > 0; i--){
			KChatListRect chatListRect = chatRects[i - 1].GetComponent<KChatListRect>();
			if(int.Parse(chatListRect.RectInfo["index"].ToString()) < fIndex){
				removeList.Add(chatListRect.gameObject);
				chatListRect.gameObject.SetActive(false);
				Destroy(chatListRect.gameObject);
			}
		}
		
		for(int i = 0; i < removeList.Count; i++){
			GameObject removeObj = removeList[i];
			chatRects.Remove(removeObj);
		}

		removeList.Clear();
	}

	public string GetKeyWithType(int type)
	{
		if(type == 1){
			return "world";
		}
		else if(type == 2){
			return "guild";
		}
		else if(type == 3){
			return "private";
		}
		// Any other type falls back to the world channel.
		return "world";
	}

	public void SelectTargetWithId(int sId, string sName)
	{
		selectTargetId = sId;
		selectTargetName = sName;
		// An empty name clears the label back to the default prompt. A non-zero id marks a private
		// target for the next send.
		if(sName.CompareTo(string.Empty) != 0){
			targetLabel.text = selectTargetName;
		}
		else{
			targetLabel.text = KConfig.Txt("ui_chat_04");
		}
	}

	public void SendMessageDown(){
		if(curType != 3){
		}
	}

	public void CloseButtonClicked()
	{
		Close();
	}

	public void SendButtonClicked()
	{
		// Guild sends are refused with a floating message when no guild channel has been joined.
		if(curType == 2 && KChatTools.joinGuildChannel == false){
			KDebug.Log("no guild");
			KMainUI.CreateFloatMsg(KConfig.Txt("ui_guild_138"));
			return;
		}

		if(chatInput.label.text.CompareTo(chatInput.defaultText) != 0){
			// A selected target overrides the current tab. The page switches to private, sends
			// with the target's id and name, then clears the input and the selection.
			if(selectTargetId != 0){
				SwitchToTab(3);
				KChatTools.ChatSend(GetKeyWithType(3),chatInput.label.text,selectTargetId.ToString(),selectTargetName,null,null);
				chatInput.label.text = chatInput.defaultText; 
				chatInput.value = string.Empty;
				//滾到底部
				scrollView.ResetPosition();
				SelectTargetWithId(0, string.Empty);
			}
			else{
				if(curType != 3){
					// World chat with no free sends left needs enough soul for the price. If the
					// check fails, the text stays in the input. Private messages with no target
					// are never sent.
					if(KChatTools.freeChatCount == 0 && curType == 1 && KMainUI.CheckSoulIsEnough(KChatTools.worldChatPrice) == false){
						return;
					}
					KChatTools.ChatSend(GetKeyWithType(curType),chatInput.label.text,null,null,null,null);
					chatInput.label.text = chatInput.defaultText; 
					chatInput.value = string.Empty;
					//滾到底部
					scrollView.ResetPosition();
				}
			}
		}
	}

	public void WorldButtonClicked()
	{
		SwitchToTab(1);
	}

	public void GiuldButtonClicked()
	{
		SwitchToTab(2);
	}

	public void PrivateButtonClicked()
	{
		SwitchToTab(3);
	}

	public void TargetLabelClicked()
	{
		SelectTargetWithId(0, string.Empty);
	}

	public void InputOnChange()
	{
		KUtil.OnInputChange(chatInput);
		// characterLimit is 50, so typing the 50th character (previous length 49) gives no
		// warning. The next change, with the previous length at 50, shows the popup and drops
		// focus.
		if(chatInput.text.Length >= 50 && lastInputCount >= 50){
			KPopupMessage.Create("", KConfig.Txt("ui_chat_06"));
			chatInput.RemoveFocus();
		}
		lastInputCount = chatInput.text.Length;
	}
	
}
