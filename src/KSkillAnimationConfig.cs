/*
 * Plain data holders that pair a character id with per-skill animation timings in seconds.
 * KSkillExporter fills them from a character prefab's sing and attack clips.
 */
using UnityEngine;

public class KSkillAnimationConfig
{
    public int cid;
    public KSkillAnimation[] skillAnimation;
	public KSkillAnimationConfig()
	{
		
	}
}

public class KSkillAnimation
{
    public int skillId;
    public float timeTotal;
    public float timeSing;
    public float timeAttack;
    /// <summary>
    /// The _cid argument is not stored; timeTotal is passed in rather than derived from the other
    /// two times.
    /// </summary>
    public KSkillAnimation(int _cid, int _skillId, float _timeTotal, float _timeSing, float _timeAttack)
    {
        skillId = _skillId;
        timeTotal = _timeTotal;
        timeSing = _timeSing;
        timeAttack = _timeAttack;
    }
}
