/*
 * Lists up to three guild buffs from KPlayer.guildBuffs as label pairs and counts down to the
 * first buff's startTime. When the countdown reaches zero, it clears every guild buff and
 * refreshes the donate popup if that popup is on top of the popup stack. Then it destroys its own
 * GameObject.
 */
using UnityEngine;
using System.Collections.Generic;
using System;

public class KPopGuildShowBless : MonoBehaviour {
	public UILabel titleLabel;
	public UILabel buffText;
	public UILabel leftTimeLabel;
	bool countDown = true;

	public void Init() {
		titleLabel.text = KConfig.Txt("ui_guild_16");
		buffText.text = KConfig.Txt("ui_guild_134");
		List<KBuff> list = KPlayer.Instance().guildBuffs;
		int left = -10;
		int right = 10;
		int y = 38;
		int dy = 50;
		if (list.Count > 0) {
			// The rate is stored in thousandths; a rate of 50 gives 50 / 1000 * 100 = 5 and the
			// text " +5%", while a rate of 0 drops the percent part. The flat value is always
			// shown.
			CreateTwoLabels ("[4e95ff]" + KUtil.GetAttributeKeyText (list [0].attribute) + "[-]", list[0].modifier.flat.Value + (list[0].modifier.rate.Value == 0 ? "" : (" +" + (list[0].modifier.rate.Value / 1000f * 100).ToString() + "%")), new Vector3 (left, y, 0), new Vector3 (right, y, 0));
			y -= dy;
		}
		if (list.Count > 1) {
			CreateTwoLabels ("[4e95ff]" + KUtil.GetAttributeKeyText (list [1].attribute) + "[-]", list[1].modifier.flat.Value + (list[1].modifier.rate.Value == 0 ? "" : (" +" + (list[1].modifier.rate.Value / 1000f * 100).ToString() + "%")), new Vector3 (left, y, 0), new Vector3 (right, y, 0));
			y -= dy;
		}
		if (list.Count > 2) {
			CreateTwoLabels ("[4e95ff]" + KUtil.GetAttributeKeyText (list [2].attribute) + "[-]", list[2].modifier.flat.Value + (list[2].modifier.rate.Value == 0 ? "" : (" +" + (list[2].modifier.rate.Value / 1000f * 100).ToString() + "%")), new Vector3 (left, y, 0), new Vector3 (right, y, 0));
		}
	}

	void FixedUpdate() {
		if (countDown && leftTimeLabel != null) {
			// startTime is treated as the end timestamp, and the remainder is clamped at 0. This
			// reads guildBuffs[0], so the list must hold a buff while the countdown runs.
			long left = System.Math.Max((int)KPlayer.Instance().guildBuffs[0].startTime - KUtil.NowServerTimestamp (), 0);
			leftTimeLabel.text = KConfig.Txt("ui_discovery_16") + string.Format ("{0:D2}:{1:D2}:{2:D2}", left / 3600, left % 3600 / 60, left % 60);
			if (left == 0) {
				KPlayer.Instance().guildBuffs.Clear ();
				countDown = false;
				if (KUIPopup.popupStack.Peek () is KPopGuildDonate) {
					(KUIPopup.popupStack.Peek () as KPopGuildDonate).UpdateButtonStatus ();
				}
				Destroy (gameObject);
			}
		}
	}

	UILabel CreateTwoLabels(string left, string right, Vector3 posLeft, Vector3 posRight) {
		UILabel l = CreateLabel ();
		// Pivots, not text alignment, anchor the pair, so the columns meet around x = 0 with a
		// 20-unit gap between them.
		l.pivot = UIWidget.Pivot.Right;
		l.text = left;
		l.transform.localPosition = posLeft;

		UILabel r = CreateLabel ();
		r.text = right;
		r.pivot = UIWidget.Pivot.Left;
		r.transform.localPosition = posRight;

		return l;
	}

	UILabel CreateLabel() {
		GameObject go = NGUITools.AddChild (gameObject);
		UILabel label = go.AddComponent<UILabel> ();
		// The font is copied from leftTimeLabel, so that label must be assigned before Init.
		label.trueTypeFont = leftTimeLabel.trueTypeFont;
		label.width = 250;
		label.height = 40;
		label.depth = 5;
		label.fontSize = 22;
		label.maxLineCount = 1;
		label.overflowMethod = UILabel.Overflow.ShrinkContent;

		return label;
	}
}
