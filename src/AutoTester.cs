/*
 * Defines battle log records and a container that collects them and converts them to and from
 * JSON. Each KLogData subclass has public fields plus a fixed type number from 1 to 6, and its
 * JSON constructor reads fields back by the same names through KPersist helpers. KBattleLog keeps
 * the records in one list, appends through WriteLog, serializes the whole list with
 * KPersist.ToJson, and rebuilds from a JSON array by dispatching on each element's type. Its JSON
 * constructor rebuilds types 1, 2 and 3 and skips entries with any other type number.
 */
using UnityEngine;
using System.Collections.Generic;

public abstract class KLogData{
	
	protected KLogData(){}
	
	/// <summary>
	/// The base returns an empty string; of the subclasses here, only KLogSkillData overrides it
	/// with readable text.
	/// </summary>
	public virtual string Explain(){
		return string.Empty;	
	}
}
//技能数据
public class KLogSkillData:KLogData{
	// time
	public float time;
	// source
	public int source;
	// skill
	public int skill;
	// target cell
	public int cell;
	// locked target
	public int locked;
	public int period;
	public bool isMustSkill;
	// log type
	public int type = 1;
	
	public KLogSkillData(float time, int source, int skill, int targetCell, int lockedTarget, int _period, bool _isMustSkill){
		this.time = time;
		this.source = source;
		this.skill = skill;
		this.cell = targetCell;
		this.locked = lockedTarget;
		this.period = _period;
		this.isMustSkill = _isMustSkill;
	}
	
	/// <summary>
	/// Reads each field by its own key; locked and isMustSkill are loaded here but Explain does not
	/// print them.
	/// </summary>
	public KLogSkillData(LitJson.JsonData json){
		time = KPersist.AsFloat(json["time"]);
		source = KPersist.AsInt(json["source"]);
		skill = KPersist.AsInt(json["skill"]);
		cell = KPersist.AsInt(json["cell"]);
		locked = KPersist.AsInt(json["locked"]);
		period = KPersist.AsInt(json["period"]);
		isMustSkill = KPersist.AsBool(json["isMustSkill"]);
	}
	
	/// <summary>
	/// Plain concatenation, for example time 3.5, source 2, skill 101, cell 4, period 1 gives "3.5:
	/// character 2 launched skill 101 toward target cell 4 period 1".
	/// </summary>
	public override string Explain(){
		return time + ": character " + source + " launched skill " + skill + " toward target cell " + cell + " period " + period;
	}
}
//伤害数据
public class KLogSingleResultData:KLogData{
	// target cell
	public int cell;
	// target character
	public int target;
	// hit
	public bool hit;
	// critical or not
	public bool critical;
	// dmg
	public int dmg;
	// buffs on this target
	public int[] buffs;
	/// <summary>
	/// The count constructor sizes this like buffs, and both start zero-filled for the caller to
	/// fill.
	/// </summary>
	public int[] buffId;
	// target hp
	public int targetHp;
	public int targetFury;
	public int source;
	public int sourceFury;
	public int dmgType;
	public int skill;
	public bool isMustSkill;
	
	public KLogSingleResultData(int cell, int target, bool hit, bool critical, int dmg, int buffCount, int targetHp, int targetFury, int source, int sourceFury, int dmgType, int skill, bool isMustSkill){
		this.cell = cell;
		this.target = target;
		this.hit = hit;
		this.critical = critical;
		this.dmg = dmg;
		this.buffs = new int[buffCount];
		this.buffId = new int[buffCount];
		this.targetHp = targetHp;
		this.targetFury = targetFury;
		this.source = source;
		this.sourceFury = sourceFury;
		this.dmgType = dmgType;
		this.skill = skill;
		this.isMustSkill = isMustSkill;
	}
	
	public KLogSingleResultData(LitJson.JsonData json){
		cell = KPersist.AsInt(json["cell"]);
		target = KPersist.AsInt(json["target"]);
		hit = KPersist.AsBool(json["hit"]);
		critical = KPersist.AsBool(json["critical"]);
		dmg = KPersist.AsInt(json["dmg"]);
		
		// Forces the value to LitJson's array type before counting; a value of another type is
		// replaced by an empty array, which gives a zero-length buffs.
		json["buffs"].SetJsonType(LitJson.JsonType.Array);
		buffs = new int[json["buffs"].Count];
		for(var i = 0; i < json["buffs"].Count; i++){
			buffs[i] = KPersist.AsInt(json["buffs"][i]);	
		}
		buffId = new int[json["buffId"].Count];
		for(var i = 0; i < json["buffId"].Count; i++){
			buffId[i] = KPersist.AsInt(json["buffId"][i]);
		}
		targetHp = KPersist.AsInt(json["targetHp"]);
		// targetFury is optional in the JSON; -1 marks it as absent, distinct from a real fury of
		// zero.
		if(KPersist.ContainsKey(json, "targetFury")){
			targetFury = KPersist.AsInt(json["targetFury"]);
		}else{
			targetFury = -1;
		}
		source = KPersist.AsInt(json["source"]);
		sourceFury = KPersist.AsInt(json["sourceFury"]);
		dmgType = KPersist.AsInt(json["dmgType"]);
		skill = KPersist.AsInt(json["skill"]);
		isMustSkill = KPersist.AsBool(json["isMustSkill"]);
	}
}

//buff数据
public class KLogEffectData:KLogData{
	// time
	public float time;
	// cell gourped results
	public KLogSingleResultData[] results = null;
	public int type = 2;
	
	/// <summary>
	/// Allocates cellCount empty slots; each stays null until the caller stores a result for that
	/// cell.
	/// </summary>
	public KLogEffectData(float time, int cellCount){
		this.time = time;
		results = new KLogSingleResultData[cellCount];
	}
	
	public KLogEffectData(LitJson.JsonData json){
		time = KPersist.AsFloat(json["time"]);
		// Each element of 'results' is parsed as a nested KLogSingleResultData, so the array keeps
		// the JSON order.
		json["results"].SetJsonType(LitJson.JsonType.Array);
		results = new KLogSingleResultData[json["results"].Count];
		for(var i = 0; i < json["results"].Count; i++){
			results[i] = new KLogSingleResultData(json["results"][i]);	
		}
	}
}

//行走数据
public class KLogForwardData:KLogData{
	// character
	public int character;
	// time
	public float time;
	// side
	public int side;
	// destination
	public float dest;
	// gridOrigin
	public float gridOrigin;
	// gridEnemy
	public float gridEnemy;
	public int type = 3;
	
	public KLogForwardData(int character, float time, int side, float dest, float gridOrigin, float gridEnemy){
		this.character = character;
		this.time = time;
		this.side = side;
		this.dest = dest;
		this.gridOrigin = gridOrigin;
		this.gridEnemy = gridEnemy;
	}
	
	public KLogForwardData(LitJson.JsonData json){
		character = KPersist.AsInt(json["character"]);
		time = KPersist.AsFloat(json["time"]);
		side = KPersist.AsInt(json["side"]);
		dest = KPersist.AsFloat(json["dest"]);
		gridOrigin = KPersist.AsFloat(json["gridOrigin"]);
		gridEnemy = KPersist.AsFloat(json["gridEnemy"]);
	}
}
//战斗角色数据
public class KSingleCharacterData:KLogData{
	// id
	public int id;
	// template id
	public int templateId;
	// row
	public int row;
	// column
	public int col;
	// skill id
	public int[] skills;
	// current hp
	public int currentHp;
	// current fury
	public int currentFury;
	// max hp
	public int hp;
	// max fury
	public int fury;
	// side
	public int side;
	// rank
	public int rank;
	// classlv
	public int classLv;
	// lv
	public int lv;
	// ranklv
	public int rankLv;
	// exp
	public int exp;
	public int type = 4;
	
	public KSingleCharacterData(int id, int templateId, int row, int col, int skillCount, int _currentHp, int _currentFury, int hp, int fury, int side, int rank, int classLv, int rankLv, int lv, int exp){
		this.id = id;
		this.templateId = templateId;
		this.row = row;
		this.col = col;
		this.skills = new int[skillCount];
		this.currentHp = _currentHp;
		this.currentFury = _currentFury;
		this.hp = hp;
		this.fury = fury;
		this.side = side;
		this.rank = rank;
		this.classLv = classLv;
		this.rankLv = rankLv;
		this.lv = lv;
		this.exp = exp;
	}
	
	public KSingleCharacterData(LitJson.JsonData json){
		id = KPersist.AsInt(json["id"]);
		// The key read is 'temmplateId'; a record must use that spelling for templateId to load.
		templateId = KPersist.AsInt(json["temmplateId"]);
		row = KPersist.AsInt(json["row"]);
		col = KPersist.AsInt(json["col"]);
		// Coerced to an array like buffs, so a non-array value yields an empty skill list.
		json["skills"].SetJsonType(LitJson.JsonType.Array);
		skills = new int[json["skills"].Count];
		for(var i = 0; i < json["skills"].Count; i++){
			skills[i] = KPersist.AsInt(json["skills"][i]);	
		}
		hp = KPersist.AsInt(json["hp"]);
		fury = KPersist.AsInt(json["fury"]);
		side = KPersist.AsInt(json["side"]);
		rank = KPersist.AsInt(json["rank"]);
		classLv = KPersist.AsInt(json["classLv"]);
		rankLv = KPersist.AsInt(json["rankLv"]);
		lv = KPersist.AsInt(json["lv"]);
		exp = KPersist.AsInt(json["exp"]);
	}
}

public class KPvpResultData:KLogData{
	// time
	public float time;
	public int result;
	public int type = 5;
	
	public KPvpResultData(float _time, int _result){
		time = _time;
		result = _result;
	}
	
	public KPvpResultData(LitJson.JsonData json){
		time = KPersist.AsFloat(json["time"]);
		result = KPersist.AsInt(json["result"]);
	}
}

public class KBuffData:KLogData{
	public float time;
	public int buffId; 
	public bool isExpired;
	public int buffType;
	public int source;
	public int target;
	public int damage;
	public int targetHp;
	public int sourceFury;
	public int type = 6;
	
	public KBuffData(float _time,
	                 int _buffId,
	                 bool _isExpired,
	                 int _buffType,
	                 int _source,
	                 int _target,
	                 int _damage,
	                 int _targetHp,
	                 int _sourceFury){
		time = _time;
		buffId = _buffId; 
		isExpired = _isExpired;
		buffType = _buffType;
		source = _source;
		target = _target;
		damage = _damage;
		targetHp = _targetHp;
		sourceFury = _sourceFury;
	}
	
	public KBuffData(LitJson.JsonData json){
		time = KPersist.AsFloat(json["time"]);
		buffId = KPersist.AsInt(json["buffId"]);
		isExpired = KPersist.AsBool(json["isExpired"]);
		buffType = KPersist.AsInt(json["buffType"]);
		source = KPersist.AsInt(json["source"]);
		target = KPersist.AsInt(json["target"]);
		damage = KPersist.AsInt(json["damage"]);
		targetHp = KPersist.AsInt(json["targetHp"]);
		sourceFury = KPersist.AsInt(json["sourceFury"]);
	}
}

public class KHeroInfoData:KLogData{
	public int id;
	public int hp;
	public int maxHp;
	public int fury;
	public int maxFury;
	
	public KHeroInfoData(int _id, int _hp, int _maxHp, int _fury, int _maxFury){
		id = _id;
		hp = _hp;
		maxHp = _maxHp;
		fury = _fury;
		maxFury = _maxFury;
	}
}

/// <summary>
/// A complete battle log.
/// </summary>
public class KBattleLog {
	/// <summary>
	/// Both constructors call Reset, so the list exists once construction ends.
	/// </summary>
	public List<KLogData> logs = null;
	
	public KBattleLog(){
		Reset();
	}
	
	public KBattleLog(LitJson.JsonData json){
		// Reset comes first so the parse loop appends to a fresh list.
		Reset();
		json.SetJsonType(LitJson.JsonType.Array);
		
		for(var i = 0; i < json.Count; i++){
			// Each element must carry an integer 'type': 1 gives a skill record, 2 an effect
			// record with nested results, 3 a movement record; other values match no case and add
			// nothing.
			switch(KPersist.AsInt(json[i]["type"])){
			case 1: // skill data
				logs.Add(new KLogSkillData(json[i]));
				break;
			case 2: // effect data
				logs.Add(new KLogEffectData(json[i]));
				break;
			case 3: // forward data
				logs.Add(new KLogForwardData(json[i]));
				break;
			}
		}
		
	}
	
	//屏蔽日志
	public static bool ShouldWriteLog()
	{
		// Returning false makes WriteLog return before appending, so logs only grows through
		// direct access to the list.
		return false;
	}
	
	public void WriteLog(KLogData data){
		if(!ShouldWriteLog()) return;
		
		logs.Add(data);
	}
	
	public void Reset()
	{
		// Replaces the list instead of clearing it, so a reference taken from logs earlier keeps
		// its old entries.
		logs = new List<KLogData>();
	}
	
	public string ToJson(){
		// Serializes every record in list order.
		return KPersist.ToJson(logs);	
	}
}
