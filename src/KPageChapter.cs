/*
 * Builds the chapter list when the page initialises. It clears the grid and adds one button per
 * entry in KQuestMap.chapters, setting its id, index text and name, then repositions the grid.
 */
using UnityEngine;
using System.Collections.Generic;
using LitJson;

public class KPageChapter : KUIPage{
	public UIGrid gridChapter;
	public GameObject pfChapterButton;
	
	public override void Init(){
		base.Init();
		UpdateData();
	}
	
	public void UpdateData(){
		EmptyGrid( gridChapter );
		
		KUIChapterButton ccp;
		foreach( KeyValuePair<int, KChapter> pair in KQuestMap.chapters ){
			ccp = NGUITools.AddChild( gridChapter.gameObject, pfChapterButton ).GetComponent<KUIChapterButton>();
			ccp.id = pair.Value.id;
			ccp.labelIndex.text = pair.Value.IndexStr();
			ccp.labelName.text = pair.Value.Name();
			// The break runs after the button is filled in, so the first uncleared chapter is
			// still listed and only the chapters after it are left out.
			if( !pair.Value.IsCleared() ){ break; } // 未開放は表示しない
		}
		
		gridChapter.Reposition();
	}

}
