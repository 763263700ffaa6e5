/*
 * Shows a player id when asked and an FPS value that refreshes every half second.
 */
using UnityEngine;

public class KDebugPanel : MonoBehaviour
{
	public UILabel labelPlayerId;
	public UILabel labelFps;
	
	private float updateInterval = 0.5f;
	private float accum;
	private int frames;
	private float timeLeft;

	public void UpdatePlayerId(int id)
	{
		labelPlayerId.text = "Player Id: " + id.ToString();
	}
	
	void Start()
	{
		timeLeft = updateInterval;	
	}
	
	void Update()
	{
		timeLeft -= Time.deltaTime;
        // Each frame adds timeScale/deltaTime, so 30 frames of 1/60 s each average to 60.00 FPS
        // for the interval.
        accum += Time.timeScale / Time.deltaTime;
        frames++;
		
		if (timeLeft <= 0)
		{
			labelFps.text = "FPS: " + ( accum / frames ).ToString("f2");
			
			timeLeft = updateInterval;
			accum = 0;
			frames = 0;
		}
	}
	
	void OnGUI()
	{
		
	}
}
