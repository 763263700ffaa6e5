/*
 * Shows a speech label that can track a character on screen and destroys itself once its life runs
 * out. Set must be called first: it fills the label, stores both cameras and the offset, and
 * positions the label once. Update then counts life down and repositions only while following.
 */
using UnityEngine;

public class KCharaTalk : MonoBehaviour
{
	private Camera cam;
	private KCharacterController character;
	public UILabel label;
	private float life;
	public Vector2 talkPos;
	private bool follow;
	public Camera uiCam;
	
	// Update is called once per frame
	void Update ()
	{
		life -= Time.deltaTime;
		if (life <= 0)
		{
			Destroy(gameObject);
			return;
		}
		if (follow)
		{
			Follow();
		}
	} 
	
	public void Set(string txt, Camera cam, Camera uiCam, bool follow, KCharacterController character, Vector2 pos, float life)
	{
		label.text = txt;
		this.cam = cam;
		this.follow = follow;
		this.character = character;
		this.life = life;
		this.uiCam = uiCam;
		this.talkPos = new Vector3(pos.x, pos.y, 0);
		Follow();
	}
	
	void Follow()
	{
		if (character!=null)
		{
			Vector3 screenPos = cam.WorldToScreenPoint(character.transform.position + new Vector3(talkPos.x, talkPos.y, 0));
			// The screen y is capped at 85% of the camera height, so 1080 px caps it at 918.
			if (screenPos.y > cam.pixelHeight*0.85f)screenPos.y = cam.pixelHeight*0.85f;
			transform.position = uiCam.ScreenToWorldPoint(new Vector3(screenPos.x, screenPos.y, 0));
		}
	}
}
