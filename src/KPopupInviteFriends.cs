/*
 * Lists the player's friends as selectable rows for a raid invite. The popup is added at zero
 * scale, asks KFriendTools for the friend list and opens only in the callback. Open rebuilds the
 * rows from the cached list before calling the base open. mRects holds the rows used by select
 * all, clear and confirm, and mRectDatas holds the JSON for each friend id.
 */
using System.Collections.Generic;
using UnityEngine;

public class KPopupInviteFriends : KUIPopup
{

	public UIGrid friendListGrid;
	public GameObject pfInviteFriendRect;

	public UIScrollView scrollView;

	private List<KPopupInviteFriendRect> mRects = new List<KPopupInviteFriendRect>();
	private Dictionary<int, LitJson.JsonData> mRectDatas = new Dictionary<int, LitJson.JsonData>();

	public static void PopupInviteFriends(GameObject gObj, GameObject pf)
	{
		KPopupInviteFriends pop = NGUITools.AddChild(gObj, pf).GetComponent<KPopupInviteFriends>();
		
		KUIWindow.EmptyGrid(pop.friendListGrid);

		// The popup starts at zero scale while the friend list is being requested.
		pop.transform.localScale = new UnityEngine.Vector3(0f, 0, 0f);
		
		pop.OpenWithGetData();
	}
	
	public void OpenWithGetData()
	{
		
		KFriendTools.GetFriendList(this.gameObject, "OpenWithGetDataCallback", false);
	}

	public void OpenWithGetDataCallback(object o)
	{
		Open();
	}
	
	public override void Open()
	{
		UpdateFriends();

		base.Open();
	}
	
	public void UpdateFriends()
	{
		
		KUIWindow.EmptyGrid(friendListGrid);

		mRects = new List<KPopupInviteFriendRect>();
		// Both collections are replaced before GetShowFriends refills mRectDatas, so each friend
		// it finds gets its JSON passed to its row.
		mRectDatas = new Dictionary<int, LitJson.JsonData>();

		Dictionary<int, int> friends = GetShowFriends();

		foreach (KeyValuePair<int, int> v in friends)
		{
			if(mRectDatas.ContainsKey(v.Key))
			{
				AddFriendRect(v.Key, v.Value, mRectDatas[v.Key]);
			}
			else
			{
				AddFriendRect(v.Key, v.Value);
			}
		}
		
		
		
		friendListGrid.Reposition();
	}


	public Dictionary<int, int> GetShowFriends()
	{
		Dictionary<int, int> dic = new Dictionary<int, int>();
		
		LitJson.JsonData fList = KFriendTools.GetFriendListData();

		if (fList != null && fList.IsArray) 
		{
			for (int i = 0; i < fList.Count; i++) 
			{
				LitJson.JsonData one = fList[i];
				if (KPersist.ContainsKey(one, "id"))
				{
					int id = KPersist.AsInt(one["id"]);
					// Every listed friend gets type 1. A repeated id keeps a single row with its
					// last entry's data. A null or non-array list gives no rows.
					dic[id] = 1;
					mRectDatas[id] = one;
				}
			}
		}
		
		return dic;
	}
	
	public void AddFriendRect(int friendId, int type, LitJson.JsonData friendData = null)
	{
		KPopupInviteFriendRect rect = NGUITools.AddChild(friendListGrid.gameObject, pfInviteFriendRect).GetComponent<KPopupInviteFriendRect>();
		rect.UpdateWithFriendId(friendId, type, friendData);
		rect.AddDragScrollViewComponent(scrollView);
		mRects.Add(rect);
	}

	public void ChangeAllSelectFlagTo(bool selected)
	{
		for(int i = 0; i < mRects.Count; i++)
		{
			KPopupInviteFriendRect rect = mRects[i];

			rect.SetSelected(selected);
		}
	}

	public void SelectAllButtonClicked()
	{
		this.ChangeAllSelectFlagTo(true);
	}

	public void CleanButtonClicked()
	{
		this.ChangeAllSelectFlagTo(false);
	}

	public void ConfirmButtonClicked()
	{
		List<int> recordIds = new List<int>();

		for(int i = 0; i < mRects.Count; i++)
		{
			KPopupInviteFriendRect rect = mRects[i];

			// The selected rows' player ids are gathered; then this popup and the enclosing
			// KPopupRaidInvite are closed.
			if(rect.GetSelectd())
			{
				recordIds.Add(rect.playerId);
			}

		}
		
		this.Close();

		KPopupRaidInvite rInvite = this.GetComponentInParent<KPopupRaidInvite>();
		rInvite.Close();
	}
}
