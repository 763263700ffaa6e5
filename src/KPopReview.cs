/*
 * Rating prompt that tracks the player's review state: 1 after Delay, 2 after Dismiss, 3 after
 * Review. States 2 and 3 are sent to the server by SetReview and stored locally only after a 200
 * response. Delay stores 1 and a local delay timestamp without any request. Once the state is 3,
 * each button only closes the popup, and Review also opens the app store.
 */
using UnityEngine;
using System.Collections;

public class KPopReview : KUIPopup
{
	public UILabel bonus;
	public GameObject bonusReceived;

	public override void Init ()
	{
		base.Init ();
		// State 3 hides the bonus amount's parent and shows the received marker instead.
		if (KPlayer.Instance().review == 3) {
			bonus.transform.parent.gameObject.SetActive(false);
			bonusReceived.SetActive(true);
		}
		else {
			bonus.text = KConfig.reviewBonus.ToString ();
			bonusReceived.SetActive(false);
		}
	}

	public void Delay ()
	{
		if (KPlayer.Instance().review == 3) {
			Close ();
			return;
		}
		KPlayer.Instance().review = 1;
		// Saved only to local config, stamped with the current server time.
		KLocalConfig.Instance ().reviewDelayTime = KUtil.NowServerTimestamp ();
		KLocalConfig.Instance ().Save ();
		Close ();
	}

	public void Dismiss ()
	{
		if (KPlayer.Instance().review == 3  || KPlayer.Instance().review == 2) {
			Close ();
			return;
		}
		StartCoroutine (SetReview (2));
	}

	public void Review ()
	{
		if (KPlayer.Instance().review == 3) {
			Close();
			GoToReview ();
			return;
		}
		StartCoroutine (SetReview (3));
	}

	IEnumerator SetReview (byte val)
	{
		Hashtable ht = new Hashtable ();
		ht ["val"] = val;
		KConnectorApi api = new KConnectorApi ();
		yield return api.Request ("logic.playerHandler.setReview", ht);
		var rootJD = api.LastResponse ();
		if (rootJD.code != 200) {
			yield break;
		}
		Close ();
		// The thank-you message appears only on the first move to 3, because the local state is
		// updated after this check.
		if (val == 3) {
			GoToReview ();
			if (KPlayer.Instance().review != 3) {
				KPopupMessage pop = KPopupMessage.Create ("Thank You", KConfig.Txt ("ui_review_6"));
				pop.AddConfirmButton (null, null, true);
				pop.RepositionButtons ();
				pop.Open ();
			}
		}
		// Skipped when the request fails, so the local state stays unchanged.
		KPlayer.Instance().review = val;
	}

	void GoToReview ()
	{
		KMainUI.Instance().GoToAppStore();
	}
}
