/// <summary>
/// Carries a skill's missile to its target and then starts the explosion that applies the skill's
/// effects. For missileType 0, Update starts one KMove movement and explodes once the x position
/// comes within arriveDistance of the target, on the side fixed in Start. For type 2 the missile
/// stays put, explodes once after explodeDelay and is destroyed 4 s after that; type 1 does
/// nothing. initExplosion plays a preview in the simulator scene, or else creates a KExplotion for
/// this launch.
/// </summary>
public class KMissile : UnityEngine.MonoBehaviour
{
	public UnityEngine.Vector3 targetPosition;

	public UnityEngine.GameObject explosionPrefab;

	public KSkillLaunch skillLaunch;

	public float speed;

	private bool moveStarted = false;

	public float explodeDelay;

	public UnityEngine.Vector3 startOffset;

	public UnityEngine.Vector3 endOffset;

	public int moveType;

	public int missileType;

	public float height;

	private float elapsed;

	public bool useCurve;

	public UnityEngine.GameObject explosionEffect = null;

	public bool isUltimate;

	public UnityEngine.GameObject simulatorTarget;

	public int maxHitCount;

	public int hitIndex;

	public float lifeTimeToEnd;

	public bool isReplay;

	/// <summary>
	/// Set once in Start from the source's x against the target's x; it decides which side of the
	/// target counts as arrived.
	/// </summary>
	private bool movingRight = true;

	public float arriveDistance = 0.2f;

	private bool canExplode = true;

	private void Start()
	{
		if (missileType == 0)
		{
			if (skillLaunch.source.transform.position.x > targetPosition.x)
			{
				movingRight = false;
			}
		}
	}

	private void Update()
	{
		switch (missileType)
		{
		case 0:
			// Moving right with arriveDistance 0.2 and target x 5, any x of 4.8 or more counts as
			// arrived.
			if ((movingRight && transform.position.x + arriveDistance >= targetPosition.x) || (!movingRight && transform.position.x - arriveDistance <= targetPosition.x))
			{
				skillLaunch.source.isSkillEnd = true;
				initExplosion();
				Destroy(gameObject);
			}
			else if (!moveStarted)
			{
				skillLaunch.source.isSkillEnd = true;
				KMove.MissileMove(gameObject, moveType, transform.position, targetPosition, speed);
				moveStarted = true;
			}
			break;
		case 1:
			break;
		case 2:
			if (!moveStarted)
			{
				skillLaunch.source.isSkillEnd = true;
				moveStarted = true;
			}
			elapsed += UnityEngine.Time.deltaTime;
			// canExplode keeps this to one explosion while elapsed keeps growing toward the
			// removal time.
			if (elapsed >= explodeDelay && canExplode)
			{
				initExplosion();
				canExplode = false;
			}
			if (elapsed > explodeDelay + 4f)
			{
				Destroy(gameObject);
				elapsed = 0f;
			}
			break;
		}
	}

	public void initExplosion()
	{
		if (UnityEngine.Application.loadedLevelName == "simulator")
		{
			if (explosionPrefab != null)
			{
				explosionEffect = Instantiate(explosionPrefab, targetPosition, UnityEngine.Quaternion.identity) as UnityEngine.GameObject;
				Destroy(explosionEffect, 2f);
				if (UnityEngine.Application.loadedLevelName == "simulator")
				{
					simulatorTarget.GetComponent<KCharacterSimulator>().ShowLabel("59");
				}
			}
			if (simulatorTarget.animation["hit"] != null)
			{
				simulatorTarget.animation.Play("hit");
			}
		}
		else if (!isReplay && !KBattleController.getInstance().isBattleFinished)
		{
			// Outside the simulator, an explosion is made only when not replaying and the battle
			// is not finished; the new component's Start schedules the effects.
			KExplotion explosion = new UnityEngine.GameObject().AddComponent<KExplotion>();
			explosion.skillLaunch = skillLaunch;
			explosion.isUltimate = isUltimate;
			// For missileCurve 2 the explosion receives this missile so it can destroy it when the
			// hit lands.
			if (skillLaunch.skill.missileCurve == 2)
			{
				explosion.missileObject = gameObject;
			}
		}
	}
}
