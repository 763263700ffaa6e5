/*
 * Shows a discovery node's progress on a label: a percentage of hero HP lost, a "have/need" hero
 * count, a lock message, or a countdown to a task's finish time. ShowWithNodeId looks the node up,
 * writes the first display and decides through needUpdate whether Update keeps refreshing it.
 * Update redraws the countdown each frame, pausing while a discovery quest popup is open. When the
 * countdown reaches the finish time, it calls Type3Finish, which asks the guild or non-guild tools
 * to finish the node and names a callback on this GameObject that redraws the map and clears the
 * label.
 */
using UnityEngine;

public class KDiscoveryNodePercent : MonoBehaviour
{
	public UISprite barSp;
	public Color barColor;
	public int precent;
	public KDiscoveryNode dNode;
	public UILabel perLabel;

	public int startTime;
	public int finishTime;
	/// <summary>
	/// Gates Update; it is cleared once a countdown ends, a node unlocks, or the node needs no live
	/// refresh.
	/// </summary>
	bool needUpdate = false;
	
	public KDiscoveryNodePercent ()
	{
	}

	public void ShowWithNodeId(string nId,int dType)
	{
		dNode = KDiscoveryNode.GetNodeWithId (nId,dType);
		if (dNode.discoveryType == 0) {
			if (dNode.nodeType == 3) {
				startTime = dNode.taskStartTime;
				finishTime = dNode.taskFinishTime;
				needUpdate = true;
				perLabel.color = Color.white;
			} else {
				needUpdate = false;
				ShowNodeHpPercent ();
			}
		} else if (dNode.discoveryType == 1) {
			// needUpdate stays on for nodes types 1 and 4 even when unlocked, so Update can swap
			// the lock text for the percentage once the lock clears.
			if (dNode.nodeType == 1 || dNode.nodeType == 4) {
				needUpdate = true;
				if(dNode.CheckIsLock()){
					perLabel.text = KConfig.Txt("ui_discovery_90");
				}else{
					ShowNodeHpPercent ();
				}
			} else if (dNode.nodeType == 2) {
				// For node statuses other than 0, the label and needUpdate are left unchanged.
				if (dNode.nodeStatus == 0) {
					needUpdate = false;
					perLabel.text = dNode.taskHeroCount + "/"+dNode.GetTaskNeedHeroCount(); 
				}
			}else if(dNode.nodeType == 3){
				if (dNode.nodeStatus == 0) {
					needUpdate = false;
					perLabel.text = dNode.taskHeroCount + "/"+dNode.GetTaskNeedHeroCount(); 
				}else if(dNode.nodeStatus == 1){
					startTime = dNode.taskStartTime;
					finishTime = dNode.taskFinishTime;
					needUpdate = true;
					perLabel.color = Color.white;
				}
			}
		}
	}

	public void ShowNodeHpPercent ()
	{
		int left = dNode.GetTaskHerosTotalHp ();
		int total = dNode.GetTaskHerosTotalMaxHp ();
		// Fraction of total max HP already lost, e.g. total 200 and left 50 gives 150/200 = 0.75,
		// shown as 75%.
		float precent = (float)(total - left) / (float)total;
		perLabel.color = Color.green;

		int per = (int)(precent * 100);
		// Clamps to 0..99, so a fully drained team shows 99% rather than 100%.
		per = Mathf.Min (99, per);
		per = Mathf.Max (0, per);

		perLabel.text = per.ToString() + "%";
	}

	public void Update () {
		if (!needUpdate) {
			return;
		}
		// While either quest popup is anywhere on the stack, the label is frozen and no finish is
		// triggered.
		if (KUIPopup.popupStack.Count > 0) {
			foreach(KUIPopup popup in KUIPopup.popupStack){
				if (popup is KPopupDiscoveryQuest) {
					return;
				}
				if (popup is KPopupGuildDiscoveryQuest) {
					return;
				}
			}
		}

		// Node type 3 is tested before discoveryType, so both discovery types share this
		// countdown.
		if (dNode.nodeType == 3) {
			if(dNode.nodeStatus != 1){
				needUpdate = false;
				return;
			}
			int nowTime = KUtil.NowServerTimestamp();
			// A window with start at or after finish counts as already finished.
			if(nowTime >= finishTime || startTime >= finishTime){
				perLabel.text = string.Empty;
				Type3Finish();
				needUpdate = false;
			}else{
				// For example, 3725 s left gives 1:02:05, while 125 s gives 2:05 because the hour
				// part is dropped.
				int lastTime = finishTime - nowTime;
				int hour = lastTime / 3600;
				int minute = lastTime % 3600 / 60;
				int second = lastTime % 60;

				if(hour > 0){
					perLabel.text = string.Format("{0:D0}:{1:D2}:{2:D2}",hour,minute, second);
				}else{
					perLabel.text = string.Format("{0:D0}:{1:D2}",minute, second);
				}
			}
		} else if (dNode.discoveryType == 1) {
			if (dNode.nodeType == 1 || dNode.nodeType == 4) {
				if(dNode.CheckIsLock()){
					perLabel.text = KConfig.Txt("ui_discovery_90");
					return;
				}else{
					// Cleared before the check, so once unlocked the percentage is drawn at most
					// once and later frames do nothing.
					needUpdate = false;
					if(KUIDiscovery.CheckNeedAddPercent(dNode.nodeId,dNode.discoveryType)){
						ShowNodeHpPercent ();
					}else{
						perLabel.text = string.Empty;
						return;
					}
				}
			}
		}
	}

	public void Type3Finish(){
		if(dNode.discoveryType == 1){
			// Callbacks are passed by method name, so renaming GuildType3FinishCallback or
			// Type3FinishCallback breaks the finish flow.
			KGuildDiscoveryTools.DiscorveryType3Finish (dNode.nodeId, gameObject, "GuildType3FinishCallback");
		}else{
			KDiscoveryTools.DiscorveryType3Finish (dNode.nodeId, false, gameObject, "Type3FinishCallback");
		}
	}

	public void Type3FinishCallback(){
		KMainUI.Instance ().pgDiscovery.UpdateDiscoveryMap ();
		perLabel.text = string.Empty;
	}

	public void GuildType3FinishCallback(){
		KMainUI.Instance ().pgGuildDiscovery.UpdateGuildDiscoveryMap ();
		perLabel.text = string.Empty;
	}
}
