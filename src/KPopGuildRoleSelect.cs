/*
 * Lets a player pick a role for a guild member. InitWithCallback stores the callback and enables
 * each button by the player's authority. The vice, elder and elite clicks pass role codes 2, 3 and
 * 4 to the callback and then close. Vice and elder first compare the guild's current count with
 * the cap at its current level.
 */
using UnityEngine;
using System;

public class KPopGuildRoleSelect : KUIPopup {
	public UIButton buttonVice;
	public UIButton buttonElder;
	public UIButton buttonElite;

	Action<int> action;
	public KPopGuildRoleSelect () {}

	public void InitWithCallback(Action<int> action) {
		this.action = action;
		buttonVice.isEnabled = KGuild.PlayerHaveAuthority(KGuild.Authority.KickAssginVice);
		buttonElder.isEnabled = KGuild.PlayerHaveAuthority(KGuild.Authority.KickAssginElder);
		buttonElite.isEnabled = KGuild.PlayerHaveAuthority(KGuild.Authority.KickAssginMember);
	}

	public void ViceClicked() {

		// The check is equality: a count exactly at the cap shows a message and keeps the popup
		// open without calling the callback.
		if (KPlayer.Instance().guild.ViceChairmanMaxCount(KPlayer.Instance().guild.lv) == KPlayer.Instance().guild.viceCount) {
			KPopupMessage.Create(KConfig.Txt("ui_hero_18"), KConfig.Txt("ui_guild_47"), false, null, null, null);
			return;
		}
		action (2);
		Close ();
	}

	public void ElderClicked() {
		
		if (KPlayer.Instance().guild.ElderMaxCount(KPlayer.Instance().guild.lv) == KPlayer.Instance().guild.elderCount) {
			KPopupMessage.Create(KConfig.Txt("ui_hero_18"), KConfig.Txt("ui_guild_47"), false, null, null, null);
			return;
		}
		action (3);
		Close ();
	}

	public void EliteClicked() {
		action (4);
		Close ();
	}


}
