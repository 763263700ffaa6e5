/*
 * Drives a hero list page with two tabs: heroes the player owns, and hero templates the player
 * does not own yet. Each tab is a grid of KUIHeroListRect rows that are reused and filled from
 * KPlayer heroes or KConfig templates. The rows are then sorted, renamed to fix their grid order,
 * filtered by class and repositioned. Ids queued in updateMyHeros are applied when the page is
 * shown, and the static next and previous lookups walk the owned list in its current sorted and
 * filtered order.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class KPageHeroList : KUIPage
{
	public enum Mode
	{
		My = 0,
		Others = 1,
	}

	public enum SortType { Rarity, Lv, Power, RecordTime }
	/// <summary>
	/// Index 0 holds class 0, which the filters treat as "show every class"; NextSelClass cycles
	/// through the five entries.
	/// </summary>
	private int[] selClasses = new int[] { 0, 1, 2, 3, 4 };
	/// <summary>
	/// Order in which NextSort cycles the owned-hero sort; mySortIndex 0 (Lv) is the default after
	/// Init.
	/// </summary>
	SortType[] mySorts = new SortType[] { SortType.Lv, SortType.Power, SortType.RecordTime, SortType.Rarity };
	private Mode mode;
	private int mySortIndex;
	private int selClassIndex;
	public static KPageHeroList instance;

	public UILabel title;

	public GameObject prefabHeroRect;
	public UIGrid gridMyHeroes;
	public UIGrid gridOtherHeroes;

	public List<KUIHeroListRect> otherHeroRects; // others
	public List<KUIHeroListRect> myRectList; // mine

	public UILabel labelSort = null;
	public UILabel labelClass = null;

	public UIScrollBar sbar;

	public UIButton tabButtonMy;
	public UIButton tabButtonOthers;
	private bool myListUpdated;
	private bool otherListUpdated;

	public UIScrollView scroll;
	/// <summary>
	/// Hero ids whose rows need refreshing; UpdateOnShow applies and clears them, and GetNextHeroId
	/// and GetPrevHeroId fall back to ids still queued here.
	/// </summary>
	public HashSet<int> updateMyHeros;
	private bool myListChanged;

	public UILabel lbCanSummonCount;

	void Start()
	{
		// The static instance is what GetNextHeroId and GetPrevHeroId read, so they work only
		// after Start has run.
		instance = this;
		destroyOnClose = false;
		OnShow += UpdateOnShow;
	}

	public override void Init()
	{
		// UpdateMyHeroList, reached through ShowTabMyHeroes, reads myRectList and otherHeroRects,
		// so both lists must already exist when Init runs.
		base.Init();
		myListUpdated = false;
		otherListUpdated = false;
		mySortIndex = 0;
		selClassIndex = 0;
		// SelClassTxt reads selClassIndex, so the index is reset first.
		labelClass.text = SelClassTxt();
		updateMyHeros = new HashSet<int>();
		UpdateCanSummonCount();
		ShowTabMyHeroes();
	}

	public void PrepareHeroRectList()
	{
		KUIWindow.EmptyGrid(gridMyHeroes);
		KUIWindow.EmptyGrid(gridOtherHeroes);

		myRectList = new List<KUIHeroListRect>();
		otherHeroRects = new List<KUIHeroListRect>();
		KUIHeroListRect r;
		for (int i = 0; i < KPlayer.Instance().heroes.Count; i++)
		{
			r = NGUITools.AddChild(gridMyHeroes.gameObject, prefabHeroRect).GetComponent<KUIHeroListRect>();
			myRectList.Add(r);
		}

		// Templates flagged GooglePlayExtTable are left out of the unowned count when hiding is
		// enabled, matching the skip in UpdateOtherHeroList. Example: 50 templates, 5 hidden and
		// 12 owned give 33 unowned rows; a negative result creates none.
		int hideHeroCount = 0;
		if (KConfig.enableHideHero)
		{
			foreach (var heroTemplate in KConfig.heroTemplates)
			{
				if (heroTemplate.Value.GooglePlayExtTable)
				{
					hideHeroCount ++;
				}
			}
		}
		for (int i = 0; i < KConfig.heroTemplates.Count - hideHeroCount - KPlayer.Instance().heroes.Count; i++)
		{
			r = NGUITools.AddChild(gridOtherHeroes.gameObject, prefabHeroRect).GetComponent<KUIHeroListRect>();
			otherHeroRects.Add(r);
		}
	}

	/// <summary>
	/// Grows myRectList until it has one row per owned hero, taking the last unowned row and
	/// reparenting it into the owned grid before creating new ones. Example: 14 heroes and 12 rows
	/// move two rows. Surplus rows are never removed when there are fewer heroes.
	/// </summary>
	public void AdjustRects()
	{
		for (int i = KPlayer.Instance().heroes.Count - myRectList.Count; i > 0; i--)
		{
			if (otherHeroRects.Count > 0)
			{
				otherHeroRects[otherHeroRects.Count - 1].transform.parent = gridMyHeroes.transform;
				myRectList.Add(otherHeroRects[otherHeroRects.Count - 1]);
				otherHeroRects.RemoveAt(otherHeroRects.Count - 1);
			}
			else
			{
				KUIHeroListRect r = NGUITools.AddChild(gridMyHeroes.gameObject, prefabHeroRect).GetComponent<KUIHeroListRect>();
				myRectList.Add(r);
			}
		}
	}

	public int SelClass()
	{
		return selClasses[selClassIndex];
	}
	public string SelClassTxt()
	{
		// Index 0 is the "all classes" entry, so it uses its own text key instead of an "hct_"
		// class key.
		if (selClassIndex == 0)
		{
			return KConfig.Txt("ui_heroes_5");
		}
		return KConfig.Txt("hct_" + SelClass());
	}

	public void NextSelClass()
	{
		// Wraps from the last entry back to 0.
		if (selClassIndex >= selClasses.Length - 1)
			selClassIndex = 0;
		else
			selClassIndex++;
		labelClass.text = SelClassTxt();

		if (mode == Mode.My)
		{
			FilterClassForMine();
			gridMyHeroes.Reposition();
		}
		else
		{
			FilterClassForOthers();
			gridOtherHeroes.Reposition();
		}
		// Filtering can hide rows, so the scroll view and the optional scrollbar go back to the
		// top.
		scroll.ResetPosition();
		if (sbar != null) sbar.value = 0;
	}

	public void FilterClassForMine()
	{
		foreach(KUIHeroListRect ro in myRectList)
		{
			if (KPlayer.Instance().heroes.ContainsKey(ro.id))
			{
				// Owned heroes are matched on their raw type; FilterClassForOthers maps template
				// types through GetClassCategory instead. Rows whose id is not an owned hero keep
				// their current active state.
				if (SelClass() == 0 || KPlayer.Instance().heroes[ro.id].type == SelClass())
				{
					ro.gameObject.SetActive(true);
				}
				else
				{
					ro.gameObject.SetActive(false);
				}
			}
		}
	}

	public void FilterClassForOthers()
	{
		foreach (KUIHeroListRect ro in otherHeroRects)
		{
			if (KConfig.heroTemplates.ContainsKey(ro.id))
			{
				if (SelClass() == 0 || KHeroTemplate.GetClassCategory(KConfig.heroTemplates[ro.id].type) == SelClass())
				{
					ro.gameObject.SetActive(true);
				}
				else
				{
					ro.gameObject.SetActive(false);
				}
			}
		}
	}

	public void UpdateMyHeroList()
	{
		AdjustRects();
		KUIHeroListRect r;
		int i = 0;
		// Heroes go into rows in the dictionary's enumeration order; the sort that follows sets
		// the display order. Rows past the hero count keep their old contents.
		foreach (KeyValuePair<int, KCharacter> hero in KPlayer.Instance().heroes)
		{
			r = myRectList[i];
			r.Init(hero.Value);
			i++;
		}
		SortMyList(mySorts[mySortIndex]);
		FilterClassForMine();
		gridMyHeroes.Reposition();
		myListUpdated=true;
	}

	public void UpdateOtherHeroList()
	{
		// Ids of owned heroes, used to skip their templates so that only unowned, non-hidden
		// templates fill the Others grid.
		Dictionary<int, bool> listedIds = new Dictionary<int, bool>();
		foreach (KeyValuePair<int, KCharacter> hero in KPlayer.Instance().heroes)
		{
			listedIds[hero.Value.id] = true;
		}

		KUIHeroListRect rect;
		int i = 0;
		foreach (KeyValuePair<int, KHeroTemplate> heroTemplate in KConfig.HeroTemplates())
		{
			if (listedIds.ContainsKey(heroTemplate.Value.id))
			{
				continue;
			}
			if (KConfig.enableHideHero && heroTemplate.Value.GooglePlayExtTable)
			{
				continue;
			}
			// Existing rows are reused by index and new ones are added only when the templates
			// outnumber them.
			if (i < otherHeroRects.Count)
			{
				rect = otherHeroRects[i];
			}
			else
			{
				rect = NGUITools.AddChild(gridOtherHeroes.gameObject, prefabHeroRect).GetComponent<KUIHeroListRect>();
				otherHeroRects.Add(rect);
			}
			rect.Init(heroTemplate.Value);
			i++;
		}
		SortOtherList();
		FilterClassForOthers();
		gridOtherHeroes.Reposition();
		otherListUpdated = true;
	}

	public void ShowTabMyHeroes()
	{
		mode = Mode.My;
		title.text = KConfig.Txt("ui_heroes_1");
		// The sort button is the parent of labelSort; it is enabled only on the My tab because
		// NextSort does nothing in Others mode.
		labelSort.transform.parent.GetComponent<UIButton>().isEnabled = true;

		// The active tab gets sprite UI_Button_09, width 164, x 485 and its first child at x 11.
		// The inactive tab gets UI_Button_08, width 130, x 496 and its child at x 0.
		// ShowTabOtherHeroes mirrors this.
		tabButtonMy.normalSprite = "UI_Button_09";
		tabButtonMy.gameObject.GetComponent<UISprite>().width = 164;
		tabButtonMy.transform.localPosition = new Vector3(485, tabButtonMy.transform.localPosition.y, 0);
		tabButtonMy.transform.GetChild(0).localPosition = new Vector3(11, 0, 0);

		tabButtonOthers.normalSprite = "UI_Button_08";
		tabButtonOthers.gameObject.GetComponent<UISprite>().width = 130;
		tabButtonOthers.transform.localPosition = new Vector3(496, tabButtonOthers.transform.localPosition.y, 0);
		tabButtonOthers.transform.GetChild(0).localPosition = new Vector3(0, 0, 0);

		gridOtherHeroes.gameObject.SetActive(false);
		gridMyHeroes.gameObject.SetActive(true);
		scroll.ResetPosition();
		UpdateMyHeroList();
		if (sbar != null) sbar.value = 0;
	}

	public void ShowTabOtherHeroes()
	{
		mode = Mode.Others;
		title.text = KConfig.Txt("ui_heroes_2");
		labelSort.transform.parent.GetComponent<UIButton>().isEnabled = false;

		tabButtonMy.normalSprite = "UI_Button_08";
		tabButtonMy.gameObject.GetComponent<UISprite>().width = 130;
		tabButtonMy.transform.localPosition = new Vector3(496, tabButtonMy.transform.localPosition.y, 0);
		tabButtonMy.transform.GetChild(0).localPosition = new Vector3(0, 0, 0);

		tabButtonOthers.normalSprite = "UI_Button_09";
		tabButtonOthers.gameObject.GetComponent<UISprite>().width = 164;
		tabButtonOthers.transform.localPosition = new Vector3(485, tabButtonOthers.transform.localPosition.y, 0);
		tabButtonOthers.transform.GetChild(0).localPosition = new Vector3(11, 0, 0);

		gridMyHeroes.gameObject.SetActive(false);
		gridOtherHeroes.gameObject.SetActive(true);
		scroll.ResetPosition();
		UpdateOtherHeroList();
		if (sbar != null) sbar.value = 0;
	}


	/// <summary>
	/// Comparison chain: rarity, then class level, then hero level, then template id. In the id
	/// step x and y are swapped, so after SortMyList reverses, higher values come first and ties
	/// list the lower id first. Example: ids 3 and 7 give 7.CompareTo(3) &gt; 0, so 3 ends up
	/// ahead.
	/// </summary>
	public static int CompareByRarity(KUIHeroListRect rect1, KUIHeroListRect rect2)
	{
		KCharacter a = KPlayer.Instance().heroes[rect1.id];
		KCharacter b = KPlayer.Instance().heroes[rect2.id];
		int x = a.heroTemplate.rarity;
		int y = b.heroTemplate.rarity;
		if (x == y)
		{
			x = a._classLv;
			y = b._classLv;
		}
		if (x == y)
		{
			x = a._heroLvl;
			y = b._heroLvl;
		}
		if (x == y)
		{
			y = a.heroTemplate.id;
			x = b.heroTemplate.id;
		}
		return x.CompareTo(y);
	}
	/// <summary>
	/// Same pattern as CompareByRarity with the order hero level, class level, rarity, id.
	/// </summary>
	public static int CompareByLv(KUIHeroListRect rect1, KUIHeroListRect rect2)
	{
		KCharacter a = KPlayer.Instance().heroes[rect1.id];
		KCharacter b = KPlayer.Instance().heroes[rect2.id];
		int x = a._heroLvl;
		int y = b._heroLvl;
		if (x == y)
		{
			x = a._classLv;
			y = b._classLv;
		}
		if (x == y)
		{
			x = a.heroTemplate.rarity;
			y = b.heroTemplate.rarity;
		}
		if (x == y)
		{
			y = a.heroTemplate.id;
			x = b.heroTemplate.id;
		}
		return x.CompareTo(y);
	}
	/// <summary>
	/// Compares class level first, then hero level, then rarity, then id with the same reversed
	/// tie-break.
	/// </summary>
	public static int CompareByPower(KUIHeroListRect rect1, KUIHeroListRect rect2)
	{
		KCharacter a = KPlayer.Instance().heroes[rect1.id];
		KCharacter b = KPlayer.Instance().heroes[rect2.id];
		int x = a._classLv;
		int y = b._classLv;
		if (x == y)
		{
			x = a._heroLvl;
			y = b._heroLvl;
		}
		if (x == y)
		{
			x = a.heroTemplate.rarity;
			y = b.heroTemplate.rarity;
		}
		if (x == y)
		{
			y = a.heroTemplate.id;
			x = b.heroTemplate.id;
		}
		return x.CompareTo(y);
	}
	/// <summary>
	/// Orders by mTimestampForServerPower, then by template id with the reversed tie-break.
	/// </summary>
	public static int CompareByRecordTime(KUIHeroListRect rect1, KUIHeroListRect rect2)
	{
		KCharacter a = KPlayer.Instance().heroes[rect1.id];
		KCharacter b = KPlayer.Instance().heroes[rect2.id];
		int x = a.mTimestampForServerPower;
		int y = b.mTimestampForServerPower;
		if (x == y)
		{
			y = a.heroTemplate.id;
			x = b.heroTemplate.id;
		}
		return x.CompareTo(y);
	}

	// sort hero list
	public void SortMyList(SortType st)
	{
		switch (st)
		{
		case SortType.Power:
			myRectList.Sort(CompareByPower);
			break;
		case SortType.Rarity:
			myRectList.Sort(CompareByRarity);
			break;
		case SortType.Lv:
			myRectList.Sort(CompareByLv);
			break;
		case SortType.RecordTime:
			myRectList.Sort(CompareByRecordTime);
			break;
		default:
			myRectList.Sort(CompareByPower);
			break;
		}
		// Every comparer sorts ascending, so reversing puts the highest values first.
		myRectList.Reverse();
		int i = 1;
		foreach (KUIHeroListRect ro in myRectList)
		{
			// Names run 1001, 1002 and so on in list order. The fixed offset keeps names the same
			// length up to 8999 rows, so alphabetical and numeric order agree.
			ro.transform.name = (1000 + i).ToString();
			i++;
		}
		labelSort.text = SortName(st);
	}

	public void SortOtherList()
	{
		// Sorted ascending with no reverse: heroes that can be summoned come first, then lower
		// rarity, then lower id.
		otherHeroRects.Sort(CompareOtherHeros);
		int i = 1;
		foreach (KUIHeroListRect rect in otherHeroRects)
		{
			rect.transform.name = (1000 + i).ToString();
			i++;
		}
		labelSort.text = KConfig.Txt("ui_heroes_9");
	}

	public int CompareOtherHeros(KUIHeroListRect rect1, KUIHeroListRect rect2)
	{
		KHeroTemplate h1 = KConfig.heroTemplates[rect1.id];
		KHeroTemplate h2 = KConfig.heroTemplates[rect2.id];

		int heroItemId = KItem.FragmentId(h1.id);
		int heroItemCount = 0;
		// The fragment requirement defaults to 10 when heroClassLvData has no "<id>+1" entry.
		int suitableItemCount1 = 10;
		if (KPlayer.Instance().items.ContainsKey(heroItemId))
		{
			heroItemCount = KPlayer.Instance().items[heroItemId].itemCount;
		}
		if (((System.Collections.IDictionary)KConfig.heroClassLvData).Contains(h1.id + "+1"))
		{
			suitableItemCount1 = KPersist.AsInt(KConfig.heroClassLvData[h1.id + "+1"]["fragment"]);
		}

		int heroItemId2 = KItem.FragmentId(h2.id);
		int heroItemCount2 = 0;
		int suitableItemCount2 = 10;
		if (KPlayer.Instance().items.ContainsKey(heroItemId2))
		{
			heroItemCount2 = KPlayer.Instance().items[heroItemId2].itemCount;
		}
		if (((System.Collections.IDictionary)KConfig.heroClassLvData).Contains(h2.id + "+1"))
		{
			suitableItemCount2 = KPersist.AsInt(KConfig.heroClassLvData[h2.id + "+1"]["fragment"]);
		}

		int summonAbility1 = 1;
		int summonAbility2 = 1;
		// A value of 0 marks a template whose fragment count meets its requirement. Example: 12
		// fragments against a need of 10 give 0, which sorts ahead of a template holding 3.
		if (heroItemCount >= suitableItemCount1)
		{
			summonAbility1 = 0;
		}
		if (heroItemCount2 >= suitableItemCount2)
		{
			summonAbility2 = 0;
		}
		if (summonAbility1 == summonAbility2)
		{
			summonAbility1 = h1.rarity;
			summonAbility2 = h2.rarity;
		}
		if (summonAbility1 == summonAbility2)
		{
			summonAbility1 = h1.id;
			summonAbility2 = h2.id;
		}
		return summonAbility1.CompareTo(summonAbility2);
	}

	// toggle sort type
	public void NextSort()
	{
		switch (mode)
		{
		case Mode.My:
			mySortIndex++;
			if (mySortIndex >= mySorts.Length)
				mySortIndex = 0;
			SortMyList(mySorts[mySortIndex]);
			gridMyHeroes.Reposition();
			scroll.ResetPosition();
			break;
		// Others mode has a single fixed order, so nothing changes here.
		case Mode.Others:
			break;
		}
	}

	public string SortName(SortType st)
	{
		string txt;
		switch (st)
		{
		case SortType.Power:
			txt = KConfig.Txt("ui_heroes_7");
			break;
		case SortType.Rarity:
			txt = KConfig.Txt("ui_heroes_8");
			break;
		case SortType.Lv:
			txt = KConfig.Txt("ui_heroes_6");
			break;
		case SortType.RecordTime:
			txt = KConfig.Txt("ui_heroes_10");
			break;
		default:
			txt = "N/A";
			break;
		}
		return txt;
	}

	public void UpdateOneHeroInList(HashSet<int> ids)
	{
		bool flagMyListChanged = false;
		// This starts true and is only ever set to true, so the owned list is re-sorted and
		// repositioned on every call, even when ids is empty.
		bool needResetMyList = true;

		foreach (int id in ids)
		{
			// update my hero list
			if (KPlayer.Instance().heroes.ContainsKey(id))
			{
				KCharacter hero = KPlayer.Instance().heroes[id];
				bool isFound = false;
				for (int i = 0; i < myRectList.Count; i++)
				{
					if (myRectList[i].id == id) {
						myRectList[i].Init (hero);
						isFound = true;
						break;
					}
				}

				// An id that is owned but has no owned-list row is looked for among the unowned
				// rows; that row is hidden, detached and taken out of otherHeroRects.
				if (!isFound)
				{
					for (int i = 0; i < otherHeroRects.Count; i++)
					{
						if (otherHeroRects[i].id == hero.id) {
							otherHeroRects[i].gameObject.SetActive(false);
							otherHeroRects[i].transform.parent = null;
							UnityEngine.Object.Destroy(otherHeroRects[i]);
							otherHeroRects.RemoveAt(i);
							break;
						}
					}

					myListChanged = true;
					flagMyListChanged = true;
				}
				else
				{
					needResetMyList = true;
				}
			}
			// update others hero list
			else
			{
				// An id that is not owned only refreshes its matching unowned row from the
				// template, if one exists.
				for (int i = 0; i < otherHeroRects.Count; i++)
				{
					if (otherHeroRects[i].id == id) {
						KHeroTemplate hero = KHeroTemplate.GetHeroTemplate(id);
						otherHeroRects[i].Init (hero);
						break;
					}
				}
			}
		}

		if (flagMyListChanged)
		{
			gridMyHeroes.Reposition();
			gridOtherHeroes.Reposition();
		}
		if (needResetMyList)
		{
			SortMyList(mySorts[mySortIndex]);
			gridMyHeroes.Reposition();
		}
	}

	public void UpdateOnShow(object sender)
	{
		// The queued ids are applied before the set is cleared.
		UpdateOneHeroInList(updateMyHeros);
		updateMyHeros.Clear();
	}

	/// <summary>
	/// Walks the owned rows in sorted order, skipping those outside the class filter, and returns
	/// the row after curId. Example: rows 4, 9, 2 and curId 9 give 2. When curId is last or absent,
	/// it returns the first queued id that was not walked, if that id is not curId; otherwise it
	/// wraps to the first row, or returns -1 when no row passes the filter.
	/// </summary>
	public static int GetNextHeroId(int curId)
	{
		KUIHeroListRect rect;
		
		int id = 0;
		int firstId = -1;
		bool flagFound = false;
		List<int> updatedIdList = new List<int>(instance.updateMyHeros);
		foreach (var rectObj in instance.myRectList)
		{
			rect = rectObj;
			id = rect.id;
			if (instance.SelClass() != 0 && KPlayer.Instance().heroes[rect.id].type != instance.SelClass()) continue;
			// Walked ids are struck from the copy of the queue, so only ids without a visible row
			// remain as the fallback.
			if (updatedIdList.Contains(rect.id))
			{
				updatedIdList.Remove(rect.id);
			}
			if (firstId == -1)
			{
				firstId = rect.id;
			}
			if (flagFound)
			{
				return rect.id;
			}
			if (id == curId)
			{
				flagFound = true;
			}
		}
		if (updatedIdList.Count > 0 && curId != updatedIdList[0])
		{
			return updatedIdList[0];
		}
		return firstId;
	}

	/// <summary>
	/// Mirror of GetNextHeroId. id tracks the last filtered row before curId and is returned once
	/// curId is reached. Example: rows 4, 9, 2 and curId 9 give 4. When curId is first, id stays
	/// -1, the loop runs on and lastId wraps to the last row (2), unless a leftover queued id is
	/// returned first.
	/// </summary>
	public static int GetPrevHeroId(int curId)
	{
		KUIHeroListRect rect;
		
		int id = -1;
		int lastId = 0;
		bool flagFound = false;
		List<int> updatedIdList = new List<int>(instance.updateMyHeros);
		foreach (var rectObj in instance.myRectList)
		{
			rect = rectObj;
			if (instance.SelClass() != 0 && KPlayer.Instance().heroes[rect.id].type != instance.SelClass()) continue;
			if (updatedIdList.Contains(rect.id))
			{
				updatedIdList.Remove(rect.id);
			}
			if (rect.id == curId)
			{
				flagFound = true;
			}
			if (!flagFound)
			{
				id = rect.id;
			}
			if (flagFound && id != -1)
			{
				return id;
			}
			lastId = rect.id;
		}
		if (updatedIdList.Count > 0 && curId != updatedIdList[0])
		{
			return updatedIdList[0];
		}
		return lastId;
	}

	/// <summary>
	/// Counts unowned, non-hidden templates whose fragment count is positive and at least the "+1"
	/// requirement. With no such entry the requirement is 999, unlike the 10 used in
	/// CompareOtherHeros. The label is hidden when the count is zero.
	/// </summary>
	public void UpdateCanSummonCount()
	{
		int count = 0;

		Dictionary<int, bool> listedIds = new Dictionary<int, bool>();
		foreach (KeyValuePair<int, KCharacter> hero in KPlayer.Instance().heroes)
		{
			listedIds[hero.Value.id] = true;
		}
		
		foreach (KeyValuePair<int, KHeroTemplate> heroTemplate in KConfig.HeroTemplates())
		{
			if (listedIds.ContainsKey(heroTemplate.Value.id))
			{
				continue;
			}
			if (KConfig.enableHideHero && heroTemplate.Value.GooglePlayExtTable)
			{
				continue;
			}
			int haveCount = 0;
			if (KPlayer.Instance().items.ContainsKey(KItem.FragmentId(heroTemplate.Value.id)))
			{
				KItem item = KPlayer.Instance().items[KItem.FragmentId(heroTemplate.Value.id)];
				haveCount = item.itemCount;
			}
			if (haveCount > 0)
			{
				int minCount = 999;
				if (((System.Collections.IDictionary)KConfig.heroClassLvData).Contains(heroTemplate.Value.id + "+1"))
				{
					minCount = KPersist.AsInt(KConfig.heroClassLvData[heroTemplate.Value.id + "+1"]["fragment"]);
				}

				if (haveCount >= minCount)
					++ count;
			}
		}

		if (count == 0)
			lbCanSummonCount.gameObject.SetActive(false);
		else
		{
			lbCanSummonCount.gameObject.SetActive(true);
			lbCanSummonCount.text = count.ToString ();
		}
	}
}
