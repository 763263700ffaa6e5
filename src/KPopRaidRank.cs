/*
 * Two-tab ranking popup for a raid, covering contribution and damage. InitWithData fills the
 * contribution list from data it is given. The damage list is fetched from the server the first
 * time its tab is chosen, and damageInited stops repeat requests once one succeeds. Tab switches
 * record isContribution, so when the request returns it shows whichever tab is current. For union
 * raids the damage tab button is hidden.
 */
using UnityEngine;
using System.Collections;
using LitJson;

public class KPopRaidRank : KUIPopup
{
	public UIScrollView contributeScroll;	// 贡献度的滚动框
	public UIScrollView damageScroll;	// 伤害排行的滚动框 
	public UIGrid conGrid;
	public UIGrid dmgGrid;
	public GameObject conContainer;
	public GameObject dmgContainer;
	public GameObject pfRankItem;
	public UIButton contriTabButton;    // contribute
	public UIButton damageTabButton;    // damage
	public UILabel noRankDmg;
	public UILabel noRankCon;

	/// <summary>
	/// Set only after a successful damage request; a failure leaves it false, so the next switch
	/// tries again.
	/// </summary>
	bool damageInited = false;
	int sagaId;
	/// <summary>
	/// Read by ListDamageTop after its request, so a tab change made while it waited is respected.
	/// </summary>
	bool isContribution = true;    // current is top contribution

	public void InitWithData (JsonData data, int sagaId)
	{
		this.sagaId = sagaId;
		// 排序已经在逻辑端做好了
		AddToView (data, "contribution", conGrid, contributeScroll);
		// Empty-state label, shown when no contribution rows were created.
		noRankCon.gameObject.SetActive (conGrid.transform.childCount == 0);
		HighlightTab (contriTabButton, damageTabButton);
		if (KPlayer.Instance().raids [sagaId].boss.type == KRaidBoss.RaidType.Union) {
			// 工会不分配伤害
			damageTabButton.gameObject.SetActive (false);
		}
	}

	public void ListContribution ()
	{
		SwitchType (true);
		HighlightTab (contriTabButton, damageTabButton);
	}

	public void ListDamage ()
	{
		SwitchType (false);
		HighlightTab (damageTabButton, contriTabButton);
	}

	void SwitchType (bool isContribution)
	{
		this.isContribution = isContribution;
		// On the first damage switch the visible container doesn't change until the request
		// succeeds, though the tab highlight changes at once.
		if (isContribution) {
			conContainer.gameObject.SetActive (isContribution);
			dmgContainer.gameObject.SetActive (!isContribution);
		} else if (!damageInited) {
			// 第一次请求jSON
			StartCoroutine (ListDamageTop ());
		} else {
			conContainer.gameObject.SetActive (isContribution);
			dmgContainer.gameObject.SetActive (!isContribution);
		}
	}

	IEnumerator ListDamageTop ()
	{
		KConnectorApi api = new KConnectorApi ();
		Hashtable ht = new Hashtable (3);
		ht ["sagaId"] = sagaId;
		ht ["pageNo"] = 1;
		// First page, up to 100 entries.
		ht ["pageSize"] = 100;
		yield return api.Request ("logic.sagaHandler.listDamageTop", ht);
		var rootJD = api.LastResponse ();
		// Any non-200 code ends the coroutine without touching the views or damageInited.
		if (rootJD.code != 200) {
			yield break;
		}
		damageInited = true;
		conContainer.gameObject.SetActive (isContribution);
		dmgContainer.gameObject.SetActive (!isContribution);
		
		AddToView (rootJD.data ["topList"], "damage", dmgGrid, damageScroll);
		noRankDmg.gameObject.SetActive (dmgGrid.transform.childCount == 0);
	}

	void AddToView (JsonData data, string numStr, UIGrid grid, UIScrollView scroll)
	{
		// Non-array or empty data adds no rows, and the callers' empty-state labels then show.
		if (data.IsArray && data.Count > 0) {
			// Every row receives the first entry's value as its maximum, which relies on the list
			// arriving in descending order.
			var maxNum = KPersist.AsInt (data [0] [numStr]);    // 第一名的值
			for (int i = 0; i < data.Count; i++) {
				var temp = NGUITools.AddChild (grid.gameObject, pfRankItem).GetComponent<KRaidRankItem> ();
				temp.InitWithJsonData (data [i], maxNum, numStr);
				temp.gameObject.AddComponent<UIDragScrollView> ().scrollView = scroll;
			}
		}
	}

	/// <summary>
	/// Both tabs are fully restyled on each call, so swapping the arguments reverses the look; only
	/// x is moved and each tab keeps its y.
	/// </summary>
	void HighlightTab (UIButton hightlight, UIButton unhighlight)
	{
		// 选中按钮
		hightlight.normalSprite = "UI_Button_09";
		var normalSprite = hightlight.gameObject.GetComponent<UISprite> ();
		normalSprite.width = 164;
		normalSprite.height = 72;
		hightlight.transform.localPosition = new Vector3 (262, hightlight.transform.localPosition.y, 0f);
		hightlight.transform.GetChild (0).GetComponent<UILabel> ().color = Color.white;
		hightlight.transform.GetChild (0).localPosition = new Vector3 (14, 0, 0);
		hightlight.defaultColor = Color.white;
		// 未选中
		unhighlight.normalSprite = "UI_Button_08";
		normalSprite = unhighlight.gameObject.GetComponent<UISprite> ();
		normalSprite.width = 130;
		normalSprite.height = 68;
		unhighlight.transform.localPosition = new Vector3 (277, unhighlight.transform.localPosition.y, 0f);
		unhighlight.transform.GetChild (0).GetComponent<UILabel> ().color = Color.gray;
		unhighlight.transform.GetChild (0).localPosition = new Vector3 (-4, 0, 0);
		unhighlight.defaultColor = Color.gray;
	}
}
