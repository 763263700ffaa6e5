using UnityEngine;

/// <summary>
/// Shows one help entry by pageIndex.
/// </summary>
public class KPageHelpContent : KUIPage
{
	public UILabel helpTitle;
	public UILabel helpContent;
	
	public int pageIndex;
	
	// Use this for initialization
	void Start ()
	{
		init(pageIndex);
	}
	
	// Update is called once per frame
	void Update ()
	{
		
	}
	
	/// <summary>
	/// A missing key leaves that label unchanged.
	/// </summary>
	public void init(int _index){
		if (KConfig.helpTitleText.ContainsKey (_index))
		{
			helpTitle.text = KConfig.helpTitleText[_index];
		}
		
		if (KConfig.helpContentText.ContainsKey (_index))
		{
			helpContent.text = KConfig.helpContentText[_index];
		}
	}
}
