using UnityEngine;

/// <summary>
/// Finds the hero page by tag on every tap and reports the chosen crystal.
/// </summary>
public class KUICrystalButton : MonoBehaviour
{
	public int crystalIndex;
	
	void OnClick()
	{
		KPageHero objHero = GameObject.FindWithTag ("PageHero").GetComponent<KPageHero> ();
		objHero.crystalSelected (crystalIndex);

	}
}
