using UnityEngine;
using LitJson;

/// <summary>
/// One row of an arena (or guild battle) ranking: rank, name, level, avatar and total power.
/// </summary>
public class KUIPVPRankListRect : MonoBehaviour
{
	public UILabel rankLabel;
	public UILabel nameLabel;
	public UILabel levelLabel;
	public UILabel powerLabel;
	public KUIPlayerIcon avatar;

	public int playerRank;

	public void UpdateRankInfos(JsonData info, bool isPvp3)
	{
		if (KPersist.ContainsKey(info, "rank"))
			playerRank = KPersist.AsInt(info["rank"]);
		UpdateWithPlayer(info);
	}

	public void UpdateInWithGuildBattle(JsonData rankInfo, JsonData formationInfo, int rank)
	{
		playerRank = rank;
		UpdateWithPlayer(rankInfo);
	}

	void UpdateWithPlayer(JsonData info)
	{
		rankLabel.text = playerRank.ToString();
		nameLabel.text = KPersist.ContainsKey(info, "name") ? info["name"].ToString() : string.Empty;
		levelLabel.text = KPersist.ContainsKey(info, "level") ? "Lv " + info["level"].ToString() : string.Empty;
		if (KPersist.ContainsKey(info, "avatar"))
			avatar.SetIcon(KPersist.AsInt(info["avatar"]));

		// Power is the sum over the listed heroes, as on the rival rows.
		int power = 0;
		if (KPersist.ContainsKey(info, "heroList") && info["heroList"] != null && info["heroList"].IsArray)
		{
			for (int i = 0; i < info["heroList"].Count; i++)
			{
				if (KPersist.ContainsKey(info["heroList"][i], "power"))
					power += KPersist.AsInt(info["heroList"][i]["power"]);
			}
		}
		powerLabel.text = KConfig.Txt("4_power") + " " + power.ToString();
	}
}
