/*
 * Rotates this object every frame in one of three ways. A running thrust curve spins it about
 * thrustDir. Failing that, pingpong mode sways it about the Y axis. Otherwise it spins steadily by
 * rotationSpeed. Awake can add an OnVisibleProxy and can randomize the speed, the direction and
 * the start rotation. Ordinary rotation pauses while the object is grabbed, while the static
 * useRotation is false, or while the full-planet UI is open and the pointer ray hits a collider
 * whose parent is an ancestor of this transform.
 */
using UnityEngine;

public class AutoRotate2 : MonoBehaviour
{
	
	
	public bool autoDisableOnInvisible = false;

	public Vector3 rotationSpeed;

	public float rotation_pingpong_speed;
	public bool pingpong = false;
	public int pingpong_angle;
	public int pingpong_offset = 0;
	private float pingpong_value = 0.0f;
	
	public bool randomizeSpeed;
	public bool randomizeDirection;
	public bool randomizeStartRotation;

	private bool isGrabbed = false;

	/// <summary>
	/// Static, so setting it to false pauses the ordinary rotation of every instance at once;
	/// thrust rotation still runs.
	/// </summary>
	public static bool useRotation = true;

	public CurveController thrust;
	public float	thrustMaxTime;
	public float	thrustMaxSpeed;

	public bool testRight = false;
	public bool testLeft = false;

	public Vector3 thrustDir = new Vector3(0,0,0);

	void Awake()
	{
		if(autoDisableOnInvisible)
		{
			OnVisibleProxy ovp = gameObject.AddComponent<OnVisibleProxy>();
			ovp.scriptBehavioursToDisable = new MonoBehaviour[] { this };

		}
		if (randomizeSpeed)
		{
			// Each factor lies in [0.75, 1.25]; for example Random.value 0.2 gives 0.75 + 0.1 =
			// 0.85.
			rotationSpeed.x *= .75f + Random.value * .5f;
			rotationSpeed.y *= .75f + Random.value * .5f;
			rotationSpeed.z *= .75f + Random.value * .5f;
		}
		if (randomizeDirection)
		{
			// Mathf.Sign returns 1 for zero, so a value of exactly 0.5 keeps the direction.
			rotationSpeed.x *= Mathf.Sign(Random.value - .5f);
			rotationSpeed.y *= Mathf.Sign(Random.value - .5f);
			rotationSpeed.z *= Mathf.Sign(Random.value - .5f);
		}
		if (randomizeStartRotation)
		{
			transform.rotation = Quaternion.Euler(Random.value * 360.0f, Random.value * 360.0f, Random.value * 360.0f);
		}
	}

	

	void Update()
	{
		// Inspector toggles that fire one acceleration each and then clear themselves.
		if( testRight )
		{
			AccelerateRight();
			testRight = false;
		}

		if( testLeft )
		{
			AccelerateLeft();
			testLeft = false;
		}


		//can't beleive I'm doing this..
		bool planetMenuOpen = false;
		if(UIManager.Get() != null)
			if(UIManager.Get().GetCurrentState() is UIStateFullPlanet)
			{
				RaycastHit[] allHits;
				Vector3 pos = GameInput.Get().GetInputPosition();
				Ray ray = GameStage.Ref.gameCamera.ScreenPointToRay(pos);
				allHits = Physics.RaycastAll(ray);
				foreach(var hit in allHits)
				{
					// Any hit whose collider parent contains this object marks the planet menu as
					// open, which pauses the rotation below.
					if(hit.collider.gameObject.transform.parent != null && transform.IsChildOf(hit.collider.gameObject.transform.parent))
					{
						planetMenuOpen = true;
					}
				}
			}

		// Thrust takes precedence over the other modes. The thrustMaxTime > 0 check avoids
		// dividing by zero, and the curve's time axis counts in units of thrustMaxTime.
		if( thrust != null && thrust.IsRunning() && thrustMaxTime > 0.0f)
		{
			thrust.Update( Time.deltaTime / thrustMaxTime );
			// The angular speed scales with the curve value, so the curve shapes acceleration and
			// deceleration.
			transform.Rotate( thrustDir * thrustMaxSpeed * thrust.GetProgress() * Time.deltaTime );
		}
		else if (useRotation && !isGrabbed && !planetMenuOpen)  //DISABLE ROTATION EFFECT IF ISGRABBED
		{
			if(pingpong)
			{
				// The sine argument is in degrees of phase, so a speed of 90 gives a period of 4
				// seconds.
				pingpong_value = Mathf.Sin( rotation_pingpong_speed * Time.time * Mathf.PI / 180 );
				// The angle swings across offset ± angle/2; angle 60 and offset 10 give a range of
				// -20 to 40 degrees.
				float y = pingpong_value * pingpong_angle / 2 + pingpong_offset;
				// This overwrites the whole rotation, so X and Z are forced to zero.
				transform.eulerAngles = new Vector3(0, y, 0);
			}
			else
				transform.Rotate(rotationSpeed * Time.deltaTime);
		}

	}

	/// <summary>
	/// thrust must be non-null here, or Play throws.
	/// </summary>
	public void AccelerateRight()
	{
		thrustDir = new Vector3(0,1,0);
		thrust.Play();
	}

	public void AccelerateLeft()
	{
		thrustDir = new Vector3(0,-1,0);
		thrust.Play();
	}

	//PLANET GRABBED AND RELEASED FOR THIS AUTOROTATE SCRIPT
	internal void OnPlanetGrabbed()
	{
		isGrabbed = true;
	}
	internal void OnPlanetReleased()
	{
		isGrabbed = false;
	}
}
