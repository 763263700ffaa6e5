/*
 * Counts down five real seconds from Start, shows "(n s)", then calls ReplayNextGuildBattle once,
 * unless the current battle is the last.
 */
using UnityEngine;

public class KGuildBattleReplayCount : MonoBehaviour {

	private float timeStart;
	private int timeCount;
	public UILabel timeCountShow;
	public KPopupGuildBattlePanel guildBattlePanel;
	private bool hasGetResult = false;
	// Use this for initialization
	void Start () {
		timeStart = Time.realtimeSinceStartup;
	}
	
	// Update is called once per frame
	void Update () {
		// Deactivating does not return, so the rest of this frame still runs.
		if(!KReplay.playNextBattle){
			gameObject.SetActive(false);
		}
		if(KReplay.isLastBattle == false){
			// Real time ignores time scale; truncation shows 4 after 0.5 s. hasGetResult stops
			// repeat calls.
			timeCount = (int)(5 - (Time.realtimeSinceStartup - timeStart));
			if(timeCount > 0){
			timeCountShow.text = "(" + timeCount + " s)";
			}
			else if(!hasGetResult)
			{
				hasGetResult = true;
				guildBattlePanel.ReplayNextGuildBattle();
			}
		}
	}
}
