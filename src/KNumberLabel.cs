using UnityEngine;

public class KNumberLabel : MonoBehaviour {
	public float life=1f;
	// Use this for initialization
	void Start () {
		// The label removes itself life seconds after Start. Changing life afterwards has no
		// effect.
		Invoke("destroy",life);
	}
	
	void destroy () {
		Destroy(gameObject);
	}
}
