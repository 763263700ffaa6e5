/*
 * In Awake, sets the camera's viewport to the full screen width with a 1136:640 aspect and centers
 * it vertically. Example: on a 1136×800 screen the viewport is 640 high and starts at y 80.
 */
using UnityEngine;

public class KStretchCamera : MonoBehaviour
{
	private float screenSetWidth;
	private float screenSetHeight;
	/// <summary>
	/// The screen size is read when the component's fields are set up, before Awake runs.
	/// </summary>
	private float originalScreenWidth = Screen.width;
	private float originalScreenHeight = Screen.height;
	private float myWidth = 1136;
	private float myHeight = 640;
	private double CurrentRatio;
	private float ratio;
	


	void Awake()
	{
		screenSetWidth = originalScreenWidth;
		screenSetHeight = originalScreenWidth * myHeight/myWidth;
		camera.pixelRect = new Rect(
			0,
			(originalScreenHeight - screenSetHeight) / 2.0f,
			screenSetWidth,
			screenSetHeight
			);				
	}
}
