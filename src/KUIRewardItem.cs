/*
 * Fills one reward row in a list, either as a daily task or as an achievement level, from JSON
 * config and the caller's progress numbers. Each Update method first sets isDaily and id. It then
 * calls UpdateBonus, which places one count widget per reward as a child of this row and reads
 * those fields for the id-17 daily case, and finally calls UpdateIcon, which picks the icon by the
 * same pair. OnClick reports the id to onRewardClick only while the row is claimable.
 * GOPageClicked opens the game page that matches a daily task's id.
 */
using UnityEngine;
using System.Collections;

public class KUIRewardItem : MonoBehaviour {
	public UILabel title;
	public UILabel description;
	public UILabel rewardLabel;
	public GameObject pfCountItem;
	public GameObject receiveSp;
	public UILabel progressLabel;
	public UISprite iconSp;
	public UITexture iconTex;
	public UIProgressBar progress;
	public UIAtlas outButton;
	public UIAtlas fontAtr;
	public UIButton goPageBtn;
	/// <summary>
	/// Set by both Update methods; OnClick reports the id only while this is true.
	/// </summary>
	public bool canReceive = false;
	public delegate void OnRewardClick(int id);
	public OnRewardClick onRewardClick;

	bool isDaily = false;
	int id;
	int lastVipLv;
	/// <summary>
	/// Largest width or height, in pixels, that ScaleNum lets an icon keep before it is shrunk.
	/// </summary>
	const float IconMaxLength = 84f;
	
	/// <summary>
	/// Daily rows use the JSON "id" as both the icon key and the page key for GOPageClicked;
	/// lastVipLv is kept only for the id-17 reward value in UpdateBonus.
	/// </summary>
	public void UpdateWithDailyData(LitJson.JsonData itemData, bool canReceive, int lastVipLv, int current)
	{
		isDaily = true;
		this.lastVipLv = lastVipLv;
		id = KPersist.AsInt(itemData["id"]);
		this.canReceive = canReceive;
		title.text = KConfig.Txt(itemData["name"].ToString());
		description.text = KConfig.Txt(itemData["desc"].ToString());
		receiveSp.SetActive(canReceive);
		// The go-to-page button appears only while the task is not yet claimable, and never for
		// ids 12 to 17, which also get no progress bar below.
		goPageBtn.gameObject.SetActive(!canReceive && (id < 12 || id > 17));
		gameObject.GetComponent<UISprite>().color = canReceive ? Color.white : Color.gray;
		UpdateBonus(itemData["bonusList"]);
		progress.gameObject.SetActive(false);
		rewardLabel.gameObject.SetActive(true);
		UpdateIcon();
		if (id >= 12 && id <= 17) {
			progress.gameObject.SetActive(false);
		} else {
			int require = KPersist.AsInt(itemData["require"]);
			// The bar is capped at full, e.g. current 7 of require 5 gives min(1, 1.4) = 1, while
			// the label still reads "7/5".
			progress.value = Mathf.Min(1f, (float)current / (float)require);
			progress.gameObject.SetActive(true);
			progressLabel.text = current + "/" + require;
		}
	}

	/// <summary>
	/// Walks the bonus map in its stored order. Plain keys become one widget each, showing the key
	/// and its value; the "items" key holds a nested map of item id to count, with one widget per
	/// item.
	/// </summary>
	void UpdateBonus(LitJson.JsonData bonusList)
	{
		int index = 0;
		// Child 0 of the row is not a reward widget, so reward widgets occupy children 1 and up.
		int childIndex = 1;
		foreach (System.Collections.DictionaryEntry rewardEntry in (System.Collections.Specialized.IOrderedDictionary)bonusList)
		{
			var k = rewardEntry.Key.ToString();
			if (k != "items")
			{
				KUICountRewardItem countRewardItem = null;
				// Reuses an existing child widget when there is one and only instantiates the
				// prefab when the row has too few, so repeated updates do not pile up children.
				if (transform.childCount > childIndex) {
					countRewardItem = transform.GetChild(childIndex).GetComponent<KUICountRewardItem>();
					countRewardItem.gameObject.SetActive(true);
				}
				else
				{
					GameObject go = NGUITools.AddChild(gameObject, pfCountItem);
					countRewardItem = go.GetComponent<KUICountRewardItem>();
					countRewardItem.countLabel.transform.localPosition = new Vector3(countRewardItem.countLabel.transform.localPosition.x, -2, 0);
				}
				++childIndex;
				string bonusValueStr;
				// Daily id 17 ignores the configured value and shows the DailyReward VIP benefit
				// instead; with a nonzero lastVipLv it shows the total minus the total at
				// lastVipLv.
				if (isDaily && id == 17)
				{
					int curBenefit;
					if (lastVipLv != 0)
					{
						curBenefit = KVipBenefits.Instance().GetAllBenefit(KVipBenefits.Benefit.DailyReward) - 
							KVipBenefits.Instance().GetAllBenefit(KVipBenefits.Benefit.DailyReward, lastVipLv);
						bonusValueStr = curBenefit.ToString();
					}
					else
					{
						curBenefit = KVipBenefits.Instance().GetAllBenefit(KVipBenefits.Benefit.DailyReward);
						bonusValueStr = curBenefit.ToString();
					}
				}
				else
				{
					bonusValueStr = rewardEntry.Value.ToString();
				}
				countRewardItem.InitItem(k, bonusValueStr);
				// Widgets sit 100 units apart in the order they are placed, e.g. a currency first
				// at x = -90, then an item second at -105 + 100 = -5.
				countRewardItem.transform.localPosition = new Vector3(-90 + 100 * index ++ ,-30,0);

			}
			else
			{
				// Item keys are parsed as integer ids here, so a non-numeric key under "items"
				// throws.
				var values = (LitJson.JsonData)rewardEntry.Value;
				foreach (System.Collections.DictionaryEntry itemEntry in (System.Collections.Specialized.IOrderedDictionary)values)
				{
					KUICountRewardItem countRewardItem = null;
					if (transform.childCount > childIndex) {
						countRewardItem = transform.GetChild(childIndex).GetComponent<KUICountRewardItem>();
						countRewardItem.gameObject.SetActive(true);
					}
					else
					{
						GameObject go = NGUITools.AddChild(gameObject, pfCountItem);
						countRewardItem = go.GetComponent<KUICountRewardItem>();
						countRewardItem.countLabel.transform.localPosition = new Vector3(countRewardItem.countLabel.transform.localPosition.x, -2, 0);
					}
					++childIndex;
					string bonusValueStr;
					if (isDaily && id == 17)
					{
						int curBenefit;
						if (lastVipLv != 0)
						{
							curBenefit = KVipBenefits.Instance().GetAllBenefit(KVipBenefits.Benefit.DailyReward) - 
								KVipBenefits.Instance().GetAllBenefit(KVipBenefits.Benefit.DailyReward, lastVipLv);
							bonusValueStr = curBenefit.ToString();
						}
						else
						{
							curBenefit = KVipBenefits.Instance().GetAllBenefit(KVipBenefits.Benefit.DailyReward);
							bonusValueStr = curBenefit.ToString();
						}
					}
					else
					{
						bonusValueStr = itemEntry.Value.ToString();
					}
					countRewardItem.InitItem(int.Parse(itemEntry.Key.ToString()), bonusValueStr);
					countRewardItem.transform.localPosition = new Vector3(-105 + 100 * index ++ ,-30,0);
				}
			}
		}
		// After placing N widgets they fill children 1..N, so every child from N + 1 on is hidden;
		// e.g. 2 rewards leave children 3 and up inactive.
		for (int i = index + 1; i < transform.childCount; ++i)
		{
			transform.GetChild(i).gameObject.SetActive(false);
		}
	}

	/// <summary>
	/// Achievement rows take id and the 1-based level lv from the caller; itemData["level"] holds
	/// one entry per level, read at lv - 1.
	/// </summary>
	public void UpdateWithAcheiveData(LitJson.JsonData itemData, bool canReceive, int lv, int id, int current)
	{
		this.isDaily = false;
		this.id = id;
		this.canReceive = canReceive;
		title.text = KConfig.Txt(itemData["name"].ToString());
		goPageBtn.gameObject.SetActive(false);
		receiveSp.SetActive(canReceive);
		gameObject.GetComponent<UISprite>().color = canReceive ? Color.white : Color.gray;
		// lv one past the last level means every level is done: no progress, a fixed description
		// and all reward widgets removed.
		if (lv == itemData["level"].Count + 1) { // over layer
			progress.gameObject.SetActive(false);
			description.text = KConfig.Txt("ui_reward_12");
			// Each child is detached before Destroy because Destroy only runs at the end of the
			// frame; without detaching, childCount would never drop and the loop would not end.
			while (transform.childCount != 1) {
				var child = transform.GetChild(1);
				child.parent = null;
				GameObject.Destroy(child.gameObject);
			}
			rewardLabel.gameObject.SetActive(false);
		} else {
			description.text = KConfig.Txt(itemData["level"][lv - 1]["desc"].ToString());
			progress.gameObject.SetActive(true);
			int need = 0;
			// Ids 4 and 12 are one-step goals: progress is shown out of 1 and current is clamped,
			// so a count of 3 reads "1/1".
			if (id == 4 || id == 12) {
				need = 1;
				current = Mathf.Min(need, current);
			} else {
				need = KPersist.AsInt(itemData["level"][lv - 1]["param1"]);
			}
			progressLabel.text = current + "/" + need;
			progress.value = (float)current / (float)need;
			UpdateBonus(itemData["level"][lv - 1]["bonusList"]);
			rewardLabel.gameObject.SetActive(true);
		}
		UpdateIcon();
	}

	void OnClick()
	{
		if (onRewardClick != null && canReceive)
		{
			onRewardClick(id);
		}
	}

	/// <summary>
	/// Shows either the sprite or the texture, never both. For a sprite it sets the atlas and name,
	/// then sizes the widget to the atlas sprite shrunk by ScaleNum. An unknown sprite name leaves
	/// the old size.
	/// </summary>
	void EnableSprite(bool enable, UIAtlas atlas, string name)
	{
		iconTex.gameObject.SetActive(!enable);
		iconSp.gameObject.SetActive(enable);
		if (enable){
			iconSp.atlas = atlas;
			iconSp.spriteName = name;
			var data = iconSp.GetAtlasSprite();
			if (data != null)
			{
				float scale = ScaleNum(data.width, data.height);
				iconSp.width = (int)(data.width / scale);
				iconSp.height = (int)(data.height / scale);
			}
		}
	}

	/// <summary>
	/// Picks the icon from isDaily and id, so both must already be set. An id with no case leaves
	/// the icon from the previous update in place.
	/// </summary>
	void UpdateIcon()
	{
		if(isDaily){
			switch (id) {
			case 1: {
				EnableSprite(false, null, null);
				iconTex.mainTexture = Resources.Load( 
									KAssetLoader.getPath(10004, KAssetType.SkillIcon), typeof(Texture))
					                as Texture2D;
				break;
			}
			case 2: {
				EnableSprite(false, null, null);
				iconTex.mainTexture = Resources.Load( 
									KAssetLoader.getPath(10006, KAssetType.SkillIcon), typeof(Texture))
					                as Texture2D;
				break;
			}
			case 3:
				EnableSprite(true, outButton, "UI_home_button_03");
				break;
			case 4:
				EnableSprite(true, outButton, "UI_home_button_04");
				break;
			case 5:
				EnableSprite(true, outButton, "UI_home_button_02");
				break;
			case 6:
				EnableSprite(true, outButton, "UI_Button_add");
				break;
			case 7:
				EnableSprite(true, outButton, "UI_home_button_22");
				break;
			case 8:
				EnableSprite(true, outButton, "UI_home_button_24");
				break;
			case 9:
				EnableSprite(true, outButton, "UI_home_button_23");
				break;
			case 10:
				EnableSprite(true, outButton, "UI_home_button_10");
				break;
			case 11:
				EnableSprite(true, outButton, "UI_bgbutton4");
				break;
				
			// These cases enlarge the icon after EnableSprite has fitted it, so the final size can
			// exceed IconMaxLength, e.g. 84 becomes 126.
			case 12:
				EnableSprite(true,  KPrefabSet.Instance().pfIconAtlas, "UI_Action force");
				iconSp.width = (int)(iconSp.width * 1.5f);
				iconSp.height = (int)(iconSp.height * 1.5f);
				break;
			case 13:
				EnableSprite(true, KPrefabSet.Instance().pfIconAtlas, "UI_Action force");
				iconSp.width = (int)(iconSp.width * 1.5f);
				iconSp.height = (int)(iconSp.height * 1.5f);
				break;
			case 14:
				EnableSprite(true, KPrefabSet.Instance().pfIconAtlas, "UI_Action force");
				iconSp.width = (int)(iconSp.width * 1.5f);
				iconSp.height = (int)(iconSp.height * 1.5f);
				break;
			case 15:
				EnableSprite(true, KPrefabSet.Instance().pfIconAtlas, "UI_Action force");
				iconSp.width = (int)(iconSp.width * 1.5f);
				iconSp.height = (int)(iconSp.height * 1.5f);
				break;
			case 16:
				EnableSprite(true, KPrefabSet.Instance().pfItemAtlas, "item_7");
				break;
			case 17: {
				UIAtlas atr;
				var spriteName = KItem.ItemSpriteName(7, out atr);
				EnableSprite(true, atr, spriteName);
				break;
			}
			case 18:
				EnableSprite(true, outButton, "UI_home_button_06");
				break;
			}
		}else{
			switch (id) {
			case 1: {
				EnableSprite(false, null, null);
				iconTex.mainTexture = Resources.Load( 
									KAssetLoader.getPath(10034, KAssetType.SkillIcon), typeof(Texture))
					                as Texture2D;
				break;
			}
			case 2:
				EnableSprite(true, fontAtr, "UI_S_3");
				break;
			case 3:
				EnableSprite(true, outButton, "UI_home_button_08");
				break;
			case 4:
				EnableSprite(true, outButton, "UI_home_button_01");
				break;
			case 5:
				EnableSprite(true, outButton, "UI_home_button_04");
				break;
			case 6:
				EnableSprite(true, outButton, "UI_home_button_03");
				break;
			case 7:
				EnableSprite(true, KPrefabSet.Instance().pfIconAtlas, "UI_Gold coin");
				iconSp.width = (int)(iconSp.width * 2.5f);
				iconSp.height = (int)(iconSp.height * 2.5f);
				break;
			case 8:
				EnableSprite(true, KPrefabSet.Instance().pfIconAtlas, "UI_Gold coin");
				iconSp.width = (int)(iconSp.width * 2.5f);
				iconSp.height = (int)(iconSp.height * 2.5f);
				break;
			case 9:
				EnableSprite(true, outButton, "UI_home_button_16");
				break;
			case 10:
				EnableSprite(true, outButton, "UI_home_button_02");
				break;
			case 11:
				EnableSprite(true, outButton, "UI_home_button_07");
				iconSp.width = (int)(iconSp.width * 1.5f);
				iconSp.height = (int)(iconSp.height * 1.5f);
				break;
			case 12:
				EnableSprite(true, outButton, "UI_home_button_01");
				break;
			case 13:
				EnableSprite(true, KPrefabSet.Instance().pfIconAtlas, "UI_IconLobi");
				break;
			}
		}
		// Texture icons are fitted here, after the switch, the same way EnableSprite fits sprites.
		if(iconTex.gameObject.activeSelf && iconTex.mainTexture != null){
			float scale = ScaleNum(iconTex.mainTexture.width, iconTex.mainTexture.height);
			iconTex.height = (int)(iconTex.mainTexture.height / scale);
			iconTex.width = (int) (iconTex.mainTexture.width / scale);
		}
	}
	
	/// <summary>
	/// Returns the divisor that brings the longer side down to IconMaxLength, e.g. 168x100 gives 2
	/// and so 84x50; icons within 84 on both sides get 1 and keep their size.
	/// </summary>
	float ScaleNum(int width, int height)
	{
		if (width > IconMaxLength || height > IconMaxLength){
			return Mathf.Max(width, height) / IconMaxLength;
		}
		else
		    return 1f;
	}
	
	/// <summary>
	/// Achievement rows do nothing here. Most cases first pass an unlock check and open the page
	/// only if it succeeds.
	/// </summary>
	public void GOPageClicked()
	{
		if (!isDaily)
			return;
		switch (id)
		{
		case 1:
		{
			// After OpenMap, the top of the navigator stack is cast to KPageMap to switch the map
			// level, so that page must be on top by then.
			if(KQuestMap.chapters[KPageMap.defaultL2ChapterId].IsUnlocked()){
				KMainUI.OpenMap();
				((KPageMap)KUIPage.navigator.Peek()).ToggleMapLevel();
			}else{
				KMainUI.CreateFloatMsg(KConfig.Txt("ui_reward_13"), 0, 0, 0);
			}
			break;
		}
		case 2:
		{
			KMainUI.OpenMap();
			break;
		}
		case 3:
		{
			if (KUnlock.CheckUnlock(KUnlock.UnlockStatus.UnlockPVP, true))
			{
				KPVPTools.OpenPagePVP();
			}
			break;
		}
		case 4:
		{
			if (KUnlock.CheckUnlock(KUnlock.UnlockStatus.UnlockSaga, true))
			    KMainUI.OpenRaid(true, KRaidBoss.RaidType.None);
			break;
		}
		case 5:
		{
			KGachaTools.OpenPageGacha();
			break;
		}
		case 6:
		{
			KMainUI.OpenHeroList();
			break;
		}
		case 7:
		{
			if (KUnlock.CheckUnlock(KUnlock.UnlockStatus.UnlockGuid, true))
			{
				// Players without a guild (guildId 0) get the guild index page; all others go
				// straight to the view for this task.
				var guildShowTpe = (KPlayer.Instance().guildId == 0) ? KPageGuild.ShowType.Index : KPageGuild.ShowType.Bless;
				KMainUI.OpenGuild(guildShowTpe);
			}
			break;
		}
		case 8:
		{
			if (KUnlock.CheckUnlock(KUnlock.UnlockStatus.UnlockGuid, true))
			{
				var guildShowTpe = (KPlayer.Instance().guildId == 0) ? KPageGuild.ShowType.Index : KPageGuild.ShowType.GuildBattle;
				KMainUI.OpenGuild(guildShowTpe);
			}
			break;
		}
		case 9:
		{
			if (KUnlock.CheckUnlock(KUnlock.UnlockStatus.UnlockGuid, true))
			{
				var guildShowTpe = (KPlayer.Instance().guildId == 0) ? KPageGuild.ShowType.Index : KPageGuild.ShowType.Raid;
				KMainUI.OpenGuild(guildShowTpe);
			}
			break;
		}
		case 10:
		{
			if (KUnlock.CheckUnlock(KUnlock.UnlockStatus.UnlockBuild, true))
			{
				KMainUI.OpenBuild(KPageUpgrade.UpgradeType.UpgradeEquipment, null, 5, 0);
			}
			break;
		}
		case 11:
		{
			KMainUI.OpenBag();
			// The equipment view is switched on only if the bag page actually ended up on top of
			// the navigator.
			if (KUIPage.navigator.Count > 0 && KUIPage.navigator.Peek() is KPageBag)
			{
				(KUIPage.navigator.Peek() as KPageBag).ActivateEquipView();
			}
			break;
		}
		case 18:
		{
			if (KUnlock.CheckUnlock(KUnlock.UnlockStatus.UnlockMaze, true)){
				KDiscoveryTools.OpenPageDiscovery();
			}
			break;
		}
		default:
			break;
		}
	}
}
