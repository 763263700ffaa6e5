/*
 * Builds a guild level-up summary by stacking label pairs downward from y = 136, one row for each
 * thing that changed between the previous level (lv - 1) and the current level. The first row
 * always shows the level step. Rows for the vice-chairman and elder caps appear only when the cap
 * grew. A second level row follows under another caption, then the buff types new at this level
 * according to guildLvUpData, then the Union raid bosses that unlock at exactly this level. Every
 * row comes from CreateTwoLabels, whose labels copy their font from titleLabel, so titleLabel must
 * be assigned before Init.
 */
using System;
using UnityEngine;
using System.Collections.Generic;
using LitJson;

public class KPopGuildLvUp : KUIPopup {

	/// <summary>
	/// Row spacing; each row moves y down by this amount, and CreateLabel also uses it as the label
	/// height.
	/// </summary>
	private const int DistY = 40;
	public UILabel titleLabel;

	Color rightColor = Color.green;
	Color leftColor = new Color(0.8117647f,0.67058825f,0.29803923f);

	public KPopGuildLvUp () {
	}

	public override void Init ()
	{
		base.Init ();

		// The left column is right-aligned ending near x = -155 and the right column is
		// left-aligned from x = 181, so captions and values face each other across the gap.
		int left = -155;
		int right = 181;
		int y = 136;

		CreateTwoLabels (KConfig.Txt("ui_guild_36"), (KPlayer.Instance().guild.lv - 1).ToString() + KUtil.ColorToString(leftColor," < ") + KUtil.ColorToString(rightColor, KPlayer.Instance().guild.lv.ToString()),
			new Vector3 (left, y, 0), new Vector3 (right, y, 0));
		y -= DistY;

		KGuild guild = KPlayer.Instance().guild;
		// Caps are compared between the previous and current level; for example, vCount 1 and
		// vCount2 2 gives the row "1 < 2", while equal caps add no row.
		int vCount = guild.ViceChairmanMaxCount (guild.lv - 1);
		int eCount = guild.ElderMaxCount (guild.lv - 1);
		int vCount2 = guild.ViceChairmanMaxCount (guild.lv);
		int eCount2 = guild.ElderMaxCount (guild.lv);
		if (vCount2 > vCount) {
			CreateTwoLabels (KConfig.Txt("ui_guild_148"), vCount.ToString() + KUtil.ColorToString(leftColor," < ") + KUtil.ColorToString(rightColor, vCount2.ToString()),
				new Vector3 (left, y, 0), new Vector3 (right, y, 0));
			y -= DistY;
		}

		if (eCount2 > eCount) {
			CreateTwoLabels (KConfig.Txt("ui_guild_149"), eCount.ToString() + KUtil.ColorToString(leftColor," < ") + KUtil.ColorToString(rightColor, eCount2.ToString()),
				new Vector3 (left, y, 0), new Vector3 (right, y, 0));
			y -= DistY;
		}

		CreateTwoLabels (KConfig.Txt("ui_guild_150"), (KPlayer.Instance().guild.lv - 1).ToString() + KUtil.ColorToString(leftColor," < ") + KUtil.ColorToString(rightColor, KPlayer.Instance().guild.lv.ToString()),
			new Vector3 (left, y, 0), new Vector3 (right, y, 0));
		y -= DistY;

		List<string> buffList = new List<string> ();
		// Holds the buff types from the previous level; a current-level type is listed only if it
		// is absent here, so buffs carried over from the previous level are not repeated.
		List<int> oldBuffList = new List<int> (13);
		// guildLvUpData is keyed by the level number as a string; a "buffs" entry that is not an
		// array simply contributes no types.
		if (KConfig.guildLvUpData [(guild.lv - 1).ToString ()] ["buffs"].IsArray) {
			JsonData buffs = KConfig.guildLvUpData [(guild.lv - 1).ToString ()] ["buffs"];
			for (int i = 0; i < buffs.Count; i++) {
				oldBuffList.Add (KPersist.AsInt (buffs [i] ["buffType"]));
			}
		}
		if (KConfig.guildLvUpData [guild.lv.ToString()] ["buffs"].IsArray) {
			JsonData buffs = KConfig.guildLvUpData [guild.lv.ToString()] ["buffs"];
			for (int i = 0; i < buffs.Count; i++) {
				int type = KPersist.AsInt (buffs [i] ["buffType"]);
				if (!oldBuffList.Contains(type)) {
					buffList.Add (KUtil.GetAttributeKeyText(type));
				}
			}
		}

		if (buffList.Count > 0) {
			int nn = 0;
			foreach(string s in buffList) {
				// Only the first buff row gets the caption; later rows get an empty left label so
				// the buffs read as one list.
				CreateTwoLabels (nn++ == 0 ? KConfig.Txt("ui_guild_151") : "", KUtil.ColorToString(rightColor, s),
					new Vector3 (left, y, 0), new Vector3 (right, y, 0));
				y -= DistY;
			}
		}

		{
			// LoadRaid runs before raidBoss is read; matching boss names are joined with a
			// trailing space, and an empty result adds no row.
			KConfig.LoadRaid();
			string s = string.Empty;
			foreach (var kv in KConfig.raidBoss) {
				if (kv.Value.type == KRaidBoss.RaidType.Union && kv.Value.opEvent == null && kv.Value.unlockLv == guild.lv) {
					s += kv.Value.name + " ";
				}
			}
			if (s != string.Empty) {
				CreateTwoLabels (KConfig.Txt("ui_guild_152"), KUtil.ColorToString(rightColor, s),
					new Vector3 (left, y, 0), new Vector3 (right, y, 0));
				y -= DistY;
			}
		}
	}
		

	/// <summary>
	/// Only the left label is recolored here; the right label keeps its default color and relies on
	/// the color tags already in its text. Only the left label is returned.
	/// </summary>
	UILabel CreateTwoLabels(string left, string right, Vector3 posLeft, Vector3 posRight) {
		UILabel l = CreateLabel ();
		l.alignment = NGUIText.Alignment.Right;
		l.color = leftColor;
		l.text = left;
		l.transform.localPosition = posLeft;

		UILabel r = CreateLabel ();
		r.text = right;
		r.alignment = NGUIText.Alignment.Left;
		r.transform.localPosition = posRight;

		return l;
	}

	/// <summary>
	/// Each label is a new child of the popup limited to one line; ShrinkContent scales long text
	/// down to fit the 250-wide box instead of wrapping it.
	/// </summary>
	UILabel CreateLabel() {
		GameObject go = NGUITools.AddChild (gameObject);
		UILabel label = go.AddComponent<UILabel> ();
		label.trueTypeFont = titleLabel.trueTypeFont;
		label.width = 250;
		label.height = DistY;
		label.depth = 3;
		label.fontSize = 23;
		label.maxLineCount = 1;
		label.overflowMethod = UILabel.Overflow.ShrinkContent;

		return label;
	}
}
