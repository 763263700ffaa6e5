/*
 * One help list entry: init sets its text and index, and a click opens the matching help content.
 */
using UnityEngine;

public class KUIHelpItem : MonoBehaviour {
	public UILabel itemLabel;
	public int itemIndex;

	void Start () {
	}
	public void init(string _text,int _index){
		itemLabel.text = _text;
		itemIndex = _index;
	}
	public void OnClick(){
		KMainUI.OpenHelpContent (itemIndex);
	}
}
