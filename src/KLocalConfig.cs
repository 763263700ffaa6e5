/*
 * Per-device settings saved as JSON in "config.json" through KPersist and loaded lazily into one
 * static instance. The helper methods call Save themselves, but direct field edits need an
 * explicit Save. Per-player records are keyed by the player id as a string.
 */
using UnityEngine;
using System.Collections.Generic;

public class KLocalConfig {
	static KLocalConfig instance;

	public string uuid;
	public bool seOn = true;
	public bool bgmOn = true;
	public bool bgEffectOn = true;
	public bool skillEffectOn = true;
	public bool playOpMovieOnStart = true;
	public int[] UserFormation;
	public int StageNumber;
	public bool enableBattleEffect;
	public int beginTutorial;
	public int finishedSubStep;
	public int unlockHint;
	public int statusBarPosition;
	public bool skipPvp;

	public Dictionary<string,List<int>> enterPageRecord;
	public int reviewDelayTime;
	public Dictionary<string,string> playerGuildLv;
	public int guildBattleGuildId;
	public int guildBattleId;
	public int guildBattleRound = 1;
	public int guildBattleLoop = 1;
	public int guildBattleLine = 1;
	public bool currentRoundFinished;

	
	public static KLocalConfig Instance(){
		if (instance == null) {
			// A missing file yields defaults that are saved right away.
			string json = KPersist.Load ("config.json", false);
			if(json == null){
				instance = new KLocalConfig();
				instance.Save();
			}else{
				instance = KPersist.ToObject<KLocalConfig>(json);
			}
		}
		return instance;
	}
	
	public void Save(){
		KPersist.Save (KPersist.ToJson (this), "config.json");
	}

	public void CheckEnterRecordAndSend(int id){
		if (enterPageRecord == null) {
			enterPageRecord = new Dictionary<string, List<int>> ();
		}
		string roleId = KPlayer.Instance ().id.ToString ();
		if (!enterPageRecord.ContainsKey (roleId)) {
			enterPageRecord[roleId] = new List<int>();
		}

		// Each id is sent at most once per player and then saved; a repeat returns without saving.
		if (enterPageRecord [roleId].Contains (id)) {
			return;
		}
		enterPageRecord [roleId].Add (id);
		KPartytrack.sendEvent (id);
		Save ();
	}

	public void SaveGuildLv(long lv, long guildId){
		if (playerGuildLv == null) {
			playerGuildLv = new Dictionary<string, string> ();
		}

		// Packs the guild and level into one number, e.g. guild 42 and level 7 give 42007. Levels
		// must stay below 1000 to unpack.
		playerGuildLv [KPlayer.Instance ().id.ToString ()] = (guildId * 1000 + lv).ToString();
		Save ();
	}

	public int PlayerLastGuildLv(int guildId){
		// A missing map returns 0 without saving the new empty map.
		if (playerGuildLv == null) {
			playerGuildLv = new Dictionary<string, string> ();
			return 0;
		}
		
		if (!playerGuildLv.ContainsKey (KPlayer.Instance ().id.ToString ())) {
			return 0;
		}

		// Unpacks 42007 into level 7 and guild 42; a different guild gives 0.
		long temp = long.Parse (playerGuildLv [KPlayer.Instance ().id.ToString ()]);
		long lv = temp % 1000;
		long gId = temp / 1000;
		if (gId != guildId) {
			return 0;
		}
		return (int)lv;
	}

}
