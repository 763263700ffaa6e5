/*
 * Steps the hero page found by tag: mode 1 goes to the previous hero and mode 2 to the next; other
 * values do nothing.
 */
using UnityEngine;

public class KUISwitchHeroButton : MonoBehaviour {
	
	public int switchMode;
	
	void OnClick()
	{
		KPageHero page = GameObject.FindWithTag("PageHero").GetComponent<KPageHero>();
		
		if(switchMode == 1)
			page.prevHero();
		else if(switchMode == 2)
			page.nextHero();
	}

}
