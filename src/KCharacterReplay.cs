/*
 * Replays a character's battle actions as a per-frame state machine on a Unity GameObject. Callers
 * choose a mode with replayForward, replayWin, startReplaySkill, replayIdle or replayDie, and
 * Update acts on that mode each frame unless the battle is paused or the character is dead. A
 * skill replay goes through sing, launch and finish periods: it spawns a release effect at a named
 * "ePoint" child transform, then a KMissile through ReplayMissle. Must-skill replays set animation
 * time by hand from real time scaled by game speed; ordinary replays add up Time.deltaTime.
 */
using System.Collections.Generic;
using UnityEngine;

public class KCharacterReplay : MonoBehaviour
{
	/// <summary>
	/// Update's switch uses the literal values 0, 1, 3, 5 and 6. Value 4 is set only by
	/// dieAnimation, and after that isDead stops Update before it reaches the switch.
	/// </summary>
	private const byte caseReplayIdle = 0;
	private const byte caseReplaySkill = 1;
	private const byte caseReplayForward = 3;
	private const byte caseReplayDie = 4;
	private const byte caseReplayWin = 5;
	private const byte caseReplayHit = 6;
	private byte caseReplay;
	public KCharacterController characterController;
	private bool enableReplayForward;
	public bool enableReplaySkill;
	private Vector3 forwardDest;
	public GameObject AttackEffect;
	/// <summary>
	/// Filled once in Start and keyed by transform name. If two points share a name, the first one
	/// found is kept, so effect points added after Start are never found.
	/// </summary>
	public Dictionary<string, Transform> ePointObjects = new Dictionary<string, Transform>();
	private KSkillLaunch skillLaunch;
	/// <summary>
	/// ReplaySkill switches on the literals 0, 1, 2 and 10 and moves through them in that order.
	/// </summary>
	private const byte PeriodInit = 0;
	private const byte PeriodPrepare = 4;
	private const byte PeriodSing = 1;
	private const byte PeriodLaunch = 2;
	private const byte PeriodStep = 3;
	private const byte PeriodOver = 10;
	private byte Period;
	private float timeCountSing;
	private float timeCountLaunch;
	private bool isDuringSkill;
	private bool skillOver;
	private bool enableMustSkill;
	private float myTime;
	private float myTimeInit;
	public bool enableSimulateSkill;
	private GameObject target;
	private KActiveSkill skill;
	/// <summary>
	/// These fields hold the startReplaySkill arguments, and Update passes them back into
	/// ReplaySkill on every frame.
	/// </summary>
	private float singTime = 0f;
	private int actSing = 3;
	private int actAtk = 1;
	private float releaseTime = 1f;
	private float speed = 5f;
	private float hitOffset = 0f;
	private int releaseEId = 1;
	private int missileEId = 1;
	private int hitEId = 1;
	private int singEId;
	private int curve;
	private float missileTime;
	private int buffEId;
	private int releaseEPoint;
	private int missileEPoint;
	private bool isMustSkill;
	private Vector3 targetCell;
	private bool isDead;
	/// <summary>
	/// The first walk uses KCharacter.MOVE_SPEED. Once the first destination is reached, every
	/// later walk uses the controller's moveSpeed.
	/// </summary>
	private bool firstMove = true;
	private float height = 0.95f;

	/// <summary>
	/// Real-time start of the current must-skill phase. Elapsed time is (now - lastRealTime) *
	/// gameSpeed, so 0.5 s of real time at gameSpeed 2 gives 1 s of animation time.
	/// </summary>
	public float lastRealTime;

	/// <summary>
	/// Makes the must-skill path launch its missile only once. After the launch, period 2 just
	/// waits for the attack clip to finish.
	/// </summary>
	public bool hasLaunchMissile;

	private void Start()
	{
		characterController = gameObject.GetComponent<KCharacterController>();
		Transform[] componentsInChildren = GetComponentsInChildren<Transform>();
		foreach (Transform transform in componentsInChildren)
		{
			if (transform.tag == "ePoint" && !ePointObjects.ContainsKey(transform.gameObject.transform.name))
			{
				ePointObjects.Add(transform.gameObject.transform.name, transform);
			}
		}
	}

	private void Update()
	{
		// Pausing or dying freezes all replay logic, including repositioning the status bar.
		if (KBattleController.getInstance().isPaused)
		{
			return;
		}
		if (isDead)
		{
			return;
		}
		if (characterController != null)
		{
			characterController.characterView.updateStatusBarPosition(characterController);
		}
		switch (caseReplay)
		{
		case 0:
			characterController.characterView.idle();
			break;
		case 1:
			if (enableReplaySkill)
			{
				ReplaySkill(targetCell, releaseEId, missileEId, hitEId, actSing, singTime, actAtk, releaseTime, speed, hitOffset, curve, missileTime, releaseEPoint, missileEPoint, isMustSkill);
			}
			break;
		case 3:
			if (enableReplayForward)
			{
				// Arrival is checked before walking. On the arrival frame the mode resets to idle,
				// but walkToPosition is still called once with moveSpeed because firstMove has
				// just turned false.
				if (characterController.characterView.reachPosition())
				{
					enableReplayForward = false;
					caseReplay = 0;
					firstMove = false;
				}
				if (firstMove)
				{
					characterController.characterView.walkToPosition(forwardDest, KCharacter.MOVE_SPEED);
				}
				else
				{
					characterController.characterView.walkToPosition(forwardDest, characterController.moveSpeed);
				}
			}
			break;
		case 5:
			break;
		case 6:
			break;
		}
		// Whenever no clip is playing, idle is played whatever the mode, so one-shot clips such as
		// "hit" fall back to idle.
		if (!GetComponent<Animation>().isPlaying)
		{
			characterController.characterView.idle();
		}
	}

	/// <summary>
	/// The destination is also stored on the view, because reachPosition in Update measures arrival
	/// against it.
	/// </summary>
	public void replayForward(Vector3 dest)
	{
		caseReplay = 3;
		enableReplayForward = true;
		forwardDest = dest;
		gameObject.GetComponent<KCharacterView>().targetPosition = dest;
	}

	public void replayWin()
	{
		caseReplay = 5;
		gameObject.GetComponent<KCharacterView>().AnimationWin();
	}

	/// <summary>
	/// Only stores the parameters and rewinds to period 0; timeCountLaunch is reset later, in
	/// period 1. The parameter order differs from ReplaySkill, where _isMustSkill comes last.
	/// </summary>
	public void startReplaySkill(KActiveSkill _skill, Vector3 _target, int _releaseEId, int _missileEId, int _hitEId, int _actSing_id, float _singTime, int _actAtk_id, float _releaseTime, float _speed, float _offset, int _curve, float _missileTime, bool _isMustSkill, int _releaseEPoint, int _missileEPoint)
	{
		caseReplay = 1;
		enableReplaySkill = true;
		skill = _skill;
		targetCell = _target;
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
		isMustSkill = _isMustSkill;
		releaseEPoint = _releaseEPoint;
		missileEPoint = _missileEPoint;
		Period = 0;
		timeCountSing = 0f;
	}

	public void ReplaySkill(Vector3 _target, int _releaseEId, int _missileEId, int _hitEId, int _actSing_id, float _singTime, int _actAtk_id, float _releaseTime, float _speed, float _offset, int _curve, float _missileTime, int _releaseEPoint, int _missileEPoint, bool _isMustSkill)
	{
		switch (Period)
		{
		case 0:
		{
			isDuringSkill = true;
			base.transform.LookAt(_target);
			string animationName = "sing" + _actSing_id;
			// A sing time of zero skips the sing clip. For a must skill, playing clips are
			// stopped, because period 1 drives the sing state by hand.
			if (_singTime != 0f)
			{
				if (!_isMustSkill)
				{
					characterController.characterView.playSkillAnimation(animationName);
				}
				else
				{
					GetComponent<Animation>().Stop();
				}
			}
			characterController.StartWeaponTrail();
			// Starts the real-time clock that period 1 measures from.
			Period = 1;
			lastRealTime = Time.realtimeSinceStartup;
			break;
		}
		case 1:
			// Example: with singTime 1.2 and gameSpeed 2, elapsed reaches 1.2 after 0.6 s of real
			// time, and the release effect spawns then.
			if (_isMustSkill)
			{
				timeCountSing += Time.deltaTime;
				characterController.characterView.ShowLabel(KCharacterView.HitLabelType.MustSkillName, skill.Name, false);
				if (_singTime != 0f)
				{
					float realtimeSinceStartup = Time.realtimeSinceStartup;
					float singElapsed = (realtimeSinceStartup - lastRealTime) * KBattleController.getInstance().gameSpeed;
					string singName = "sing" + _actSing_id;
					AnimationState singState = GetComponent<Animation>()[singName];
					// Progress depends on the clip: if there is no "sing" state with this id, the
					// period does not advance.
					if (singState != null)
					{
						singState.enabled = true;
						singState.weight = 1f;
						singState.time = singElapsed;
						if (singElapsed >= _singTime)
						{
							lastRealTime = Time.realtimeSinceStartup;
							singElapsed = 0f;
							AttackEffect = characterController.characterView.initSkillObject(_releaseEId, 0, enableMustSkill);
							// Release point 0 leaves the effect where initSkillObject put it. A
							// named point that is not in the map puts it height above the
							// character's root.
							if (_releaseEPoint != 0)
							{
								string releasePointName = "ePoint" + _releaseEPoint;
								if (ePointObjects.ContainsKey(releasePointName))
								{
									AttackEffect.transform.position = ePointObjects[releasePointName].position;
									AttackEffect.transform.rotation = ePointObjects[releasePointName].rotation;
									AttackEffect.transform.parent = ePointObjects[releasePointName];
								}
								else
								{
									AttackEffect.transform.position = new Vector3(base.transform.position.x, base.transform.position.y + height, base.transform.position.z);
								}
							}
							timeCountLaunch = 0f;
							hasLaunchMissile = false;
							Period = 2;
							GetComponent<Animation>().Stop();
						}
					}
				}
				else
				{
					// With no sing time, the must skill goes straight to the attack period and
					// restarts the clock.
					GetComponent<Animation>().Stop();
					hasLaunchMissile = false;
					Period = 2;
					lastRealTime = Time.realtimeSinceStartup;
				}
			}
			else
			{
				// The ordinary path counts frame time, so a 0.5 s sing takes about 30 frames at 60
				// fps.
				timeCountSing += Time.deltaTime;
				if (timeCountSing >= _singTime)
				{
					string attackName = "attack" + _actAtk_id;
					// A release time of zero spawns the effect without playing the attack clip.
					if (_releaseTime != 0f)
					{
						characterController.characterView.playSkillAnimation(attackName);
					}
					AttackEffect = characterController.characterView.initSkillObject(_releaseEId, 0, enableMustSkill);
					if (AttackEffect != null && _releaseEPoint != 0)
					{
						string releasePointName = "ePoint" + _releaseEPoint;
						if (ePointObjects.ContainsKey(releasePointName))
						{
							AttackEffect.transform.position = ePointObjects[releasePointName].position;
							AttackEffect.transform.rotation = ePointObjects[releasePointName].rotation;
							AttackEffect.transform.parent = ePointObjects[releasePointName];
						}
						else
						{
							AttackEffect.transform.position = new Vector3(base.transform.position.x, base.transform.position.y + height, base.transform.position.z);
						}
					}
					Period = 2;
					timeCountSing = 0f;
					timeCountLaunch = 0f;
				}
			}
			break;
		case 2:
			if (_isMustSkill)
			{
				float realtimeSinceStartup = Time.realtimeSinceStartup;
				// The missile fires on the first frame where elapsed reaches releaseTime. Later
				// frames wait until the attack clip's time reaches its length, then move to period
				// 10.
				float attackElapsed = (realtimeSinceStartup - lastRealTime) * KBattleController.getInstance().gameSpeed;
				string attackName = "attack" + _actAtk_id;
				AnimationState attackState = GetComponent<Animation>()[attackName];
				if (attackState != null)
				{
					attackState.enabled = true;
					attackState.weight = 1f;
					attackState.time = attackElapsed;
					if (attackElapsed >= _releaseTime)
					{
						if (!hasLaunchMissile)
						{
							ReplayMissle(_missileEId, _hitEId, _target, _speed, _offset, _curve, _missileTime, _missileEPoint);
							hasLaunchMissile = true;
						}
						else if (attackState.time >= attackState.length)
						{
							Period = 10;
							attackElapsed = 0f;
							GetComponent<Animation>().Stop();
						}
					}
				}
			}
			else
			{
				// The ordinary path fires once when the release time passes and goes to period 10
				// straight away.
				timeCountLaunch += Time.deltaTime;
				if (timeCountLaunch >= _releaseTime)
				{
					ReplayMissle(_missileEId, _hitEId, _target, _speed, _offset, _curve, _missileTime, _missileEPoint);
					timeCountLaunch = 0f;
					Period = 10;
				}
			}
			break;
		case 10:
		{
			string attackName = "attack" + _actAtk_id;
			// Waits until the attack clip stops. Clearing enableReplaySkill then stops Update from
			// calling ReplaySkill, even though caseReplay stays 1.
			if (!GetComponent<Animation>().IsPlaying(attackName))
			{
				if (AttackEffect != null)
				{
					Object.DestroyImmediate(AttackEffect.gameObject);
				}
				enableReplaySkill = false;
				if (base.transform.GetComponent<Animation>()["idle1"] != null)
				{
					base.transform.GetComponent<Animation>().Play("idle1");
				}
				else
				{
					base.transform.GetComponent<Animation>().Play("idle");
				}
				characterController.EndWeaponTrail();
			}
			break;
		}
		}
	}

	/// <summary>
	/// The hit point is the target shifted by offset on x and 1 up, so target (2,0,5) with offset
	/// 0.5 gives (2.5,1,5). Curve 0 starts at an ePoint or the root, and curve 2 starts at the hit
	/// point. Any other curve keeps the start at Vector3.zero.
	/// </summary>
	public void ReplayMissle(int _missileEId, int _hitEId, Vector3 _target, float _speed, float _offset, int _curve, float _missileTime, int _missileEPoint)
	{
		GameObject missileObject = null;
		Vector3 startPosition = Vector3.zero;
		Quaternion rotation = Quaternion.identity;
		Vector3 hitPosition = new Vector3(_target.x + _offset, _target.y + 1f, _target.z);
		if (_curve == 0)
		{
			if (_missileEPoint != 0)
			{
				string missilePointName = "ePoint" + _missileEPoint;
				if (ePointObjects.ContainsKey(missilePointName))
				{
					startPosition = ePointObjects[missilePointName].position;
					rotation = base.transform.rotation;
				}
				else
				{
					startPosition = new Vector3(base.transform.position.x, base.transform.position.y + height, base.transform.position.z);
					rotation = base.transform.rotation;
				}
			}
			else
			{
				// With no ePoint, the start is the root position without the height lift that a
				// missing named point gets.
				startPosition = new Vector3(base.transform.position.x, base.transform.position.y, base.transform.position.z);
				rotation = base.transform.rotation;
			}
		}
		else if (_curve == 2)
		{
			startPosition = hitPosition;
		}
		missileObject = characterController.characterView.initSkillObject(_missileEId, 1, enableMustSkill);
		missileObject.transform.position = startPosition;
		KMissile missile = missileObject.AddComponent<KMissile>();
		missile.moveType = _curve;
		// An explosion prefab is set only when this hit id is registered in KBattleView.hitEffect.
		if (KBattleView.hitEffect.ContainsKey(_hitEId))
		{
			GameObject go = KBattleView.hitEffect[_hitEId] as GameObject;
			missile.explosionPrefab = go;
		}
		missile.targetPosition = hitPosition;
		// A new KSkillLaunch for this character replaces this value a few lines below, and that
		// later one is the value the missile keeps.
		missile.skillLaunch = skillLaunch;
		missile.speed = _speed;
		missile.startOffset = new Vector3(_offset, 0f, 0f);
		missile.targetPosition = hitPosition;
		missile.skillLaunch = new KSkillLaunch(gameObject.GetComponent<KCharacterController>());
		missile.explodeDelay = _missileTime;
		missile.hitIndex = 0;
		missile.isReplay = true;
		// Curve 0 aims the missile at the hit point. Curve 2 turns it 180 degrees about Y when the
		// character is on side 1.
		if (_curve == 0)
		{
			missile.transform.LookAt(hitPosition);
		}
		else if (_curve == 2 && characterController.side == 1)
		{
			missile.transform.eulerAngles = new Vector3(0f, 180f, 0f);
		}
	}

	public void destroyAttackEffect()
	{
		Object.DestroyImmediate(AttackEffect.gameObject);
	}

	public void replayDie()
	{
		// Invoke finds the method by its name string, so renaming dieAnimation breaks this call
		// without a compile error.
		Invoke("dieAnimation", 0.15f);
	}

	public void replayIdle()
	{
		caseReplay = 0;
	}

	public void replayHitAnimation()
	{
		// A hit plays only from "idle1", only while hp is above zero, and only if a "hit" clip
		// exists. Update returns to idle when the clip ends.
		if (!isDead && GetComponent<Animation>().IsPlaying("idle1"))
		{
			KCharacter kCharacterModel = gameObject.GetComponent<KCharacterController>().character;
			if (kCharacterModel.hp.Value > 0 && base.transform.GetComponent<Animation>()["hit"] != null)
			{
				GetComponent<Animation>().Play("hit");
			}
		}
	}

	public void dieAnimation()
	{
		// Setting isDead stops Update and blocks later hit animations.
		isDead = true;
		caseReplay = 4;
		gameObject.GetComponent<KCharacterView>().dieAnimation(gameObject.GetComponent<KCharacterController>());
	}
}
