/*
 * Shows each string of txts in one label in turn, fading it in and out with the label's
 * TweenAlpha. FadeOut switches on isTxtShowing: the first call reverses the tween, and the next
 * call waits textInterval and then calls NextText.
 */
using UnityEngine;

public class KOPMovie : MonoBehaviour {

	public UILabel	lbText;
	public string[] txts;
	public float	textStay = 1.5f;
	public float	textInterval = 0.5f;
	private TweenAlpha tween;
	private bool	isTxtShowing;
	private int		txtIndex;

	void Start() {
		tween = lbText.GetComponent<TweenAlpha>();
		isTxtShowing = true;
		txtIndex = 0;
		// Start expects txts to hold at least one string.
		lbText.text = txts[txtIndex];
	}

	// Use this for OnFinish of TweenAlpha
	public void OnFadeInEnd() {
		Invoke ("FadeOut", textStay);
	}

	// Use this for OnFinish of TweenAlpha
	public void FadeOut() {
		if (isTxtShowing) {
			isTxtShowing = false;
			
			tween.PlayReverse();
		} else {
			Invoke ("NextText", textInterval);
		}
	}

	public void NextText() {
		txtIndex ++;
		// After the last string, no tween is played and the sequence ends.
		if (txts != null && txtIndex < txts.Length) {
			lbText.text = txts[txtIndex];
		} else {
			return;
		}
		isTxtShowing = true;
		tween.PlayForward();
	}
}
