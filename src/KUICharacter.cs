using UnityEngine;

/// <summary>
/// Looks up the controller by tag in Start, so a tap before Start would hit a null controller.
/// </summary>
public class KUICharacter : MonoBehaviour
{
	private KMainUIController MainUIController;
	public int index;
	// Use this for initialization
	void Start()
	{
		MainUIController = GameObject.FindWithTag ("MainUIController").GetComponent<KMainUIController> ();
	}
	
	// Update is called once per frame
	void Update()
	{
	}
	private void OnClick()
	{
		MainUIController.chooseCharacter (this.index);
	}
}
