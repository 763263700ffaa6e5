/*
 * One row in the where-to-get list: it shows a quest's name, its chapter and a normal or hard
 * marker, and opens that quest on click.
 */
using UnityEngine;

public class KUIWhereGetStoreRect : MonoBehaviour{
	public UISprite normalLvLabel;
	public UISprite hardLvLabel;
	public UILabel chapterLabel;
	public UILabel questLabel;
	public UISprite mask;

	private int questId;

	public void UpdateWithQuestId(int qId)
	{
		questId = qId;
		KQuest quest = null;
		if(KQuestMap.quests.ContainsKey(qId))
		{
			quest = KQuestMap.quests[qId];
		}
		// The mask stays on unless both the quest and its chapter are found.
		mask.gameObject.SetActive (true);

		if(quest != null)
		{
			questLabel.text = quest.Name();
			KChapter chapter = null;
			if(KQuestMap.chapters.ContainsKey(quest.chapterId))
			{

				chapter = KQuestMap.chapters[quest.chapterId];
			}
			if(chapter != null)
			{
				chapterLabel.text = chapter.Name();
				mask.gameObject.SetActive (false);
				// Chapter type 0 shows the normal marker; any other type shows the hard one.
				if (chapter.type == 0) {
					normalLvLabel.gameObject.SetActive(true);
					hardLvLabel.gameObject.SetActive(false);
				}else
				{
					normalLvLabel.gameObject.SetActive(false);
					hardLvLabel.gameObject.SetActive(true);
				}
			}
			EventDelegate ed =  new EventDelegate(this,"OpenQuest");
			// The quest id is passed to OpenQuest as the delegate's parameter; each call adds
			// another click handler to the button.
			ed.parameters[0] = new EventDelegate.Parameter(quest.id);
			this.gameObject.GetComponent<UIButton> ().onClick.Add (ed);
		}
}
	public void OpenQuest(int id)
	{
		KMainUI.OpenQuest(id);
	}
}
