/*
 * Builds the help list: it loads the help texts, adds one item per title key, then lays out the
 * grid and resets the scroll.
 */
using UnityEngine;

public class KPageHelp : KUIPage
{
	public UIScrollView helpScrollView;
	public UIGrid helpScrollGrid;
	public GameObject helpItem;
	
	public override void Init ()
	{
		base.Init ();
		
		KConfig.LoadHelpTexts();
		
		if (KConfig.helpTitleText != null && KConfig.helpTitleText.Count > 0) {
			
			foreach (int key in KConfig.helpTitleText.Keys) {
				KUIHelpItem tmpItem = NGUITools.AddChild (helpScrollGrid.gameObject, helpItem).GetComponent<UIButton>().GetComponent<KUIHelpItem>();
				
				tmpItem.init (KConfig.helpTitleText [key], key);
				// Each item is initialised with its title and key before it is shown.
				tmpItem.gameObject.active = true;
			}  
			  
		}
			
		helpScrollGrid.Reposition ();
		helpScrollView.ResetPosition ();
	}
}
