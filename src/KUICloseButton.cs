/*
 * A click closes the topmost popup. When sound effects are on, it also plays the clip taken in
 * Start from a UIPlaySound on the same object, through an AudioSource added at that time.
 */
using UnityEngine;

public class KUICloseButton : MonoBehaviour
{
	public AudioClip audioClip;
	private AudioSource audioSource;
	
	void Start()
	{
		if(gameObject.GetComponent<UIPlaySound>() != null) {
			audioClip = gameObject.GetComponent<UIPlaySound>().audioClip;
			if(audioClip != null) {
				audioSource = gameObject.AddComponent<AudioSource>();
			}
		}
	}
	
	
	private void OnClick()
	{
		
		KUIPopup.CloseTop();

		if(KLocalConfig.Instance().seOn && audioClip != null && audioSource != null) {
			audioSource.clip = audioClip;
			audioSource.Play();
		}

	}
}
