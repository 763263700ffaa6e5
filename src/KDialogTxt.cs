/*
 * Types text into a label five characters at a time, showing at most one chunk per 0.033 s of real
 * time, so timeScale has no effect. SetTxt splits the string and resets the state. Update appends
 * the chunks in order and sets IsDone after the last one.
 */
using UnityEngine;

public class KDialogTxt : MonoBehaviour
{
	public UILabel label;
	
	private const int lengthPerCD = 5;
	private const float cd = 0.033f;
	
	private bool isDone;
	public bool IsDone
	{
		get
		{
			return isDone;
		}
	}
	
	private string[] txtSegs;
	private float updateTime;
	private int index;
	
	public void SetTxt(string txt)
	{
		label.text = string.Empty;
		isDone = false;
		
		int count;
		// The count rounds up. For 12 characters, 12/5 gives 2, which becomes 3 because 10 < 12,
		// and the last chunk holds the remaining 2 characters.
		count = txt.Length / lengthPerCD;
		if (count*lengthPerCD < txt.Length)count++;
		txtSegs = new string[count];
		
		for (int i=0; i<count; ++i)
		{
			if (i*lengthPerCD+lengthPerCD<=txt.Length)
			{
				txtSegs[i] = txt.Substring(i*lengthPerCD, lengthPerCD);
			}
			else
			{
				txtSegs[i] = txt.Substring(i*lengthPerCD, txt.Length - i*lengthPerCD);
			}
		}
		
		updateTime = 0;
		index = 0;
	}

	void Start ()
	{
        isDone = true;
	}

	void Update ()
	{
		if(isDone || label == null)return;
		if(updateTime == 0 || Time.realtimeSinceStartup - updateTime >= cd)
		{
			if(index < txtSegs.Length)
			{
				label.text += txtSegs[index];
				updateTime = Time.realtimeSinceStartup;
				++index;
			}
			else
			{
				isDone = true;
			}
		}
	}
}
