/*
 * Fills a guild detail popup with the guild's fields and a row of raid icons that carry kill
 * counts.
 */
using UnityEngine;
using System.Collections.Generic;
using System;

public class KUIGuildItemDetail : KUIPopup
{
	KGuild guild;
	public UISprite avatar;
	public UILabel nameLabel;
	public UILabel idLabel;
	public UILabel memCountLabel;
	public UILabel chairmanLabel;
	public UILabel requireLabel;
	public UILabel announceLabel;
	public UILabel raidLabel;
	public UIGrid grid;
	public GameObject pfCountItem;
	
	public void InitWithGuild( KGuild guild )
	{
		this.guild = guild;
		avatar.spriteName = "guildIcon_" + guild.avatar;
		nameLabel.text = guild.name + "(LV" + guild.lv + ")";
		idLabel.text = guild.codeId;
		memCountLabel.text = guild.personNumber + "/" + 50;
		chairmanLabel.text = guild.chairmanName;
		requireLabel.text = KGuild.RequirementsString( guild.thresholdLv );
		announceLabel.text = guild.noticeContent;
		
		//raid
		KConfig.LoadRaid();
		// Raid ids from 1001 up to 1001 + RaidCount - 1 are walked. raidFrame remembers each
		// mapItemId already shown, so raids that share one get a single icon with the first raid's
		// count.
		List<int> raidFrame = new List<int>( KGuild.RaidCount );
		for ( int i=1001; i<1001 + KGuild.RaidCount ; ++i )
		{
			// The count stays "0" when raidStData is missing, is not an object, lacks the id key,
			// or holds a value that is not above zero.
			string killedNum = "0";
			if ( guild.raidStData != null && guild.raidStData.IsObject
				&& KPersist.ContainsKey( guild.raidStData, i.ToString() )
				&& KPersist.AsInt( guild.raidStData[i.ToString()] ) > 0 ) 
			{
				killedNum = guild.raidStData[i.ToString()].ToString();
			}
			
			int frameId = KConfig.raidBoss[i].mapItemId;
			
			if ( raidFrame.IndexOf( frameId ) < 0 )
			{
				KUICountRewardItem item = NGUITools.AddChild( grid.gameObject, 
				pfCountItem ).GetComponent<KUICountRewardItem>();
				// The icon comes from raidBoss keyed by frameId, so each mapItemId must itself be
				// a raidBoss key.
				item.InitItem( KConfig.raidBoss[frameId].IconSpriteName(), killedNum );
				raidFrame.Add( frameId );
				item.sp.width = 50;
				item.sp.height = 50;
				item.countLabel.fontSize = 23;
			}
		}
		
		grid.Reposition();
	}
}
