using UnityEngine;
using LitJson;

/// <summary>
/// One arena battle record: the rival, who attacked, the result, and a replay button.
/// </summary>
public class KUIPVPRecordListRect : MonoBehaviour
{
	public UILabel nameLabel;
	public UISprite resultSprite;
	public UILabel timeLabel;
	public UISprite attackSprite;
	public KUIPlayerIcon avatar;

	int battleId;
	int isAttack;
	int win;
	string rivalName = string.Empty;
	bool isPvp3;

	public void UpdateRecordRectInfo(JsonData record, bool isPvp3)
	{
		this.isPvp3 = isPvp3;
		battleId = KPersist.AsInt(record["battleId"]);
		isAttack = KPersist.AsInt(record["isAttack"]);
		win = KPersist.AsInt(record["win"]);
		if (KPersist.ContainsKey(record, "name"))
			rivalName = record["name"].ToString();
		nameLabel.text = rivalName;
		resultSprite.spriteName = win == 1 ? "UI_Success" : "UI_Failure";
		attackSprite.gameObject.SetActive(isAttack == 1);
		timeLabel.text = KPersist.ContainsKey(record, "recordTime") ? record["recordTime"].ToString() : string.Empty;
		if (KPersist.ContainsKey(record, "avatar"))
			avatar.SetIcon(KPersist.AsInt(record["avatar"]));
	}

	/// <summary>
	/// A 3v3 record opens its result popup (with one replay per round); a 1v1 record replays at
	/// once.
	/// </summary>
	public void ReplayClicked()
	{
		if (isPvp3)
			KPVP3Tools.ShareTools().GetBattleDetail(battleId, isAttack, win, rivalName);
		else
			KPVPTools.GetBattleReplay(battleId, isAttack, win);
	}
}
