/*
 * Fills one server row from JSON. It shows player labels only when "havePlayer" is 1 and the level
 * only when it is above 0, and it selects itself while being set up.
 */
using System;
using UnityEngine;

public class KUIServerInfoRect : MonoBehaviour {
	public UILabel serverNameLabel;
	public UILabel playerNameLabel;
	public UILabel playerLvLabel;
	public UILabel statusLabel;
	public UISprite lastEnter;
	public UISprite highlight;
	public Action<KUIServerInfoRect> action;

	public LitJson.JsonData data;
	public int worldId;

	public void InitWithData(LitJson.JsonData data, int lastWorldId, int lastSelected, Action<KUIServerInfoRect> callback)
	{
		highlight.gameObject.SetActive(false);
		this.action = callback;
		this.data = data;
		worldId = KPersist.AsInt(data["id"]);
		serverNameLabel.text = data["name"].ToString();
		statusLabel.text = KConfig.Txt(string.Format("txt_login_{0}", data["status"].ToString()));
		if (KPersist.AsInt(data["havePlayer"]) == 1)
		{
			playerNameLabel.gameObject.SetActive(true);
			playerNameLabel.text = data["playerName"].ToString();
			if (KPersist.AsInt(data["playerLv"]) > 0)
			{
				playerLvLabel.gameObject.SetActive(true);
				playerLvLabel.text = data["playerLv"].ToString();
			}
			else
				playerLvLabel.gameObject.SetActive(false);
		}
		else
		{
			playerNameLabel.gameObject.SetActive(false);
			playerLvLabel.gameObject.SetActive(false);
		}
		lastEnter.gameObject.SetActive(lastWorldId == worldId);
		// A nonzero lastSelected decides which row starts selected; otherwise the row matching
		// lastWorldId is selected.
		if (lastSelected != 0)
		{
			if (lastSelected == worldId)
				OnClick();
		}
		else
		if (lastWorldId == worldId)
			OnClick();
	}

	/// <summary>
	/// The highlight turns on only when a callback is set.
	/// </summary>
	void OnClick()
	{
		if (action != null)
		{
			action(this);
			highlight.gameObject.SetActive(true);
		}
	}
}
