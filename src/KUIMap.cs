/*
 * Slides this object to the stored position for a chapter index with a TweenPosition, adding the
 * component when it is absent.
 */
using UnityEngine;
using System.Collections.Generic;

public class KUIMap : MonoBehaviour {

	public List<int> cMapIds;
	public List<GameObject> chapterMaps;
	public List<Vector2> mapPositions;
	public int chapMapIndex = 0;

	public void Show(int index, bool tween = true)
	{
		TweenPosition tp = this.gameObject.GetComponent<TweenPosition>();
		if(tp == null)
		{
			tp = this.gameObject.AddComponent<TweenPosition>();
		}
		

		// Indices at or beyond mapPositions.Count are ignored and leave chapMapIndex unchanged;
		// the tween restarts from the current position, and tween false gives a zero-duration
		// move.
		if(index < mapPositions.Count)
		{
			chapMapIndex = index;
			tp.SetStartToCurrentValue();
			tp.ResetToBeginning();

			tp.to = new Vector3(mapPositions[index].x,mapPositions[index].y,0);
			tp.duration = tween ? 0.3f : 0.0f;
			tp.style = UITweener.Style.Once;
			tp.PlayForward();
		}
	}
}
