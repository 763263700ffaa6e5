using UnityEngine;
using LitJson;

/// <summary>
/// World list of the title page: one KUIServerInfoRect per world; confirm shows the chosen world on
/// the title page (and enters it when the list was opened for entering the game).
/// </summary>
public class KPopupServers : KUIPopup
{
	public UIGrid serverGrid;
	public GameObject pfServerInfoRect;

	private bool enterGame;
	private int selectedWorldId;

	public void InitWithServers(bool enterGame, JsonData lastWorldData)
	{
		this.enterGame = enterGame;
		int lastWorldId = 0;
		if (KPersist.ContainsKey(KGateApi.worldData, "lastWorld") && KGateApi.worldData["lastWorld"] != null &&
			KPersist.ContainsKey(KGateApi.worldData["lastWorld"], "id"))
			lastWorldId = KPersist.AsInt(KGateApi.worldData["lastWorld"]["id"]);
		int lastSelected = lastWorldData != null ? KPersist.AsInt(lastWorldData["id"]) : 0;

		EmptyGrid(serverGrid);
		JsonData worldList = KGateApi.worldData["worldList"];
		for (int i = 0; i < worldList.Count; i++)
		{
			KUIServerInfoRect rect = NGUITools.AddChild(serverGrid.gameObject, pfServerInfoRect).GetComponent<KUIServerInfoRect>();
			rect.InitWithData(worldList[i], lastWorldId, lastSelected, ServerSelected);
		}
		serverGrid.Reposition();
	}

	/// <summary>
	/// Clears every highlight; the tapped row lights its own after this returns.
	/// </summary>
	void ServerSelected(KUIServerInfoRect rect)
	{
		selectedWorldId = rect.worldId;
		foreach (KUIServerInfoRect r in serverGrid.GetComponentsInChildren<KUIServerInfoRect>())
			r.highlight.gameObject.SetActive(false);
	}

	public void ConfirmClicked()
	{
		if (selectedWorldId == 0)
			return;
		KPageTitle title = GetComponentInParent<KPageTitle>();
		Close();
		title.ShowLastWorld(selectedWorldId, enterGame);
	}
}
