/*
 * Shows one guild member row whose buttons, labels and click behaviour depend on the
 * GuildManageType passed to InitWithJson. Apply and kick rows hand the member to the caller's
 * callbacks. Assign rows open a role picker and send setPrivileges themselves. Chairman-selection
 * rows confirm and send abdicate, and plain member rows open a friend detail popup. The object
 * name is built from privileges and level, and it is rewritten after a role change before the
 * parent grid is repositioned.
 */
using UnityEngine;
using System.Collections;
using System;
using LitJson;

public class KUIGuildMemberItem : MonoBehaviour
{
	public KUIPlayerIcon avatar;
	public UILabel nameLabel;
	public UILabel lv;
	public UILabel role;
	public UILabel contribution;
	public UILabel lastLoginTime;
	public UIButton buttonLeft;
	public UIButton buttonRight;
	public GameObject pfRoles;
	
	public int id;
	public int privileges; //不在这页面显示和修改，但做右侧排序使用
	
	private KPopGuildManageDetail.GuildManageType type;
	private Action<KUIGuildMemberItem> buttonCallback1;
	private Action<KUIGuildMemberItem> buttonCallback2;
	
	LitJson.JsonData memberData;

	public enum MemberType 
	{
		ApplyMember,
		AssignMember,
		ShowMember
	}
	
	public void InitWithJson( LitJson.JsonData data, 
		KPopGuildManageDetail.GuildManageType type,
		Action<KUIGuildMemberItem> callback1,
		Action<KUIGuildMemberItem> callback2)
	{
		buttonCallback1 = callback1;
		buttonCallback2 = callback2;
		this.type = type;
		nameLabel.text = data["name"].ToString();
		lv.text = "LV" + data["level"].ToString();
		avatar.SetIcon( KPersist.AsInt( data["avatar"] ) );
		id = KPersist.AsInt( data["id"] );
		memberData = data;
		
		// The gap st is shown in the largest unit it exceeds, using integer division. For example,
		// st 90000 gives 1 via 86400, st 7300 gives 2 via 3600, and st 130 gives 2 via 60. Any st
		// of 60 or less shows 1 with the 41_mi text.
		string lastLoginTimeStr = string.Empty;
		if ( KPersist.ContainsKey( data, "lastLoginTime" ) ) {
			int lastLoginTimeStamp = KPersist.AsInt( data["lastLoginTime"] );
			int nowTimeStamp = KUtil.NowServerTimestamp();
			int st = nowTimeStamp - lastLoginTimeStamp;
			int time = 0;
			if( st > 86400 ) {
				time = st / 86400;
				lastLoginTimeStr = time.ToString() + KConfig.Txt("42_dy")+KConfig.Txt("43_bf");
			}else if( st > 3600 ) {
				time = st / 3600;
				lastLoginTimeStr = time.ToString() + KConfig.Txt("40_hr")+KConfig.Txt("43_bf");
			}else if( st > 60 ) {
				time = st / 60;
				lastLoginTimeStr = time.ToString() + KConfig.Txt("41_mi")+KConfig.Txt("43_bf");
			}else {
				lastLoginTimeStr = "1"+KConfig.Txt("41_mi")+KConfig.Txt("43_bf");
			}
			// The format produces the NGUI colour tag [cfab4c] around the text, closed by [-].
			lastLoginTime.text = KConfig.Txt("ui_friend_09")+string.Format("[{0:x2}{1:x2}{2:x2}]{3}[-]",207,171,76,lastLoginTimeStr);
		}else {
			lastLoginTime.gameObject.SetActive ( false );
		}
		if ( type == KPopGuildManageDetail.GuildManageType.ApplyManage )
		{
			buttonLeft.transform.GetChild(0).GetComponent<UILabel>().text = KConfig.Txt("ui_guild_42"); //同意
			buttonRight.transform.GetChild(0).GetComponent<UILabel>().text = KConfig.Txt("ui_guild_43"); //拒绝
			role.text = string.Empty;
			contribution.gameObject.SetActive( false );
		} else if ( type == KPopGuildManageDetail.GuildManageType.AssignManage ) {
			privileges = KPersist.AsInt( data["privileges"] );
			// The name joins privileges with 500 minus level; for example, privileges 3 and level
			// 45 give "3455". SetPrivileges later replaces only the first character.
			gameObject.name = string.Format( "{0}{1}", privileges, 500 - KPersist.AsInt( data["level"] ) );
			UpdateAssignInfo();
			contribution.text = KConfig.Txt("ui_guild_44") + data["last3DayHonor"].ToString();
		} else if ( type == KPopGuildManageDetail.GuildManageType.KickManage ) {
			privileges = KPersist.AsInt( data["privileges"] );
			gameObject.name = string.Format( "{0}{1}", privileges, 500 - KPersist.AsInt( data["level"] ) );
			UpdateKickInfo();
			contribution.text = KConfig.Txt("ui_guild_44") + data["last3DayHonor"].ToString();
		} 
		else if ( type == KPopGuildManageDetail.GuildManageType.SelectChairman ||
				  type == KPopGuildManageDetail.GuildManageType.ShowMembers ) 
		{
			//只能显示
			buttonLeft.gameObject.SetActive( false );
			buttonRight.gameObject.SetActive( false );
			contribution.text = KConfig.Txt("ui_guild_44") + data["last3DayHonor"].ToString();
			role.text = KGuild.StringForRole( KPersist.AsInt( data["privileges"] ) );
			role.transform.localPosition = new Vector3( 479, 0 );
			gameObject.name = string.Format( "{0}{1}", KPersist.AsInt( data["privileges"] ), 500 - KPersist.AsInt( data["level"] ) );
		}
	}

	private void UpdateAssignInfo()
	{
		role.text = KGuild.StringForRole( privileges );
		buttonLeft.transform.GetChild(0).GetComponent<UILabel>().text = KConfig.Txt("ui_guild_45");
		buttonRight.gameObject.SetActive( false );
		
		// The change button is shown only for members whose privileges value is greater than the
		// player's guildPosition, for example 3 against 2.
		buttonLeft.gameObject.SetActive( privileges > KPlayer.Instance().guildPosition );
	}
	
	private void UpdateKickInfo()
	{
		role.text = KGuild.StringForRole( privileges );
		buttonLeft.transform.GetChild(0).GetComponent<UILabel>().text = KConfig.Txt("ui_guild_46");
		buttonRight.gameObject.SetActive( false );
		// Unlike assign rows, kick rows keep the button visible and only disable it under the same
		// greater-than rule.
		buttonLeft.isEnabled = privileges > KPlayer.Instance().guildPosition;
	}
	
	public void ButtonLeftClicked()
	{
		if ( type == KPopGuildManageDetail.GuildManageType.ApplyManage )
		{
			buttonCallback1.Invoke(this);
		} else if ( type == KPopGuildManageDetail.GuildManageType.AssignManage ) {
			KPopGuildRoleSelect popup = NGUITools.AddChild( KMainUI.UIRoot().gameObject ,
				pfRoles ).GetComponent<KPopGuildRoleSelect>();
			// The picker's chosen value is applied through this item's own coroutine, not through
			// the stored callbacks.
			popup.InitWithCallback( p => StartCoroutine( SetPrivileges(p) ) );
			popup.Open();
		} else if ( type == KPopGuildManageDetail.GuildManageType.KickManage ) {
			buttonCallback1.Invoke(this);
		}
	}
	
	public void ButtonRightClicked()
	{
		if ( type == KPopGuildManageDetail.GuildManageType.ApplyManage )
		{
			buttonCallback2.Invoke(this);
		}
	}
	
	IEnumerator SetPrivileges( int p )
	{
		// Picking the current role sends no request.
		if ( p == privileges )
		{
			yield break;
		}
		
		Hashtable h = new Hashtable();
		h["playerId"] = id;
		h["privileges"] = p;
		
		KConnectorApi api = new KConnectorApi();
		yield return api.Request( "logic.guildHandler.setPrivileges", h );
		KResponse<JsonData> rs = api.LastResponse();
		
		if ( rs.code == 22009 )
		{
			// The popup calls ClosePop on this item by method name.
			KPopupMessage.Create( KConfig.Txt("ui_hero_18"), KConfig.Txt("ui_guild_47"), false, this, "ClosePop", null );
		}
		else if ( rs.code == 22021 )
		{
			KMainUI.CreateFloatMsg( KConfig.Txt("ui_guild_123"), 0, 0, 0 );
		}
		else if ( rs.code != 200 )
		{
			KMainUI.CreateFloatMsg( KConfig.Txt("ui_guild_123"), 0, 0, 0 );
		}
		else
		{
			// Counters move from the old role to the new one: changing 3 to 2 decrements
			// elderCount and increments viceCount, while other values change no counter.
			if ( privileges == 2 ) {
				KPlayer.Instance().guild.viceCount--;
			}
			else if ( privileges == 3 ) {
				KPlayer.Instance().guild.elderCount--;
			}
			privileges = p;
			if ( privileges == 2 ) {
				KPlayer.Instance().guild.viceCount++;
			}
			else if ( privileges == 3 ) {
				KPlayer.Instance().guild.elderCount++;
			}
			
			// UpdateAssignInfo refreshes the role and button, then the top popup, cast to
			// KPopGuildManageDetail, updates its member count.
			UpdateAssignInfo();
			((KPopGuildManageDetail)KUIPopup.popupStack.Peek()).UpdateMemberCount();
			// Only the first character is replaced, so with single-digit values "3455" becomes
			// "2455" and the level part is kept before the grid reorders.
			gameObject.name = privileges + gameObject.name.Substring(1);
			transform.parent.GetComponent<UIGrid>().Reposition();
		}
	}

	void ClosePop()
	{
		KUIPopup.CloseTop();
	}

	void OnClick()
	{
		if ( type == KPopGuildManageDetail.GuildManageType.SelectChairman ) {
			// Confirming calls ConfirmAbdicate by name, which starts Abdicate for this member.
			KPopupMessage.Create( KConfig.Txt("ui_hero_18"), KConfig.Txt("ui_guild_48"), true, this, "ConfirmAbdicate", null );
		} else if ( type == KPopGuildManageDetail.GuildManageType.ShowMembers ) {
			KFriendTools.PopupFriendDetialWithData( memberData, 
				4,
				3, 
				null,
				null,
				null,
				null,
				true,
				true
			);
		} 
	}
	
	void ConfirmAbdicate()
	{
		StartCoroutine( Abdicate() );
	}
	
	IEnumerator Abdicate()
	{
		Hashtable h = new Hashtable();
		h["playerId"] = id;
		
		KConnectorApi api = new KConnectorApi();
		yield return api.Request( "logic.guildHandler.abdicate", h );
		KResponse<JsonData> rs = api.LastResponse();
		
		// Code 22021 and any other non-200 code show the same message.
		if ( rs.code == 22021 )
		{
			KMainUI.CreateFloatMsg( KConfig.Txt("ui_guild_123"), 0, 0, 0 );
		}
		else if ( rs.code != 200 )
		{
			KMainUI.CreateFloatMsg( KConfig.Txt("ui_guild_123"), 0, 0, 0 );
		}
		else
		{
			// On success this member becomes chairmanId and the player's own guildPosition comes
			// from the reply's privileges. All popups then close before the guild page returns to
			// its index.
			KPlayer.Instance().guild.chairmanId = id;
			KPlayer.Instance().guildPosition = KPersist.AsInt( rs.data[ "privileges" ] );
			KMainUI.CreateFloatMsg( KConfig.Txt("ui_guild_49"), 0, 0, 0 );
			KMainUI.ClearPopups();
			((KPageGuild)KUIPage.navigator.Peek()).InitPage( KPageGuild.ShowType.Index );
		}
	}
}
