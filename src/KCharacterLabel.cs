using UnityEngine;

public class KCharacterLabel : MonoBehaviour {

	// Use this for initialization
	void Start () {
		
		// This runs once, at start. The label faces its parent's position but does not follow it
		// afterward.
		transform.LookAt(transform.parent);

	}
	
	// Update is called once per frame
	void Update () {
	
	}
}
