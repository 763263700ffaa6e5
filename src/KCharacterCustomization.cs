/*
 * Swaps the model under hairPoint between the assigned hair and a hidden copy of hair011 loaded on
 * Start, driven by an on-screen debug button.
 */
using UnityEngine;

public class KCharacterCustomization : MonoBehaviour {
	public Transform hair;
	public Transform hair1;
	public Transform hairPoint;

	// Use this for initialization
	void Start () {
		Transform hair2 =  (Transform)Resources.Load("Obrivel3/Characters/hair011", typeof(Transform));
		hair1 = (Transform)Instantiate(hair2,hairPoint.position,Quaternion.identity);


		Debug.Log (hairPoint.position.ToString ());

		hair1.gameObject.SetActive (false);

	}
	
	// Update is called once per frame
	void Update () {

	}
	
	void OnGUI (){

		if (GUI.Button(new Rect(100, 10, 100, 50), "Change Hair")){
			changeHair();
		}
	}
	
	public void changeHair(){

		// The first child of hairPoint is taken as the current hair; its local position and
		// rotation are kept so the swapped model sits in the same place.
		Transform tempHair = hairPoint.GetChild (0);
		Vector3 localPos = tempHair.localPosition;
		Quaternion localRot = tempHair.localRotation;

		hairPoint.DetachChildren () ;
		
		// A child named hair001 switches to the loaded copy; any other name switches back to hair.
		if(tempHair.name == "hair001"){						
			
			hair1.gameObject.SetActive(true);
			
			hair1.parent = hairPoint;					
			hair1.localPosition = localPos;
			hair1.localRotation = localRot;

			hair.gameObject.SetActive(false);
			
		}else {
			
			hair.gameObject.SetActive(true);
			
			hair.parent = hairPoint;
			hair.localPosition = localPos;
			hair.localRotation = localRot;

			hair1.gameObject.SetActive(false);
		}
		
	}
	
	public void combineMesh(){
	
	}
	
}
