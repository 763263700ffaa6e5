/*
 * Network activity indicator reached through static helpers on KMainUI's networkIndicator, which
 * do nothing when it is missing. Show activates the object at once but reveals the loading child
 * only after the delay, so quick requests show only the bare object. Hide deactivates everything.
 */
using UnityEngine;

public class KIndicator : MonoBehaviour {

	public UISprite mask;

	private GameObject loading;
	private bool forcedOn;

	public bool ForceOn{
		get{ return forcedOn; }
		set{ forcedOn = value; }
	}

	void Awake(){
		// The first child is the loading graphic.
		loading = transform.GetChild (0).gameObject;
	}


	public static void SetForceOn(bool on){
		if (KMainUI.Instance ().networkIndicator != null) {
			KMainUI.Instance ().networkIndicator.forcedOn = on;
		}
	}
	
	public static void StartIndicator(float delay = 0.15f){
		if (KMainUI.Instance ().networkIndicator != null) {
			KMainUI.Instance ().networkIndicator.Show (delay);
		}
	}
	
	public static void EndIndicator(){
		if (KMainUI.Instance ().networkIndicator != null) {
			KMainUI.Instance ().networkIndicator.Hide ();
		}
	}

	public void Show(float delay){
		gameObject.SetActive (true);
		// Fallback in case Awake has not yet assigned the loading child.
		if (loading == null) {
			loading = transform.GetChild (0).gameObject;
		}
		loading.SetActive (false);
		if (delay > 0) {
			Invoke ("ShowLoading", delay);
		} else {
			loading.SetActive(true);
		}
	}

	public void Hide(){
		gameObject.SetActive (false);
	}

	
	public void ShowLoading(){
		// Stops a delayed ShowLoading from revealing the loading graphic after Hide has run.
		if (gameObject.activeSelf) {
			loading.SetActive (true);
		}
	}

	public void SetMaskVisible(bool v){
		mask.gameObject.SetActive (v);
	}
	


}
