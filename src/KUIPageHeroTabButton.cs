using UnityEngine;

/// <summary>
/// One tab of the hero page; tabType is the KPageHero.switchTabWithType value it shows (1 crystal,
/// 2 attributes, 3 skills, 4 equipment, 5 special).
/// </summary>
public class KUIPageHeroTabButton : MonoBehaviour
{
	public int tabType;
	public UISprite selectedSprite;

	public void OnClick()
	{
		KPageHero page = GetComponentInParent<KPageHero>();
		page.currentTabIndex = tabType;
		page.switchTabWithType(tabType);
		if (tabType == 4)
			page.showEquipmens();
	}

	public void onSelected()
	{
		selectedSprite.gameObject.SetActive(true);
	}

	public void onUnSelected()
	{
		selectedSprite.gameObject.SetActive(false);
	}
}
