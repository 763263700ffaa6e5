/*
 * Applies a uniform scale to the head, hands, body and legs transforms at Start and again in every
 * LateUpdate.
 */
using UnityEngine;

public class KScaleBones : MonoBehaviour {
	public float headScale;
	public float handsScale;
	public float bodyScale;
	public float legsScale;
	
	public Transform head;
	public Transform hands;
	public Transform body;
	public Transform legs;
	// Use this for initialization
	void Start () {
		scale();
	}
	void Update () {

	}
	/// <summary>
	/// LateUpdate runs after animation, so these scales override animated ones each frame.
	/// </summary>
	void LateUpdate () {
		scale ();
	}
	public void scale(){
		head.localScale = new Vector3 (headScale, headScale, headScale);
		hands.localScale = new Vector3 (handsScale, handsScale, handsScale);
		body.localScale = new Vector3 (bodyScale, bodyScale, bodyScale);
		legs.localScale = new Vector3 (legsScale, legsScale, legsScale);

	}
}
