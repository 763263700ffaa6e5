/*
 * Previews merge results. InitWithDict adds one reward item for each entry of the stone, paper and
 * crystal dictionaries in that order, skips null dictionaries, and then repositions the grid once.
 * Confirm runs the stored callback and then closes the top popup; cancel only closes it.
 */
using UnityEngine;
using System.Collections.Generic;
using System;

public class KPopMergePreview : KUIPopup {
	public UIScrollView scroll;
	public UIGrid grid;
	public GameObject pfRewardItem;

	public Action callback;

	public KPopMergePreview () {}
	
	public void InitWithDict(Dictionary<int, int> stoneDict, Dictionary<int, int> paperDict, Dictionary<int, int> crystalDict, Action callback){
		this.callback = callback;
		AddItems (stoneDict);
		AddItems (paperDict);
		AddItems (crystalDict);
		grid.Reposition ();
	}

	void AddItems(Dictionary<int, int> dict){
		if(dict != null){
			foreach(var kv in dict){
				KUIRaidRewardItem rewardItem = NGUITools.AddChild(grid.gameObject, pfRewardItem).GetComponent<KUIRaidRewardItem>();
				rewardItem.InitWithIdAndCount(kv.Key, kv.Value);
				// Linking each item to the scroll view lets dragging an item scroll the list; the
				// prefab must carry a UIDragScrollView.
				rewardItem.gameObject.GetComponent<UIDragScrollView>().scrollView = scroll;
			}
		}
	}

	public void OnConfirm(){
		callback();
		KUIPopup.CloseTop();
	}
	public void OnCancel(){
		KUIPopup.CloseTop();
	}

}
