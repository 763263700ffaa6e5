/*
 * Plays a dropped reward: after a delay it removes the item picture and flies an animation prefab,
 * with iTween, from the drop's on-screen spot to the target in UI space. When the flight ends it
 * credits goldDrop to the gold or treasure counter and destroys itself. setInitPosition must set
 * the target before the delay ends; it keeps only the target.
 */
using UnityEngine;
using System.Collections;

public class KDrop : MonoBehaviour {
	private Vector3 initPosition;
	private Vector3 targetPosition;
	public bool hasSet=false;
	public GameObject dropGoldAnimation;
	public GameObject dropGoldAnimationPrefab;
	public GameObject dropGoldExplosion;
	public GameObject dropGoldExplosionPrefab;
	public float timeCount=0;
	public bool hasCreate=false;
	public int goldDrop;
	public int typeDrop;		// 0 for gold,1 for treasure
	private float changeTime;
	
	public GameObject itemPicture;
	// Use this for initialization
	void Start () {
		if(typeDrop == 0){
			// Gold waits 2.00 s, any other typeDrop 1.67 s, counted with scaled Time.deltaTime in
			// Update.
			changeTime = 2.00f;
		}else{
			changeTime = 1.67f;
		}
	}
	
	// Update is called once per frame
	void Update () {
		timeCount+=Time.deltaTime;
		// hasCreate makes the flight start once.
		if(timeCount>=changeTime && !hasCreate){
			if(itemPicture!=null){
				Destroy(itemPicture);
			}
			Vector3 temp = Camera.main.WorldToScreenPoint(transform.position);
			// Converts from the main camera's view to the UI camera's space so the flight starts
			// where the drop appears on screen.
			Vector3 startPosition = KBattleController.getInstance().battleView.uiCamera.ScreenToWorldPoint(temp);
			dropGoldAnimation = Instantiate(dropGoldAnimationPrefab,startPosition,Quaternion.identity) as GameObject;
			DropItemAnimation(dropGoldAnimation,startPosition,targetPosition,0);
			hasCreate=true;
		}
	}
	
	void initDropItem(){
		
	}

	void DropItemAnimation(GameObject _target, Vector3 _startPosition,Vector3 _compeletePosition,int type){
		Vector3[] mm = new Vector3[2];
		mm[0] = _startPosition;
		mm[1] = _compeletePosition;
		float speed = 30.0f;

		Hashtable ht = new Hashtable();
		
		// With speed instead of a time, the flight's duration depends on the path length;
		// oncomplete calls _OnCompeleteFunction on this object when the prefab reaches the target.
		ht.Add("speed", speed);
		ht.Add("loopType", "none");
		ht.Add("delay", 0);
		ht.Add("orienttopath", true);
		ht.Add("oncomplete", "_OnCompeleteFunction");
		ht.Add("oncompletetarget", this.gameObject);
		ht.Add("path", mm);
		iTween.MoveTo(_target,ht);
	}

	
	void _OnCompeleteFunction(){
		Destroy(dropGoldAnimation.gameObject);
		// typeDrop 0 credits the object tagged UIGold, any other value the one tagged UITreasure;
		// the label animation plays only where one is attached.
		if(typeDrop == 0){
			if(GameObject.FindWithTag("UIGold").GetComponent<KUIGold>().goldCountLabel.animation != null)
			{
				GameObject.FindWithTag("UIGold").GetComponent<KUIGold>().goldCountLabel.animation.Play("UI_BattleFontLable");
			}
			GameObject.FindWithTag("UIGold").GetComponent<KUIGold>().addGold(goldDrop);
		}else{
			if(GameObject.FindWithTag("UITreasure").GetComponent<KUIGold>().goldCountLabel.animation != null)
			{
				GameObject.FindWithTag("UITreasure").GetComponent<KUIGold>().goldCountLabel.animation.Play("UI_BattleFontLable");
			}
			GameObject.FindWithTag("UITreasure").GetComponent<KUIGold>().addGold(goldDrop);
		}
		
		Destroy(gameObject);
	}
	
	public void setInitPosition(Vector3 _initPosition, Vector3 _targetPosition){
		targetPosition = _targetPosition;
	}
}
