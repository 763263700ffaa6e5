/*
 * Plain field holders for one skill's effect ids and missile speed and timing, and for its per-cid
 * action, sound and timing settings; KSimulatorController fills them from JSON and serializes them
 * back.
 */
using UnityEngine;

public class KSkillConfig {
    public int skill;
    public int singEId;
    public int releaseEId;
    public int missileEId;
    public int hitEId;
    public float speed;
    public float hitOffset;
    public int curve;
    public float missileTime;
	void Start () {
	
	}

    void Update()
    {

    }
}

public class KSkillActConfig
{
    public int skill;
    public int cid;
    public int actSing;
    public float singTime;
    public int actAtk;
    public float releaseTime;
    public int releaseEPoint;
    public int missileEPoint;
    public int releaseSound;
    public int hitSound;
}
