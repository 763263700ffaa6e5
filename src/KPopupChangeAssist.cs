/*
 * Lets the player pick an assist hero from a scrolling list of hero faces and sends the choice to
 * the server. UpdateList rebuilds the faces and the id-to-face map, and SelectHero moves the
 * highlight. ChangeAssistHero sends the request only for a different hero the player owns.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using LitJson;

public class KPopupChangeAssist : KUIPopup
{
	public UIGrid gridHeadList;
	public GameObject pfHead;

	Dictionary<int, KUIHeroFace> headList = new Dictionary<int, KUIHeroFace>();

    /// <summary>
    /// Static entry used by the per-face buttons; it finds the popup under the UI root.
    /// </summary>
    public static void SelectButtonClickedWithHeroId( int hId)
    {
		KPopupChangeAssist pop = KMainUI.UIRoot().gameObject.GetComponentInChildren<KPopupChangeAssist>();
        pop.SelectHero(hId);
    }

	int selectHeroId;

    public override void Open()
    {
		// The list is filled before base.Open.
		UpdateList();
		base.Open();

		UIScrollView scroll = gridHeadList.GetComponentInParent<UIScrollView>();
		// The list's scroll panel is drawn above the popup.
		scroll.GetComponent<UIPanel>().depth = this.GetComponent<UIPanel>().depth + 1;
    }

	public void UpdateList()
	{
		KUIWindow.EmptyGrid(gridHeadList);
        headList.Clear();

		foreach (KeyValuePair<int, KCharacter> p in KPlayer.Instance().heroes)
		{
            KUIHeroFace face = NGUITools.AddChild(gridHeadList.gameObject, pfHead).GetComponent<KUIHeroFace>();             
            face.Init(p.Value, true);
            face.transform.localScale = new Vector3(0.6f, 0.6f);
            headList[p.Key] = face;
			
			// Each face carries its hero id and forwards drags to the scroll view.
			KUISelectAssistHeroButton button = face.frame.gameObject.AddComponent<KUISelectAssistHeroButton>();
			button.heroId = p.Key;

			UIScrollView scroll = gridHeadList.GetComponentInParent<UIScrollView>();
			UIDragScrollView drag = face.frame.gameObject.AddComponent<UIDragScrollView>();
			drag.scrollView = scroll;
		}
		gridHeadList.Reposition();

		SelectHero(KPlayer.Instance().currentFormationIdForAttack);
	}

    public void SelectHero( int hId)
    {
        // An id missing from the map is still stored, but then no face is highlighted.
        if (selectHeroId == hId)
            return;
        KUIHeroFace face = null;
        if (headList.ContainsKey(selectHeroId))
        {
           face = headList[selectHeroId];
           face.SetSelected(false);
        }
        selectHeroId = hId;
        if (headList.ContainsKey(selectHeroId))
        {
            face = headList[selectHeroId];
            face.SetSelected(true);
        }
    }

	public void ChangeAssistHero()
	{
		if (selectHeroId != KPlayer.Instance().currentFormationIdForAttack && KPlayer.Instance().heroes.ContainsKey(selectHeroId))
			StartCoroutine(ChangeAssistHeroApi(selectHeroId));
		else
			Close();
	}

	public IEnumerator ChangeAssistHeroApi(int hId)
	{
		KCharacter hero = KPlayer.Instance().heroes[hId];

		Hashtable p = new Hashtable();
		p["hero"] = hId;
		p["power"] = hero._heroPower;

		KConnectorApi api = new KConnectorApi();
		yield return api.Request("logic.playerHandler.changeAssistHero", p);
		KResponse<JsonData> rs = api.LastResponse();

		if (rs.code == 200)
		{
			KPlayer.Instance().currentFormationIdForAttack = hId;
			// On success the friend page containing this popup redraws the player's info. The
			// popup closes and the message shows whatever the result code.
			KPageFriendList fl = GetComponentInParent<KPageFriendList>();
			fl.UpdateSelfInfo();
		}
		Close();
		KMainUI.CreateFloatMsg(KConfig.Txt("ui_friend_20"), 0, 0, 0);
	}


	public void OkButtonClicked()
	{
		ChangeAssistHero();
	}

	public void CancelButtonClicked()
	{
		Close();
	}
}
