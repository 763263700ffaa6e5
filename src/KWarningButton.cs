using UnityEngine;

public class KWarningButton : MonoBehaviour {

	// Use this for initialization
	void Start ()
	{
	
	}
	
	// Update is called once per frame
	void Update ()
	{
	
	}

	void OnClick()
	{
		// The reconnect starts before the panel is removed, because the panel holds the client
		// reference.
		GetComponentInParent<KWarningPanel> ().Client.ReConnect ();
		DestroyImmediate (this.transform.parent.gameObject);
	}
}
