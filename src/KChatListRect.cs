/*
 * Fills one chat row from a message dictionary: the time with a day prefix, the name and optional
 * battle target, level, avatar icon, guild role and content. SetContent classifies the content as
 * a battle report (type 1), an invite code (type 2) or a three-round battle report (type 3). It
 * keeps the share id and the attack and win digits for later. A click then opens a replay prompt
 * or a friend search, and ReplayBattle sends the stored values to the matching PVP tool.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using System.Text.RegularExpressions;

public class KChatListRect : MonoBehaviour
{
	public GameObject pfHeroface;
	public KUIPlayerIcon heroHead;
	public UILabel levelLabel, nameLabel,guildLabel;
	public UILabel targetLabel, timeLabel, contentLabel;
	public int PlayerId;
	public LitJson.JsonData MessageData;
	public Dictionary <string,object> RectInfo;
	
	/// <summary>
	/// The default 0 means plain text, and OnClick ignores it. SetContent writes 1, 2 or 3 only
	/// when a format matches.
	/// </summary>
	private int messageType;
	private string shareIdInMessage;
	private int isAttack;
	private int isWin;
	/// <summary>
	/// This is the round passed to a three-round replay. It stays 1 until AskReplayPvp3Battle sets
	/// it.
	/// </summary>
	private int round = 1;
	
	public void UpdateWithData(Dictionary<string,object> dic)
	{

		RectInfo = dic;
		
		if (dic.ContainsKey("playerId"))
		{
			PlayerId = int.Parse(dic["playerId"].ToString());
		}
		if (dic.ContainsKey("time"))
		{
			int time = int.Parse(dic["time"].ToString());
			
			//转换成小时制
			time = KUtil.ModifyTimeWithServerTimezoneOffset(time);
			// Appending seven zeros multiplies the seconds by 10^7 to get DateTime ticks (100 ns
			// each). For example, 3661 becomes 36610000000 ticks, which formats as 1:01:01 because
			// the hour has no padding.
			string data = time.ToString() + "0000000";
			DateTime dt = new DateTime(long.Parse(data));
			string str1 = string.Format("{0:D0}:{1:D2}:{2:D2}", dt.Hour, dt.Minute, dt.Second);
			
			//获取转换前的日期
			int day = dt.DayOfYear;
			
			//获取转换后的日期
			time = KUtil.ModifyTimeWithServerTimezoneOffset(KUtil.NowServerTimestamp());
			string time2 = time.ToString() + "0000000";
			DateTime dt2 = new DateTime(long.Parse(time2));
			int day2 = dt2.DayOfYear;
			
			//计算间隔天数
			string prefix = String.Empty;
			// The prefix is set only when the message's day of year is earlier than now. A gap of
			// 1 or 2 uses fixed texts. From day 40 to day 45, for example, it gives '5' followed
			// by the ui_chat_09 text.
			if(day < day2)
			{
				int diff = day2 - day;
				if(diff == 1)
				{
					prefix = KConfig.Txt("ui_chat_07");//昨天
				}
				else if(diff == 2)
				{
					prefix = KConfig.Txt("ui_chat_08");//前天
				}
				else
				{
					prefix = (day2 - day).ToString() + KConfig.Txt("ui_chat_09");//天前
				}
			}
			
			timeLabel.text = prefix + str1;
		}
		
		//聊天名字高亮
		nameLabel.color = Color.white;
		
		if (dic.ContainsKey("playerName")) 
		{
			nameLabel.text = dic["playerName"].ToString();
			if (KPlayer.Instance().id == PlayerId) {
				nameLabel.color = Color.yellow;
			}
		}
		
		//战报高亮
		targetLabel.transform.gameObject.SetActive(false);
		
		if (dic.ContainsKey("targetName"))
		{
			// A target makes this a battle line. The sender's highlight is dropped, and yellow
			// marks the name only when the current player is the target.
			nameLabel.color = Color.white;
			targetLabel.transform.gameObject.SetActive(true);	
			targetLabel.text = dic["targetName"].ToString();
			
			if (KPlayer.Instance().id == int.Parse(dic["targetId"].ToString())) {
				nameLabel.color = Color.yellow;
			}		
		}
		
		if (dic.ContainsKey("message"))
		{
			SetContent(dic["message"].ToString());
		}
		if (dic.ContainsKey("data"))
		{
			MessageData = (LitJson.JsonData)dic["data"];
		}
		
		if (dic.ContainsKey("level"))
		{
			levelLabel.text = dic["level"].ToString();
		}
		else
		{
			levelLabel.text = "0";
		}
		
		// The icon is created once per row and reused on later updates. It sits left of the text
		// at 80% scale.
		if (heroHead == null)
		{
			heroHead =
				NGUITools.AddChild(gameObject, KPrefabSet.Instance().pfPlayerIcon).GetComponent<KUIPlayerIcon>();
			heroHead.transform.localPosition = new Vector3(-370, 0, 0);
			heroHead.transform.localScale = new Vector3(0.8f, 0.8f, 1);
		}
		
		if (dic.ContainsKey("avatar"))
		{
			heroHead.SetIcon(int.Parse(dic["avatar"].ToString()));
		}
		
		if (dic.ContainsKey("privileges"))
		{
			guildLabel.gameObject.SetActive(true);
			
			int roleCode = 0;
			// A role value that cannot be parsed falls back to 0 before the lookup.
			if(!int.TryParse(dic["privileges"].ToString(), out roleCode))
			{
				roleCode = 0;
			}
			
			guildLabel.text = KGuild.StringForRole(roleCode);
		}
		else
		{
			guildLabel.gameObject.SetActive(false);
		}
	}
	
	public void SetContent(string text)
	{
		if (text.Length > "*#BR".Length+2+2)
		{
			if (text.Substring(0, "*#BRT".Length).Equals("*#BRT"))
			{
				int breakIndex = text.IndexOf("[");
				int attackValue, winValue;

				// For the '*#BRT' form, the two characters before '[' must be digits (attack, then
				// win), and at least one character must follow '['.
				if (breakIndex >= "*#BRT".Length + 2 && breakIndex <= text.Length - 2
					&& int.TryParse(text.Substring(breakIndex - 2, 1), out attackValue)
					&& int.TryParse(text.Substring(breakIndex - 1, 1), out winValue))
				{
					messageType = 3;

					string shareId = text.Substring( "*#BRT".Length, breakIndex - "*#BRT".Length - 2);
					shareIdInMessage = shareId;
					
					isAttack = attackValue;
					isWin = winValue;

					string substring = text.Substring(breakIndex + 1, text.Length - 1 - (breakIndex + 1));
					contentLabel.text = substring;
					
					// Unlike type 1, a type 3 row gets a KUIChatContentLabel that points back to
					// this rect, plus a collider sized to the label, so the content label itself
					// can take input.
					KUIChatContentLabel script = contentLabel.gameObject.AddComponent<KUIChatContentLabel>();
					script.chatRect = this;
					
					contentLabel.gameObject.AddComponent<BoxCollider>();
					contentLabel.ResizeCollider();
					return;
				}
			}
			else
			{
				string str1 = text.Substring(0, "*#BR".Length);
				if (str1.Equals("*#BR"))
				{
					//找到换行符				
					int breakIndex = text.IndexOf("[");
					int attackValue, winValue;

					// For example, in '*#BR98710[Won]' the '[' is at index 9. Attack is '1' and
					// win is '0'. The share id is Substring(4, 9-4-2), which is '987', and the
					// content is Substring(10, 3), which is 'Won'.
					if (breakIndex >= "*#BR".Length + 2 && breakIndex <= text.Length - 2
						&& int.TryParse(text.Substring(breakIndex - 2, 1), out attackValue)
						&& int.TryParse(text.Substring(breakIndex - 1, 1), out winValue))
					{
						messageType = 1;
		
						string shareId = text.Substring( "*#BR".Length, breakIndex - "*#BR".Length - 2);
						shareIdInMessage = shareId;
						
						isAttack = attackValue;
						isWin = winValue;
						
						string substring = text.Substring(breakIndex + 1, text.Length - 1 - (breakIndex + 1));
						contentLabel.text = substring;
						return;
					}
				}
			}
		}

		// This step is reached by plain text and by report prefixes whose layout fails. A failed
		// '*#BRT' text is not retried as '*#BR'.
		string invitedID = CheckAndUpdateInviteId(text, contentLabel);
		if( invitedID != null )
		{
			messageType = 2;
			shareIdInMessage = invitedID;
			return ;
		}
		
		contentLabel.text = text;
		
	}

	public static string CheckAndUpdateInviteId(string text, UILabel label)
	{
		// The first pattern finds six uppercase letters or digits with no such character next to
		// them, so longer runs do not match. Its match can include one boundary character on each
		// side, which the second pattern strips off.
		Regex regex = new Regex(@"([^A-Z0-9]|^)[A-Z0-9]{6}([^A-Z0-9]|$)");
		Match match = regex.Match(text);

		if(match.Value == null || match.Value == string.Empty)
		{
			return null;
		}

		regex = new Regex(@"[A-Z0-9]{6}");
		match = regex.Match(match.Value);
		if(match.Value == null || match.Value == string.Empty)
		{
			return null;
		}

		// For example, 'join AB12CD now' becomes 'join [EDC06D][u]AB12CD[/u][-] now' using NGUI
		// colour and underline tags, and 'AB12CD' is returned. With no code, the label is left
		// unchanged and null is returned.
		string invitedId = match.Value.Substring(match.Value.Length - 6, 6);
		int invitedIdStartIndex = text.IndexOf(invitedId);
	
		string prefix = text.Substring(0, invitedIdStartIndex);
		string postfix = text.Substring(invitedIdStartIndex + 6, text.Length - (invitedIdStartIndex + 6));
		
		string temp = prefix;
		temp += "[EDC06D]";
		temp += "[u]";
		temp += invitedId;
		temp += "[/u]";
		temp += "[-]";
		temp += postfix;
		
		label.text = temp;

		return invitedId;
	}
	
	public void OnClick()
	{
		if (messageType == 1) {
			// The popup receives this rect and the method name 'ReplayBattle' as its callback.
			KPopupMessage.Create(string.Empty, KConfig.Txt("ui_pvp_38"), true, this, "ReplayBattle", KConfig.Txt("ui_pvp_39"));
		} else if (messageType == 2) {
			// Clicking your own invite code does nothing. Otherwise the chat room is closed, a
			// friend search runs with the code, and the chat room is reopened.
			if (shareIdInMessage == KPlayer.Instance().inviteCode) {
				return;
			}
			KChatTools.ClosePageChatRoom();
			KFriendTools.SearchFriend(shareIdInMessage, false);
			KChatTools.OpenPageChatRoom(null);
		}
	}

	public void AskReplayPvp3Battle(int round)
	{
		// Only type 3 rows respond, and the chosen round is kept for ReplayBattle.
		if( messageType == 3 )
		{
			this.round = round;
			KPopupMessage.Create(string.Empty, KConfig.Txt("ui_pvp_38"), true, this, "ReplayBattle", KConfig.Txt("ui_pvp_39"));
		}
	}

	public void ReplayBattle()
	{
		//关掉
		KChatTools.ClosePageChatRoom();
		KPageChatRoom.isGoToPvpReplay = true;
		
		int battleID = 0;
		// A share id that is not a number leaves battleID at 0.
		int.TryParse(shareIdInMessage, out battleID);
		if( messageType == 3 )
		{
			KPVP3Tools.ShareTools().DoGetBattleReplay(battleID, isAttack, isWin, round);
		}
		else
		{
			KPVPTools.GetBattleReplay(battleID, isAttack, isWin);
		}
	}
	
	public void AddDragScroll (UIScrollView scroll)
	{
		contentLabel.gameObject.AddComponent<UIDragScrollView>().scrollView = scroll;
	}
}
