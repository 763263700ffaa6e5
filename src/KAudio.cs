using UnityEngine;

public class KAudio: MonoBehaviour {
	bool enableFadeOut = false;
	float fadeOutSpeed = 0.25f;
	// Use this for initialization
	void Start () {	
		
	}
	// Update is called once per frame
	void Update () {
		// Lowers the volume by 0.25 per second, so a full-volume clip fades to silence in about 4
		// seconds. Fading stops once the volume reaches 0.
		if(enableFadeOut){
			audioFadeOut();
		}		
	}
	void audioFadeOut(){
		if (audio.volume >0) {
			audio.volume -= Time.deltaTime * fadeOutSpeed;
		}else {
			enableFadeOut = false;
		}
	}
	
	public void fadeOutMusic(){
		enableFadeOut = true;	
	}	
	
	
	
}
