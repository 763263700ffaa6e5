/*
 * Lets the player drag a hero across a 3x3 formation grid. Start computes a world position for
 * each cell from PageFormation's layout values. Each frame Update starts DragCharacter, which acts
 * only on the frame the left button goes down over a layer-9 collider. While the button is held,
 * the character follows the cursor, the nearest cell becomes the target, and equip-skill labels
 * show which cells the skill would reach if the character were dropped there. On release the
 * labels are destroyed, the ids in PageFormation.tempForm.Grids are swapped, and deployPlayer
 * moves every character to match the grid.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
public class KUIDragPlayer : MonoBehaviour {
	
	private Vector3 screenSpace;
	private Vector3 offset;
	private Vector3 curScreenSpace;
	private Vector3 curPosition;
	private int targetRow;
	private int targetCol;
	private int originalRow;
	private int originalCol;
	private Ray ray;
	private RaycastHit[] hits;
	private RaycastHit hit;
	
	public KCharacterController CharacterS;
	
	/// <summary>
	/// World positions of the nine cells, indexed [row, col], computed once in Start.
	/// </summary>
	public Vector3[,] grids;
	
	public KPageFormation PageFormation;
	
	public Camera uiCamera;
	
	public GameObject uiRoot;
	
	/// <summary>
	/// The nine equip-skill labels for the drag in progress, one per cell; they are created when
	/// the button is pressed and destroyed when it is released.
	/// </summary>
	public GameObject[,] LabelEquipSkill;
	
	private int RowCount = 3;
	private int ColCount = 3;
	
	// Use this for initialization
	void Start () {
		// Cell position: x = start.x + colOffset*col + rowIncX*row and z = start.z -
		// rowOffset*row, with y unchanged. With colOffset 2, rowIncX 0.5 and rowOffset 1.5, cell
		// [1,2] lies 4.5 to the right of the start point and 1.5 behind it, so each row shifts
		// sideways as it goes back.
		grids = new Vector3[RowCount, ColCount];
		for (int col = 0; col < ColCount; col++){
			for (int row = 0; row < RowCount; row++){
				grids[row,col] = new Vector3(PageFormation.startPoint.position.x + PageFormation.colOffset * col + PageFormation.rowIncX * row,
					PageFormation.startPoint.position.y,
					PageFormation.startPoint.position.z - PageFormation.rowOffset * row);
			}
		}
	}
	
	// Update is called once per frame
	void Update () {	
		// A new coroutine starts every frame, but it ends at once unless the left button went down
		// this frame, so only one drag loop begins per press.
		StartCoroutine(DragCharacter());
	}
	
	
	
	private IEnumerator DragCharacter(){
		//initial phase ---------
		if (Input.GetMouseButtonDown(0)){
			
			//raycast to find which character is touched --------------
			CharacterS=null;
			
			
			RaycastHit[] mHit;			
			// camera is the Camera on this GameObject. Of the hits on layer 9, the one latest in
			// the RaycastAll array wins.
			Ray mRay=camera.ScreenPointToRay(Input.mousePosition);
			mHit=Physics.RaycastAll(mRay);
			for (int i = 0, imax = mHit.Length; i < imax; ++i) {
				if (mHit[i].collider.gameObject.layer==9){
					CharacterS=mHit[i].collider.gameObject.GetComponent<KCharacterController>();
				}
			}
			
			//erase the text before stepping into the new function --------------
			if (CharacterS!=null){
			
			KTutorialController.RemoveText(CharacterS);
			
				screenSpace= camera.WorldToScreenPoint(CharacterS.transform.position);    
				// offset keeps the grabbed point under the cursor, measured at the character's
				// screen depth, so the character does not jump when the drag starts.
				offset=CharacterS.transform.position-camera.ScreenToWorldPoint(new Vector3(Input.mousePosition.x,Input.mousePosition.y,
				screenSpace.z));
				
				//mouse is still down
				float OriginalZ = CharacterS.transform.position.z;
				
 
				
				// The labels are built once per press, carrying the skill's attribute id, and all
				// start hidden; the loop below only turns them on and off.
				generateEquipeSkillLabel(getEquipskillType(CharacterS));
				
				while(Input.GetMouseButton(0)){
					
					//let character follow the mouse position ----------------
					curScreenSpace=new Vector3(Input.mousePosition.x,Input.mousePosition.y,screenSpace.z);
					curPosition=camera.ScreenToWorldPoint(curScreenSpace)+new Vector3(offset.x,offset.y,offset.z);
					// x follows the cursor, y stays the same, and vertical cursor movement becomes
					// depth. A cursor point 0.5 above the character moves it 1.0 in z from where
					// the press began.
					CharacterS.transform.position=new Vector3(curPosition.x,CharacterS.transform.position.y, OriginalZ +(curPosition.y - CharacterS.transform.position.y) *2);
					
					if (KPageFormation.instance != null){
						KPageFormation.instance.UpdateHeroLabel(CharacterS);
					}
					
					// find nearest squares......
					float tempDis=1000;
					
					for (int col = 0; col < 3; col++){
						for (int row = 0; row < 3; row++){
							
							if (Vector3.Distance(grids[row,col],CharacterS.transform.position) < tempDis){
								targetCol = col;
								targetRow = row;
								tempDis = Vector3.Distance(grids[row,col],CharacterS.transform.position);
							}
						}
					}
					
					// The preview range assumes the character is dropped on the current target
					// cell.
					showEquipeSkillLabel(getEquipskillRange(CharacterS,targetRow,targetCol));
					
					
					yield return null;
					
				}
				
				hideEquipeSkillLabel();
				// On release the character snaps to the last target cell. Its id is then swapped
				// with that cell's id in tempForm.Grids, using gridRow and gridColumn as the
				// origin. Finally deployPlayer moves every character to match and resets those
				// grid fields for the next drag.
				CharacterS.transform.position=grids[targetRow ,targetCol];
				switchPosition(PageFormation.tempForm,CharacterS.GetComponent<KCharacterController>().gridRow,CharacterS.gameObject.GetComponent<KCharacterController>().gridColumn,targetRow,targetCol);
				 deployPlayer(PageFormation.tempForm);
				
			}
			
			
		}
	}
	
	//-------------------------------------------------------------------

	public void deployPlayer(KFormation _formation){	
	// This loop only logs each cell's id; positions are set in the loop that follows.
	for (int i = 0; i <3; i++){
			for (int j = 0; j <3; j++){
		int cid = _formation.Grids[j,i];
				print("cid"+cid);
			}	
		
		}
		
		for (int tempCol = 0; tempCol < 3; tempCol++){
			for (int tempRow = 0; tempRow < 3; tempRow++){
               int cid = _formation.Grids[tempRow,tempCol];
			   // An id of 0 or below marks an empty cell. Each occupied cell's controller is moved
			   // to its cell, and its formation and grid coordinates are set to the same row and
			   // column; switchPosition and getEquipskillRange rely on these matching.
			   if (cid > 0){
					 KCharacterController cc=_formation.IdCharacterDict[cid];
					 if (cc!=null){
                       cc.transform.position = grids[tempRow, tempCol];
					   cc.character.formationRow=tempRow;
					   cc.character.formationColumn=tempCol;
					   cc.character.formationRow=tempRow;
					   cc.character.formationColumn=tempCol;
					   cc.gridColumn = tempCol;
					   cc.gridRow = tempRow;
					   if (KPageFormation.instance != null){
                           KPageFormation.instance.UpdateHeroLabel(cc);
					   }
                     }
			   }
			} 
 		}
		
	}
	
	//-------------------------------------------------------------------
	public void switchPosition(KFormation _formation,int originalRow,int originalCol,int targetRow,int targetCol){
		// Swaps the ids of the two cells. Dropping onto an empty cell leaves 0 at the origin,
		// dropping onto a filled cell trades places, and dropping onto the same cell leaves the
		// grid unchanged.
		int tempId = _formation.Grids[originalRow,originalCol];
		_formation.Grids[originalRow,originalCol] = _formation.Grids[targetRow,targetCol];
		_formation.Grids[targetRow,targetCol] = tempId;
	}
//--------------------------------------------------------------
	
	
	
	public bool[,] getEquipskillRange(KCharacterController cc,int targetRow,int targetCol){
		
		// Works on a copy of tempForm.Grids, so the preview swap below does not change the real
		// formation. The targetType of the first equip skill picks the cells: 0 the target column,
		// 1 the target row, 2 the front-most occupied column, 3 the back-most occupied column, 4
		// all cells. With no skill, or any other type, every cell stays false.
		bool[,] tempEquipskillRange = new bool[3,3];
		KFormation tempForm = new KFormation(0);
		
		
		for (int col = 0; col<3;col++){
			for (int row = 0; row<3; row++){
				tempForm.Grids[row,col]=PageFormation.tempForm.Grids[row,col];
				tempForm.Grids[row,col]=PageFormation.tempForm.Grids[row,col];
			}
		}
			// The player map is shared with PageFormation.tempForm, not copied. Only the Grids array
			// is copied.
			tempForm.IdCharacterDict = PageFormation.tempForm.IdCharacterDict;
			
			//switch current position base on empty or non-empty
			int tempId = tempForm.Grids[cc.character.formationRow,cc.character.formationColumn];
			// The swap uses character.formationRow and formationColumn as the origin; deployPlayer
			// keeps these equal to gridRow and gridColumn.
			tempForm.Grids[cc.character.formationRow,cc.character.formationColumn] = tempForm.Grids[targetRow,targetCol];
			tempForm.Grids[targetRow,targetCol] = tempId;
	
		if (cc.character.equipSkills !=null && cc.character.equipSkills.Count >0 && cc.character.equipSkills[0]!=null){
			KEquipSkill es = cc.character.equipSkills[0] ;
			//targe type
			//singel column
			if (es.targetType == 0){		
					for (int row = 0; row<3; row++){
					tempEquipskillRange[row,targetCol]= true;
				}
			//single row
			} else if (es.targetType == 1) {
					for (int col = 0; col<3; col++){
					tempEquipskillRange[targetRow,col]= true;
				}
				
			//front col
			} else if (es.targetType == 2) {
					// The front is column 2. If column 2 is empty and column 1 holds a character,
					// tempEC[0] is 1, so column 1 is marked.
					int[] tempEC = frontEmptyColCount(tempForm);
					for (int row = 0; row <3;row++){
						tempEquipskillRange[row,2-tempEC[0]]=true;
					}
				//back col
			} else if (es.targetType == 3) {
					for (int row = 0;row<3;row++){
						// BackCol scans from column 0, which is the back.
						tempEquipskillRange[row,BackCol(tempForm)]=true;
					}
			//all characters
			} else if (es.targetType == 4) {
					for (int row = 0; row<3; row++){
						for (int col = 0; col<3; col++){
							tempEquipskillRange[row,col]= true;
						}
					}

			}
			
		}

		return tempEquipskillRange;
		
	}
	
	
	/// <summary>
	/// Returns the first equip skill's attrId, or 0 when there is no skill; this id chooses the
	/// attribute text shown on the labels.
	/// </summary>
	public int getEquipskillType(KCharacterController cc){
		
		int type = 0; 
		
			if (cc.character.equipSkills!=null && cc.character.equipSkills.Count>0 && cc.character.equipSkills[0]!=null){
			KEquipSkill es = cc.character.equipSkills[0] ;
			type = es.attrId;		
			}
	
		
		return type;
	}
	
	public GameObject createESLabel(int type,Vector3 position){
		// The label text is the localized name for "ui_attr_" plus the type, followed by an up
		// arrow.
		string lb = KConfig.Txt("ui_attr_" + type)+"↑" ;				
		GameObject objES = KPrefabSet.Instance().pfEqSkillRange;	
		GameObject tmp = NGUITools.AddChild(uiRoot,objES);			
		if (KPageFormation.instance != null){
		   	  tmp.transform.parent =KPageFormation.instance.gameObject.transform;
		}
		
		// The cell's world point is projected to screen space through this object's camera, then
		// back to world space through uiCamera at depth 0, so the label sits over the cell in the
		// UI.
		Vector3 tmpPositionForObj = camera.WorldToScreenPoint(new Vector3(position.x,position.y,position.z));				 
		tmp.transform.position =	uiCamera.ScreenToWorldPoint(new Vector3(tmpPositionForObj.x,tmpPositionForObj.y,0));
		// Expects the prefab to have a child named number, which in turn has a child named Label.
		UILabel tmpLabel= 	tmp.transform.FindChild("number").transform.FindChild("Label").GetComponent<UILabel>();
		tmpLabel.text = lb;
		return tmp;
	}
	
	public void generateEquipeSkillLabel(int type){
		
		// A new array replaces the one from the previous drag, whose labels hideEquipeSkillLabel
		// has already destroyed. If grids is null, every entry stays null.
		LabelEquipSkill =  new GameObject[3,3];	
		
		for (int col = 0; col<3;col++){
			for (int row = 0; row<3; row++){
				
				if (grids !=null){
				LabelEquipSkill[row,col] = createESLabel(type,grids[row,col]);

				LabelEquipSkill[row,col].active=false;
				}	
			}
		}

	
	}
	
	
	/// <summary>
	/// Each label is shown where the range is true and hidden elsewhere; a null range, a null array
	/// or a null entry is skipped.
	/// </summary>
	public void showEquipeSkillLabel(bool[,] skillRange){
		
		   	for (int col = 0; col<3;col++){
				for (int row = 0; row<3; row++){
					
					if (( skillRange !=null) && (LabelEquipSkill !=null)){
					if (skillRange[row,col]==true){						
						
						if (LabelEquipSkill[row,col] != null){
							LabelEquipSkill[row,col].active=true;
						}
						
					
					}else{
						if (LabelEquipSkill[row,col] != null){
							LabelEquipSkill[row,col].active=false;
						}
						
					}
				}
				}
		}
	
		
	}
	
	
	public void hideEquipeSkillLabel(){
		
			// The labels are destroyed, but the array keeps its references until
			// generateEquipeSkillLabel replaces it on the next press.
			if (LabelEquipSkill != null){
			  foreach(GameObject e in LabelEquipSkill){
				  if (e != null){
				  GameObject.Destroy(e);
				  }
			  }
			}
	}
	
	//---------------------
	
	/// <summary>
	/// Fronts the empty col count.
	/// return 0  = 前列没有空位，有几列是空的就是返回几
	/// return 1 = 前列第一个有英雄存在的坐标
	/// </summary>
	/// <returns>The empty col count.</returns>
	/// <param name="_formation">_formation.</param>
	public int[] frontEmptyColCount(KFormation _formation){
			// Scans columns 2, 1, 0 and counts the columns with no character until it reaches the
			// first occupied one. A cell counts as occupied only if its id is nonzero and the
			// dictionary gives a non-null controller. Example: column 2 empty and column 1
			// occupied gives [1, that character's formationColumn].
			int[] tempA = new int[2];
			int tempC = 0;
			bool isEmpty=true;
			int returnCol = 0;
		for (int col = 2; col>=0; col--){
			for (int row=0; row<3;row++){
				int tempId = _formation.Grids[row,col];
				if (tempId !=0){				
					KCharacterController cc = _formation.IdCharacterDict[tempId];
					if (cc !=null){					
					isEmpty=false;
					returnCol = cc.character.formationColumn;
					break;
					}
				}
			}
			if (isEmpty){
				tempC++;				
			} else {
				break;
			}
			
		}
			tempA[0]=tempC;
			tempA[1]=returnCol;
		return tempA;
	}
	
	//--------------------------
	/// <summary>
	/// Return the position of the back column which is not empty...
	/// </summary>
	/// <returns>The col.</returns>
	/// <param name="_formation">_formation.</param>
	public int BackCol(KFormation _formation){
		// Returns the lowest column index that holds a mapped character, or 0 if no column does.
		int tempC = 0;
		bool isEmpty=true;
		for (int col = 0; col<3;col++){
			for (int row = 0; row<3; row++){
				int tempId = _formation.Grids[row,col];
				if (tempId !=0){				
					KCharacterController cc = _formation.IdCharacterDict[tempId];
					if (cc !=null){					
					isEmpty=false;
					tempC = col;
					break;
					}
				}
			}
			if (!isEmpty){break;}
		}
		return tempC;
	}
}
