/*
 * Builds and removes the battle stage visuals: enemy clones with attached shadows, battlefield
 * copies spaced one level width apart per wave, a 3x3 placement grid with skill-range labels, and
 * a lattice drawn from both ends of LatticePrefab. showGrids must run before chooseGrid recolors
 * cells; hideGrids and HideLattice destroy what showGrids and ShowLattice made.
 */
using UnityEngine;
using System.Collections.Generic;

public class KStageView : MonoBehaviour {
	public readonly	int	GRIDROWCOUNT 	= 3;
	public readonly  int	GRIDCOLCOUNT 	= 6;
	public float rowDistance	= 3.4f;		
	public float colDistance	= 1.95f;	
	public float rowOffset		= 0.5f;	
	public float middleDistance = 0.5f;
	public float forwardWidth 	= 7.5f;		
	
	public KStage stage;
		
	/// <summary>
	/// Width of one battlefield segment, used by addBattleField to space each wave's copy.
	/// </summary>
	private float levelWidthX = 16.1836f;
	public GameObject[] LatticePrefab;
	private GameObject[] Lattice;
	
	public GameObject	GridPrefab;
	public GameObject[,] 	Grid;
	public GameObject[,]    LabelEquipSkill;
	public List<GameObject> battleFields = new List<GameObject>();
	public GameObject battlefield;
	
	public  Texture textureCross;
	public  Texture textureCircle;
	/// <summary>
	/// Lets ShowLattice build only once until HideLattice clears it.
	/// </summary>
	private bool latticeCreated;
	
	void Start(){
	}
	
	void Update(){
	}
	
	public GameObject instanceEnemy(int id){
		GameObject goPrefab=null;
		GameObject tempPrefab=null;
		// A missing id is logged and an empty GameObject is cloned instead; the method returns
		// null only when the stored entry is not a GameObject.
		if(KBattleView.EnemyObject.ContainsKey(id)){
			goPrefab = KBattleView.EnemyObject[id] as GameObject;
		}else{
			Debug.Log("Not Found Enemy  "+id);
			goPrefab=new GameObject () ;
		}
		if(goPrefab!=null){
			tempPrefab=Instantiate(goPrefab) as GameObject;	
			GameObject tempShadow=Instantiate(stage.BattleController.battleView.characterShadow,tempPrefab.transform.position,tempPrefab.transform.rotation) as GameObject;
			tempShadow.transform.parent = tempPrefab.transform;
		}
		return tempPrefab;
	}
	
	public void initEnemyInStageView(KCharacterController ec){
		ec.transform.eulerAngles =new Vector3(0,-95,0) ;
		// Must follow the rotation change so OriginalRotation records the -95 degree turn.
		ec.characterView.OriginalRotation = ec.transform.rotation;
	}
	
	public void addBattleField(int currentWaveIndex){
		if(currentWaveIndex>=0){
			// Wave 0 lands at the template's x + 16.1836, and wave 2 at x + 48.5508; negative
			// indices add nothing.
			Vector3 vector = new Vector3(battlefield.transform.position.x+(currentWaveIndex+1)*levelWidthX, battlefield.transform.position.y, battlefield.transform.position.z);
			GameObject battleField = Instantiate(battlefield,vector, battlefield.transform.rotation) as GameObject;
			if(battleField!=null)
				battleFields.Add(battleField);
		}
	}

	public void hideGrids(){
		// Any object tagged Grid is destroyed; Grid keeps the destroyed references until showGrids
		// builds new arrays.
		GameObject[] grids = GameObject.FindGameObjectsWithTag("Grid");  
		foreach(GameObject grid in grids) 
			Destroy(grid);
	
		if(LabelEquipSkill!= null){
			GameObject label;
			foreach (GameObject lableoItem in LabelEquipSkill) {
				label = lableoItem;
				if(label!=null){
					Destroy(label);
				}
			}
		}			
	}
	
	public void HideLattice(){
		if (latticeCreated) {
			if (Lattice != null) {
				foreach (GameObject lattice in Lattice) {
					Destroy (lattice);
				}
			}
			latticeCreated=false;
		}
	}

	public void chooseGrid(int _row,int _col,int characterRow,int characterCol,bool[,] skillRange){
		// Walks three columns by GRIDROWCOUNT rows, indexed [row, column], so enablePosition and
		// skillRange must be at least 3x3.
		for (int i = 0; i < 3; i++) {
			for (int j = 0; j < GRIDROWCOUNT; j++) {
				if(Grid[j,i] != null){ 
			
					// Branch order sets priority: a disabled cell shows the cross even when it is
					// the character's or the chosen cell, then the character's cell gets the
					// circle, then the chosen cell a faint green tint; all other cells go
					// transparent.
					if(!stage.BattleController.battleView.dragController.enablePosition[j,i]){
                        Grid[j, i].gameObject.transform.FindChild("GridPrefab").renderer.material.mainTexture = textureCross;
                        Grid[j, i].transform.FindChild("GridPrefab").renderer.material.SetColor("_TintColor", new Color32(255, 255, 255, 255));
                    }
					else if(i==characterCol&&j==characterRow){
                        Grid[j, i].gameObject.transform.FindChild("GridPrefab").renderer.material.mainTexture = textureCircle;
                        Grid[j, i].transform.FindChild("GridPrefab").renderer.material.SetColor("_TintColor", new Color32(255, 255, 255, 255));
                    }
					else if(i==_col&&j==_row && Grid[j,i]){
                        Grid[j, i].transform.FindChild("GridPrefab").renderer.material.SetColor("_TintColor", new Color32(033, 236, 022, 40));
                    }
					else{
                       	Grid[j, i].transform.FindChild("GridPrefab").renderer.material.SetColor("_TintColor", new Color32(255, 255, 255,  0));
                    } 
				}
				if(skillRange != null && LabelEquipSkill != null){	
					if(skillRange[j,i]){
						if(LabelEquipSkill[j,i]!=null){
							LabelEquipSkill[j,i].active=true;
						}
					}else{
                        if (LabelEquipSkill[j, i] != null) {
							LabelEquipSkill[j,i].active=false;
						}
					}
				}
			}
		}
	}
	
	public void ShowLattice(Vector3 gridsOriginInbattle, Vector3 gridsOriginEnemyInBattle){
		if (latticeCreated == false) {
			// Example: playerFrontLine 1 and enemyFrontLine 2 give 5 pieces; the player side uses
			// prefabs 0 and 1, the enemy side prefabs 5, 4 and 3.
			int num = KBattleController.getInstance().playerFrontLine + KBattleController.getInstance().enemyFrontLine + 2;
			Lattice = new GameObject[num];
			for (int i=0; i<(KBattleController.getInstance().playerFrontLine+1); ++i) {
				Lattice[i]=Instantiate(LatticePrefab[i],gridsOriginInbattle,Quaternion.identity)as GameObject;
			}
			for (int i=0; i<(KBattleController.getInstance().enemyFrontLine+1); ++i) {
				Lattice[i+KBattleController.getInstance().playerFrontLine+1]=Instantiate(LatticePrefab[GRIDCOLCOUNT-1-i],gridsOriginEnemyInBattle,Quaternion.identity)as GameObject;
			}
			latticeCreated = true;
		}
	}
	
	public void showGrids(Vector3 gridsOriginInbattle, Vector3 gridsOriginEnemyInBattle,int type){
		// playerFrontLine must not exceed 2 to fit these 3-wide arrays; cells that are never
		// filled stay null, which chooseGrid checks for.
		Grid = new GameObject[3,3];
		LabelEquipSkill = new GameObject[3,3];
		for (int i = 0; i < KBattleController.getInstance().playerFrontLine+1; i++) {
			for (int j = 0; j < GRIDROWCOUNT; j++) {
				if (GridPrefab != null) {
					Vector3 zOffset = new Vector3(-0.428f, 0, -3.375f);
					Vector3 xOffset = new Vector3(1.6f,0,0);
					// Placed from stage.gridsOriginInbattle: each column adds 1.6 on x, and each
					// row adds -3.375 on z and -0.428 on x, so row 2, column 1 sits at x+0.744,
					// z-6.75.
					Grid[j,i] = Instantiate(GridPrefab,new Vector3(stage.gridsOriginInbattle.x+i*xOffset.x+j*zOffset.x,stage.gridsOriginInbattle.y,stage.gridsOriginInbattle.z+j*zOffset.z), Quaternion.identity)as GameObject;
                    // Cells start fully transparent and labels start inactive until chooseGrid
                    // shows them.
                    Grid[j,i].transform.FindChild("GridPrefab").renderer.material.color = new Color32(255, 255, 255, 0);
					LabelEquipSkill[j,i] = KBattleController.getInstance().battleView.ShowEquipSkillRange(type, Grid[j,i].transform.position);
					LabelEquipSkill[j,i].active = false;
				}
			}
		}
	}
}
