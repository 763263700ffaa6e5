using System.Collections;
using UnityEngine;

/// <summary>
/// Shown after a hero's rank ("crystal") goes up: the hero before and after, its power before and
/// after, and the skill the new rank unlocks, if any. showData comes from KPageHero.crystalUp.
/// </summary>
public class KPopupTransitionComplete : KUIPopup
{
	public GameObject pfHeroface;
	public KUIHeroFace originFace;
	public KUIHeroFace targetFace;
	public UILabel powerOrigin;
	public UILabel powerTarget;
	public UILabel unlockSkillLabel;

	public void UpdateInfosWithShowData(Hashtable sData)
	{
		if (originFace == null)
		{
			originFace = NGUITools.AddChild(gameObject, pfHeroface).GetComponent<KUIHeroFace>();
			originFace.transform.localPosition = new Vector3(-137f, 122f, 0f);
		}
		if (targetFace == null)
		{
			targetFace = NGUITools.AddChild(gameObject, pfHeroface).GetComponent<KUIHeroFace>();
			targetFace.transform.localPosition = new Vector3(95f, 122f, 0f);
		}

		sData["rank"] = sData["orank"];
		sData["rankLv"] = sData["orankLv"];
		originFace.SetShowData(sData, false);

		sData["rank"] = sData["trank"];
		sData["rankLv"] = sData["trankLv"];
		targetFace.SetShowData(sData, false);

		powerOrigin.text = sData["opower"].ToString();
		powerTarget.text = sData["tpower"].ToString();

		unlockSkillLabel.gameObject.SetActive(sData.ContainsKey("unlockSk"));
		if (sData.ContainsKey("unlockSk"))
			unlockSkillLabel.text = sData["unlockSk"].ToString();
	}
}
