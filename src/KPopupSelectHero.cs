using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Lists the player's heroes as KUIHeroUseItemRect rows to use an item on or to equip; a tap hands
/// the hero to listClicked.
/// </summary>
public class KPopupSelectHero : KUIPopup
{
	public delegate void OnSelect(int heroId, int count, KUIHeroUseItemRect rect);
	public OnSelect listClicked;

	public UIGrid heroGrid;
	public UIScrollView scrollView;
	public GameObject pfHeroRect;
	public UILabel countLabel;

	/// <summary>
	/// exceptHero, when given, is left out of the list.
	/// </summary>
	public void ShowMyHeroList(KUIHeroUseItemRect.Mode mode, KItem item, KEquipment equip, KCharacter exceptHero)
	{
		EmptyGrid(heroGrid);
		foreach (KeyValuePair<int, KCharacter> pair in KPlayer.Instance().heroes)
		{
			if (pair.Value == exceptHero)
				continue;
			KUIHeroUseItemRect rect = NGUITools.AddChild(heroGrid.gameObject, pfHeroRect).GetComponent<KUIHeroUseItemRect>();
			rect.Init(pair.Value, item);
			rect.SetMode(mode);
			rect.onClickDelegate = HeroClicked;
			rect.gameObject.AddComponent<UIDragScrollView>().scrollView = scrollView;
		}
		heroGrid.Reposition();
		countLabel.gameObject.SetActive(item != null);
		if (item != null)
			updateCount(item.itemCount);
	}

	void HeroClicked(int heroId, int count, KUIHeroUseItemRect rect)
	{
		listClicked(heroId, count, rect);
	}

	public void updateCount(int count)
	{
		countLabel.text = count.ToString();
	}
}
