using UnityEngine;

public class KWarningPanel : MonoBehaviour {

	public UILabel TextLabel;
	public UILabel ButtonLabel;
	public KClient Client;
	// Use this for initialization
	void Start ()
	{
	
	}
	
	// Update is called once per frame
	void Update ()
	{
	
	}

	void OnClick()
	{
	
	}
	/// <summary>
	/// Either label may be unassigned; a null label is skipped.
	/// </summary>
	public void SetWarningPanel(string _textContent, string _buttonContent)
	{
		if(TextLabel != null)
		{
			TextLabel.text = _textContent;
		}
		if(ButtonLabel != null)
		{
			ButtonLabel.text = _buttonContent;
		}
	}

}
