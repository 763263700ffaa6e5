/*
 * Shows the results of one gacha draw as a popup: a summon animation plays first, then each hero
 * card opens the separate summon-result page, and then every result tile is revealed in turn with
 * a short effect. OpenWithResultJson is the entry point. It stores the display JSON and the real
 * reward JSON, works out which heroes are new and how many fragments each duplicate tile shows,
 * and builds hidden tiles in one or two grids. It then starts ShowGacha, which runs ShowAllResult,
 * which runs ShowResult. The hasShowIndex, hasShowHeroIndexs and needShowHero state carries that
 * walk across the hops to the hero page and back through BackFromShowHero.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using UnityEngine;
using LitJson;

public class KPopupGachaResult : KUIPopup
{
	#region KECK API
	// Public
	public int gachaType;
	public UIGrid resultItemList1;
	public UIGrid resultItemList2;
	public GameObject oneResult;
	public GameObject pfItemRect;
	public GameObject pfHeroFace;
	public UILabel titelLabel;
	public UILabel priceLabel1;
	public UILabel priceLabel11;
	public UISprite priceIcon1;
	public UISprite priceIcon11;
	public UILabel retryBtnLabel1;
	public UIButton retryBtn1;
	public UILabel retryBtnLabel11;
	public UIButton retryBtn11;
	public UISprite content1;
	public UISprite content2;
	public UISprite content3;
	public GameObject container;
	public UIButton backBtn;
	public GameObject pfEffectResultOut;
	public GameObject pfEffectResultOut2;
	public GameObject pfEffectResultOut2Bg;
	#endregion

	//★★★★★★★★★★★★★★★★★★★★★★★★★//

	private int hasShowIndex;
	/// <summary>
	/// Per-tile display entries; each element holds one of "heroes", "equips", "items" or
	/// "hero2Items".
	/// </summary>
	private JsonData showJson;
	/// <summary>
	/// The actual reward payload, read for its "heroes" list (new heroes) and its "hero2Items" map
	/// (fragment id to count).
	/// </summary>
	private JsonData realJson;
	private GameObject retryCallbackObj;
	private string retryCallbackFunc;
	private int retryPType;
	private int retryP;
	private int ticketId;
	private bool animationHasDone;
	private List<KUIItemRect> resultList = new List<KUIItemRect>();
	private bool allResultShowDone = true;
	/// <summary>
	/// Indices into resultList whose hero has already been shown on the summon-result page.
	/// </summary>
	private List<int> hasShowHeroIndexs = new List<int>();
	/// <summary>
	/// Heroes that still need to appear as a hero face. The first matching tile in ShowResult
	/// removes the id, so later tiles for the same hero show fragments instead.
	/// </summary>
	private List<int> needShowHero = new List<int>();
	/// <summary>
	/// New heroes not yet passed to the summon-result page with isNew set. ShowAllResult removes
	/// each id on first use.
	/// </summary>
	private List<int> showNewHero = new List<int>();
	private Dictionary<int, int> needShowHeroFragmentCount = new Dictionary<int, int>();
	private List<GameObject> nowShowEffects = new List<GameObject>();
	/// <summary>
	/// Frame tint for high-quality results. ShowOneItemEffect compares a frame's colour to this
	/// value to choose the larger effect, so it also acts as the quality marker.
	/// </summary>
	private Color highQ = new Color(1f, 0.90588236f, 0.59607846f);
	private Color normalQ = new Color(1f, 1f, 1f);
	/// <summary>
	/// Render queue for the high-quality background effect. It starts at 3050 and keeps the last
	/// draw-call queue read in ShowOneItemEffect across calls.
	/// </summary>
	private int highQBgEffectRenderQueue = 3050;

	public static KPopupGachaResult nowShowResultPopup = null;

	// Public
	public void OpenWithResultJson(JsonData sRJson, JsonData rRJson, string title, int priceType, string retryButtonText, int retryPriceType, int retryPrice, int ticketId, GameObject retryCallObj, string retryCallFunc)
	{
		showJson = sRJson;
		realJson = rRJson;
		gachaType = priceType;
		retryCallbackObj = retryCallObj;
		retryCallbackFunc = retryCallFunc;
		retryPType = retryPriceType;
		retryP = retryPrice;
		this.ticketId = ticketId;
		// Must run before UpdateWithJson and the reveal, because ShowAllResult and ShowResult read
		// the lists it fills.
		GetNeedShowHeroInfo();
		UpdatePageType(title, retryButtonText, retryPriceType, retryPrice);
		UpdateWithJson(sRJson);
		// Tiles stay hidden behind the animation until ShowAllResult activates the container.
		container.SetActive(false);
		base.Open();
		ShowGachaEffect();
		UpdateDepth();
		nowShowResultPopup = this;
	}

	public void GetNeedShowHeroInfo()
	{
		needShowHero.Clear();
		showNewHero.Clear();
		needShowHeroFragmentCount.Clear();

		if (realJson != null && realJson.IsObject && KPersist.ContainsKey(realJson, "heroes") && realJson["heroes"].IsArray)
		{
			for (int i = 0; i < realJson["heroes"].Count; i++)
			{
				if (realJson["heroes"][i].IsObject && KPersist.ContainsKey(realJson["heroes"][i], "heroId"))
				{
					int heroId = KPersist.AsInt(realJson["heroes"][i]["heroId"]);
					needShowHero.Add(heroId);
					showNewHero.Add(heroId);
				}
			}
		}

		if (realJson != null && realJson.IsObject && KPersist.ContainsKey(realJson, "hero2Items") && realJson["hero2Items"].IsObject)
		{
			foreach (DictionaryEntry entry in (IOrderedDictionary)realJson["hero2Items"])
			{
				int itemId = int.Parse(entry.Key.ToString());
				int count = int.Parse(entry.Value.ToString());
				needShowHeroFragmentCount[itemId] = count;
			}
		}

		Dictionary<int, int> heroShowCounts = new Dictionary<int, int>();
		// Counts how many display tiles each hero appears on, so its fragment total can be split
		// between the duplicate tiles.
		if (showJson.IsArray)
		{
			for (int i = 0; i < showJson.Count; i++)
			{
				if (showJson[i].IsObject && KPersist.ContainsKey(showJson[i], "heroes"))
				{
					for (int j = 0; j < showJson[i]["heroes"].Count; j++)
					{
						if (showJson[i]["heroes"][j].IsObject && KPersist.ContainsKey(showJson[i]["heroes"][j], "heroId"))
						{
							int heroId = KPersist.AsInt(showJson[i]["heroes"][j]["heroId"]);
							int current = heroShowCounts.ContainsKey(heroId) ? heroShowCounts[heroId] : 0;
							heroShowCounts[heroId] = current + 1;
						}
					}
				}
			}
		}

		foreach (KeyValuePair<int, int> pair in heroShowCounts)
		{
			int heroId = pair.Key;
			int showCount = pair.Value;
			// A new hero's first tile shows the hero itself, so it does not take a share of the
			// fragments.
			if (needShowHero.Contains(heroId))
			{
				showCount--;
			}
			// The fragment total is split evenly over the duplicate tiles with integer division,
			// and a single duplicate keeps the whole amount. Example: a new hero on 3 tiles with
			// 60 fragments gives showCount 2, so each tile shows 30; with 50 fragments over 3
			// tiles each shows 16.
			if (showCount > 1)
			{
				int fragmentCount = 0;
				if (needShowHeroFragmentCount.ContainsKey(KItem.FragmentId(heroId)))
				{
					fragmentCount = needShowHeroFragmentCount[KItem.FragmentId(heroId)];
				}
				fragmentCount /= showCount;
				needShowHeroFragmentCount[KItem.FragmentId(heroId)] = fragmentCount;
			}
		}
	}

	public void UpdatePageType(string title, string retryButtonText, int priceType, int price)
	{
		backBtn.gameObject.SetActive(false);
		priceLabel11.GetComponentInParent<UISprite>().gameObject.SetActive(false);
		titelLabel.text = title;
		retryBtnLabel1.text = retryButtonText;
		retryBtnLabel11.text = KConfig.Txt("23_confirm");

		// priceType 3 takes its icon, and atlas, from the ticket item id saved in
		// OpenWithResultJson. Any other value falls back to the coin icon and leaves the button
		// sprite unchanged.
		if (priceType == 1)
		{
			priceIcon1.spriteName = "UI_Gold coin";
			retryBtn1.normalSprite = "UI_Button03";
			retryBtn1.GetComponent<UISprite>().SetDimensions(184, 60);
		}
		else if (priceType == 2)
		{
			priceIcon1.spriteName = "UI_Horcrux";
			retryBtn1.normalSprite = "UI_Button_18";
			retryBtn1.GetComponent<UISprite>().SetDimensions(154, 56);
		}
		else if (priceType == 3)
		{
			UIAtlas atlas = null;
			priceIcon1.spriteName = KItem.ItemSpriteName(ticketId, out atlas);
			priceIcon1.atlas = atlas;
			retryBtn1.normalSprite = "UI_Button_18";
			retryBtn1.GetComponent<UISprite>().SetDimensions(154, 56);
		}
		else
		{
			priceIcon1.spriteName = "UI_Gold coin";
		}
		priceLabel1.text = price.ToString();
	}

	public void UpdateWithJson(JsonData json)
	{
		KUIWindow.EmptyGrid(resultItemList1);
		KUIWindow.EmptyGrid(resultItemList2);
		resultList.Clear();

		int count = json.Count;
		content1.transform.gameObject.SetActive(true);
		resultItemList1.maxPerLine = 999;
		// More than six results use two rows. AddShowItem puts indices 1 to 6 in the first grid
		// and the rest in the second.
		if (count > 6)
		{
			content1.transform.localPosition = new Vector3(-184f, 116f, 0f);
			resultItemList1.transform.localPosition = new Vector3(-260f, 4f, 0f);
			content2.transform.gameObject.SetActive(true);
			resultItemList2.maxPerLine = 999;
		}
		else
		{
			content1.transform.localPosition = new Vector3(-110f, 50f, 0f);
			// Centres a single row by its length. For example, count 1 gives x = -10 and count 6
			// gives x = -260, which matches the left edge used for two rows.
			resultItemList1.transform.localPosition = new Vector3(40f - count * 50f, 4f, 0f);
			content2.transform.gameObject.SetActive(false);
		}
		content3.transform.gameObject.SetActive(false);

		for (int i = 0; i < count; i++)
		{
			AddShowItem(i + 1, json[i]);
		}
		resultItemList1.Reposition();
		resultItemList2.Reposition();
		// Builds every tile and then hides it, and resets the reveal state, so ShowResult can fade
		// the tiles in one by one.
		ResetAllItemActive();
	}

	public void AddShowItem(int index, JsonData itemJson)
	{
		GameObject parent;
		if (index < 7)
		{
			parent = resultItemList1.gameObject;
		}
		else
		{
			parent = resultItemList2.gameObject;
		}
		KUIItemRect itemRect = NGUITools.AddChild(parent, pfItemRect).GetComponent<KUIItemRect>();
		UpdateItemRectInfo(itemRect, itemJson);
		resultList.Add(itemRect);
	}

	public void ResetAllItemActive()
	{
		for (int i = 0; i < resultList.Count; i++)
		{
			resultList[i].gameObject.SetActive(false);
		}
		allResultShowDone = false;
		hasShowIndex = 0;
		hasShowHeroIndexs.Clear();
		// Both buttons stay disabled until ShowResult finishes, and the click handlers also check
		// allResultShowDone.
		retryBtn1.isEnabled = false;
		retryBtn11.isEnabled = false;
	}

	public void UpdateItemRectInfo(KUIItemRect it, JsonData infoJson)
	{
		it.enableLongPress = true;

		if (KPersist.ContainsKey(infoJson, "heroes"))
		{
			int heroId = 0;
			int level = 1;
			int rank = 0;
			int rankLv = 0;
			int classLv = 1;
			JsonData heroes = infoJson["heroes"];
			// Takes each field from the hero entries in order, so when there are several entries,
			// later values overwrite earlier ones.
			for (int i = 0; i < heroes.Count; i++)
			{
				JsonData heroJson = heroes[i];
				if (heroJson.IsObject && KPersist.ContainsKey(heroJson, "heroId"))
				{
					heroId = KPersist.AsInt(heroJson["heroId"]);
				}
				if (heroJson.IsObject && KPersist.ContainsKey(heroJson, "level"))
				{
					level = KPersist.AsInt(heroJson["level"]);
				}
				if (heroJson.IsObject && KPersist.ContainsKey(heroJson, "classLv"))
				{
					classLv = KPersist.AsInt(heroJson["classLv"]);
				}
				if (heroJson.IsObject && KPersist.ContainsKey(heroJson, "rank"))
				{
					rank = KPersist.AsInt(heroJson["rank"]);
				}
				if (heroJson.IsObject && KPersist.ContainsKey(heroJson, "rankLv"))
				{
					rankLv = KPersist.AsInt(heroJson["rankLv"]);
				}
			}
			KCharacter hero = KCharacter.SummonWithTemplateId(heroId, level, rank, rankLv, classLv);
			it.UpdateWithHero(hero);
			// Quality 5 and above gets the highQ frame, which later also selects the larger reveal
			// effect.
			if (hero.heroTemplate.quality >= 5)
			{
				it.UpdateIconFrameColor(highQ);
			}
			else
			{
				it.UpdateIconFrameColor(normalQ);
			}
		}
		else if (KPersist.ContainsKey(infoJson, "equips"))
		{
			JsonData equips = infoJson["equips"];
			if (equips.Count > 0)
			{
				KEquipment equip = new KEquipment(equips[0]);
				it.UpdateWithEquip(equip);
				it.UpdateIconFrameColor(normalQ);
			}
		}
		else if (KPersist.ContainsKey(infoJson, "items"))
		{
			JsonData items = infoJson["items"];
			// Only the first map entry is shown, because the loop returns after the first pass.
			foreach (DictionaryEntry entry in (IOrderedDictionary)items)
			{
				KItem item = KItem.CreateItem(int.Parse(entry.Key.ToString()), null, int.Parse(entry.Value.ToString()));
				it.UpdateWithItem(item);
				it.SetShowCount(true);
				if (item.GetType() == typeof(KItemPaper) && (int)((KItemPaper)item).color >= 4)
				{
					it.UpdateIconFrameColor(highQ);
				}
				else if (item.GetType() == typeof(KItemCrystal) && ((KItemCrystal)item).level >= 3)
				{
					it.UpdateIconFrameColor(highQ);
				}
				else if (item.GetType() == typeof(KItemFragment))
				{
					// The hero template is found as the fragment item id minus 1000.
					int heroTemplateId = item.itemId - 1000;
					KHeroTemplate template = KHeroTemplate.GetHeroTemplate(heroTemplateId);
					if (template.quality >= 5)
					{
						it.UpdateIconFrameColor(highQ);
					}
					else
					{
						it.UpdateIconFrameColor(normalQ);
					}
				}
				else
				{
					it.UpdateIconFrameColor(normalQ);
				}
				return;
			}
		}
		else if (KPersist.ContainsKey(infoJson, "hero2Items"))
		{
			JsonData heroItems = infoJson["hero2Items"];
			foreach (DictionaryEntry entry in (IOrderedDictionary)heroItems)
			{
				KItem item = KItem.CreateItem(int.Parse(entry.Key.ToString()), null, int.Parse(entry.Value.ToString()));
				it.UpdateWithItem(item);
				it.UpdateIconFrameColor(normalQ);
				if (item.GetType() == typeof(KItemFragment))
				{
					int heroTemplateId = item.itemId - 1000;
					KHeroTemplate template = KHeroTemplate.GetHeroTemplate(heroTemplateId);
					if (template.quality >= 5)
					{
						it.UpdateIconFrameColor(highQ);
					}
				}
				return;
			}
		}
	}

	public void UpdateDepth()
	{
	}

	public void RetryButton1Clicked()
	{
		if (!allResultShowDone)
		{
			return;
		}

		bool canRetry = true;
		bool shouldClose = true;
		// Only gold (1) and soul (2) prices are checked. Any other price type always closes and
		// retries. If the currency is short, the popup stays open and no retry message is sent.
		if (retryPType == 1)
		{
			canRetry = KMainUI.CheckGoldIsEnough(retryP);
			shouldClose = canRetry;
		}
		else if (retryPType == 2)
		{
			canRetry = KMainUI.CheckSoulIsEnough(retryP);
			shouldClose = canRetry;
		}

		if (shouldClose)
		{
			// The popup closes before the retry message is sent, which clears nowShowResultPopup
			// first.
			Close();
		}
		if (canRetry && retryCallbackObj != null && retryCallbackFunc != null)
		{
			retryCallbackObj.SendMessage(retryCallbackFunc, SendMessageOptions.DontRequireReceiver);
		}
	}

	public void RetryButton11Clicked()
	{
		if (!allResultShowDone)
		{
			return;
		}
		Close();
	}

	public void BackButtonClicked()
	{
		if (!allResultShowDone)
		{
			return;
		}
		Close();
	}

	public override void Close()
	{
		// Clears the static reference so other code sees that no result popup is open.
		nowShowResultPopup = null;
		base.Close();
	}

	public void ShowGachaEffect()
	{
		StartCoroutine(ShowGacha());
	}

	public IEnumerator ShowGacha()
	{
		animationHasDone = false;
		container.SetActive(false);

		GameObject ef = new GameObject("gacha effect");
		GameObject animationOBJ = null;
		// The animation prefab depends on the result count (one tile or several) and on whether
		// gachaType is 1. The prefabs come from the currently shown gacha page.
		if (resultList.Count == 1)
		{
			if (gachaType == 1)
			{
				animationOBJ = NGUITools.AddChild(ef, KPageGacha.nowShowPageGacha.pfEffectGacha3);
			}
			else
			{
				animationOBJ = NGUITools.AddChild(ef, KPageGacha.nowShowPageGacha.pfEffectGacha);
			}
		}
		else if (gachaType == 1)
		{
			animationOBJ = NGUITools.AddChild(ef, KPageGacha.nowShowPageGacha.pfEffectGacha4);
		}
		else
		{
			animationOBJ = NGUITools.AddChild(ef, KPageGacha.nowShowPageGacha.pfEffectGacha2);
		}
		// The effect root has no parent, so it copies the main UI scale.
		ef.transform.localScale = KMainUI.Instance().transform.localScale;

		// Clicking the animation calls SkipGacha on this popup, which can end the sequence early.
		KUIEventOnClick click = animationOBJ.GetComponentInChildren<KUIEventOnClick>();
		if (click != null)
		{
			click.callbackObj = gameObject;
			click.callbackFunc = "SkipGacha";
		}

		KMainUI.Instance().uiCamera.gameObject.SetActive(false);
		yield return new WaitForSeconds(7.1f);
		// animationHasDone is checked after each wait, so a skip during the wait stops this
		// coroutine from running ShowAllResult a second time.
		if (animationHasDone)
		{
			yield break;
		}

		// Layer 5 is Unity's UI layer. The popup is moved to layer 13 for the last second of the
		// animation and then back to 5.
		gameObject.layer = 13;
		yield return new WaitForSeconds(1f);
		if (animationHasDone)
		{
			yield break;
		}

		animationHasDone = true;
		KMainUI.Instance().uiCamera.gameObject.SetActive(true);
		gameObject.layer = 5;
		yield return null;
		Destroy(ef);
		ShowAllResult();
	}

	public void SkipGacha()
	{
		if (animationHasDone)
		{
			return;
		}
		animationHasDone = true;
		KMainUI.Instance().uiCamera.gameObject.SetActive(true);
		gameObject.layer = 5;
		// Finds the effect root by the name ShowGacha gave it, because the reference is local to
		// that coroutine.
		GameObject ef = GameObject.Find("gacha effect");
		if (ef != null)
		{
			Destroy(ef);
		}
		ShowAllResult();
	}

	/// <summary>
	/// Walks resultList from hasShowIndex. Non-hero tiles are skipped by recursion, and the first
	/// hero tile opens the summon-result page with isNew, or with its fragment share, and stops.
	/// BackFromShowHero re-enters here with the next index. Once every tile has been visited, the
	/// index resets and ShowResult reveals the grid.
	/// </summary>
	public void ShowAllResult()
	{
		if (resultList.Count > hasShowIndex)
		{
			KUIItemRect itemRect = resultList[hasShowIndex];
			bool showingHero = false;
			if (itemRect.hero != null)
			{
				hasShowHeroIndexs.Add(hasShowIndex);
				KCharacter hero = itemRect.hero;
				hero.heroIndexOnTeam = -1;
				if (hero != null)
				{
					bool isNew = showNewHero.Contains(hero.heroId);
					int toStoreCount = -1;
					if (isNew)
					{
						showNewHero.Remove(hero.heroId);
						toStoreCount = 0;
					}
					else if (needShowHeroFragmentCount.ContainsKey(KItem.FragmentId(hero.heroId)))
					{
						toStoreCount = needShowHeroFragmentCount[KItem.FragmentId(hero.heroId)];
					}
					SwitchToShowHero(hero, isNew, toStoreCount);
					showingHero = true;
				}
			}
			hasShowIndex++;
			if (!showingHero)
			{
				ShowAllResult();
			}
			return;
		}

		// The reveal restarts at tile 0 with hasShowHeroIndexs already holding every hero tile.
		hasShowIndex = 0;
		container.SetActive(true);
		StartCoroutine(ShowResult());
	}

	public IEnumerator ShowResult()
	{
		// Waits one frame after the container is activated before any tile is revealed.
		yield return null;

		int startIndex = hasShowIndex;
		for (int i = startIndex; i < resultList.Count; i++)
		{
			KUIItemRect it = resultList[i];
			if (i >= hasShowIndex)
			{
				// Waits 0.2 s before each tile. On a fresh pass, where startIndex is 0 and no hero
				// has been shown, the first tile also waits. A resumed pass shows its first tile
				// at once.
				if (i != startIndex || (hasShowHeroIndexs.Count == 0 && startIndex == 0))
				{
					yield return new WaitForSeconds(0.2f);
				}
				hasShowIndex++;
			}

			if (it.hero == null)
			{
				ShowOneItem(it.gameObject, 0f, 0f, 0f);
			}
			else if (hasShowHeroIndexs.Contains(i))
			{
				// A hero already shown as a face, or not in the new list, is shown as its fragment
				// item with the share computed in GetNeedShowHeroInfo.
				if (!needShowHero.Contains(it.hero.heroId))
				{
					int showCount = 0;
					if (needShowHeroFragmentCount.ContainsKey(KItem.FragmentId(it.hero.heroId)))
					{
						showCount = needShowHeroFragmentCount[KItem.FragmentId(it.hero.heroId)];
					}
					KItem hit = KItem.CreateItem(KItem.FragmentId(it.hero.heroId), null, showCount);
					it.UpdateWithItem(hit);
					it.SetShowCount(true);
					it.UpdateIconFrameColor(normalQ);
					if (hit.GetType() == typeof(KItemFragment))
					{
						int hId = hit.itemId - 1000;
						KHeroTemplate ht = KHeroTemplate.GetHeroTemplate(hId);
						if (ht.quality >= 5)
						{
							it.UpdateIconFrameColor(highQ);
						}
					}
					ShowOneItem(it.gameObject, 0f, 0f, 0f);
				}
				else
				{
					// Removes the id so that a later tile for the same hero falls into the
					// fragment branch.
					needShowHero.Remove(it.hero.heroId);
					GameObject pgo = it.transform.parent.gameObject;
					KCharacter hero = it.hero;
					KUIHeroFace hf = NGUITools.AddChild(pgo, pfHeroFace).GetComponent<KUIHeroFace>();
					hf.Init(hero, true);
					hf.UpdateNewFlag(true);
					if (hero.heroTemplate.quality >= 5)
					{
						hf.UpdateIconFrameColor(highQ);
					}
					else
					{
						hf.UpdateIconFrameColor(normalQ);
					}
					KUIHeroFaceDescription des = hf.frame.gameObject.AddComponent<KUIHeroFaceDescription>();
					des.showHero = hero;
					// The face is shrunk and shifted up-left. The effect offset of (14, -12)
					// passed to ShowOneItem goes the other way.
					hf.transform.localScale = new Vector3(0.7f, 0.7f, 1f);
					Vector3 pt = it.transform.localPosition;
					hf.transform.localPosition = new Vector3(pt.x - 14f, pt.y + 12f, pt.z);
					Destroy(hf.GetComponent<UIWidget>());
					// The face gets its own panel one depth above this popup, so it draws above
					// the grid tiles.
					hf.gameObject.AddComponent<UIPanel>().depth = gameObject.GetComponent<UIPanel>().depth + 1;
					it.gameObject.SetActive(false);
					ShowOneItem(hf.gameObject, 14f, -12f, 0f);
				}
			}
			else
			{
				// A hero tile not yet shown on the summon page. hasShowIndex is decremented so the
				// count points back at this tile, running effects are cleared, and the popup hides
				// until BackFromShowHero.
				hasShowHeroIndexs.Add(i);
				KCharacter hero = it.hero;
				hero.heroIndexOnTeam = -1;
				if (hero != null)
				{
					hasShowIndex--;
					DestroyAllNowShowEffects();
					SwitchToShowHero(hero, false, 0);
					yield break;
				}
			}
		}

		// Retry is enabled only when a callback target and method were supplied, while the confirm
		// button is always enabled.
		allResultShowDone = true;
		if (retryCallbackObj == null || retryCallbackFunc == null)
		{
			retryBtn1.isEnabled = false;
		}
		else
		{
			retryBtn1.isEnabled = true;
		}
		retryBtn11.isEnabled = true;
	}

	public void SwitchToShowHero(KCharacter hero, bool isNew = false, int toStoreCount = 0)
	{
		KMainUI.OpenPageSummonResult(hero, 1, isNew, toStoreCount);
		// Hides the whole popup while the summon-result page is shown, and BackFromShowHero makes
		// it visible again.
		gameObject.SetActive(false);
	}

	public void BackFromShowHero()
	{
		gameObject.SetActive(true);
		ShowAllResult();
	}

	public void ShowOneItem(GameObject it, float px = 0f, float py = 0f, float pz = 0f)
	{
		StartCoroutine(ShowOneItemEffect(it, px, py, pz));
	}

	public IEnumerator ShowOneItemEffect(GameObject it, float px = 0f, float py = 0f, float pz = 0f)
	{
		GameObject shouldPlayEffect = pfEffectResultOut;
		GameObject shouldPlayEffectBg = null;
		if (it.GetComponent<KUIItemRect>() != null)
		{
			// The frame colour, set to highQ for high-quality results, chooses the larger effect
			// plus a background layer.
			if (it.GetComponent<KUIItemRect>().iconFrame.color == highQ)
			{
				shouldPlayEffect = pfEffectResultOut2;
				shouldPlayEffectBg = pfEffectResultOut2Bg;
			}
		}
		else if (it.GetComponent<KUIHeroFace>() != null && it.GetComponent<KUIHeroFace>().frame.color == highQ)
		{
			shouldPlayEffect = pfEffectResultOut2;
			shouldPlayEffectBg = pfEffectResultOut2Bg;
		}

		GameObject ef = NGUITools.AddChild(it, shouldPlayEffect).gameObject;
		ef.transform.localPosition = new Vector3(px, py, pz);
		nowShowEffects.Add(ef);
		it.SetActive(true);

		if (shouldPlayEffectBg != null)
		{
			// The background effect is added one frame later. Its render queue comes from the draw
			// call of the tile's grandparent sprite, meaning the content panel, when one exists.
			yield return null;
			GameObject efBg = NGUITools.AddChild(it, shouldPlayEffectBg).gameObject;
			efBg.transform.localPosition = new Vector3(px, py, pz);
			UIDrawCall dc = null;
			if (it.transform.parent != null && it.transform.parent.parent != null && it.transform.parent.parent.gameObject.GetComponent<UISprite>() != null)
			{
				dc = it.transform.parent.parent.gameObject.GetComponent<UISprite>().drawCall;
			}
			if (dc != null)
			{
				highQBgEffectRenderQueue = dc.renderQueue;
			}
			SZUIRenderQueue rq = efBg.GetComponentInChildren<SZUIRenderQueue>();
			if (rq != null)
			{
				rq.renderQueue = highQBgEffectRenderQueue;
			}
		}

		// Each reveal effect lives 0.6 s and is tracked in nowShowEffects so
		// DestroyAllNowShowEffects can remove it sooner.
		yield return new WaitForSeconds(0.6f);
		if (nowShowEffects.Contains(ef))
		{
			nowShowEffects.Remove(ef);
		}
		Destroy(ef);
	}

	public void DestroyAllNowShowEffects()
	{
		for (int i = 0; i < nowShowEffects.Count; i++)
		{
			GameObject ef = nowShowEffects[i];
			if (ef != null)
			{
				Destroy(ef);
			}
		}
	}
}
