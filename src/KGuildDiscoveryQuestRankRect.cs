/*
 * One row of a guild discovery damage ranking filled from JSON. UpdateBarWithMax must follow
 * InitWithJsonData, since it divides the stored damage by the given max.
 */
using UnityEngine;

public class KGuildDiscoveryQuestRankRect : MonoBehaviour
{
	public UILabel rank;
	public UILabel namelabel;
	public UILabel number;
	public UIProgressBar bar;
	public KUIPlayerIcon avatar;
	private int num;

	public KGuildDiscoveryQuestRankRect ()
	{
		
	}

	public void InitWithJsonData (LitJson.JsonData data, int r)
	{
		rank.text = r.ToString ();
		namelabel.text = data ["name"].ToString ();
		num = KPersist.AsInt (data ["damage"]);
		number.text = num.ToString ();
		avatar.SetIcon (KPersist.AsInt (data ["avatar"]));
	}

	public void UpdateBarWithMax (int max)
	{
		// For example, 300 damage against a max of 1200 gives a bar at 0.25.
		bar.value = (float)num / (float)max;
	}

}
