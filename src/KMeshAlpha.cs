/*
 * Fades the alpha of the material's _TintColor through a chain of segments. Segment i runs for
 * Duration[i] seconds from AlphaStart[i] to AlphaFinish[i], then the next starts from zero time.
 * The three arrays are indexed together, so AlphaStart and AlphaFinish need at least
 * Duration.Length entries.
 */
using UnityEngine;

public class KMeshAlpha : MonoBehaviour {
	public float[] AlphaStart;
	public float[] AlphaFinish;
	public float[] Duration;
	private float timeCount;
	private int countIndex;
	
	// Use this for initialization
	void Start () {
		timeCount = 0.0f;
	}
	
	// Update is called once per frame
	void Update () {
		if(countIndex < Duration.Length){
			if(timeCount <= Duration[countIndex]){
				timeCount += Time.deltaTime;
				Color tempColor = renderer.material.GetColor("_TintColor");
				// Linear interpolation, e.g. start 0, finish 1, duration 2 and elapsed 0.5 give 0
				// + 0.25 × 1 = 0.25.
				tempColor.a = AlphaStart[countIndex] + (timeCount / Duration[countIndex]) * (AlphaFinish[countIndex] - AlphaStart[countIndex]);
				print("time" + timeCount);
				print("alpha" + tempColor.a);
				renderer.material.SetColor("_TintColor", tempColor);
			}
			else{
				// After the last segment countIndex passes Duration.Length, updates stop and the
				// final alpha stays.
				countIndex ++;
				if(countIndex < Duration.Length){
					timeCount = 0.0f;
				}
			}
		}
	}
}
