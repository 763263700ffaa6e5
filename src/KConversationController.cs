/*
 * Steps through an array of KConversation entries on click, showing each entry's text and its
 * picture in the left or right slot. index starts at -1, so the first getNextConversation shows
 * entry 0; a final or null entry sets the battle controller's conversationFinished and returns
 * index to -1.
 */
using UnityEngine;

public class KConversationController : MonoBehaviour {
	public KConversation[] conversation;
	public UITexture[] CharacterPic;
	public UILabel ConversationText;
	public bool enableConversation =false;
	
	private KBattleController bc;
	public int index = -1;
	// Use this for initialization
	void Start () {
		bc = KBattleController.getInstance();
	}

	// Update is called once per frame
	void Update () {
	
	}
	
	void OnClick(){
		if(conversation[index]!=null){
			if(!conversation[index].isFinal){
				getNextConversation();
			}else{			
				// finish conversation tutorial
				bc.conversationFinished=true;
				index = -1;
			}
		}else{
			bc.conversationFinished=true;
			index = -1;
		}
	}
	
	public void getNextConversation(){
		index++;
		if(conversation[index]!=null){
			// Side 0 shows picture slot 0 and hides slot 1, side 1 the reverse; any other side
			// leaves both pictures as they were and only updates the text.
			if(conversation[index]._side == 0)
			{
				CharacterPic[1].gameObject.active = false;
				CharacterPic[0].gameObject.active = true;
				CharacterPic[0].mainTexture = conversation[index]._CharacterPicture;
			}
			else if(conversation[index]._side == 1)
			{
				CharacterPic[0].gameObject.active = false;
				CharacterPic[1].gameObject.active = true;
				CharacterPic[1].mainTexture = conversation[index]._CharacterPicture;
			}
			ConversationText.text = conversation[index]._ConversationText;
		}
	}
}
