/*
 * Forwards a click on this object, and calls to ButtonClicked, to two optional delegates, doing
 * nothing when a delegate is unset.
 */
using UnityEngine;

public class KForbidTouchLayer : MonoBehaviour {
	public GameObject button;
	public delegate void LayerClicked();
	public LayerClicked layerClicked;
	public LayerClicked buttonClicked;

	void OnClick(){
		if(layerClicked != null){
			layerClicked();
		}
	}

	public void ButtonClicked(){
		if(buttonClicked != null){
			buttonClicked();
		}
	}
}
