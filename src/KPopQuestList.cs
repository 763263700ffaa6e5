/*
 * Shows the quests of chap as buttons in a grid, plus the chapter's quota. Init zeroes
 * tweenDuration, runs base.Init and builds the list, so chap must be assigned first. Unlocked
 * quests send clicks to OpenQuest with their id. Locked ones get a disabled button tinted with its
 * disabled colour.
 */
using UnityEngine;

public class KPopQuestList : KUIPopup
{
	public UILabel lbChapName;
	public UILabel lbQuota;
	public KChapter chap;
	public UIGrid grid;
	public GameObject pfQuestButton;

	public override void Init ()
	{
		tweenDuration = 0;
		base.Init ();
		
		UpdateQuestList ();
	}

	public override void Open ()
	{
		base.Open ();
		// Keeps the scroll panel drawn two depth levels above the popup's own panel.
		GetComponentInChildren<UIScrollView> ().GetComponent<UIPanel> ().depth = gameObject.GetComponent<UIPanel> ().depth + 2;
	}

	public void UpdateQuestList()
	{
		lbChapName.text = chap.Name ();
		// Clears earlier buttons so calling this again rebuilds the list without duplicates.
		KUIWindow.EmptyGrid (grid);
		foreach (int id in chap.quests) {
			KQuest quest = KQuestMap.quests[id];
			GameObject questButton = NGUITools.AddChild (grid.gameObject, pfQuestButton);
			questButton.name = quest.id.ToString ();
			KUIQuestButton btn = questButton.GetComponent<KUIQuestButton>();
			btn.questName.text = quest.Name ();
			// Stars are filled cumulatively: grade 2 fills star1 and star2, and grade 0 leaves all
			// three as the prefab has them.
			if (quest.grade >= 1)
				btn.star1.spriteName = "UI_star_1";
			if (quest.grade >= 2)
				btn.star2.spriteName = "UI_star_1";
			if (quest.grade >= 3)
				btn.star3.spriteName = "UI_star_1";
			btn.questBrief.text = quest.Brief2 ();
			btn.stamina.text = quest.stamina.ToString ();
			UIButton button = NGUITools.AddMissingComponent<UIButton>(questButton.gameObject);
			if (quest.IsUnlocked()) {
				button.onClick.Clear ();
				// Bound by method name; parameters[0] supplies OpenQuest's int id argument.
				EventDelegate cb = new EventDelegate (this, "OpenQuest");
				cb.parameters[0] = new EventDelegate.Parameter (quest.id);
				button.onClick.Add (cb);
			} else {
				button.enabled = false;
				questButton.GetComponent<UISprite> ().color = button.disabledColor;
			}
		}
		grid.Reposition ();
		UpdateExecuteInfo ();
	}

	public void OpenQuest(int id)
	{
		KMainUI.OpenQuest (id);
	}

	public void UpdateExecuteInfo()
	{
		// The quota label is hidden when the chapter has no quota object.
		if (chap.quota != null) {
			lbQuota.gameObject.SetActive (true);
			lbQuota.text = chap.quota.Quota ().ToString ();
		} else
			lbQuota.gameObject.SetActive (false);
	}
}
