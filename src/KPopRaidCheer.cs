/*
 * Shows a raid's cheer history and its active buff. InitWithRaid must run before Open, because it
 * finds the scroll view that Open raises in depth. It also adds one label per magic record,
 * walking the array in reverse. Update re-renders the active buff every frame until atkMagicTime
 * passes. After that it zeroes the raid's magic fields and clears the three labels.
 */
using UnityEngine;
using System;

public class KPopRaidCheer : KUIPopup
{
	public UIGrid grid;
	public UILabel title;
	public Font font;

	public UILabel buff1;
	public UILabel buff2;
	public UILabel buff3;

	/// <summary>
	/// Filled in order by Update: attack buff, then defence buff, then the countdown, skipping any
	/// buff that is zero.
	/// </summary>
	UILabel[] buffLabels;
	UIScrollView scroll;
	KRaid raid;

	public void InitWithRaid (KRaid raid)
	{
		buffLabels = new UILabel[] {
			buff1,
			buff2,
			buff3
		};
		this.raid = raid;
		title.text = KConfig.Txt ("ui_raid_37");
		// The scroll view is expected on the grid's parent.
		scroll = grid.transform.parent.GetComponent<UIScrollView> ();
		if (raid.magicRecords != null && raid.magicRecords.IsArray) {
			for (int i = raid.magicRecords.Count - 1; i >= 0; i--) {
				var record = KPersist.ToObject (raid.magicRecords [i].ToString ());
				// Record age in whole minutes: the server timestamp minus recordTime, divided by
				// 60.
				var span = (KUtil.NowServerTimestamp () - KPersist.AsInt (record ["recordTime"])) / 60;

				string timeString = string.Empty;
				// Up to 60 minutes shows minutes, floored at 1; under a day shows whole hours (150
				// gives 2); otherwise whole days (3000 gives 2).
				if (span <= 60) {	// 一个小时以内 
					timeString = (Math.Max (span, 1)) + KConfig.Txt ("ui_raid_44");	// 分钟
				} else if (span > 60 && span < 24 * 60) {
					timeString = ((int)(span / 60f)).ToString () + KConfig.Txt ("40_hr");	// hours
				} else {
					timeString = ((int)(span / (24 * 60f))).ToString () + KConfig.Txt ("42_dy");	// days
				}

				string buff = " ";
				var magicType = KPersist.AsInt (record ["magicType"]);
				// The percentage part is left out when val is 0 or less; magicType 1 picks the
				// text Update uses for attackMagic, and any other value the defence text.
				if (KPersist.AsInt (record ["val"]) > 0) {
					buff += (magicType == 1 ? KConfig.Txt ("ui_raid_38") : KConfig.Txt ("ui_raid_39")) + "+" + KPersist.AsInt (record ["val"]) + "% ";
				}
				// Duration is stored in seconds and shown in minutes, so time 1800 shows +30.
				buff += KConfig.Txt ("ui_raid_41") + "+" + KPersist.AsInt (record ["time"]) / 60 + KConfig.Txt ("ui_raid_44");
				// ui_raid_40 is a format string with {0} as the age text and {1} as the player
				// name.
				CreateLabel ().text = string.Format (KConfig.Txt ("ui_raid_40"), timeString, record ["playerName"].ToString ()) + buff;
			}
		}
		grid.Reposition ();
	}

	public override void Open ()
	{
		base.Open ();
		// Relies on InitWithRaid having set scroll.
		scroll.GetComponent<UIPanel> ().depth = Depth + 5;
	}

	UILabel CreateLabel ()
	{
		var obj = NGUITools.AddChild (grid.gameObject);
		var label = obj.AddComponent<UILabel> ();
		label.trueTypeFont = font;
		label.width = 700;
		label.height = 50;
		label.depth = 10;
		label.fontSize = 25;
		label.maxLineCount = 1;
		label.alignment = NGUIText.Alignment.Left;
		// One line at width 700 with ShrinkContent scales long entries down instead of wrapping
		// them.
		label.overflowMethod = UILabel.Overflow.ShrinkContent;
		obj.AddComponent<UIDragScrollView> ().scrollView = scroll;
		return label;
	}

	void Update ()
	{
		if (raid == null)
			return;
		// Seconds left on the buff; 3725 renders as 01:02:05.
		var val = raid.atkMagicTime - KUtil.NowServerTimestamp ();
		if (val > 0) {
			int i = 0;
			if (raid.attackMagic > 0) {
				buffLabels [i++].text = string.Format ("{0} +{1}% ", KConfig.Txt ("ui_raid_38"), raid.attackMagic);
			}
			if (raid.defenceMagic > 0) {
				buffLabels [i++].text = string.Format ("{0} +{1}% ", KConfig.Txt ("ui_raid_39"), raid.defenceMagic);
			}
			// With both buffs the countdown takes the third label, with one buff the second;
			// labels after it keep their previous text.
			buffLabels [i].text = string.Format ("{0:D2}:{1:D2}:{2:D2}", val / 3600, (val % 3600) / 60, val % 60);
		} else {
			raid.attackMagic = raid.defenceMagic = raid.atkMagicTime = raid.defMagicTime = 0;
			buff1.text = buff2.text = buff3.text = string.Empty;
		}
	}
}
