using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Picks heroes to send to a guild discovery node. The caller decides which heroes are listed
/// (FilterHero), the cost line for a selection (CostString) and whether the selection is
/// affordable (StaminaCheck); confirm sends the chosen hero ids to cbObj.cbFunc as a List&lt;int&gt;.
/// </summary>
public class KPopupDiscoverySelectHero : KUIPopup
{
	public delegate bool FilterHero(KCharacter hero);
	public delegate string CostString(List<int> selectList);
	public delegate bool StaminaCheck(List<int> selectList);

	public UILabel tipLabel;
	public UILabel usedLabel;
	public UILabel costLabel;
	public UILabel confirmLabel;
	public UIGrid heroGrid;

	private int needCount;
	private GameObject cbObj;
	private string cbFunc;
	private CostString costFunc;
	private StaminaCheck staminaCheck;
	private List<int> selectList = new List<int>();
	private Dictionary<int, KUIHeroFace> faces = new Dictionary<int, KUIHeroFace>();

	public void ShowWithSetting(int needCount, int cost, GameObject cbObj, string cbFunc, string tipTitle, string usedTitle, string confirmText,
		FilterHero filter, CostString costFunc, StaminaCheck staminaCheck)
	{
		this.needCount = needCount;
		this.cbObj = cbObj;
		this.cbFunc = cbFunc;
		this.costFunc = costFunc;
		this.staminaCheck = staminaCheck;
		tipLabel.text = tipTitle;
		usedLabel.text = usedTitle;
		confirmLabel.text = confirmText;

		EmptyGrid(heroGrid);
		foreach (KeyValuePair<int, KCharacter> pair in KPlayer.Instance().heroes)
		{
			if (!filter(pair.Value))
				continue;
			KUIHeroFace face = NGUITools.AddChild(heroGrid.gameObject, KPrefabSet.Instance().pfHeroFace).GetComponent<KUIHeroFace>();
			face.Init(pair.Value, true);
			EventDelegate ed = new EventDelegate(this, "HeroClicked");
			ed.parameters[0] = new EventDelegate.Parameter(pair.Key);
			NGUITools.AddMissingComponent<UIButton>(face.frame.gameObject).onClick.Add(ed);
			faces[pair.Key] = face;
		}
		heroGrid.Reposition();
		UpdateCost();
		Open();
	}

	/// <summary>
	/// Toggles a hero; no more than needCount can be chosen.
	/// </summary>
	public void HeroClicked(int heroId)
	{
		if (selectList.Contains(heroId))
			selectList.Remove(heroId);
		else if (selectList.Count < needCount)
			selectList.Add(heroId);
		faces[heroId].SetSelected(selectList.Contains(heroId));
		UpdateCost();
	}

	void UpdateCost()
	{
		costLabel.text = costFunc(selectList);
	}

	public void ConfirmClicked()
	{
		if (!staminaCheck(selectList))
		{
			KMainUI.CreateFloatMsg(KConfig.Txt("ui_discovery_54"));
			return;
		}
		cbObj.SendMessage(cbFunc, selectList, SendMessageOptions.DontRequireReceiver);
		Close();
	}
}
