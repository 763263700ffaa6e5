/*
 * Fills four background layers with textures named by the current quest or raid boss. It can also
 * spawn a background effect for each layer, and it scrolls layers and effects sideways while the
 * leader moves in a quest battle. Awake picks quest or raid setup from the battle type in the
 * Battle scene, and Start finds the leader that moveBattleField reads, so moveBattleField relies
 * on both. The setters, moveBattleField and removeBattleEffect all share the effect array. The
 * highlight methods dim or restore the colour of every layer.
 */
using UnityEngine;

public class KBackGroudController : MonoBehaviour {
	
	public GameObject[] BG;
	/// <summary>
	/// Per-layer scroll factor, matched to BG by index; moveBattleField reads ratio[i] and
	/// backgroundEffect[i] for every BG index, so both need at least BG.Length entries.
	/// </summary>
	public float[] ratio;
	
	KCharacterController player;

	public GameObject[] backgroundEffect;
	
	public Light[] BGLight;
	
	public KBGPrefab[] BgPrefabS; 
	
	int index = 0;
	
	public GameObject UIHomeObject;
	
	public bool isShowingEffect  = false;
	
	
	// Use this for initialization
	void Awake () {
		
		// Special battles return before any texture setup.
		if (KBattleController.IsSpecialBattle ()) {
			return;
		}
		
		if(Application.loadedLevelName == "Battle"){						
			//关卡战斗
			if(KPageFormation.battleType == KPageFormation.BattleType.quest){
				setBackgroudTexture(KStage.quest);
			}else if(KPageFormation.battleType == KPageFormation.BattleType.raid){
				//raid
				setRaidBackgroudTexture();
			}
		}
	}
	
	// Use this for initialization
	void Start () {
		if(Application.loadedLevelName == "Battle"){
			// The leader is looked up only for quest battles, the same case in which
			// moveBattleField uses it.
			if(KPageFormation.battleType == KPageFormation.BattleType.quest)
				player = GameObject.FindWithTag("Leader").GetComponent<KCharacterController>();
		}
		
	}
	
	
	
	
	
	// Update is called once per frame
	void Update () {
		
			
	}
	
	
	
	
	
	public void setBackgroudTexture (KQuest quest)
	{
		if (quest != null) {
			
			KQuest searchQuest;
			// A quest whose base id differs and exists in KQuestMap takes its backgrounds from the
			// base quest, so variants share art.
			var tBaseId = quest.GetBaseQuestId();
			if(tBaseId != quest.id && KQuestMap.quests.ContainsKey(tBaseId)){
				searchQuest = KQuestMap.quests[tBaseId];
			}else{
				searchQuest = quest;
			}

			// A background key missing from the loaded set clears the layer rather than keeping
			// the earlier texture; the same rule holds for all four layers.
			if(KAssetLoader.BGPrefab.ContainsKey(searchQuest.bg1)){
				(BG [0].renderer.material.mainTexture) = KAssetLoader.BGPrefab[searchQuest.bg1];
			}else{
				(BG[0].renderer.material.mainTexture) = null;
			}
			
			if(KAssetLoader.BGPrefab.ContainsKey(searchQuest.bg2)){
				(BG [1].renderer.material.mainTexture) = KAssetLoader.BGPrefab[searchQuest.bg2];
			}else{
				(BG[1].renderer.material.mainTexture) = null;
			}	
			
			if(KAssetLoader.BGPrefab.ContainsKey(searchQuest.bg3)){
				(BG [2].renderer.material.mainTexture) = KAssetLoader.BGPrefab[searchQuest.bg3];
			}else{
				(BG[2].renderer.material.mainTexture) = null;
			}	
			
			if(KAssetLoader.BGPrefab.ContainsKey(searchQuest.bg4)){
				(BG [3].renderer.material.mainTexture) = KAssetLoader.BGPrefab[searchQuest.bg4];
			}else{
				(BG[3].renderer.material.mainTexture) = null;
			}	
			 
						
			if(KLocalConfig.Instance().bgEffectOn){
				
				// removeBattleEffect only destroys the effects held by the current array.
				backgroundEffect = new GameObject[4];
				
				backgroundEffect[0] = loadSingleBgEffect (searchQuest.bgEff1);
				backgroundEffect[1] = loadSingleBgEffect (searchQuest.bgEff2);
				backgroundEffect[2] = loadSingleBgEffect (searchQuest.bgEff3);
				backgroundEffect[3] = loadSingleBgEffect (searchQuest.bgEff4);
				
				// Effects are parented to UIHomeObject only when one is assigned; the raid setup
				// does not reparent them.
				if(UIHomeObject != null){
					for (int i = 0; i < 4; i++) {
						if(backgroundEffect[i] != null){
							backgroundEffect[i].transform.parent = UIHomeObject.transform;
						}
					}
				}
																
				if(Application.loadedLevelName == "MainUI"){
					isShowingEffect = true;
				}
			}										
		}else{
																													
			(BG [0].renderer.material.mainTexture) = Resources.Load("Bg/bg_2_3_2", typeof(Texture2D)) as Texture;
			(BG [1].renderer.material.mainTexture) = Resources.Load("Bg/bg_2_3_3", typeof(Texture2D)) as Texture;
			(BG [2].renderer.material.mainTexture) = Resources.Load("Bg/bg_2_1_5", typeof(Texture2D)) as Texture;
			(BG [3].renderer.material.mainTexture) = Resources.Load("Bg/bg_0_0_0", typeof(Texture2D)) as Texture;
		}
	}
	
	public void setRaidBackgroudTexture(){
		// The boss comes from the player's raid entry for KPageFormation.sagaId; nothing is set
		// when it is null.
		KRaidBoss tBoss = KPlayer.Instance().raids[KPageFormation.sagaId].boss;
		if(tBoss != null){
			if(KAssetLoader.BGPrefab.ContainsKey(tBoss.bg1)){
				(BG [0].renderer.material.mainTexture) = KAssetLoader.BGPrefab[tBoss.bg1];
			}else{
				(BG[0].renderer.material.mainTexture) = null;
			}
			
			if(KAssetLoader.BGPrefab.ContainsKey(tBoss.bg2)){
				(BG [1].renderer.material.mainTexture) = KAssetLoader.BGPrefab[tBoss.bg2];
			}else{
				(BG[1].renderer.material.mainTexture) = null;
			}	
			
			if(KAssetLoader.BGPrefab.ContainsKey(tBoss.bg3)){
				(BG [2].renderer.material.mainTexture) = KAssetLoader.BGPrefab[tBoss.bg3];
			}else{
				(BG[2].renderer.material.mainTexture) = null;
			}	
			
			if(KAssetLoader.BGPrefab.ContainsKey(tBoss.bg4)){
				(BG [3].renderer.material.mainTexture) = KAssetLoader.BGPrefab[tBoss.bg4];
			}else{
				(BG[3].renderer.material.mainTexture) = null;
			}	


			if(KLocalConfig.Instance().bgEffectOn){
				
				backgroundEffect = new GameObject[4];
				
				backgroundEffect[0] = loadSingleBgEffect (tBoss.bgEffect1);
				backgroundEffect[1] = loadSingleBgEffect (tBoss.bgEffect2);
				backgroundEffect[2] = loadSingleBgEffect (tBoss.bgEffect3);
				backgroundEffect[3] = loadSingleBgEffect (tBoss.bgEffect4);
			}
		}
	}

	
	public void setBackgroundHighlight(){
		if(BG != null){
			for(int i = 0; i < BG.Length; i++){
				// Highlight darkens all layers to 0.25 grey; resetBackgroundHighlight restores
				// 0.5.
				BG[i].renderer.material.SetColor("_Color",new Color(0.25f,0.25f,0.25f,1));	
			}	
		}
		
	}
	
	public void resetBackgroundHighlight(){
		if(BG != null){
			for(int i = 0; i < BG.Length; i++){
				BG[i].renderer.material.SetColor("_Color",new Color(0.5f,0.5f,0.5f,1));	
			}	
		}
	}
	
	 public GameObject loadSingleBgEffect(string name){
		// Returns null when no prefab exists under BgEffect/name. Otherwise the instance spawns at
		// this object's position and every transform under it moves to the Background layer.
		GameObject BossEffectTemplate =  Resources.Load("BgEffect/" + name, typeof(GameObject)) as GameObject;
		GameObject item = null;
		if (BossEffectTemplate != null)
		{
			item = Instantiate(BossEffectTemplate,
				base.gameObject.transform.position, Quaternion.identity) as GameObject;
			foreach (Transform trans in item.GetComponentsInChildren<Transform>()) {
				trans.gameObject.layer = LayerMask.NameToLayer("Background");
			}
			return item;
		}
		return null;
		
	}
	
	public void moveBattleField(){		
		
		if(Application.loadedLevelName == "Battle" && KPageFormation.battleType == KPageFormation.BattleType.quest){
			if (!player.isDead && player.isMoving) {
				// Pause state is read from the KBattleController on the object named UIGameObject,
				// found anew on each call.
				if(!GameObject.Find("UIGameObject").GetComponent<KBattleController>().isPaused){
					for(int i = 0; i < BG.Length; i++){
						if(BG[i] != null){
							// Each frame adds 2 * deltaTime * ratio[i] to x; with ratio 0.5 at 60
							// fps that is about 0.0167 per frame, or 1 unit per second.
							BG[i].transform.position = new Vector3(BG[i].transform.position.x + 2*Time.deltaTime*ratio[i],BG[i].transform.position.y,BG[i].transform.position.z);
							if(backgroundEffect[i] != null){
								backgroundEffect[i].transform.position = new Vector3(backgroundEffect[i].transform.position.x + 2*Time.deltaTime*ratio[i],backgroundEffect[i].transform.position.y,backgroundEffect[i].transform.position.z);
							}
						}
					}	
				}				
			}			
		}		
	}
	

	public void removeBattleEffect(){		
		if(backgroundEffect != null && backgroundEffect.Length > 0){
			foreach(GameObject eff in backgroundEffect){				
				if(eff != null){
					Destroy(eff.gameObject);
				}
			}
		}
		// The flag clears even when there was nothing to destroy.
		isShowingEffect = false;
	}
	
}
