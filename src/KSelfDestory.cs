/*
 * Destroys its GameObject life seconds after Start; Invoke finds DestorySelf by that exact name.
 */
using UnityEngine;

public class KSelfDestory : MonoBehaviour {
    public float life = 1.0f;
	// Use this for initialization
	void Start () {
        Invoke("DestorySelf", life);
    }
	
    public void DestorySelf() {
        Object.Destroy(gameObject);
    }
}
