using UnityEngine;

public class KCameraControl : MonoBehaviour {

	// Use this for initialization
	void Start () {
	
	}
	
	// Update is called once per frame
	void Update () {
	
	}
	
	/// <summary>
	/// These work by toggling the whole GameObject, so any other components on it are switched too.
	/// </summary>
	public void enableCamera(){
		gameObject.SetActive(true);
	}
	
	public void disableCamera(){
		gameObject.SetActive(false);
	}
}
