/*
 * Gives static code a place to run coroutines: one hidden object, created on first use and kept
 * across scene loads, hosts every coroutine started through Start.
 */
using System.Collections;
using UnityEngine;

public class KRoutine : MonoBehaviour
{
	const string ROUTINE_OBJECT_NAME = "__routine__";
	static KRoutine smRoutine = null;

	public static KRoutine Instance()
	{
		if (smRoutine == null) {
			GameObject go = new GameObject (ROUTINE_OBJECT_NAME);
			DontDestroyOnLoad (go);
			smRoutine = go.AddComponent<KRoutine> ();
		}
		
		return smRoutine;
	}
	
	void OnApplicationQuit()
	{
		Destroy(this.gameObject);
	}
	
	public static Coroutine Start(IEnumerator i)
	{
		return Instance().StartCoroutine(i);
	}
}
