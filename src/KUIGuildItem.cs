/*
 * Shows one guild in a list and lets a player who has no guild apply to it. InitWithGuild stores
 * the guild and the click callback, then UpdateDetail fills the labels and sets the apply button.
 * ApplyClicked blocks during a cooldown after lastGetOutTime and otherwise runs ApplyGuild.
 * Depending on the reply, ApplyGuild removes this item, rebuilds the guild page, or marks the
 * guild as applied and redraws it.
 */
using UnityEngine;
using System.Collections;
using System;
using LitJson;

public class KUIGuildItem : MonoBehaviour
{
	public UISprite avatar;
	public UILabel nameLabel;
	public UILabel idLabel;
	public UILabel lvLabel;
	public UILabel memNumberLabel;
	public UILabel chairmanLabel;
	public UILabel requireLabel;
	public UIButton button;
	
	private Action<KGuild> action;
	private KGuild guild;
	
	public void InitWithGuild( KGuild guild, Action<KGuild> callback )
	{
		// InitWithGuild must run before any click, because OnClick invokes action directly and
		// UpdateDetail reads guild.
		this.guild = guild;
		this.action = callback;
		UpdateDetail();
	}
	
	void UpdateDetail()
	{

		avatar.spriteName = "guildIcon_" + guild.avatar;
		nameLabel.text = guild.name;
		idLabel.text = KConfig.Txt("ui_guild_18") + ": " + guild.codeId;
		lvLabel.text = "LV" + guild.lv;
		memNumberLabel.text = KConfig.Txt("ui_guild_19") + "： " + guild.personNumber + "/" + 50;
		chairmanLabel.text = KConfig.Txt("ui_guild_23") + "： " + guild.chairmanName;
		requireLabel.text = KGuild.RequirementsString( guild.thresholdLv );
		
		if ( KPlayer.Instance().guildId == 0 ) //没入会
		{
			button.isEnabled = true;
			button.transform.GetChild(0).GetComponent<UILabel>().text = KConfig.Txt("ui_guild_117");
			// A canApply of 0 keeps the button enabled unless the guild already has 50 or more
			// members; any other value shows the ui_guild_118 label and disables the button.
			if ( guild.canApply == 0 )
			{
				button.transform.GetChild(0).GetComponent<UILabel>().text = KConfig.Txt("ui_guild_117");
				if ( guild.personNumber >= 50 ) {
					button.isEnabled = false;
				}
			}
			else
			{
				button.transform.GetChild(0).GetComponent<UILabel>().text = KConfig.Txt("ui_guild_118");
				button.isEnabled = false;
			}
		}
		else
		{
			// Players already in a guild get no button, so the labels are moved and the chairman
			// label is widened into the freed space.
			button.gameObject.SetActive( false );
			chairmanLabel.transform.localPosition = new Vector3( 166, chairmanLabel.transform.localPosition.y );
			chairmanLabel.width = 280;
			memNumberLabel.transform.localPosition = new Vector3( 140, memNumberLabel.transform.localPosition.y );
			requireLabel.transform.localPosition = new Vector3( 140, requireLabel.transform.localPosition.y );
		}
	}
	
	void OnClick()
	{
		action( guild );
	}

	public void ApplyClicked()
	{
		// Example: lastGetOutTime 1000 and server time 10000 give diff 1000 + 21600 - 10000 =
		// 12600, so the countdown popup shows and no request is sent.
		int diff = KPlayer.Instance().lastGetOutTime + 21600 - KUtil.NowServerTimestamp();
		if ( diff > 0 )
		{
			KPopupMessage.Create( KConfig.Txt("ui_hero_18"), 
				KUtil.CountDownString(diff, true) + KConfig.Txt("ui_guild_1"), 
				false,null,null,null);
			return;
		}
		StartCoroutine( ApplyGuild() );
	}
	
	IEnumerator ApplyGuild()
	{
		Hashtable p = new Hashtable();
		p["guildId"] = guild.id;
		
		KConnectorApi api = new KConnectorApi();
		yield return api.Request( "logic.guildHandler.apply", p );
		KResponse<JsonData> rs = api.LastResponse();
		if ( rs.code == 22013 )
		{
			KMainUI.CreateFloatMsg( KConfig.Txt("ui_guild_136"), 0, 0, 0 );
			// The grid is read before unparenting. Unparenting comes before Reposition because
			// Destroy only takes effect at the end of the frame, and until then the grid would
			// still lay out this item.
			UIGrid grid = transform.parent.GetComponent<UIGrid>();
			transform.parent = null;
			UnityEngine.Object.Destroy( gameObject );
			grid.Reposition();
		}
		else if ( rs.code == 22000 )
		{
			((KPageGuild)KUIPage.navigator.Peek()).InitPage( KPageGuild.ShowType.Index );
		}
		else if ( rs.code != 200 )
		{
			KMainUI.CreateFloatMsg( KConfig.Txt("ui_guild_139"), 0, 0, 0 );
		}
		else
		{
			if ( rs.data != null && rs.data.IsObject
				&& KPersist.ContainsKey( rs.data, "autoJoin") && KPersist.AsInt(rs.data["autoJoin"]) == 1 )
			{
				KMainUI.CreateFloatMsg( KConfig.Txt("ui_guild_119"), 0, 0, 0 );
				((KPageGuild)KUIPage.navigator.Peek()).InitPage( KPageGuild.ShowType.Index );
			}
			else
			{
				KMainUI.CreateFloatMsg( KConfig.Txt("ui_guild_120"), 0, 0, 0 );
				// Setting canApply to 1 makes UpdateDetail disable the button and show the
				// ui_guild_118 label.
				guild.canApply = 1;
				UpdateDetail();
			}
		}
	}
}
