using UnityEngine;

/// <summary>
/// Quest map: the world map (normal chapters, L1, or elite chapters, L2) and the event map. Each
/// shown chapter gets a KUIChapterButton that opens its KPopQuestList. After a quest battle the
/// page shows the heroes the quest gave, then the chapter a first clear unlocked.
/// </summary>
public class KPageMap : KUIPage
{
	/// <summary>
	/// The furthest chapter with a cleared quest, per level; set when the quest data loads.
	/// </summary>
	public static int defaultL1ChapterId;
	public static int defaultL2ChapterId;
	/// <summary>
	/// Hero ids the last quest gave, shown one by one on return to the map.
	/// </summary>
	public static int[] getHeroFromQuest;
	public static int getHeroFromQuestIndex;
	/// <summary>
	/// Whether the last quest fought had never been cleared (a first clear can unlock a chapter).
	/// </summary>
	public static bool lastIsNew;
	/// <summary>
	/// Time.time of the last event chapter load; 0 means load again.
	/// </summary>
	public static float lastLoadEventChapTime;

	public UIGrid chapterGrid;
	public GameObject pfChapterButton;
	public GameObject pfQuestList;

	private bool showL2 = false;
	private bool showEvent = false;

	public override void Init()
	{
		showHeaderBar = true;
		base.Init();
	}

	public void PreLoad()
	{
		UpdateWorldMap();
	}

	public override void Open()
	{
		base.Open();
		if (getHeroFromQuest != null)
			ShowGotHeroFromQuest();
		else
			ShowUnlock();
	}

	public override void Show()
	{
		base.Show();
		if (KMainUI.Instance().mapCamera != null)
			KMainUI.Instance().mapCamera.transform.parent.gameObject.SetActive(true);
		if (showEvent)
			UpdateEventMap();
		else
			UpdateWorldMap();
	}

	public override void Hide()
	{
		base.Hide();
		if (KMainUI.Instance().mapCamera != null)
			KMainUI.Instance().mapCamera.transform.parent.gameObject.SetActive(false);
	}

	public override void Close()
	{
		base.Close();
		if (KMainUI.Instance().mapCamera != null)
			KMainUI.Instance().mapCamera.transform.parent.gameObject.SetActive(false);
	}

	/// <summary>
	/// Lists the chapters of the shown level up to and including the first one not cleared, and
	/// moves the world map to the furthest chapter.
	/// </summary>
	public void UpdateWorldMap()
	{
		showEvent = false;
		KMainUI.Instance().worldMap.gameObject.SetActive(true);
		KMainUI.Instance().eventMap.gameObject.SetActive(false);

		KUIWindow.EmptyGrid(chapterGrid);
		KMap map = KQuestMap.worldMap();
		foreach (int cid in (showL2 ? map.chaptersL2 : map.chaptersL1))
		{
			KChapter chap = KQuestMap.chapters[cid];
			AddChapterButton(chap);
			if (!chap.IsCleared())
				break;
		}
		chapterGrid.Reposition();

		KUIMap uiMap = KMainUI.Instance().worldMap;
		int index = uiMap.cMapIds.IndexOf(showL2 ? defaultL2ChapterId : defaultL1ChapterId);
		if (index >= 0)
			uiMap.Show(index, false);
	}

	/// <summary>
	/// Lists the event chapters open now, while the event map is shown; the event list is loaded
	/// first when it is stale.
	/// </summary>
	public void UpdateEventMap()
	{
		if (!showEvent)
			return;
		KMainUI.Instance().worldMap.gameObject.SetActive(false);
		KMainUI.Instance().eventMap.gameObject.SetActive(true);
		if (lastLoadEventChapTime == 0f)
		{
			StartCoroutine(KQuestMap.LoadEventQuest(new EventDelegate(this, "UpdateEventMap")));
			return;
		}

		KUIWindow.EmptyGrid(chapterGrid);
		foreach (int cid in KQuestMap.eventMap().chaptersL1)
		{
			KChapter chap = KQuestMap.chapters[cid];
			System.DateTime openTime, closeTime;
			if (chap.opEvent != null && chap.opEvent.IsAvailableNow(out openTime, out closeTime))
				AddChapterButton(chap);
		}
		chapterGrid.Reposition();
	}

	void AddChapterButton(KChapter chap)
	{
		KUIChapterButton btn = NGUITools.AddChild(chapterGrid.gameObject, pfChapterButton).GetComponent<KUIChapterButton>();
		btn.id = chap.id;
		btn.labelIndex.text = chap.IndexStr();
		btn.labelName.text = chap.Name();
		btn.iconNew.gameObject.SetActive(chap.isNew);
		EventDelegate ed = new EventDelegate(this, "ChapterClicked");
		ed.parameters[0] = new EventDelegate.Parameter(chap.id);
		NGUITools.AddMissingComponent<UIButton>(btn.gameObject).onClick.Add(ed);
	}

	public void ChapterClicked(int chapterId)
	{
		KPopQuestList pop = NGUITools.AddChild(gameObject, pfQuestList).GetComponent<KPopQuestList>();
		pop.chap = KQuestMap.chapters[chapterId];
		pop.Open();
	}

	/// <summary>
	/// Switches the world map between normal and elite chapters.
	/// </summary>
	public void ToggleMapLevel()
	{
		showL2 = !showL2;
		UpdateWorldMap();
	}

	public void EventMapClicked()
	{
		showEvent = true;
		UpdateEventMap();
	}

	/// <summary>
	/// Opens the summon result for the next hero the last quest gave; its confirm comes back here.
	/// </summary>
	public void ShowGotHeroFromQuest()
	{
		if (getHeroFromQuest == null || getHeroFromQuestIndex >= getHeroFromQuest.Length)
		{
			getHeroFromQuest = null;
			return;
		}
		int heroId = getHeroFromQuest[getHeroFromQuestIndex];
		getHeroFromQuestIndex++;
		KMainUI.OpenPageSummonResult(KPlayer.Instance().heroes[heroId], 2, true);
	}

	/// <summary>
	/// Once every hero from the quest has been shown, the unlocked chapter is announced.
	/// </summary>
	public void OnReturnToMapAfterClearQuestPostProcess()
	{
		if (getHeroFromQuest == null || getHeroFromQuestIndex >= getHeroFromQuest.Length)
			ShowUnlock();
	}

	/// <summary>
	/// After a first clear, an unlocked world chapter with no cleared quest yet is announced
	/// (KMainUI shows each chapter's text once per scene) and becomes the default chapter.
	/// </summary>
	public void ShowUnlock()
	{
		if (!lastIsNew)
			return;
		lastIsNew = false;
		foreach (int cid in KQuestMap.worldMap().chaptersL1)
		{
			KChapter chap = KQuestMap.chapters[cid];
			chap.UpdateStatus();
			if (chap.IsUnlocked() && chap.isNew)
			{
				defaultL1ChapterId = cid;
				KMainUI.StartShowMapUnlockEffect(cid, chap.Name());
			}
		}
		UpdateWorldMap();
	}
}
