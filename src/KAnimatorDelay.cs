/*
 * Holds the Animator at speed 0 from Start, then Invoke restores speed 1 after delay seconds.
 */
using UnityEngine;

public class KAnimatorDelay : MonoBehaviour {
	public Animator  anm;
	public float   delay=0.3f;

	// Use this for initialization
	void Start () {
		
		if(!anm) anm = this.gameObject.GetComponent<Animator>();
		if(!!anm){				
			anm.speed = 0;
			Invoke("Play", delay);
		}
	}
	
	public void	Play(){
		anm.speed = 1;
	}
}
