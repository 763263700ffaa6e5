/*
 * Panel listing the quests where a hero's item can be obtained, built from the drop-preview table,
 * along with the hero's description text. UpdateListWithHeroTemplateId rebuilds the list and
 * stores the hero id that ShowHeroDescription reuses. The show and hide methods move the list and
 * the empty label to make room for the description.
 */
using UnityEngine;
using LitJson;

public class KUIWhereGetStorePanel : MonoBehaviour{
	public UIScrollView scrollView;
	public UIGrid rectList;
	public GameObject pfWhereRect;
	public UILabel titleLable;
	public GameObject frame;
	public GameObject description;
	public UILabel descriptionTitle;
	public UILabel descriptionLable;
	public UILabel noWhereLabel;

	private int heroTemplateId;

	public void UpdateListWithHeroTemplateId(int htId)
	{
		heroTemplateId = htId;
		// Destroy takes effect only at the end of the frame, so the children are detached at once
		// to keep Reposition and later counts from seeing them.
		for (var i = 0; i < rectList.transform.childCount; i++) {
			Destroy(rectList.transform.GetChild(i).gameObject);
		}
		rectList.transform.DetachChildren();
		// The lookup key is the hero template id plus 1000, so hero 25 reads the entry "1025".
		int quesItemId = 1000 + heroTemplateId;
		bool noWhere = true;
		JsonData itemQuestIdDic = KConfig.itemDropPreviewData;
		// A missing key or a value that is not an array leaves the list empty and shows the
		// no-source label.
		if (KPersist.ContainsKey(itemQuestIdDic, quesItemId.ToString()))
		{
			JsonData questsId = itemQuestIdDic[quesItemId.ToString()];
			if (questsId.IsArray)
			{
				for (var i = 0; i < questsId.Count; i++)
				{
					noWhere = false;
					int questId = KPersist.AsInt (questsId [i]);
					GameObject go = NGUITools.AddChild(rectList.gameObject, pfWhereRect);
					KUIWhereGetStoreRect wrect = go.GetComponent<KUIWhereGetStoreRect>();
					wrect.UpdateWithQuestId(questId);
					go.AddComponent<UIDragScrollView>().scrollView = scrollView;
				}
			}

		}
		noWhereLabel.gameObject.SetActive (noWhere);
		rectList.Reposition ();
		descriptionLable.text = KConfig.Txt ("hd_" + heroTemplateId.ToString ());
		titleLable.text = KConfig.Txt ("ui_hero_39");
		descriptionTitle.text = KConfig.Txt ("ui_hero_37");
		noWhereLabel.text = KConfig.Txt ("ui_hero_40");
	}

	public void DismissFrame (bool disMiss)
	{
		frame.SetActive (!disMiss);
	}

	public void ShowHeroDescription ()
	{
		description.SetActive(true);
		descriptionLable.text = KConfig.Txt ("hd_" + heroTemplateId.ToString ());
		rectList.transform.localPosition = new Vector3(0.0f, 0.0f, 0.0f);
		noWhereLabel.transform.localPosition = new Vector3(0.0f, -110.0f, 0.0f);
	}

	public void DisShowHeroDescription ()
	{
		description.SetActive(false);
		rectList.transform.localPosition = new Vector3 (0.0f, 210.0f, 0.0f);
		noWhereLabel.transform.localPosition = new Vector3 (0.0f, 0.0f, 0.0f);
	}

	public void SetDepth(int d)
	{
		// The scroll view's panel is kept one depth above this panel.
		GetComponent<UIPanel>().depth = d;
		scrollView.GetComponent<UIPanel> ().depth = d + 1;
	}
}
