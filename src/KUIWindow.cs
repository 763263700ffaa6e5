/*
 * Base for UI windows. Close either destroys the object or deactivates it, depending on
 * destroyOnClose. Static helpers open or close a window by tag and empty a grid.
 */
using UnityEngine;

public class KUIWindow : MonoBehaviour
{
	protected TweenPosition tweenP;
	protected TweenScale tweenS;
	protected TweenAlpha tweenA;
	protected float destroyDelay = 0;
	protected float tweenDuration = 0.1f;
	protected bool destroyOnClose = true;
	
	// Use this for initialization
	public virtual void Init ()
	{
	
	}
	
	public virtual void Open ()
	{
	
	}
	
	public virtual void Close ()
	{
		if (destroyOnClose) {
			DestroySelf ();
		}else
		{
			Disable();
		}
	}
	
	public static void OpenWithTag (string tag)
	{
		// The tagged object must exist and carry a KUIWindow, or this call throws.
		GameObject.FindWithTag (tag).GetComponent<KUIWindow> ().Open ();
	}
	
	public static void CloseWithTag (string tag)
	{
		GameObject.FindWithTag (tag).GetComponent<KUIWindow> ().Close ();
	}
	
	public static void EmptyGrid (UIGrid grid)
	{
		for (var i = 0; i < grid.transform.childCount; i++) {
			Destroy (grid.transform.GetChild (i).gameObject);
		}
		// Detaching right after Destroy empties the grid at once, since destroyed children remain
		// until the frame ends.
		grid.transform.DetachChildren ();
	}
	
	protected void DestroySelf ()
	{
		Destroy (gameObject);
	}
	
	protected void Disable ()
	{
		gameObject.SetActive (false);
	}
}
