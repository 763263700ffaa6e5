using UnityEngine;

/// <summary>
/// Calls for help on a raid: a summon button per summonFriendStatus type (button i sends type
/// i + 1; the type already sent is disabled), or picking friends by hand.
/// </summary>
public class KPopupRaidInvite : KUIPopup
{
	public UIButton[] summonButtons;
	public GameObject pfInviteFriends;

	public void OpenWithType(int summonFriendStatus)
	{
		for (int i = 0; i < summonButtons.Length; i++)
		{
			summonButtons[i].isEnabled = summonFriendStatus != i + 1;
			EventDelegate ed = new EventDelegate(this, "SummonClicked");
			ed.parameters[0] = new EventDelegate.Parameter(i + 1);
			summonButtons[i].onClick.Add(ed);
		}
		Open();
	}

	public void SummonClicked(int type)
	{
		GetComponentInParent<KPageRaidDetail>().SummonFriendWithType(type);
		Close();
	}

	/// <summary>
	/// The friend list opens as a child of this popup; its confirm closes both.
	/// </summary>
	public void InviteFriendsClicked()
	{
		KPopupInviteFriends.PopupInviteFriends(gameObject, pfInviteFriends);
	}
}
