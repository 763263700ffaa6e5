using UnityEngine;

/// <summary>
/// A node of the personal discovery map: its quest, and the button that takes a team there.
/// </summary>
public class KPopupDiscoveryQuest : KUIPopup
{
	public UILabel nameLabel;
	public UILabel briefLabel;
	public UILabel staminaLabel;

	private string nodeId;

	public void OpenWithNodeId(string nId)
	{
		nodeId = nId;
		KQuest quest = KQuestMap.discoveryQuests[int.Parse(nId)];
		nameLabel.text = quest.Name();
		briefLabel.text = quest.Brief();
		staminaLabel.text = KConfig.Txt("ui_discovery_3") + KDiscoveryTools.discoveryStamina.ToString();
		Open();
	}

	/// <summary>
	/// As in the guild discovery popup: the node is remembered, then the formation page (102, the
	/// personal discovery team) starts the battle through KPageFormation.DiscoveryStart.
	/// </summary>
	public void GoToChallenge()
	{
		KGuildDiscoveryTools.challengeNodeId = null;
		KDiscoveryTools.challengeNodeId = nodeId;
		KPageFormation.battleType = KPageFormation.BattleType.discovery;
		KMainUI.OpenFormation(102);
		Close();
	}
}
