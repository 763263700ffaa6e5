/*
 * Floating message that registers itself in the static msgArray on Start and destroys itself 1.5 s
 * later. AppendSprite and AppendLabel place a child just after the label's measured text. They
 * then shift the label left by half the child's width, keeping the combined line centered.
 */
using UnityEngine;
using System.Collections.Generic;

public class KFloatMsg : MonoBehaviour {

	public int id;
	public UILabel label;

	/// <summary>
	/// Shared by every instance; DestroySelf removes each entry before its object is destroyed.
	/// </summary>
	public static List<KFloatMsg> msgArray = new List<KFloatMsg>();
	// Use this for initialization
	void Start () {
		RepositionAll ();
		msgArray.Add (this);
		Invoke ("DestroySelf", 1.5f);
	}

	private void DestroySelf(){
		msgArray.Remove (this);
		Destroy (gameObject);
	}

	public static void RepositionAll(){
		foreach(KFloatMsg msg in msgArray){
		}
	}

	public int getLabelWidth(){
		return (int)NGUIMath.CalculateRelativeWidgetBounds (label.transform).size.x;
	}

	public void AppendSprite(UIAtlas atlas, string spName){
		int lwidth = getLabelWidth ();

		GameObject go = NGUITools.AddChild (label.gameObject);
		UISprite sp = NGUITools.AddSprite (go, atlas, spName);
		sp.MakePixelPerfect ();
		sp.depth = 30;
		// Integer math, e.g. label width 200, measured 120 and sprite 40 puts the sprite at x =
		// 120 - 100 + 20 = 40 and moves the label left by 20.
		sp.transform.localPosition = new Vector3 (lwidth - label.width / 2 + sp.width / 2, 0, 0);
		label.transform.localPosition = new Vector3 (label.transform.localPosition.x - sp.width / 2, label.transform.localPosition.y, 0);
	}

	public void AppendLabel(string content){
		int lwidth = getLabelWidth ();

		GameObject go = NGUITools.AddChild (label.gameObject);
		UILabel lb = go.AddComponent<UILabel> ();
		lb.overflowMethod = UILabel.Overflow.ResizeFreely;
		lb.trueTypeFont = label.trueTypeFont;
		lb.fontSize = label.fontSize;
		lb.text = content;
		lb.depth = label.depth;
		lb.transform.localPosition = new Vector3 (lwidth - label.width / 2 + lb.width / 2, 0, 0);
		label.transform.localPosition = new Vector3 (label.transform.localPosition.x - lb.width / 2, label.transform.localPosition.y, 0);
	}
}
