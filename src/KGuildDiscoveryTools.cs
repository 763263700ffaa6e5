/*
 * Keeps the client-side state of the guild discovery mode and wraps its server requests. Public
 * static methods forward to a MonoBehaviour singleton that is created on first use. That singleton
 * runs each request as a coroutine against a guildMazeExploreHandler endpoint. On code 200 it
 * copies the response into static fields (stamina, hero hp, fury, heroes in use, joined nodes) and
 * into node objects, then hands the response to an optional GameObject callback through
 * SendMessage. Most node requests carry the stored discoveryOpenTime, and GetDiscoveryInfoApi
 * clears local state when that time changes. Update polls two node queues to release expired locks
 * and to finish timed nodes.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

using LitJson;

/// <summary>
/// A MonoBehaviour so it can run coroutines and poll queues in Update; all state is static and the
/// instance only hosts those coroutines.
/// </summary>
public class KGuildDiscoveryTools : MonoBehaviour {

	private static KGuildDiscoveryTools _mTools = null;

	/// <summary>
	/// Creates the singleton on first use by adding the component to the object from
	/// KClient.ToolsClient(). It also seeds default revive offsets of 28800, 57600 and 86400
	/// seconds after the day start, which GetDiscoveryInfoApi later replaces from the server's
	/// const block.
	/// </summary>
	public static KGuildDiscoveryTools ShareTools(){
		
		if(_mTools == null){
			
			_mTools = KClient.ToolsClient().AddComponent<KGuildDiscoveryTools>();

			gDHeroReborm.Add(8 * 3600);
			gDHeroReborm.Add(2 * 8 * 3600);
			gDHeroReborm.Add(3 * 8 * 3600);
		}
		
		return _mTools;
		
	}

	/// <summary>
	/// Stamina regains one point per gDStaminaResumeTime seconds up to gDStaminaMax; both, the
	/// formation time limit, the revive offsets and the weekly open count are overwritten from the
	/// "const" block of an info response when present.
	/// </summary>
	public static int gDStaminaResumeTime = 30 * 60;
	public static int gDStaminaMax = 8;
	public static int gDSelectBattleHeroLimitTime = 30;
	/// <summary>
	/// Seconds after today's server day start at which a dead hero comes back; read by
	/// CheckHeroIdDead.
	/// </summary>
	public static List<int> gDHeroReborm = new List<int>();
	/// <summary>
	/// Per-grade hero counts used by GetMaxNeedHeroCount.
	/// </summary>
	public static int gDHeroCountForType2PerGrade = 5;
	public static int gDHeroCountForType3PerGrade = 5;

	public static int gDLimitTime = 7 * 24 * 3600;

	public static int gdWeekCanOpenTimes = 2;

	/// <summary>
	/// Session values filled from the info response; discoveryOpenTime identifies the current
	/// session and is 0 when none is known.
	/// </summary>
	public static int discoveryItemCount = 0;
	public static int discoveryCanOpenTime = 0;
	public static int discoveryGrade = 0;

	public static int discoveryOpenTime = 0;

	/// <summary>
	/// Stamina as of lastStaminaUpdate, a server timestamp; the current value is derived in
	/// GetGuildDiscoveryStamina.
	/// </summary>
	private static int discoveryStamina = 0;
	public static int lastStaminaUpdate = 0;

	/// <summary>
	/// Full response of the last info request made without a node id.
	/// </summary>
	public static JsonData guildCurDiscoveryInfos = null;

	/// <summary>
	/// Node id mapped to the ids of the player's heroes busy on that node; rebuilt from the server
	/// by UpdateHeroInUse.
	/// </summary>
	public static Dictionary<string, List<int>> heroInUse = new Dictionary<string, List<int>>();

	/// <summary>
	/// Hero id mapped to consumed hp. A value of -1 marks a dead hero with no time attached, and
	/// any other negative value is the negated time that CheckHeroIdDead uses to decide revival.
	/// </summary>
	public static Dictionary<int, KEInt> guildHeroConsumeHp = new Dictionary<int, KEInt>();
	public static Dictionary<int, KEInt> guildHeroCurrentHp = new Dictionary<int, KEInt>();

	public static Dictionary<int, KEInt> guildHeroFury = new Dictionary<int, KEInt>();

	/// <summary>
	/// Bonus lists per node id filled by GetBonusInfoApi, so GetBonusInfo asks the server only once
	/// per node.
	/// </summary>
	public static Dictionary<string, JsonData> finalBoxes = new Dictionary<string, JsonData>();

	public static List<string> joinedNodes = new List<string>();

	/// <summary>
	/// challengeNodeId must be set before ChallengeNodeWithId, because GetChallengeData and its
	/// callback read it. challengeBattleId comes from ConsumeStaminaApi and is sent by
	/// FinishOneNodeApi.
	/// </summary>
	public static string challengeNodeId = null;
	public static string challengeBattleId = null;

	/// <summary>
	/// Clears per-session state; called on logout, when the session closes and when the server's
	/// openTime changes. The config JSON, the const-derived limits, discoveryCanOpenTime and the
	/// challenge ids are left as they are.
	/// </summary>
	public static void CleanWithLogout(){
		KDiscoveryNode.CleanGuildNodesInfo();

		guildCurDiscoveryInfos = null;

		discoveryItemCount = 0;
		discoveryGrade = 0;
		discoveryOpenTime = 0;

		discoveryStamina = 0;
		lastStaminaUpdate = 0;

		if(heroInUse != null){
			heroInUse.Clear();
		}


		if(guildHeroConsumeHp != null){
			guildHeroConsumeHp.Clear();
		}

		if(guildHeroCurrentHp != null){
			guildHeroCurrentHp.Clear();
		}

		if(guildHeroFury != null){
			guildHeroFury.Clear();
		}

		if(finalBoxes != null){
			finalBoxes.Clear();
		}

		if(joinedNodes != null){
			joinedNodes.Clear();
		}

		if(needReleaseLockNodes != null){
			needReleaseLockNodes.Clear();
		}

		if(needFinishNodes != null){
			needFinishNodes.Clear();
		}
	}

	/// <summary>
	/// Adds one point per full regen interval since the last server update, then caps at the max.
	/// Example: stored stamina 3, 3700 s elapsed, interval 1800 gives 3 + 2 = 5, which is under the
	/// cap of 8.
	/// </summary>
	public static int GetGuildDiscoveryStamina(){
		return Mathf.Min(gDStaminaMax, (KUtil.NowServerTimestamp() - lastStaminaUpdate) / gDStaminaResumeTime + discoveryStamina);
	}

	/// <summary>
	/// The static request methods below forward to the singleton because StartCoroutine needs an
	/// instance; results arrive later through obj/func, never as return values.
	/// </summary>
	public static void GetDiscoveryInfo(string nId = null, GameObject obj = null, string func = null, bool needPopupCheck = true){
		ShareTools().DoGetDiscoveryInfo(nId, obj, func, needPopupCheck);
	}

	public static void StartOneNode(string nId, Hashtable p, GameObject obj = null, string func = null){
		ShareTools().DoStartOneNode(nId, p, obj, func);
	}

	public static void FinishOneNode(string nId, Hashtable p, GameObject obj = null, string func = null){
		ShareTools().DoFinishOneNode(nId, p, obj, func);
	}

	public static void OpenBox(string nId, GameObject obj = null, string func = null){
		ShareTools().DoOpenBox(nId, obj, func);
	}

	public static void StartGuildDiscovery(int grade, GameObject obj = null, string func = null){
		ShareTools().DoStartGuildDiscovery(grade, obj, func);
	}

	public static void FinishGuildDiscovery(GameObject obj = null, string func = null){
		ShareTools().DoFinishGuildDiscovery(obj, func);
	}

	public static void GetNodeLock(string nId, GameObject obj = null, string func = null){
		ShareTools().DoGetNodeLock(nId, obj, func);
	}

	public static void ConsumeStamina(string nId, int lockExplire, GameObject obj = null, string func = null){
		ShareTools().DoConsumeStamina(nId, lockExplire, obj, func);
	}

	public static void ReleaseNodeLock(string nId, GameObject obj = null, string func = null){
		ShareTools().DoReleaseNodeLock(nId, obj, func);
	}

	public static void GetNodeHeroList(string nId, GameObject obj = null, string func = null){
		ShareTools().DoGetNodeHeroList(nId, obj, func);
	}

	public static void FinishDelayNode(string nId, Hashtable p, GameObject obj = null, string func = null){
		ShareTools().DoFinishDelayNode(nId, p, obj, func);

	}

	public static void GetDamageRankList(string nId, GameObject obj = null, string func = null){
		ShareTools().DoGetDamageRankList(nId, obj, func);
	}

	/// <summary>
	/// A cached bonus list goes straight to the callback; otherwise the list is fetched and
	/// GetBonusInfoApi fills the cache.
	/// </summary>
	public static void GetBonusInfo(string nId, GameObject obj = null, string func = null){
		if(!finalBoxes.ContainsKey(nId)){
			ShareTools().DoGetBonusInfo(nId, obj, func);
		}
		else{
			ShareTools().DoCallBack(finalBoxes[nId], obj, func);
		}
	}

	/// <summary>
	/// Step counter shared by the two open flows below. Each entry point resets it to 0 and calls
	/// its callback directly; that first call sends the info request with the same method as
	/// target, so the second call arrives with the response.
	/// </summary>
	private static int mTempCount = 0;
	public static void OpenPageGuildDiscovery(){
		mTempCount = 0;
		ShareTools().OpenPageGuildDiscoveryCallback(null);
	}

	public static void PopupDiscoveryGradeList(){
		mTempCount = 0;
		ShareTools().PopupDiscoveryGradeListCallback(null);
	}

	public static JsonData guildDiscoveryGradesConfig = null;

	/// <summary>
	/// Reads needCount for the grade from the grade config; returns 99999 when the config, the
	/// grade key or the field is missing.
	/// </summary>
	public static int GetCostForGrade(int g){
		if(GetGuildDiscoveryGradesInfo() != null){
			if(KPersist.ContainsKey(GetGuildDiscoveryGradesInfo(), g.ToString())){
				if(KPersist.ContainsKey(GetGuildDiscoveryGradesInfo()[g.ToString()], "needCount")){
					return KPersist.AsInt(GetGuildDiscoveryGradesInfo()[g.ToString()]["needCount"]);
				}
			}
		}

		return 99999;
	}

	/// <summary>
	/// Grade 0 and types other than 2 and 3 need no heroes. Example: type 2 at grade 3 gives 3 * 5
	/// + 5 = 20.
	/// </summary>
	public static int GetMaxNeedHeroCount(int type, int grade){
		if(grade == 0){
			return 0;
		}

		if(type == 2){
			return grade * gDHeroCountForType2PerGrade + 5;
		}
		else if(type == 3){
			return grade * gDHeroCountForType3PerGrade + 5;
		}
		else{
			return 0;
		}

	}

	/// <summary>
	/// Number of top-level entries in the grade config.
	/// </summary>
	public static int GetCountForGrade(){
		return GetGuildDiscoveryGradesInfo().Count;
	}

	public static string GetNameForGrade(int grade){
		return KConfig.Txt("ui_guildMaze_grade" + grade);
	}

	/// <summary>
	/// Loads the grade config once, logs it and keeps it in the static field for later calls.
	/// </summary>
	public static JsonData GetGuildDiscoveryGradesInfo(){
		if(guildDiscoveryGradesConfig == null){
			guildDiscoveryGradesConfig = KResManager.LoadJsonData("guildMazeExploreGrade.json");
			KDebug.Log(guildDiscoveryGradesConfig.ToJson());
		}
		return guildDiscoveryGradesConfig;
	}

	/// <summary>
	/// Stamina cost of exploring a node, taken from the map config; falls back to 1 when the node
	/// or the field is missing.
	/// </summary>
	public static int GetCostWithNodeId(string nId){
		if(GetGuildDiscoveryNodesConfig() != null){
			if(KPersist.ContainsKey(GetGuildDiscoveryNodesConfig(), nId)){
				if(KPersist.ContainsKey(GetGuildDiscoveryNodesConfig()[nId], "exploreStamina")){
					return KPersist.AsInt(GetGuildDiscoveryNodesConfig()[nId]["exploreStamina"]);
				}
			}
		}

		return 1;
	}

	/// <summary>
	/// Non-numeric ids can never open a box. Ids whose value divided by 10000 is 3 are looked up as
	/// 10500 plus their last two digits, so 30007 becomes 10507. The box can be opened if that
	/// node's box receiver is this player, or if the player has joined nId itself rather than the
	/// remapped id.
	/// </summary>
	public static bool CheckCanOpenBox(string nId){
		int intId = 0;
		if(!int.TryParse(nId, out intId)){
			return false;
		}
		else{
			KDiscoveryNode dNode = null;
			if((intId / 10000) == 3){
				string fakeNodeId = (10500 + intId % 100).ToString();
				dNode = KDiscoveryNode.GetNodeWithId(fakeNodeId, 1);
			}
			else{
				dNode = KDiscoveryNode.GetNodeWithId(nId, 1);
			}

			if(dNode == null){
				return false;
			}
			else{
				if((dNode.guildBoxReceiverId != 0) && (dNode.guildBoxReceiverId == KPlayer.Instance().id)){
					return true;
				}
				else if(CheckHasJoinNode(nId)){
					return true;
				}
				else{
					return false;
				}
			}
		}
	}

	public static bool CheckHasJoinNode(string nId){
		if(joinedNodes.Contains(nId)){
			return true;
		}
		else{
			return false;
		}
	}

	public static JsonData guildDiscoveryNodesConfig = null;

	/// <summary>
	/// Same lazy load-and-cache pattern as the grade config.
	/// </summary>
	public static JsonData GetGuildDiscoveryNodesConfig(){
		if(guildDiscoveryNodesConfig == null){
			guildDiscoveryNodesConfig = KResManager.LoadJsonData("guildMazeExploreMap.json");
			KDebug.Log(guildDiscoveryNodesConfig.ToJson());
		}

		return guildDiscoveryNodesConfig;
	}

	/// <summary>
	/// True when the node's nodeBonus, which OpenBoxApi sets, is a JSON object with at least one
	/// key.
	/// </summary>
	public static bool CheckHasOpenBox(string nId){
		KDiscoveryNode dNode = KDiscoveryNode.GetNodeWithId(nId, 1);
		if(dNode == null){
			return false;
		}
		else{
			if((dNode.nodeBonus != null) && (dNode.nodeBonus.IsObject) && (dNode.nodeBonus.Keys != null) && (dNode.nodeBonus.Keys.Count > 0)){
				return true;
			}
			else{
				return false;
			}
		}
	}

	/// <summary>
	/// Only JSON objects are passed to KDiscoveryNode.UpdateNodeInfos; null or other types are
	/// ignored.
	/// </summary>
	public static void UpdateGuildDiscoveryNodeInfo(JsonData jsonData){
		if(jsonData != null){
			if(jsonData.IsObject){
				KDiscoveryNode.UpdateNodeInfos(1, jsonData);
			}
		}
	}

	/// <summary>
	/// Rebuilds heroInUse from scratch, so nodes missing from the payload lose their entries;
	/// values that are not arrays are skipped.
	/// </summary>
	public static void UpdateHeroInUse(JsonData jsonData){
		heroInUse.Clear();

		foreach(System.Collections.DictionaryEntry kv in (System.Collections.Specialized.IOrderedDictionary)jsonData){
			string nodeId = kv.Key.ToString();
			JsonData jHeroInUse = (JsonData)kv.Value;
			if(jHeroInUse.IsArray){
				List<int> usingList = new List<int>();
				for(int i=0; i<jHeroInUse.Count; i++){
					int heroId = KPersist.AsInt(jHeroInUse[i]);
					usingList.Add(heroId);
				}
				heroInUse[nodeId] = usingList;
			}
		}
	}
				
	public static void AddHeroToUse(int heroId, string nId){

	}

	public static void RemoveHeroFromUse(int heroId, string nId){

	}

	/// <summary>
	/// Accepts an object of hero id to value, or a string holding such JSON, which is parsed and
	/// handled recursively. An integer value is stored as is, a value like "x_5000" stores -5000,
	/// and anything else stores -1. Heroes missing from the payload keep their entries, and a
	/// non-integer key makes int.Parse throw.
	/// </summary>
	public static void UpdateGuildHeroConsumeHps(JsonData jsonData){

		if(jsonData.IsObject){
			foreach(System.Collections.DictionaryEntry kv in (System.Collections.Specialized.IOrderedDictionary)jsonData){
				int heroId = int.Parse(kv.Key.ToString());
				int consumeHp = 0;
				if(!int.TryParse(kv.Value.ToString(), out consumeHp)){
					string jsValue = kv.Value.ToString();
					if(jsValue.IndexOf("_") >= 0){
						string tempNumString = jsValue.Substring(jsValue.IndexOf("_") + 1);
						if(int.TryParse(tempNumString, out consumeHp)){
							guildHeroConsumeHp[heroId] = new KEInt(-1 * consumeHp);
							continue;
						}
					}
					guildHeroConsumeHp[heroId] = new KEInt(-1);
				}
				else{
					guildHeroConsumeHp[heroId] = new KEInt(consumeHp);
				}
			}
		}
		else if(jsonData.IsString){
			JsonData jResult = JsonMapper.ToObject(jsonData.ToString());
			UpdateGuildHeroConsumeHps(jResult);
		}
	}

	/// <summary>
	/// Same input shapes as the consumed hp update; non-integer hp values are stored as 0, and
	/// existing entries not in the payload are kept.
	/// </summary>
	public static void UpdateGuildHeroCurrentHps(JsonData jsonData){

		if(jsonData.IsObject){
			foreach(System.Collections.DictionaryEntry kv in (System.Collections.Specialized.IOrderedDictionary)jsonData){
				int heroId = int.Parse(kv.Key.ToString());
				int hp = 0;
				if(!int.TryParse(kv.Value.ToString(), out hp)){
					guildHeroCurrentHp[heroId] = new KEInt(0);
				}
				else{
					guildHeroCurrentHp[heroId] = new KEInt(hp);
				}
			}
		}
		else if(jsonData.IsString){
			JsonData jResult = JsonMapper.ToObject(jsonData.ToString());
			UpdateGuildHeroCurrentHps(jResult);
		}
	}

	/// <summary>
	/// Like the hp updates, but both key and value go through int.Parse, so a non-integer fury
	/// value throws.
	/// </summary>
	public static void UpdateGuildHeroFury(JsonData jsonData){
		if(jsonData.IsObject){
			foreach(System.Collections.DictionaryEntry kv in (System.Collections.Specialized.IOrderedDictionary)jsonData){
				int heroId = int.Parse(kv.Key.ToString());
				int fury = int.Parse(kv.Value.ToString());
				guildHeroFury[heroId] = new KEInt(fury);
			}
		}
		else if(jsonData.IsString){
			JsonData jResult = JsonMapper.ToObject(jsonData.ToString());
			UpdateGuildHeroFury(jResult);
		}
	}

	/// <summary>
	/// Replaces the joined list; a payload that is not an array leaves the list empty.
	/// </summary>
	public static void UpdateJoinedNodes(JsonData jsonData){
		joinedNodes.Clear();

		if(jsonData.IsArray){
			for(int i=0; i< jsonData.Count; i++){
				string nId = jsonData[i].ToString();
				joinedNodes.Add(nId);
			}
		}
	}

	/// <summary>
	/// True if the hero appears in any node's in-use list.
	/// </summary>
	public static bool CheckHeroIsUsing(int heroId){
		foreach(KeyValuePair<string, List<int>> kv in heroInUse){
			if(kv.Value.Contains(heroId)){
				return true;
			}
		}

		return false;
	}

	/// <summary>
	/// A hero with no entry or with non-negative consumed hp is alive, and -1 means dead with no
	/// revival check. Otherwise the negated value is the death time, and the hero revives if any
	/// revive moment today (day start + offset + timezone offset) has passed and falls after that
	/// time. Example: day start T, offset 28800, zero timezone offset, death at T+20000 and now
	/// T+30000 gives a revival.
	/// </summary>
	public static bool CheckHeroIdDead(int heroId){
		if(guildHeroConsumeHp.ContainsKey(heroId)){
			int consumeHp = guildHeroConsumeHp[heroId].Value;
			if(consumeHp < 0){
				if(consumeHp == -1){
					return true;
				}
				else{
					int receiveTime = -1 * consumeHp;
					int curTime = KUtil.NowServerTimestamp();
					int todayStartTimeStamp = KUtil.TodayServerTimestamp();
					int serverOffset = KUtil.GetServerTimezoneOffset();
					int count = gDHeroReborm.Count;
					for(int i=0; i<count; i++){
						int timeCount = gDHeroReborm[i];
						if(todayStartTimeStamp + timeCount + serverOffset <= curTime){
							if(todayStartTimeStamp + timeCount + serverOffset > receiveTime){
								RebormHero(heroId);
								return false;
							}
						}
					}

					// No revive moment qualified, which includes an empty offset list, so the hero
					// stays dead.
					return true;
				}
			}
		}

		return false;
	}

	/// <summary>
	/// With all three entries gone, later lookups fall back to defaults, such as max hp with buffs
	/// in DiscorveryType3Finish.
	/// </summary>
	public static void RebormHero(int heroId){
		if(guildHeroConsumeHp.ContainsKey(heroId)){
			guildHeroConsumeHp.Remove(heroId);
		}

		if(guildHeroCurrentHp.ContainsKey(heroId)){
			guildHeroCurrentHp.Remove(heroId);
		}

		if(guildHeroFury.ContainsKey(heroId)){
			guildHeroFury.Remove(heroId);
		}
	}

	/// <summary>
	/// Returns 2 if the hero is busy on a node, 1 if dead and 0 if free. The in-use check runs
	/// first, so a busy hero reports 2 even when dead, and the dead check can revive the hero as a
	/// side effect.
	/// </summary>
	public static int CheckHeroCanBattle(int heroId){
		if(CheckHeroIsUsing(heroId)){
			return 2;
		}

		if(CheckHeroIdDead(heroId)){ //dead
			return 1;
		}

		return 0;
	}

	/// <summary>
	/// Nodes polled by Update: the first list for lock release once the lock expires, the second
	/// for automatic finish once taskFinishTime passes.
	/// </summary>
	public static List<KDiscoveryNode> needReleaseLockNodes = new List<KDiscoveryNode>();
	public static List<KDiscoveryNode> needFinishNodes = new List<KDiscoveryNode>();

	/// <summary>
	/// Type 1 queues a lock release and type 2 a finish; other types do nothing, and a node already
	/// queued is not added again.
	/// </summary>
	public static void AddNodeToUpdate(string nId, int type){
		KDiscoveryNode node = KDiscoveryNode.GetNodeWithId(nId, 1);
		if(type == 1){ //locks
			if(!needReleaseLockNodes.Contains(node)){
				needReleaseLockNodes.Add(node);
			}
		}
		else if( type == 2){ //finish
			if(!needFinishNodes.Contains(node)){
				needFinishNodes.Add(node);
			}
		}
	}

	/// <summary>
	/// Takes the node out of the queue chosen by type, as after a lock release or a finish that
	/// took effect.
	/// </summary>
	public static void RemoveNodeToUpdate(string nId, int type){
		KDiscoveryNode node = KDiscoveryNode.GetNodeWithId(nId, 1);
		if(type == 1){ //locks
			if(needReleaseLockNodes.Contains(node)){
				needReleaseLockNodes.Remove(node);
			}
		}
		else if( type == 2){ //finish
			if(needFinishNodes.Contains(node)){
				needFinishNodes.Remove(node);
			}
		}
	}

	/// <summary>
	/// Starts a battle only for node types 1 and 4.
	/// </summary>
	public static void ChallengeNodeWithId(string nId){
		ShareTools().DoChallengeNodeWithId(nId);
	}

	/// <summary>
	/// Shows a message whose confirm goes, by method name, to DoGuildDiscoveryIsNotOpenCallback on
	/// the singleton.
	/// </summary>
	public static void GuildDiscoveryIsNotOpenCallback(){
		KPopupMessage.Create(string.Empty, KConfig.Txt("ui_discovery_85"), false, ShareTools(), "DoGuildDiscoveryIsNotOpenCallback", null);
	}

	/// <summary>
	/// Builds the finish request for a timed node. Every hero the player has in use on it reports 0
	/// consumed hp, and as current hp either its stored value or, failing that, its max hp with
	/// buffs. The request goes through FinishDelayNode, so local hero state changes only through
	/// the server's playerInfos.
	/// </summary>
	public static void DiscorveryType3Finish(string nodeId, GameObject obj = null, string func = null){
		Hashtable p = new Hashtable();
		p["stageId"] = nodeId;

		Hashtable cHp = new Hashtable();
		Hashtable cfHp = new Hashtable();


		KDiscoveryNode dNode = KDiscoveryNode.GetNodeWithId(nodeId, 1);



		if(heroInUse.ContainsKey(nodeId)){

			for(int i=0; i<heroInUse[nodeId].Count; i++){
				int heroId = heroInUse[nodeId][i];
				KCharacter ka = KPlayer.Instance().heroes[heroId];
				int birthHP = ka.GetMaxHpWithBuffs();
				if(guildHeroCurrentHp.ContainsKey(heroId)){
					birthHP = guildHeroCurrentHp[heroId].Value;
				}

				int heHP = 0;
				if(guildHeroConsumeHp.ContainsKey(heroId)){
					heHP = guildHeroConsumeHp[heroId].Value;
				}

				cHp[heroId.ToString()] = 0;

				cfHp[heroId.ToString()] = birthHP;

			}
		}

		p["consumeMyHp"] = cHp;
		p["currentMyHp"] = cfHp;

		FinishDelayNode(nodeId, p, obj, func);
	}

	/// <summary>
	/// Sends by method name; nothing is sent when obj or the payload is null, and a missing
	/// receiver method is ignored.
	/// </summary>
	private void DoCallBack(object o, GameObject obj = null, string func = null){
		if(obj != null && o != null){
			obj.SendMessage(func, o, SendMessageOptions.DontRequireReceiver);
		}
	}

	#region impl

	private void DoGetDiscoveryInfo(string nId = null, GameObject obj = null, string func = null, bool needPopupCheck = true){
		StartCoroutine(GetDiscoveryInfoApi(nId, obj, func, needPopupCheck));
	}

	/// <summary>
	/// Does nothing when the player has no guild. With nId the request targets one node and
	/// guildCurDiscoveryInfos is left as is; without nId the full response is stored there.
	/// </summary>
	public IEnumerator GetDiscoveryInfoApi(string nId = null, GameObject obj = null, string func = null, bool needPopupCheck = true){
		if(KPlayer.Instance().guildId == 0){ //not has guild
			yield break;
		}

		Hashtable p = new Hashtable();

		if(nId != null){
			p["stageId"] = nId;
		}

		KConnectorApi api = new KConnectorApi();
		yield return api.Request("logic.guildMazeExploreHandler.index", p);
		
		KResponse<JsonData> rs = api.LastResponse();
		
		if(rs.code == 200){
			if(KPersist.ContainsKey(rs.data, "openTime")){
				int thisDiscoveryOpenTime = KPersist.AsInt(rs.data["openTime"]);

				// A different non-zero openTime from the server means the session changed. When
				// needPopupCheck is true the not-open popup is shown and processing stops;
				// otherwise local state is cleared and the new time is adopted.
				if((thisDiscoveryOpenTime != discoveryOpenTime) && (discoveryOpenTime != 0)){
					KDebug.Log("guild discovery is closed!");
					if(needPopupCheck){ //主动去请求需要判定 自身不需要判定
						GuildDiscoveryIsNotOpenCallback();
						yield break;
					}
					else{
						CleanWithLogout();
						discoveryOpenTime = thisDiscoveryOpenTime;
					}
				}
				else{
					discoveryOpenTime = thisDiscoveryOpenTime;
				}
			}
			else{
				// A response without openTime clears all session state.
				CleanWithLogout();
				discoveryOpenTime = 0;
			}


			// The node's status is read before the node info update so that a change can be
			// detected afterwards.
			KDiscoveryNode dNode = null;
			int oldStatus = 0;
			if(nId != null){
				dNode = KDiscoveryNode.GetNodeWithId(nId, 1);
				oldStatus = dNode.nodeStatus;
			}
			bool needRefesh = false;


			if(nId == null){
				guildCurDiscoveryInfos = rs.data;
			}

			if(KPersist.ContainsKey(rs.data, "nodeInfos")){
				UpdateGuildDiscoveryNodeInfo(rs.data["nodeInfos"]);
			}

			else{
				// Without node info the grade is reset to 0, though a gradeId later in the same
				// response still overrides it.
				discoveryGrade = 0;
			}

			// A refresh is needed when this node's status changed and is now 2 or more; the whole
			// map is then requested again at the end.
			if(nId != null){
				needRefesh = (dNode.nodeStatus >= 2) && (!(oldStatus == dNode.nodeStatus));
			}

			if(KPersist.ContainsKey(rs.data, "exploreItemCount")){
				discoveryItemCount = KPersist.AsInt(rs.data["exploreItemCount"]);
			}

			if(KPersist.ContainsKey(rs.data, "remainOpenTimes")){
				discoveryCanOpenTime = KPersist.AsInt(rs.data["remainOpenTimes"]);
				//发布公会暗雷的限制次数
			}


			if(KPersist.ContainsKey(rs.data, "gradeId")){
				discoveryGrade = KPersist.AsInt(rs.data["gradeId"]);
			}

			// The same playerInfos block is applied after start, finish and delay-finish
			// responses, keeping stamina, hero hp, fury, heroes in use and joined nodes in step
			// with the server.
			if(KPersist.ContainsKey(rs.data, "playerInfos")){
				if(KPersist.ContainsKey(rs.data["playerInfos"], "exploreStamina")){
					discoveryStamina = KPersist.AsInt(rs.data["playerInfos"]["exploreStamina"]);
				}

				if(KPersist.ContainsKey(rs.data["playerInfos"], "lastExpStaminaTime")){
					lastStaminaUpdate = KPersist.AsInt(rs.data["playerInfos"]["lastExpStaminaTime"]);
				}

				if(KPersist.ContainsKey(rs.data["playerInfos"], "myHeroConsumeHp")){
					UpdateGuildHeroConsumeHps(rs.data["playerInfos"]["myHeroConsumeHp"]);
				}

				if(KPersist.ContainsKey(rs.data["playerInfos"], "myHeroCurrentHp")){
					UpdateGuildHeroCurrentHps(rs.data["playerInfos"]["myHeroCurrentHp"]);
				}

				if(KPersist.ContainsKey(rs.data["playerInfos"], "fury")){
					UpdateGuildHeroFury(rs.data["playerInfos"]["fury"]);
				}

				if(KPersist.ContainsKey(rs.data["playerInfos"], "heroInUse")){
					UpdateHeroInUse(rs.data["playerInfos"]["heroInUse"]);
				}

				if(KPersist.ContainsKey(rs.data["playerInfos"], "joined")){
					UpdateJoinedNodes(rs.data["playerInfos"]["joined"]);
				}
			}

			if(KPersist.ContainsKey(rs.data, "const")){
				if(KPersist.ContainsKey(rs.data["const"], "maxExploreStamina")){
					gDStaminaMax = KPersist.AsInt(rs.data["const"]["maxExploreStamina"]);
				}

				if(KPersist.ContainsKey(rs.data["const"], "exploreStaminaDuation")){
					gDStaminaResumeTime = KPersist.AsInt(rs.data["const"]["exploreStaminaDuation"]);
				}

				if(KPersist.ContainsKey(rs.data["const"], "saveFormationTimeLimit")){
					gDSelectBattleHeroLimitTime = KPersist.AsInt(rs.data["const"]["saveFormationTimeLimit"]);
				}

				// The revive offsets are rebuilt from every const key containing "heroReliveTime"
				// whose value parses as an integer, in the response's key order. If none qualify
				// the list stays empty and heroes dead with a time never revive.
				gDHeroReborm.Clear();

				foreach(System.Collections.DictionaryEntry kv in (System.Collections.Specialized.IOrderedDictionary)rs.data["const"]){
					string key = kv.Key.ToString();
					if(key.IndexOf("heroReliveTime") >= 0){
						string value = kv.Value.ToString();
						int count = -1;
						if(int.TryParse(value, out count)){
							gDHeroReborm.Add(count);
						}
					}
				}

				if(KPersist.ContainsKey(rs.data["const"], "weekOpenMaxTimes")){
					gdWeekCanOpenTimes = KPersist.AsInt(rs.data["const"]["weekOpenMaxTimes"]);
				}
			}

			// Hints are updated and the caller is notified before the optional map refresh request
			// starts.
			UpdateUIHintInfos();
			DoCallBack(rs.data, obj, func);

			//地图页面的refresh
			if(needRefesh){
				GetDiscoveryInfo(null, KMainUI.Instance().pgGuildDiscovery.gameObject, "UpdateGuildDiscoveryMap", true);
			}

		}
	}


	private void DoStartOneNode(string nId, Hashtable p, GameObject obj = null, string func = null){
		StartCoroutine(StartOneNodeApi(nId, p, obj, func));
	}

	/// <summary>
	/// The caller's table is sent with the session openTime added when known, and that same table
	/// object is modified.
	/// </summary>
	private IEnumerator StartOneNodeApi(string nId, Hashtable p, GameObject obj = null, string func = null){
		if(discoveryOpenTime != 0){ 
			p["openTime"] = discoveryOpenTime;
		}

		KConnectorApi api = new KConnectorApi();
		yield return api.Request("logic.guildMazeExploreHandler.startExplore", p);

		KResponse<JsonData> rs = api.LastResponse();

		if(rs.code == 200){

			if(KPersist.ContainsKey(rs.data, "nodeInfos")){
				UpdateGuildDiscoveryNodeInfo(rs.data["nodeInfos"]);
			}

			if(KPersist.ContainsKey(rs.data, "playerInfos")){
				if(KPersist.ContainsKey(rs.data["playerInfos"], "exploreStamina")){
					discoveryStamina = KPersist.AsInt(rs.data["playerInfos"]["exploreStamina"]);
				}

				if(KPersist.ContainsKey(rs.data["playerInfos"], "lastExpStaminaTime")){
					lastStaminaUpdate = KPersist.AsInt(rs.data["playerInfos"]["lastExpStaminaTime"]);
				}

				if(KPersist.ContainsKey(rs.data["playerInfos"], "myHeroConsumeHp")){
					UpdateGuildHeroConsumeHps(rs.data["playerInfos"]["myHeroConsumeHp"]);
				}

				if(KPersist.ContainsKey(rs.data["playerInfos"], "myHeroCurrentHp")){
					UpdateGuildHeroCurrentHps(rs.data["playerInfos"]["myHeroCurrentHp"]);
				}

				if(KPersist.ContainsKey(rs.data["playerInfos"], "fury")){
					UpdateGuildHeroFury(rs.data["playerInfos"]["fury"]);
				}

				if(KPersist.ContainsKey(rs.data["playerInfos"], "heroInUse")){
					UpdateHeroInUse(rs.data["playerInfos"]["heroInUse"]);
				}

				if(KPersist.ContainsKey(rs.data["playerInfos"], "joined")){
					UpdateJoinedNodes(rs.data["playerInfos"]["joined"]);
				}
			}

			// The node counts as joined locally even if the server's joined list did not include
			// it.
			if(!joinedNodes.Contains(nId)){ //加入列表
				joinedNodes.Add(nId);
			}

			DoCallBack(rs.data, obj, func);
		}
		else if(rs.code == 29017){
			KPopupGuildDiscoveryQuest.HeroSlotNotEnoughCallback();
			KMainUI.CreateFloatMsg(KConfig.Txt("ui_discovery_86"),0 , 0, 0);

		}
		else if(rs.code == 29007){
			KPopupGuildDiscoveryQuest.HeroSlotNotEnoughCallback();
			KMainUI.CreateFloatMsg(KConfig.Txt("ui_discovery_86"),0 , 0, 0);

		}
		else if(rs.code == 29006){
			KPopupGuildDiscoveryQuest.HeroSlotNotEnoughCallback();
			KMainUI.CreateFloatMsg(KConfig.Txt("ui_discovery_86"),0 , 0, 0);
		}
	}
				
	private void DoFinishOneNode(string nId, Hashtable p, GameObject obj = null, string func = null){
		StartCoroutine(FinishOneNodeApi(nId, p, obj, func));
	}

	/// <summary>
	/// Types 1 and 4 are battle nodes. The battle id from ConsumeStaminaApi and the lock expiry
	/// from GetNodeLockApi go with the request, so those two calls must run first.
	/// </summary>
	private IEnumerator FinishOneNodeApi(string nId, Hashtable p, GameObject obj = null, string func = null){
		KDiscoveryNode dNode = KDiscoveryNode.GetNodeWithId(nId, 1);
		if(dNode.nodeType == 1 || dNode.nodeType == 4){
			p["battleId"] = challengeBattleId;
			p["lockExplireTime"] = dNode.taskLockExplireTime;
		}

		if(discoveryOpenTime != 0){ 
			p["openTime"] = discoveryOpenTime;
		}

		KConnectorApi api = new KConnectorApi();
		yield return api.Request("logic.guildMazeExploreHandler.finishExplore", p);

		KResponse<JsonData> rs = api.LastResponse();

		if(rs.code == 200){

			if(KPersist.ContainsKey(rs.data, "nodeInfos")){
				UpdateGuildDiscoveryNodeInfo(rs.data["nodeInfos"]);
			}

			if(KPersist.ContainsKey(rs.data, "playerInfos")){
				if(KPersist.ContainsKey(rs.data["playerInfos"], "exploreStamina")){
					discoveryStamina = KPersist.AsInt(rs.data["playerInfos"]["exploreStamina"]);
				}

				if(KPersist.ContainsKey(rs.data["playerInfos"], "lastExpStaminaTime")){
					lastStaminaUpdate = KPersist.AsInt(rs.data["playerInfos"]["lastExpStaminaTime"]);
				}

				if(KPersist.ContainsKey(rs.data["playerInfos"], "myHeroConsumeHp")){
					UpdateGuildHeroConsumeHps(rs.data["playerInfos"]["myHeroConsumeHp"]);
				}

				if(KPersist.ContainsKey(rs.data["playerInfos"], "myHeroCurrentHp")){
					UpdateGuildHeroCurrentHps(rs.data["playerInfos"]["myHeroCurrentHp"]);
				}

				if(KPersist.ContainsKey(rs.data["playerInfos"], "fury")){
					UpdateGuildHeroFury(rs.data["playerInfos"]["fury"]);
				}

				if(KPersist.ContainsKey(rs.data["playerInfos"], "heroInUse")){
					UpdateHeroInUse(rs.data["playerInfos"]["heroInUse"]);
				}

				if(KPersist.ContainsKey(rs.data["playerInfos"], "joined")){
					UpdateJoinedNodes(rs.data["playerInfos"]["joined"]);
				}
			}

			if(!joinedNodes.Contains(nId)){ //加入列表
				joinedNodes.Add(nId);
			}


			if(KPersist.ContainsKey(rs.data, "soul")){
				KPlayer.Instance().soul = KPersist.AsInt(rs.data["soul"]);
			}


			// After the server's playerInfos, the caller's results in p are applied on top.
			// Consumed hp is added to the stored value, so 30 stored plus 20 reported gives 50; a
			// non-integer value marks the hero dead with -1.
			if(p.ContainsKey("consumeMyHp")){
				Hashtable cHp = (Hashtable)p["consumeMyHp"];
				foreach(string key in cHp.Keys){
					int heroId = int.Parse(key);
					int curCHP = 0;
					if(!int.TryParse(cHp[key].ToString(), out curCHP)){
						guildHeroConsumeHp[heroId] = new KEInt(-1);
					}
					else{
						int oldCHP = 0;
						if(guildHeroConsumeHp.ContainsKey(heroId)){
							oldCHP = guildHeroConsumeHp[heroId].Value;
						}
						guildHeroConsumeHp[heroId] = new KEInt(oldCHP + curCHP);
					}
				}
			}
						
			// Current hp and fury replace the stored values rather than adding to them.
			if(p.ContainsKey("currentMyHp")){
				Hashtable cHp = (Hashtable)p["currentMyHp"];
				foreach(string key in cHp.Keys){
					int heroId = int.Parse(key);
					int lastHP = int.Parse(cHp[key].ToString());
					guildHeroCurrentHp[heroId] = new KEInt(lastHP);
				}
			}

			if(p.ContainsKey("fury")){
				Hashtable hf = (Hashtable)p["fury"];
				foreach(string key in hf.Keys){
					int heroId = int.Parse(key);
					int heroFury = int.Parse(hf[key].ToString());
					guildHeroFury[heroId] = new KEInt(heroFury);
				}
			}

			//节点信息里 累积每个节点的战斗损失
			if(p.ContainsKey("consumeEmHp")){
				// Enemy hp loss is summed per id on the node, with the same -1 marker for
				// non-integer values; a new dictionary is made when the node has none.
				Hashtable cHp = (Hashtable)p["consumeEmHp"];
				Dictionary<int, KEInt> nodeEmCHP = null;
				if(dNode.consumeHp != null){
					nodeEmCHP = dNode.consumeHp;
				}
				else{
					nodeEmCHP = new Dictionary<int, KEInt>();
				}


				foreach(string key in cHp.Keys){
					int heroId = int.Parse(key);
					int curCHP = 0;
					if(!int.TryParse(cHp[key].ToString(), out curCHP)){
						nodeEmCHP[heroId] = new KEInt(-1);
					}
					else{
						int oldCHP = 0;
						if(nodeEmCHP.ContainsKey(heroId)){
							oldCHP = nodeEmCHP[heroId].Value;
						}
						nodeEmCHP[heroId] = new KEInt(oldCHP + curCHP);
					}
				}



				dNode.consumeHp = nodeEmCHP;
			}

			//节点信息里 累积每个节点的战斗怒气
			if(p.ContainsKey("emFury")){
				// Enemy fury is overwritten, not summed.
				Hashtable hf = (Hashtable)p["emFury"];
				Dictionary<int, KEInt> nodeEmFR = null;
				if(dNode.emFury != null){
					nodeEmFR = dNode.emFury;
				}
				else{
					nodeEmFR = new Dictionary<int, KEInt>();
				}

				foreach(string key in hf.Keys){
					int heroId = int.Parse(key);
					int heroFury = int.Parse(hf[key.ToString()].ToString());
					nodeEmFR[heroId] = new KEInt(heroFury);
				}

				dNode.emFury = nodeEmFR;
			}

			// A finished node drops its lock and leaves the finish queue, so Update will not
			// finish it again.
			dNode.taskLockPlayerName = null;
			dNode.taskLockExplireTime = 0;

			//数据生效了 清理掉这个节点的检测机制
			RemoveNodeToUpdate(nId, 2);

			DoCallBack(rs.data, obj, func);
		}
		else if(rs.code == 29005){ //被抢先finish
			//需要重新获取
			if((dNode != null) && (dNode.nodeType == 3)){
				// Type 3 nodes retry the same request after 5 seconds in a new coroutine and this
				// one ends; other types only show a message.
				yield return new WaitForSeconds(5f);
				DoFinishOneNode(nId, p, obj, func);
				yield break;
			}
			else{
				KPopupMessage.Create(string.Empty, KConfig.Txt("ui_discovery_40"), false);
			}

		}
		else if(rs.code == 29006){
			KDebug.Log("CODE_DISCORVERY_NODE_FINISH_ALREADY !!!");
		}

		else if(rs.code == 29018){ //没有锁 或者锁过期 或者锁不属于你  锁过期必须在整个过程开始之前知道
			KDebug.Log("CODE_DISCORVERY_GUILD_NOT_GET_LOCK");
			// The popup's confirm calls QuitFromBattle to leave any running battle.
			DiscoveryBattleOutOfDate();
		}
	}
				
	private void DoOpenBox(string nId, GameObject obj = null, string func = null){
		StartCoroutine(OpenBoxApi(nId, obj, func));
	}

	/// <summary>
	/// Stores the bonus list on the node (null when absent), which CheckHasOpenBox reads, and
	/// grants it through KBonusTools; guild gold is taken from the response when present.
	/// </summary>
	private IEnumerator OpenBoxApi(string nId, GameObject obj = null, string func = null){
		Hashtable p = new Hashtable();
		p["stageId"] = nId;
		if(discoveryOpenTime != 0){ 
			p["openTime"] = discoveryOpenTime;
		}

		KConnectorApi api = new KConnectorApi();
		yield return api.Request("logic.guildMazeExploreHandler.openBox", p);
		
		KResponse<JsonData> rs = api.LastResponse();
		
		if(rs.code == 200){

			KDiscoveryNode dNode = KDiscoveryNode.GetNodeWithId(nId, 1);
			dNode.nodeBonus = (KPersist.ContainsKey(rs.data, "bonusList") ? rs.data["bonusList"] : null);
			if(dNode.nodeBonus != null){
				KBonusTools.GetBonusWithBonusListJson(dNode.nodeBonus);
			}


			if(KPersist.ContainsKey(rs.data, "curGuildGold")){
				KPlayer.Instance().guild.gold = KPersist.AsInt(rs.data["curGuildGold"]);
			}

			DoCallBack(rs.data, obj, func);
		}

	}
				
	private void DoStartGuildDiscovery(int grade, GameObject obj = null, string func = null){
		StartCoroutine(StartGuildDiscoveryApi(grade, obj, func));
	}

	/// <summary>
	/// On the listed error codes a message is shown and the grade popup is closed instead of
	/// calling back.
	/// </summary>
	private IEnumerator StartGuildDiscoveryApi(int grade, GameObject obj = null, string func = null){
		Hashtable p = new Hashtable();
		p["gradeId"] = grade;

		KConnectorApi api = new KConnectorApi();
		yield return api.Request("logic.guildMazeExploreHandler.open", p);
		
		KResponse<JsonData> rs = api.LastResponse();
		
		if(rs.code == 200){
			DoCallBack(rs.data, obj, func);
		}
		else if(rs.code == 29015){
			KMainUI.CreateFloatMsg(KConfig.Txt("ui_discovery_83"),0 , 0, 0);
			KPopupGuildDiscoveryGrade.ClosePopupWhenDataOutDate();
		}
		else if(rs.code == 29016){
			KMainUI.CreateFloatMsg(KConfig.Txt("ui_discovery_84"),0 , 0, 0);
			KPopupGuildDiscoveryGrade.ClosePopupWhenDataOutDate();
		}
		else if(rs.code == 29024){
			KMainUI.CreateFloatMsg(KConfig.Txt("ui_discovery_97"), 0, 0, 0);
			KPopupGuildDiscoveryGrade.ClosePopupWhenDataOutDate();
		}

	}
				
	private void DoFinishGuildDiscovery(GameObject obj = null, string func = null){
		StartCoroutine(FinishGuildDiscoveryApi(obj, func));
	}

	/// <summary>
	/// A successful close clears all local session state before the callback runs.
	/// </summary>
	private IEnumerator FinishGuildDiscoveryApi(GameObject obj = null, string func = null){
		Hashtable p = new Hashtable();
		KConnectorApi api = new KConnectorApi();
		yield return api.Request("logic.guildMazeExploreHandler.close", p);
		
		KResponse<JsonData> rs = api.LastResponse();
		
		if(rs.code == 200){
			CleanWithLogout();
			DoCallBack(rs.data, obj, func);
		}
	}

	private void DoGetNodeLock(string nId, GameObject obj = null, string func = null){
		StartCoroutine(GetNodeLockApi(nId, obj, func));
	}

	/// <summary>
	/// Stores the lock holder's name and expiry on the node; FinishOneNodeApi, GetChallengeData and
	/// the release queue in Update read them.
	/// </summary>
	private IEnumerator GetNodeLockApi(string nId, GameObject obj = null, string func = null){
		Hashtable p = new Hashtable();
		p["stageId"] = nId;
		if(discoveryOpenTime != 0){ 
			p["openTime"] = discoveryOpenTime;
		}
		
		KConnectorApi api = new KConnectorApi();
		yield return api.Request("logic.guildMazeExploreHandler.getLock", p);
		
		KResponse<JsonData> rs = api.LastResponse();
		
		if(rs.code == 200){

			KDiscoveryNode dNode = KDiscoveryNode.GetNodeWithId(nId, 1);

			if(KPersist.ContainsKey(rs.data, "lockPName")){
				dNode.taskLockPlayerName = rs.data["lockPName"].ToString();
			}

			if(KPersist.ContainsKey(rs.data, "lockExplireTime")){
				dNode.taskLockExplireTime = KPersist.AsInt(rs.data["lockExplireTime"]);
			}
			DoCallBack(rs.data, obj, func);

		}
		else if(rs.code == 29006){
			KPopupGuildDiscoveryQuest.NodeIsOutOfDate();

		} 
	}

	private void DoConsumeStamina(string nId, int lockExplire, GameObject obj = null, string func = null){
		StartCoroutine(ConsumeStaminaApi(nId, lockExplire, obj, func));
	}

	/// <summary>
	/// Stamina and its timestamp come from the top level of this response, not from playerInfos;
	/// the battle id is kept for FinishOneNodeApi.
	/// </summary>
	private IEnumerator ConsumeStaminaApi(string nId, int lockExplire, GameObject obj = null, string func = null){
		Hashtable p = new Hashtable();
		p["stageId"] = nId;
		p["lockExplireTime"] = lockExplire;
		if(discoveryOpenTime != 0){ 
			p["openTime"] = discoveryOpenTime;
		}

		KConnectorApi api = new KConnectorApi();
		yield return api.Request("logic.guildMazeExploreHandler.consumeStamina", p);
		
		KResponse<JsonData> rs = api.LastResponse();
		
		if(rs.code == 200){

			if(KPersist.ContainsKey(rs.data, "exploreStamina")){
				discoveryStamina = KPersist.AsInt(rs.data["exploreStamina"]);
			}

			if(KPersist.ContainsKey(rs.data, "lastExpStaminaTime")){
				lastStaminaUpdate = KPersist.AsInt(rs.data["lastExpStaminaTime"]);
			}

			if(KPersist.ContainsKey(rs.data, "battleId")){
				challengeBattleId = rs.data["battleId"].ToString();
			}
			DoCallBack(rs.data, obj, func);
			
		}
	}
				
	private void DoReleaseNodeLock(string nId, GameObject obj = null, string func = null){
		StartCoroutine(ReleaseNodeLockApi(nId, obj, func));
	}

	/// <summary>
	/// Sent without openTime. On success it clears the node's lock fields and takes the node out of
	/// the release queue.
	/// </summary>
	private IEnumerator ReleaseNodeLockApi(string nId, GameObject obj = null, string func = null){
		Hashtable p = new Hashtable();
		p["stageId"] = nId;

		KConnectorApi api = new KConnectorApi();
		yield return api.Request("logic.guildMazeExploreHandler.releaseLock", p);
		
		KResponse<JsonData> rs = api.LastResponse();
		
		if(rs.code == 200){
			KDiscoveryNode dNode = KDiscoveryNode.GetNodeWithId(nId, 1);
			if(dNode != null){
				dNode.taskLockPlayerName = null;
				dNode.taskLockExplireTime = 0;
			}

			RemoveNodeToUpdate(nId, 1);

			DoCallBack(rs.data, obj, func);
		}
	}
				
	private void DoGetNodeHeroList(string nId, GameObject obj = null, string func = null){
		StartCoroutine(GetNodeHeroListApi(nId, obj, func));
	}

	/// <summary>
	/// Hands the hero info from the response to the node itself.
	/// </summary>
	private IEnumerator GetNodeHeroListApi(string nId, GameObject obj = null, string func = null){
		Hashtable p = new Hashtable();
		p["stageId"] = nId;
		if(discoveryOpenTime != 0){ 
			p["openTime"] = discoveryOpenTime;
		}

		KConnectorApi api = new KConnectorApi();
		yield return api.Request("logic.guildMazeExploreHandler.getHeroInfo", p);
		
		KResponse<JsonData> rs = api.LastResponse();
		
		if(rs.code == 200){
			KDiscoveryNode dNode = KDiscoveryNode.GetNodeWithId(nId, 1);
			if(KPersist.ContainsKey(rs.data, "heroInfo")){
				dNode.UpdateUseHerosInfo(rs.data["heroInfo"]);
			}
			DoCallBack(rs.data, obj, func);
		}
	}
				
	private void DoFinishDelayNode(string nId, Hashtable p, GameObject obj = null, string func = null){
		StartCoroutine(FinishDelayNodeApi(nId, p, obj, func));
	}

	/// <summary>
	/// Like the success path of FinishOneNodeApi, but it neither adds local results from p nor
	/// touches node locks; state comes only from the server.
	/// </summary>
	private IEnumerator FinishDelayNodeApi(string nId, Hashtable p, GameObject obj = null, string func = null){
		if(discoveryOpenTime != 0){ 
			p["openTime"] = discoveryOpenTime;
		}

		KConnectorApi api = new KConnectorApi();
		yield return api.Request("logic.guildMazeExploreHandler.finishDelayStage", p);
		
		KResponse<JsonData> rs = api.LastResponse();
		
		if(rs.code == 200){
			if(KPersist.ContainsKey(rs.data, "nodeInfos")){
				UpdateGuildDiscoveryNodeInfo(rs.data["nodeInfos"]);
			}
			if(KPersist.ContainsKey(rs.data, "playerInfos")){
				if(KPersist.ContainsKey(rs.data["playerInfos"], "exploreStamina")){
					discoveryStamina = KPersist.AsInt(rs.data["playerInfos"]["exploreStamina"]);
				}

				if(KPersist.ContainsKey(rs.data["playerInfos"], "lastExpStaminaTime")){
					lastStaminaUpdate = KPersist.AsInt(rs.data["playerInfos"]["lastExpStaminaTime"]);
				}

				if(KPersist.ContainsKey(rs.data["playerInfos"], "myHeroConsumeHp")){
					UpdateGuildHeroConsumeHps(rs.data["playerInfos"]["myHeroConsumeHp"]);
				}

				if(KPersist.ContainsKey(rs.data["playerInfos"], "myHeroCurrentHp")){
					UpdateGuildHeroCurrentHps(rs.data["playerInfos"]["myHeroCurrentHp"]);
				}

				if(KPersist.ContainsKey(rs.data["playerInfos"], "fury")){
					UpdateGuildHeroFury(rs.data["playerInfos"]["fury"]);
				}

				if(KPersist.ContainsKey(rs.data["playerInfos"], "heroInUse")){
					UpdateHeroInUse(rs.data["playerInfos"]["heroInUse"]);
				}

				if(KPersist.ContainsKey(rs.data["playerInfos"], "joined")){
					UpdateJoinedNodes(rs.data["playerInfos"]["joined"]);
				}
			}
			
			DoCallBack(rs.data, obj, func);
		}
	}
				
	private void DoGetDamageRankList(string nId, GameObject obj = null, string func = null){
		StartCoroutine(GetDamageRankListApi(nId, obj, func));
	}

	/// <summary>
	/// Passes the response straight to the callback without storing anything.
	/// </summary>
	private IEnumerator GetDamageRankListApi(string nId, GameObject obj = null, string func = null){
		Hashtable p = new Hashtable();
		p["stageId"] = nId;
		if(discoveryOpenTime != 0){ 
			p["openTime"] = discoveryOpenTime;
		}

		KConnectorApi api = new KConnectorApi();
		yield return api.Request("logic.guildMazeExploreHandler.listDamageTop", p);
		
		KResponse<JsonData> rs = api.LastResponse();
		
		if(rs.code == 200){
			DoCallBack(rs.data, obj, func);
		}
	}
				
	private void DoGetBonusInfo(string nId, GameObject obj = null, string func = null){
		StartCoroutine(GetBonusInfoApi(nId, obj, func));
	}

	/// <summary>
	/// Caches the list only when the response has one, so a response without it is fetched again
	/// next time.
	/// </summary>
	private IEnumerator GetBonusInfoApi(string nId, GameObject obj = null, string func = null){
		Hashtable p = new Hashtable();
		p["stageId"] = nId;
		if(discoveryOpenTime != 0){ 
			p["openTime"] = discoveryOpenTime;
		}
		
		KConnectorApi api = new KConnectorApi();
		yield return api.Request("logic.guildMazeExploreHandler.getBonusInfo", p);
		
		KResponse<JsonData> rs = api.LastResponse();
		
		if(rs.code == 200){
			//保存在数据中
			if(KPersist.ContainsKey(rs.data, "bonusList")){
				finalBoxes[nId] = rs.data["bonusList"];
			}

			DoCallBack(rs.data, obj, func);
		}
	}

	/// <summary>
	/// The first call (count 1) requests full info without the popup check, naming this method as
	/// callback. The second call opens the page if a grade is set and otherwise shows the not-open
	/// message. Later calls do nothing until the counter is reset.
	/// </summary>
	private void OpenPageGuildDiscoveryCallback(object o){
		mTempCount++;
		if(mTempCount == 1){ //call get
			GetDiscoveryInfo(null, ShareTools().gameObject, "OpenPageGuildDiscoveryCallback", false);
		}
		else if(mTempCount == 2){
			if(discoveryGrade != 0){
				KMainUI.OpenGuildDiscoveryPage();
			}
			else{
				GuildDiscoveryIsNotOpenCallback();
			}
		}
	}

	/// <summary>
	/// Same two-step pattern; the second call creates the grade popup under the UI root and opens
	/// it.
	/// </summary>
	private void PopupDiscoveryGradeListCallback(object o){
		mTempCount++;
		if(mTempCount == 1){ //call get
			GetDiscoveryInfo(null, ShareTools().gameObject, "PopupDiscoveryGradeListCallback", false);
		}
		else if(mTempCount == 2){
			KPopupGuildDiscoveryGrade pgDGrade = NGUITools.AddChild(KMainUI.UIRoot().gameObject, KPrefabSet.Instance().pfPopupGuildDiscoveryGrade).GetComponent<KPopupGuildDiscoveryGrade>();
			pgDGrade.Open();
		}
	}

	private void DoChallengeNodeWithId(string nId){
		KDiscoveryNode dNode = KDiscoveryNode.GetNodeWithId(nId, 1);
		if(dNode == null){
			return;
		}

		int type = dNode.nodeType;
		if(type == 1 || type == 4){
			GetChallengeData();
		}
	}

	/// <summary>
	/// Uses challengeNodeId, not the id passed to ChallengeNodeWithId, together with that node's
	/// lock expiry; the response comes back to GuildGetChallengeDataCallback.
	/// </summary>
	private void GetChallengeData(){
		//战斗开始
		KDiscoveryNode  dNode = KDiscoveryNode.GetNodeWithId(challengeNodeId, 1);
		ConsumeStamina(challengeNodeId, dNode.taskLockExplireTime, ShareTools().gameObject, "GuildGetChallengeDataCallback");
	}

	/// <summary>
	/// Stops when the node has no rival data. It looks the quest up in the discovery quest table
	/// first, otherwise in the regular quests after loading that chapter's wave data. It then sets
	/// up KStage for a PVE battle with the player's stored formation and loads the battle.
	/// </summary>
	private void GuildGetChallengeDataCallback(JsonData jsonData){
		KDiscoveryNode  dNode = KDiscoveryNode.GetNodeWithId(challengeNodeId, 1);
		if(dNode == null){
			return;
		}

		int type = dNode.nodeType;
		if(type == 1 || type == 4){
			if(dNode.rivalData == null){
				return;
			}
			else{
				int quest_id = dNode.taskQuestId;
				JsonData waveData = null;
				KQuest quest = null;
				if(KQuestMap.discoveryQuests.ContainsKey(quest_id)){
					KQuestMap.LoadDiscoveryChapterWaveData();
					waveData = KQuestMap.GetDiscoveryWaveDataForQuest(KQuestMap.discoveryQuests[quest_id]);
					quest = KQuestMap.discoveryQuests[quest_id];
				}
				else{
					KQuestMap.LoadChapterWaveData(KQuestMap.quests[quest_id].chapterId);
					waveData = KQuestMap.GetWaveDataForQuest(KQuestMap.quests[quest_id]);
					quest = KQuestMap.quests[quest_id];
				}


				KStage.battllFormationWithHelper = KPlayer.Instance().formations[KPlayer.Instance().GetExsitedFormationIndexWithIndex(103)];
				KStage.mode = KStage.Mode.PVE;
				KStage.quest = quest;
				KStage.waveData = waveData;

				// lastIsNew is true only for a quest not yet cleared.
				if(KStage.quest.IsCleared()){
					KPageMap.lastIsNew = false;
				}else{
					KPageMap.lastIsNew = true;
				}
				KPageMap.getHeroFromQuest = null;									
				KMainUI.Instance().pgHome.heroObjects.Clear();

				KMainUI.LoadBattle();
			}
		}
	}

	/// <summary>
	/// Runs every frame. After a removal the index steps back so the element moved into that slot
	/// is checked too. A lock release needs a lock holder and an expiry at or before now; a finish
	/// needs now at or after taskFinishTime and sends DiscorveryType3Finish with no callback.
	/// </summary>
	private void Update(){
		KDiscoveryNode node = null;
		if(needReleaseLockNodes.Count > 0){
			for(int i=0; i<needReleaseLockNodes.Count; i++){
				node = needReleaseLockNodes[i];
				if((node.taskLockPlayerName != null) && (node.taskLockExplireTime <= KUtil.NowServerTimestamp())){
					ReleaseNodeLock(node.nodeId);
					needReleaseLockNodes.Remove(node);
					i--;
				}
			}
		}

		if(needFinishNodes.Count > 0){
			for(int i=0; i<needFinishNodes.Count; i++){
				node = needFinishNodes[i];
				bool needRemoveFromList = false;
				if(KUtil.NowServerTimestamp() >= node.taskFinishTime){
					needRemoveFromList = true;
				}
				if(needRemoveFromList){
					DiscorveryType3Finish(node.nodeId);
					needFinishNodes.Remove(node);
					i--;
				}
			}
		}
	}

	#endregion

	#region popupLogic
	private void DiscoveryBattleOutOfDate(){
		//强制退出战斗页面
		KPopupMessage.Create(string.Empty, KConfig.Txt("ui_discovery_70"), false, this, "QuitFromBattle", null);
	}

	/// <summary>
	/// Quits only when a battle scene is active.
	/// </summary>
	private void QuitFromBattle(){
		if(KBattleController.isInBattleScene()){
			KBattleController.getInstance().Quit();
		}
	}

	/// <summary>
	/// Clears session state, then either leaves the battle with flags set to return to the guild,
	/// or closes every popup and goes to the guild page.
	/// </summary>
	private void DoGuildDiscoveryIsNotOpenCallback(){

		CleanWithLogout();
		if(KBattleController.isInBattleScene()){
			KPageFormation.battleType = KPageFormation.BattleType.quest;
			KPageGuild.NeedRestoreGuild = true;
			KBattleController.instance.Quit();
		}
		else{
			while(KUIPopup.popupStack.Count > 0){
				KUIPopup.CloseTop();
			}
			KMainUI.Instance().uiHeader.GoToGuild();
		}

	}

	#endregion
	/// <summary>
	/// Does nothing when no KPageGuild is under the UI root.
	/// </summary>
	private void UpdateUIHintInfos(){
		KPageGuild pageGuild = KMainUI.UIRoot().gameObject.GetComponentInChildren<KPageGuild>();
		if(pageGuild != null){
			pageGuild.UpdateHint();
		}
	}
}
