/*
 * Holds a chapter id, a mode enum, and label and icon references; the click handler is empty.
 */
using UnityEngine;

public class KUIChapterButton : MonoBehaviour
{
	public int id;
	public enum mode
	{
		MainQuest,
		EventQuest,
	};
	
	public UILabel labelIndex;
	public UILabel labelName;
	public UISprite iconNew;
	
	void OnClick()
	{
	}

}
