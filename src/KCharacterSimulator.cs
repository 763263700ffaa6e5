/*
 * Runs a step-by-step skill demo for a character. startSimulateSkill stores a target, resource ids
 * and timings, and sets enableSimulateSkill. Update then passes those stored fields to
 * SimulateSkill every frame. SimulateSkill is a state machine keyed on Period: it faces the target
 * and plays a sing animation, waits singTime, then plays the attack animation and spawns a release
 * effect. After releaseTime it calls SimulateMissle to spawn a projectile carrying a configured
 * KMissile. Effect anchors are child transforms tagged ePoint, collected in Start and looked up by
 * the name "ePoint" plus a number. ShowLabel places a damage number in the UI above the character.
 */
using UnityEngine;

/// <summary>
/// 剧情/战斗中的角色技能模拟脚本。
/// </summary>
public class KCharacterSimulator : MonoBehaviour
{
    /// <summary>
    /// Values stored in Period. The switch in SimulateSkill only handles Init, Sing, Launch and
    /// Over, and case labels require each value to be distinct.
    /// </summary>
    private const byte PeriodInit = 0;
    private const byte PeriodPrepare = 4;
    private const byte PeriodSing = 1;
    private const byte PeriodLaunch = 2;
    private const byte PeriodStep = 3;
    private const byte PeriodOver = 10;

    public GameObject AttackEffect;
    private KSkillLaunch skillLaunch;

    /// <summary>
    /// Current phase. It starts at PeriodInit, and startSimulateSkill does not reset it, so once it
    /// reaches PeriodOver later calls stay in the Over branch.
    /// </summary>
    private byte Period = PeriodInit;
    /// <summary>
    /// Seconds summed from Time.deltaTime during the Sing and Launch phases. Both are set back to 0
    /// when Sing ends, and timeCountLaunch is zeroed again when the missile fires.
    /// </summary>
    private float timeCountSing = 0;
    private float timeCountLaunch = 0;

    private bool isDuringSkill = false;
    /// <summary>
    /// Read only in the Over phase, where a true value destroys AttackEffect.
    /// </summary>
    private bool skillOver = false;
    private bool enableMustSkill = false;

    /// <summary>
    /// Real elapsed seconds since the release moment. It comes from Time.realtimeSinceStartup, so
    /// it ignores Time.timeScale, and it is printed beside the scaled timeCountLaunch for
    /// comparison.
    /// </summary>
    private float myTime;
    private float myTimeInit;
    /// <summary>
    /// When true, Update runs SimulateSkill every frame using the stored fields below. It is set by
    /// startSimulateSkill and is public, so other code can toggle it.
    /// </summary>
    public bool enableSimulateSkill = false;

    private GameObject target;

    private int actSing = 3;
    private int actAtk = 1;
    private float singTime;
    private float releaseTime = 1;
    private float speed = 5f;
    private float hitOffset = 0f;

    private int releaseEId = 1;
    private int missileEId = 1;
    private int hitEId = 1;

    private int singEId = 0;
    private int curve = 0;
    private float missileTime = 0;
    private int buffEId = 0;

    /// <summary>
    /// Numbers appended to "ePoint" to choose the release and missile anchors. For example, 2
    /// selects the child named ePoint2; a name with no match falls back to the character's own
    /// transform.
    /// </summary>
    private int releaseEPoint = 0;
    private int missileEPoint = 0;

    /// <summary>特效挂点字典，key 为 "ePoint1"、"ePoint2" …，由子节点的 tag 自动收集</summary>
    private System.Collections.Generic.Dictionary<string, Transform> ePointObjects = new System.Collections.Generic.Dictionary<string, Transform>();
    private Vector3 targetCell;

    void Start()
    {
        // GetComponentsInChildren also returns this object's own transform. Keys are transform
        // names, so two tagged children with the same name make Dictionary.Add throw.
        foreach (Transform trans in this.GetComponentsInChildren<Transform>())
        {
            if (trans.gameObject.tag == "ePoint")
            {
                ePointObjects.Add(trans.gameObject.transform.name, trans);
                Debug.Log(trans.gameObject.name);
            }
        }
    }

    void Update()
    {
        if (enableSimulateSkill)
        {
            // Phase progress lives in Period and the timers, not in these arguments, so the same
            // values are passed again every frame.
            SimulateSkill(target, releaseEId, missileEId, hitEId, actSing, singTime, actAtk, releaseTime, speed, hitOffset, curve, missileTime, releaseEPoint, missileEPoint);
        }
    }

    /// <summary>
    /// 开始技能模拟，通过外部传参配置资源 id 与时序。
    /// </summary>
    public void startSimulateSkill(
        GameObject _target,
        int _releaseEId, int _missileEId, int _hitEId,
        int _actSing_id, float _singTime,
        int _actAtk_id, float _releaseTime,
        float _speed, float _offset,
        int _curve, float _missileTime,
        int _releaseEPoint, int _missileEPoint)
    {
        // Only records the parameters; the sequence itself starts on the next Update.
        enableSimulateSkill = true;

        target = _target;
        actSing = _actSing_id;
        singTime = _singTime;
        actAtk = _actAtk_id;
        releaseTime = _releaseTime;
        speed = _speed;
        hitOffset = _offset;
        releaseEId = _releaseEId;
        missileEId = _missileEId;
        hitEId = _hitEId;
        curve = _curve;
        missileTime = _missileTime;
        releaseEPoint = _releaseEPoint;
        missileEPoint = _missileEPoint;
    }

    /// <summary>
    /// 技能模拟状态机，按顺序执行：吟唱 → 释放 → 发射飞弹。
    /// </summary>
    public void SimulateSkill(
        GameObject _target,
        int _releaseEId, int _missileEId, int _hitEId,
        int _actSing_id, float _singTime,
        int _actAtk_id, float _releaseTime,
        float _speed, float _offset,
        int _curve, float _missileTime,
        int _releaseEPoint, int _missileEPoint)
    {
        // Each call advances at most one phase, so even with a zero sing time, getting from Init
        // to Launch takes two calls.
        switch (Period)
        {
            case PeriodInit:
                isDuringSkill = true;
                // With a null target the phase stays Init and retries every frame, while
                // isDuringSkill is already true.
                if (_target != null)
                {
                    transform.LookAt(_target.transform);

                    string singAniName = "sing" + _actSing_id.ToString();
                    // A zero sing time skips the animation but still passes through Sing, which
                    // then ends on its first frame because 0 >= 0.
                    if (_singTime != 0 && this.animation[singAniName] != null)
                    {
                        animation.CrossFade(singAniName);
                    }
                    Period = PeriodSing;
                }
                break;

            case PeriodSing:
                timeCountSing += Time.deltaTime;
                // For example, singTime 1.5 at 30 fps ends after about 45 frames. _target is not
                // null-checked again here; it was non-null when Init advanced.
                if (timeCountSing >= _singTime)
                {
                    transform.LookAt(_target.transform);

                    string atkAniName = "attack" + _actAtk_id.ToString();
                    if (_releaseTime != 0 && this.animation[atkAniName] != null)
                    {
                        animation.CrossFade(atkAniName);
                    }

                    // A null prefab skips the release effect but does not stop the sequence.
                    GameObject effectReleasePrefab = KAssetLoader.LoadAssetSkill(_releaseEId, 1, KAssetType.SkillRelease) as GameObject;
                    if (effectReleasePrefab != null)
                    {
                        string effPointName = "ePoint" + _releaseEPoint.ToString();
                        if (ePointObjects.ContainsKey(effPointName))
                        {
                            // Parenting to the anchor makes the effect follow that point as the
                            // character animates. The fallback spawn at the root is left
                            // unparented.
                            AttackEffect = Instantiate(effectReleasePrefab, ePointObjects[effPointName].position, ePointObjects[effPointName].rotation) as GameObject;
                            AttackEffect.transform.parent = ePointObjects[effPointName];
                        }
                        else
                        {
                            AttackEffect = Instantiate(effectReleasePrefab, transform.position, transform.rotation) as GameObject;
                        }
                    }
                    Period = PeriodLaunch;

                    timeCountSing = 0;
                    timeCountLaunch = 0;

                    // Start mark for the unscaled timer read during PeriodLaunch.
                    myTimeInit = Time.realtimeSinceStartup;

                    Invoke("showTime", 2);
                }
                break;

            case PeriodLaunch:
                timeCountLaunch += Time.deltaTime;

                myTime = Time.realtimeSinceStartup - myTimeInit;

                print("luanch  " + timeCountLaunch);
                print("timeReal  " + myTime);

                // With releaseTime 1, the missile spawns on the first Launch frame where the
                // scaled count reaches one second.
                if (timeCountLaunch >= _releaseTime)
                {
                    SimulateMissle(_missileEId, _hitEId, _target, _speed, _offset, _curve, _missileTime, _missileEPoint);
                    timeCountLaunch = 0;
                    Period = PeriodOver;
                }
                break;

            // Final phase. While enableSimulateSkill stays true this runs every frame and does
            // nothing unless skillOver is set.
            case PeriodOver:
                if (skillOver)
                {
                    DestroyImmediate(AttackEffect);
                }
                break;
        }
    }

    /// <summary>
    /// 发射飞弹：根据曲线类型决定起点与目标偏移，将特效实例化后挂载 KMissile 脚本。
    /// </summary>
    public void SimulateMissle(int _missileEId, int _hitEId, GameObject _target, float _speed, float _offset, int _curve, float _missileTime, int _missileEPoint)
    {
        GameObject obj;
        Vector3 objPosition = Vector3.zero;
        Quaternion objRotation = Quaternion.identity;

        // Target position shifted along world X by the offset. For example, a target at (3,0,5)
        // with offset 0.5 gives (3.5,0,5). It is used only as the spawn point for curve 2.
        Vector3 targetPos = new Vector3(_target.transform.position.x + _offset, _target.transform.position.y, _target.transform.position.z);

        // Curve 0 spawns at the missile anchor, or at the root, using the character's rotation.
        // Curve 2 spawns at the offset target position. Any other curve spawns at the world origin
        // with identity rotation.
        if (_curve == 0)
        {
            string effPointName = "ePoint" + _missileEPoint.ToString();
            if (ePointObjects.ContainsKey(effPointName))
            {
                objPosition = ePointObjects[effPointName].position;
                objRotation = this.transform.rotation;
            }
            else
            {
                objPosition = new Vector3(this.transform.position.x, this.transform.position.y, this.transform.position.z);
                objRotation = this.transform.rotation;
            }
        }
        else if (_curve == 2)
        {
            objPosition = targetPos;
        }

        GameObject missile = KAssetLoader.LoadAssetSkill(_missileEId, 2, KAssetType.SkillMissile) as GameObject;

        // Unity's Instantiate throws if the loaded missile prefab is null.
        obj = (GameObject)Instantiate(missile, objPosition, objRotation);

        KMissile km = obj.AddComponent<KMissile>();

        km.moveType = _curve;

        GameObject hit = KAssetLoader.LoadAssetSkill(_hitEId, 3, KAssetType.SkillHit) as GameObject;
        km.explosionPrefab = hit;

        // Aims at the centre of the target collider's bounds, so the target needs a collider.
        km.targetPosition = _target.gameObject.collider.bounds.center;

        km.skillLaunch = skillLaunch;
        if (_curve == 0)
        {
            // Only curve 0 missiles are turned to face the target when spawned.
            km.transform.LookAt(km.targetPosition);
        }

        km.speed = _speed;
        km.startOffset = new Vector3(_offset, 0, 0);
        km.targetPosition = _target.gameObject.collider.bounds.center;
        // This assignment is the one that remains. It is a KSkillLaunch built from this
        // character's KCharacterController.
        km.skillLaunch = new KSkillLaunch(this.gameObject.GetComponent<KCharacterController>());
        km.explodeDelay = _missileTime;
        km.hitIndex = 0;

        km.simulatorTarget = _target;
    }

    /// <summary>
    /// 显示战斗伤害数字。
    /// </summary>
    public void ShowLabel(string dmg)
    {
        // Loads the prefab from Resources on every call and adds it as a child of the object
        // tagged UIRoot.
        GameObject attackOb = Resources.Load("UI/N_attack_number", typeof(GameObject)) as GameObject;
        GameObject label = NGUITools.AddChild(GameObject.FindGameObjectWithTag("UIRoot"), attackOb);

        // Projects a point 2.5 units above the character's pivot to main-camera screen space. The
        // next line maps it back through the UI camera at depth 0, so the label sits over the head
        // on the UI plane.
        Vector3 position = Camera.main.WorldToScreenPoint(new Vector3(this.transform.position.x, this.transform.position.y + 2.5f, this.transform.position.z));

        label.transform.position = GameObject.FindGameObjectWithTag("UIRoot").transform.FindChild("Camera").camera.ScreenToWorldPoint(new Vector3(position.x, position.y, 0));
        // The prefab must contain a number/Label child path with a UILabel on it.
        UILabel uilabel = label.transform.FindChild("number").transform.FindChild("Label").GetComponent<UILabel>();
        uilabel.text = dmg;
    }
}
