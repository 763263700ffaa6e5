/*
 * Scales and anchors a UI object so a fixed design layout fits the screen. Awake picks a design
 * width of 960 or 1136 from the aspect ratio and scales the transform by screen width over that
 * width. It then places the object at the middle, an edge or a corner chosen by style, in units
 * scaled by UIrootS.
 */
using UnityEngine;

//because the scene stage is in small size. should transfer the coord of pages

public class KStretchControl : MonoBehaviour
{

    private float screenWidth = Screen.width;
    private float screenHeight = Screen.height;

    //origin size of our design,  960*640
    private float myHeight = 640;
    private float myWidth;

    private float ratioWidth;
    private float ratioHeight;

    public enum Style
    {
        Middle, MiddleLeft, MiddleRight, TopLeft, TopRight, BottomLeft, BottomRight,BottomMiddle, Wait
    }

    //inspector exported style
    public Style style;
	public GameObject UIrootS;
	/// <summary>
	/// Set in Awake: 0 when width/height is 1.5 or less, 1 above that.
	/// </summary>
	public static int ScreenType = 0;//0 for 4/3, 1 for 16/9
    private void Awake()
    {
		// A 2048x1536 screen (ratio 1.33) uses 960, giving height (int)(2048*640/960) = 1365 and
		// scale 2.133; a 1920x1080 screen (1.78) uses 1136, giving height 1081 and scale about
		// 1.69.
		if(screenWidth/screenHeight <= 1.5f){
			ScreenType = 0;
			myWidth = 960;
			// The real height is replaced by the height the design aspect would give, so vertical
			// anchors follow the design shape rather than the device.
			screenHeight = (int)(screenWidth * 640/960f);
		}else{
			ScreenType = 1;
			myWidth = 1136;
			screenHeight = (int)(screenWidth * 640/1136f);
		}
        ratioWidth = screenWidth / myWidth;
        transform.localScale = new Vector3(ratioWidth, ratioWidth, 1);


		

        //alwaysB Middle
        if (style == Style.Middle)
        {
            transform.position = new Vector3(0, 0, 0);
        }
        else if (style == Style.MiddleLeft)
        {
			// Offsets are half the screen width or adjusted height times UIrootS's x scale, the
			// same factor on both axes; UIrootS must be assigned for every style except Middle and
			// Wait.
			transform.position = new Vector3(-screenWidth / 2 *UIrootS.transform.localScale.x, 0, 0);
        }
        else if (style == Style.MiddleRight)
        {
			transform.position = new Vector3(screenWidth / 2 *UIrootS.transform.localScale.x, 0, 0);
        }
        else if (style == Style.TopLeft)
        {
			transform.position = new Vector3(-screenWidth / 2*UIrootS.transform.localScale.x, screenHeight / 2*UIrootS.transform.localScale.x, 0);
        }
        else if (style == Style.TopRight)
        {
			transform.position = new Vector3(screenWidth / 2 *UIrootS.transform.localScale.x, screenHeight / 2*UIrootS.transform.localScale.x, 0);
        }
        else if (style == Style.BottomLeft)
        {
			transform.position = new Vector3(-screenWidth / 2 *UIrootS.transform.localScale.x, -screenHeight / 2*UIrootS.transform.localScale.x, 0);
        }
        else if (style == Style.BottomRight)
        {
			transform.position = new Vector3(screenWidth / 2 *UIrootS.transform.localScale.x, -screenHeight / 2*UIrootS.transform.localScale.x, 0);
        }
        else if (style == Style.BottomMiddle)
        {
			transform.position = new Vector3(0, -screenHeight / 2*UIrootS.transform.localScale.x, 0);
        }
        else if (style == Style.Wait)
        {

        }
    }

    void Start()
    {

    }
    void Update()
    {
    }
}
