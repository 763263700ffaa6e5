/*
 * Letterboxes the camera to 960x640 when the screen ratio is at most 1.5, otherwise to 1136x640,
 * centred vertically.
 */
using UnityEngine;

public class KResolutionControl : MonoBehaviour {
	float myWidth;
	float screenWidth = Screen.width;
	float screenHeight = Screen.height;
	float myHeight = 640;
	// Use this for initialization
    void Awake () {
		if(screenWidth / screenHeight <= 1.5){
			myWidth = 960;
			screenHeight = (int)(screenWidth * 640/960);
		}else{
			myWidth = 1136;
			screenHeight = (int)(screenWidth * 640/1136);
		}
		camera.pixelRect = new Rect(0,(Screen.height-screenHeight)/2,screenWidth,screenHeight);
	}
	
	void Start () {

	}
	void Update () {
	}

}
