/*
 * Shows the newest chat line in one label, taken from the world channel when m is 0 and from the
 * guild channel otherwise. The static updateWorldLatest and updateGuildLatest read a channel list
 * from KChatTools and store its last entry in shared static fields. Every instance's Update reads
 * those fields each frame, formats the message, and shows the background sprite only while the
 * label has text. Both the update and the display are gated on KConfig.enableLatestMessage and the
 * chat unlock.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class KChatLatest : MonoBehaviour
{
	public UILabel labelMessage;
	
	public static Dictionary<string,object> oldWorldDic = null;
	public static Dictionary<string,object> newWorldDic;
	public UISprite messageBg;
	public int m;
	void Start ()
	{
		messageBg = GetComponentInChildren<UISprite>();
	}
	// Update is called once per frame
	void Update()
	{
		// When the feature is disabled or chat is locked, the label is cleared and hidden on every
		// frame, so stale text does not remain.
		if (!KConfig.enableLatestMessage || !KUnlock.CheckUnlock(KUnlock.UnlockStatus.UnlockChat, false))
		{
			labelMessage.text = string.Empty;
			messageBg.gameObject.SetActive(false);
			return;
		}
		if (m == 0)
		{
			if (newWorldDic == null) {
				labelMessage.text = string.Empty;
			}else if(!newWorldDic.Equals(oldWorldDic)){
				string message = newWorldDic["message"].ToString();
				setContentWithMessage(message);
			}
		}
		else
		{
			if (newGuildDic== null) {
				labelMessage.text = string.Empty;
			}else if(!newGuildDic.Equals(oldGuildDic)){
				string message = newGuildDic["message"].ToString();
				setContentWithMessage(message);
			}
		}
		if(labelMessage.text.Length>0){
			messageBg.gameObject.SetActive(true);
		}else{
			messageBg.gameObject.SetActive(false);
		}
	}
	
	public static void updateWorldLatest(){
		if (!KConfig.enableLatestMessage || !KUnlock.CheckUnlock(KUnlock.UnlockStatus.UnlockChat, false))
		{
			return;
		}
		List<Dictionary<string,object>> chatList = KChatTools.GetChatListDataWithChannel("world");
		if(chatList==null){//消息字典
			return;
		}
		int count =chatList.Count;
		// The last entry of the channel list is taken as the newest message.
		Dictionary<string,object> lastWorldDic = chatList[(count-1)];
		if(lastWorldDic==null){//最新消息
			return;
		}
		newWorldDic = lastWorldDic;
	}
	
	public static Dictionary<string,object> oldGuildDic;
	public static Dictionary<string,object> newGuildDic;
	
	public static void updateGuildLatest(){
		if (!KConfig.enableLatestMessage || !KUnlock.CheckUnlock(KUnlock.UnlockStatus.UnlockChat, false))
		{
			return;
		}
		List<Dictionary<string,object>> chatList = KChatTools.GetChatListDataWithChannel("guild");
		if(chatList==null){//消息字典
			return;
		}
		int count =chatList.Count;
		Dictionary<string,object> lastWorldDic = chatList[(count-1)];
		if(lastWorldDic==null){//最新消息
			return;
		}
		newGuildDic = lastWorldDic;
	}
	
	
	public void setContentWithMessage (string text)
	{
		// The text must be longer than 8 characters. For example, '*#BRT12[hi]' has 11 characters
		// and its '[' is at index 7. The text taken starts at 8 and runs for 11-1-8 = 2
		// characters, giving 'hi' with the final bracket dropped.
		if (text.Length > "*#BR".Length+2+2)
		{
			if (text.Substring(0, "*#BRT".Length).Equals("*#BRT"))
			{
				
				int breakIndex = text.IndexOf("[");
				if (breakIndex <= text.Length - 2)
				{
					string substring = text.Substring(breakIndex + 1, text.Length - 1 - (breakIndex + 1));
					labelMessage.text = substring;
					return;
				}
			}

			string str1 = text.Substring(0, "*#BR".Length);
			if (str1.Equals("*#BR"))
			{
				
				//找到换行符				
				int breakIndex = text.IndexOf("[");
				if (breakIndex <= text.Length - 2)
				{
					string substring = text.Substring(breakIndex + 1, text.Length - 1 - (breakIndex + 1));
					labelMessage.text = substring;
					return;
				}
			}
		}


		// Any other text goes to invite-code detection, which writes the highlighted text into the
		// label itself when a code is found.
		if( KChatListRect.CheckAndUpdateInviteId(text, labelMessage) != null)
		{
			//如果是邀请码
			return ;
		}

		labelMessage.text = text;
	}
}
