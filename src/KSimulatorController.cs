using UnityEngine;
using System.Collections;

public class KSimulatorController : MonoBehaviour {

	#region 读取配置相关

    /// <summary>
    /// Last loaded skill settings. getSkillConfig replaces them field by field, so readers see the
    /// old values until that request completes.
    /// </summary>
    public KSkillConfig SkillConfig = new KSkillConfig();

    /// <summary>
    /// Last loaded per-cid action settings, filled by getSkillActConfig.
    /// </summary>
    public KSkillActConfig SkillActConfig = new KSkillActConfig();

    void Start()
    {

    }

    void Update()
    {

    }

    /// <summary>
    /// Waits for the download, then reads each of the nine keys by name from the reply object
    /// through KPersist converters.
    /// </summary>
    public IEnumerator getSkillConfig(int _skill)
    {
        string myUrl = "http://k3.config.example/index.php/config/skill?skill=" + _skill.ToString();
        WWW www = new WWW(myUrl);
        yield return www;
        string json = www.text;
        // The whole body text is parsed as a single JSON object.
        LitJson.JsonData temp = LitJson.JsonMapper.ToObject(json);
        this.SkillConfig.skill = KPersist.AsInt(temp["skill"]);
        this.SkillConfig.singEId = KPersist.AsInt(temp["singEId"]);
        this.SkillConfig.releaseEId = KPersist.AsInt(temp["releaseEId"]);
        this.SkillConfig.missileEId = KPersist.AsInt(temp["missileEId"]);
        this.SkillConfig.hitEId = KPersist.AsInt(temp["hitEId"]);
        this.SkillConfig.speed = KPersist.AsFloat(temp["speed"]);
        this.SkillConfig.hitOffset = KPersist.AsFloat(temp["hitOffset"]);
        this.SkillConfig.curve = KPersist.AsInt(temp["curve"]);
        this.SkillConfig.missileTime = KPersist.AsFloat(temp["missileTime"]);
    }

    /// <summary>
    /// Reads every field, including hitSound.
    /// </summary>
    public IEnumerator getSkillActConfig(int _cid, int _skill)
    {
        // Both skill and cid go in the query, so one skill can hold a separate action config for
        // each cid.
        string myUrl = "http://k3.config.example/index.php/config/skillAct?skill=" + _skill.ToString() + "&cid=" + _cid.ToString();
        WWW www = new WWW(myUrl);
        yield return www;
        string json = www.text;
        LitJson.JsonData temp = LitJson.JsonMapper.ToObject(json);
        this.SkillActConfig.skill = KPersist.AsInt(temp["skill"]);
        this.SkillActConfig.cid = KPersist.AsInt(temp["cid"]);
        this.SkillActConfig.actSing = KPersist.AsInt(temp["actSing"]);
        this.SkillActConfig.singTime = KPersist.AsFloat(temp["singTime"]);
        this.SkillActConfig.actAtk = KPersist.AsInt(temp["actAtk"]);
        this.SkillActConfig.releaseTime = KPersist.AsFloat(temp["releaseTime"]);
        this.SkillActConfig.releaseEPoint = KPersist.AsInt(temp["releaseEPoint"]);
        this.SkillActConfig.missileEPoint = KPersist.AsInt(temp["missileEPoint"]);
        this.SkillActConfig.releaseSound = KPersist.AsInt(temp["releaseSound"]);
        this.SkillActConfig.hitSound = KPersist.AsInt(temp["hitSound"]);
    }

    /// <summary>
    /// Returns at once; SkillConfig changes later, when the coroutine finishes.
    /// </summary>
    public void LoadSkillConfig(int _skill)
    {
        StartCoroutine(this.getSkillConfig(_skill));
    }

    public void LoadSkillActConfig(int _cid,int _skill)
    {
        StartCoroutine(this.getSkillActConfig(_cid,_skill));
    }
    #endregion
    #region 保存配置相关

    /// <summary>
    /// Sends skill both in the URL query and inside the posted JSON.
    /// </summary>
    public IEnumerator postSkillConfig(
        int _skill,
        int _singEId,
        int _releaseEId,
        int _missileEId,
        int _hitEId,
        float _speed,
        float _hitOffset,
        int _curve,
        float _missileTime
    )
    {
        // 请求 URL
        string myUrl = "http://k3.config.example/index.php/config/skill?skill=" + _skill.ToString();

        // 请求 Data 
        KSkillConfig tempPost = new KSkillConfig();
        tempPost.skill = _skill;
        tempPost.singEId = _singEId;
        tempPost.releaseEId = _releaseEId;
        tempPost.missileEId = _missileEId;
        tempPost.hitEId = _hitEId;
        tempPost.speed = _speed;
        tempPost.hitOffset = _hitOffset;
        tempPost.curve = _curve;
        tempPost.missileTime = _missileTime;
        // 转JSON
        string data = "data=" + KPersist.ToJson(tempPost);

        // 发送请求
        WWW www = new WWW(myUrl, System.Text.Encoding.UTF8.GetBytes(data));
        // Yields until the upload completes; the response body is not read.
        yield return www;
    }
    
    /// <summary>
    /// Starts postSkillConfig and returns; callers get no completion signal.
    /// </summary>
    public void SaveSkillConfig(
        int _skill,
        int _singEId,
        int _releaseEId,
        int _missileEId,
        int _hitEId,
        float _speed,
        float _hitOffset,
        int _curve,
        float _missileTime)
    {
        StartCoroutine(this.postSkillConfig(
            _skill,
            _singEId,
            _releaseEId,
            _missileEId,
            _hitEId,
            _speed,
            _hitOffset,
            _curve,
            _missileTime
        ));
    }

    /// <summary>
    /// Like the read path, this also covers hitSound.
    /// </summary>
    public IEnumerator postSkillActConfig(
        int _skill,
        int _cid,
        int _actSing,
        float _singTime,
        int _actAtk,
        float _releaseTime,
        int _releaseEPoint,
        int _missileEPoint,
        int _releaseSound,
        int _hitSound)
    {
        // 请求 URL
        string myUrl = "http://k3.config.example/index.php/config/skillAct?skill=" + _skill.ToString() + "&cid=" + _cid.ToString();

        // 请求 Data 
        KSkillActConfig tempPost = new KSkillActConfig();

        // Each argument maps one-to-one onto the field of the same name, which are the keys
        // getSkillActConfig reads back.
        tempPost.skill = _skill;
        tempPost.cid = _cid;
        tempPost.actSing = _actSing;
        tempPost.singTime = _singTime;
        tempPost.actAtk = _actAtk;
        tempPost.releaseTime = _releaseTime;
        tempPost.releaseEPoint = _releaseEPoint;
        tempPost.missileEPoint = _missileEPoint;
        tempPost.releaseSound = _releaseSound;
        tempPost.hitSound = _hitSound;
        // 转JSON
        string data = "data=" + KPersist.ToJson(tempPost);

        // 发送请求
        WWW www = new WWW(myUrl, System.Text.Encoding.UTF8.GetBytes(data));
        yield return www;
    }

    /// <summary>
    /// Starts postSkillActConfig on this component, passing the arguments through unchanged.
    /// </summary>
    public void SaveSkillActConfig(
      int _skill,
      int _cid,
      int _actSing,
      float _singTime,
      int _actAtk,
      float _releaseTime,
      int _releaseEPoint,
      int _missileEPoint,
      int _releaseSound,
      int _hitSound)
    {
        StartCoroutine(this.postSkillActConfig(
            _skill,
            _cid,
            _actSing,
            _singTime,
            _actAtk,
            _releaseTime,
            _releaseEPoint,
            _missileEPoint,
            _releaseSound,
            _hitSound
        ));
    }

    #endregion
}
