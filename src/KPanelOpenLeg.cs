/*
 * Popup that announces a replay round with its two guild names; finishing it clears the replay's
 * open-leg flag, then closes the popup.
 */
using UnityEngine;

public class KPanelOpenLeg : KUIPopup
{
	public UILabel legText;
	public UILabel guildName1;
	public UILabel guildName2;

	public void InitPanelOpenLeg(int round, string repGuild1, string repGuild2)
	{
		legText.text = "第" + round + "回戦";
		guildName1.text = repGuild1;
		guildName2.text = repGuild2;
	}

	public void FinishOpenLeg()
	{
		KReplay.inOpenLeg = false;
		Close ();
	}
}
