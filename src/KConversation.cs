using UnityEngine;

public class KConversation : MonoBehaviour {
	public	Texture2D	_CharacterPicture;
	public	string		_ConversationText;
	public	int			_side;
	/// <summary>
	/// When set, a click on this line ends the conversation instead of moving to the next line.
	/// </summary>
	public	bool		isFinal;
	// Use this for initialization
	void Start () {
		
	}
	
	// Update is called once per frame
	void Update () {
		
	}
}
