/*
 * Only holds inspector links to a name input and a title page.
 */
using UnityEngine;

public class KCreatePlayer : MonoBehaviour
{
    #region public properties
	public UIInput PlayerName;
    #endregion
    
	public KPageTitle pageTitle;
}
