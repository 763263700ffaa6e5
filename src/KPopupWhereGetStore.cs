using UnityEngine;

/// <summary>
/// Popup listing the quests that drop a hero's fragments; a row opens its quest.
/// </summary>
public class KPopupWhereGetStore : KUIPopup
{
	public KUIWhereGetStorePanel panel;

	public void OpenWithHeroTemplateId(int heroTemplateId)
	{
		panel.UpdateListWithHeroTemplateId(heroTemplateId);
		panel.DisShowHeroDescription();
		Open();
		// The panel and its list draw above the popup's own panel.
		panel.SetDepth(Depth + 1);
	}
}
