/*
 * One guild discovery grade entry showing name, description and cost. For the grade now running it
 * also shows a countdown, a status, a cleared percentage and a box notice. The button is enabled
 * when no grade runs or this one does. Update serves both Unity's per-frame call and a direct call
 * from UpdateWithGrade, refreshing the countdown only while leftTimeLabel is active.
 */
using UnityEngine;

public class KGuildDiscoveryGradeRect : MonoBehaviour
{
	public UILabel gradeLabel;
	public UILabel leftTimeLabel;
	public UILabel desLabel;
	public UILabel statusLabel;
	public UILabel costLabel;
	public UILabel rewardLabel;
	public UISprite rewardSprite;

	/// <summary>
	/// Compared against KGuildDiscoveryTools.discoveryGrade, where 0 means no grade is running.
	/// </summary>
	private int grade;

	public KGuildDiscoveryGradeRect ()
	{
	}

	public void UpdateWithGrade (int g)
	{
		grade = g;
		gradeLabel.text = string.Format(KConfig.Txt ("ui_discovery_44"), KGuildDiscoveryTools.GetNameForGrade (g));
		desLabel.text = KConfig.Txt ("ui_guildMaze_des" + g.ToString ());
		int cost = KGuildDiscoveryTools.GetCostForGrade (g);
		costLabel.text = "-" + cost.ToString ();

		bool doing = CheckStatusIsDoing ();
		if (doing == true) {		
			leftTimeLabel.gameObject.SetActive (true);		
			// Fills the countdown at once instead of waiting for the next frame.
			Update ();
			statusLabel.gameObject.SetActive (true);
			statusLabel.text = KConfig.Txt ("ui_discovery_45");
			rewardLabel.gameObject.SetActive (true);
			rewardSprite.gameObject.SetActive (false);
		} else {
			leftTimeLabel.gameObject.SetActive (false);		
			statusLabel.gameObject.SetActive (false);
			rewardLabel.gameObject.SetActive (false);
			rewardSprite.gameObject.SetActive (false);

		}


		if (CheckCanClick () == true) {
			GetComponent<UIButton> ().isEnabled = true;
		} else {
			GetComponent<UIButton> ().isEnabled = false;
		}

		if(!doing) return;
		KUIDiscovery map=KMainUI.Instance ().guildDiscoveryMap;
		GameObject go=map.questsGOBJ;	
		Transform t;
		int childCount=go.transform.childCount;
		int boxCount = 0;
		int clearCount = 0;
		bool isNotice = false;
		// Each child of the map's quest container is named by its node id.
		for (int i=0; i<childCount; i++) {
			t=go.transform.GetChild (i);
			bool isOpen =  KDiscoveryNode.CheckNodeIsUnlock (t.name,1);
			bool isClear = KDiscoveryNode.CheckNodeIsClear (t.name,1);
			bool hasOpenBox = KGuildDiscoveryTools.CheckHasOpenBox (t.name);
			bool extraCanOpen = KGuildDiscoveryTools.CheckCanOpenBox (t.name);
			
			int res=0;
			// A non-numeric child name ends the method early, leaving the reward text and notice
			// unchanged.
			if (!int.TryParse (t.name, out res)) {
				return;
			}
			
			// Ids whose ten-thousands part is 3, e.g. 30012, are boxes and are excluded from the
			// clear ratio.
			res=res/10000;
			if (res == 3) {
				boxCount ++;
				// A notice shows when a box is not yet opened but can be.
				if(!hasOpenBox && extraCanOpen){
					isNotice = true;
				}
			} else {
				if (isClear) {
					clearCount++;
					if(!hasOpenBox && extraCanOpen)
					{
						isNotice = true;
					}
				}
			}
		}
		
		// For example, 12 children, 2 boxes and 5 cleared gives 5/10, formatted by P1 as 50.0%.
		float per = (float)clearCount/ (float)(childCount-boxCount);
		rewardLabel.text = per.ToString ("P1");
		if (isNotice) {
			rewardSprite.gameObject.SetActive (true);
		}
		else
		{
			rewardSprite.gameObject.SetActive (false);
		}

		bool isClearAll = (clearCount >= childCount - boxCount);
		if (isClearAll) {
			// When every non-box node is cleared, this replaces the running status text.
			statusLabel.text = KConfig.Txt ("CLEAR");
		}
	}

	public bool CheckStatusIsDoing ()
	{
		if (grade == KGuildDiscoveryTools.discoveryGrade) {
			return true;
		} else {
			return false;
		}
		
	}

	public bool CheckCanClick ()
	{
		if ((grade != KGuildDiscoveryTools.discoveryGrade) && (KGuildDiscoveryTools.discoveryGrade != 0)) {
			return false;
		} else {
			return true;		
		}
		
	}

	public void Update()
	{
		if (leftTimeLabel.gameObject.activeSelf == true) {
			string str = null;
			// Remaining seconds are open time plus the limit minus the current server time.
			int lastTime = KGuildDiscoveryTools.discoveryOpenTime + KGuildDiscoveryTools.gDLimitTime - KUtil.NowServerTimestamp ();
				
			if (lastTime > 0) {
				int hour = 0;
				int minute = 0;
				int sencond = 0;
				hour = lastTime / 3600;
				minute = lastTime % 3600 / 60;
				sencond = lastTime % 60;
				if (hour == 0) {
					str= string.Format ("{0:D0}:{1:D2}", minute, sencond);
				}else{
					str = string.Format ("{0:D0}:{1:D2}:{2:D2}", hour, minute, sencond);
				}
				leftTimeLabel.text = string.Format (KConfig.Txt ("ui_discovery_52"),str);
			}
			else{
				// Once expired, the button is disabled and the status is hidden.
				leftTimeLabel.text = KConfig.Txt ("ui_discovery_85");
				GetComponent<UIButton> ().isEnabled = false;
				statusLabel.gameObject.SetActive(false);
			}
		}
	}
	


}
