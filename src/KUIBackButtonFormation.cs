/*
 * A click raises the notify event, and does nothing when there are no subscribers.
 */
using UnityEngine;

public class KUIBackButtonFormation : MonoBehaviour
{
	public delegate void Action ();
	public event Action notify;
	
	void OnClick ()
	{
		if (notify != null)
		{
			notify ();
		}
	}
}
