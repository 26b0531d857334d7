/*
 * Drives a cinematic camera that frames tactical objects with one of six shot types. Game code
 * calls SetCurrentObject, DoMovement, DoAttack, DoImpact and EndAction to pick a mode and shot
 * type. LateUpdate then runs the matching Update method each frame, passing true on the first
 * frame after the type changes so the shot can choose its framing. The shots share current/target
 * position, look point and field of view, which are set on that first frame and eased with Damp
 * afterwards. A looping noise curve built in Awake adds sway.
 */
using UnityEngine;

/// <summary>
/// Awake leaves type at None, so LateUpdate only binds the render texture until EndAction,
/// DoMovement or DoAttack sets a shot type.
/// </summary>
public class ActionCamera : MonoBehaviour {
	//------------------------------------------------------------------------------
	/// <summary>
	/// The Director is a state machine that control the lifetime configuration of the cinematic cameras
	/// </summary>
	private enum CameraMode
	{
		Idle,
		Movement,
		Attack,
		AttackRocket
	};

	/// <summary>
	/// Count is matched by no case in LateUpdate's switch, so a type of Count leaves the camera
	/// where it is.
	/// </summary>
	public enum CameraType
	{
		None,
		Closeup,
		ThirdPerson,
		Flyby,
		Attacker,
		Damage,
		Rocket,
		Count
	};

	/// <summary>
	/// Scales a mesh's bounds diagonal into a framing height with 10% margin: bounds size (2, 2, 1)
	/// has diagonal 3, giving 3.3.
	/// </summary>
	private const float SHIP_SIZE_FACTOR = 1.1f;

	/// <summary>
	/// Zero disables the director's countdown; DoMovement sets 6 for Flyby or 3 for ThirdPerson,
	/// and ResetDirector sets 3.
	/// </summary>
	private float          nextCameraChangeTime = 2.0f; // secons before doing a camera change

	/// <summary>
	/// Object the close-up, third-person and flyby shots fall back to; SetCurrentObject never sets
	/// it back to null.
	/// </summary>
	private TacticalObjectVisual   currentObject;

	private float          time;

	/// <summary>
	/// Looping curve with key values in [-0.5, 0.5), built in Awake and sampled through Evaluate
	/// for aim and field-of-view sway.
	/// </summary>
	private AnimationCurve noiseCurve;
	private float          noiseLength;
	/// <summary>
	/// Fades the close-up sway from 1 at closeupTime 0 to 0.2 at 10; UpdateCinematic multiplies it
	/// by the ship size.
	/// </summary>
	private AnimationCurve noiseStrength;
	
	public AnimationCurve closeupCurve		= AnimationCurve.Linear(0.0f, 20.0f, 3.5f, 0.0f); // Degrees of offset on the Field of View per second
	private float		   closeupSpeed		= 1.0f;
	/// <summary>
	/// Time into the close-up, scaled by closeupSpeed and held at closeUpStopTime; it drives
	/// closeupCurve and noiseStrength.
	/// </summary>
	private float          closeupTime;
	
	private CameraMode mode;
	private CameraType type;
	/// <summary>
	/// Type handled on the previous LateUpdate; comparing it with type gives each shot its init
	/// flag.
	/// </summary>
	private CameraType lastType;

	public RenderTexture rtTexture;
	/// <summary>
	/// When false and the camera has no target texture, LateUpdate assigns rtTexture so the camera
	/// renders into it.
	/// </summary>
	public bool			 isFull;

	// attacker / attacked
	private TacticalObjectVisual		 AttackerSquadron;
	private TacticalObjectVisual		 AttackerSquadronTarget;
	private Vector3          			 currentPos;
	private Vector3          			 targetPos;
	private Vector3			 			 currentLookat;
	private Vector3			 			 targetLookat;
	/// <summary>
	/// Reference point for the flyby: its distance to the ship picks the variant, and the
	/// ship-to-point direction sets the sideways step.
	/// </summary>
	private Vector3						 movingSquadronTarget		= Vector3.zero;

	// move around an squadron
	private TacticalObjectVisual		 movingObject;
	/// <summary>
	/// Object from the previous SetCurrentObject call; a change resets the director.
	/// </summary>
	private TacticalObjectVisual		 lastSelectedObject;
	
	private float 						 currentFOV;
	private float 						 targetFOV;
	private float                        changeTargetTime;


	
	private float						 currentCameraTime 			= 0.0f;
	private int 						 stage 						= 0; // first stage of any new movement
	/// <summary>
	/// The flyby stores 0 (side pass) or 1 (between ship and point) here; it persists across
	/// frames, so only variant 1 re-aims after init.
	/// </summary>
	private int 						 variant 					= 0; // subvariant of smooth transition

	// settings for closeup
	public Vector2 closeUpSpeedRange	= new Vector2(.8f, 1.4f);     // Scales the speed and the length of the movement
	public float   closeUpStopTime		= 10.0f;                      // in seconds

	public Vector2 posCoordMul		= new Vector2(5.0f, 5.0f);    

	public float noiseSpeed			= 0.4f;
	public float noiseSpeed2		= 0.6f;
	public float noiseStrengh		= 0.5f;

	public float noiseOffset		= 5.0f;

	public float maxFOVCinematic	= 60.0f;
	public float minFOVCinematic	= 5.0f;
	
	public float cinematicRadio		= 1.0f;
	public float cinemaForward		= 5.65f;

	// settings for ThirdPerson
	[Header("ThirdPerson Settings")]
	[Space(10)]
	public float thirdPersonRadio		= 1.0f;
	public float thirdFOV				= 45.0f;
	public Vector2 thirdTargetMul	= new Vector2(1.5f, 0.6f);
	public Vector2 thirdRadioMul	= new Vector2(5.0f, 5.0f);
	public Vector3 thirdOffsetPos	= new Vector3(0.0f, 0.0f, 0.0f);
	/// <summary>
	/// Jitter drawn once per third-person shot within ±thirdOffsetPos on each axis; with the
	/// default zero vector it adds nothing.
	/// </summary>
	private Vector3 offset			= Vector3.zero;

	// settings for flyby
	[Space(10)]
	[Header("FlyBy Settings")]
	public Vector3 flyByPosMul					= new Vector3 (0.5f, 0.5f, 0.5f);
	public float   flyByRadio					= 1.0f;
	public float   flyByObjHeightFOV			= 1.35f;
	public float   maxFOVflyBy					= 60.0f;
	public float   minFOVflyBy					= 5.0f;
	public float   flyByForward					= 1.0f;


	/// <summary>
	/// Base position chosen on flyby init; later frames rebuild the position from it plus the
	/// current forward, so the camera does not creep forward every frame.
	/// </summary>
	private Vector3 flyBySavePos				= Vector3.zero;
	//------------------------------------------------------------------------------

	[Header("Cinematic Settings")]
	[Space(10)]
	public CameraType cameraTypeLock;

	/// <summary>
	/// Post effect found on this camera in Awake; LateUpdate clears its updateFov flag each frame
	/// when it is present.
	/// </summary>
	public CustomCameraPostFX fx;

	// Camera damping
	void Damp(ref Vector3 curr, ref Vector3 target, float speed)
	{
		// Moves curr speed·deltaTime of the way to target, capped at the whole gap so it never
		// overshoots: speed 2 at 60 fps closes about 3.3% per frame. target is passed by ref but
		// only read.
		curr = curr + (target - curr) * Mathf.Min(1, Time.deltaTime * speed);
	}

	/// <summary>
	/// Same capped easing for scalars such as the field of view.
	/// </summary>
	void Damp(ref float curr, ref float target, float speed)
	{
		curr = curr + (target - curr) * Mathf.Min(1, Time.deltaTime * speed);
	}
	
	// Initialize variables 
	void Awake () 
	{
		mode = CameraMode.Idle;
		type = CameraType.None;

		this.stage				= 0;
		this.currentCameraTime	= 0.0f;

		// keyframes of the noise strength, we multiple it with the configured strength
		this.noiseStrength = new AnimationCurve();
		this.noiseStrength.AddKey(0.0f, 1.0f);
		this.noiseStrength.AddKey(10.0f, 0.2f);

		// generates the curve
		this.noiseLength = 20.0f;
		// Seed 0 gives the same sway every run; 20 keys span 20 units of time·speed before
		// Evaluate wraps.
		this.GenerateRandomCurve(ref this.noiseCurve, (int)this.noiseLength, 0);

		this.time							= 0;

		this.transform.position				= Camera.main.transform.position;

		fx 									= GetComponent<Camera>().GetComponent<CustomCameraPostFX>();
	}

	void Start()
	{
	}

	/// <summary>
	/// Adds keys at times 0 to length−2 with values in [-0.5, 0.5), then a closing key at time
	/// length equal to the value at 0, so the modulo wrap in Evaluate joins without a jump. Because
	/// curve is a ref to this.noiseCurve, that Evaluate call reads the curve being built. Setting
	/// Random.seed reseeds Unity's global generator, so later Random calls continue from this seed.
	/// </summary>
	void GenerateRandomCurve (ref AnimationCurve curve, int length, int seed ) 
	{
		curve = new AnimationCurve();
		Random.seed = seed;
		
		for(int i = 0; i < length - 1; i++)
		{
			curve.AddKey(i, Random.value - 0.5f);
		}
		curve.AddKey(length, noiseCurve.Evaluate(0.0f));
		
		for(int i = 0; i < length; i++)
		{
			// The curve holds length keys, so indices 0 to length−1 cover every key; each gets a
			// random smoothing weight up to 0.5.
			curve.SmoothTangents(i, Random.value * 0.5f);
		}
	}

	void LateUpdate()
	{
		// Until a target texture exists, a camera that is not full binds rtTexture and skips the
		// rest of this frame.
		if (this.GetComponent<Camera>().targetTexture == null && !this.isFull) {
			this.GetComponent<Camera>().targetTexture = rtTexture;
			return;
		}

		if (fx) {
			fx.updateFov = false;
		}


		if(type == CameraType.None) {
			return;
		}

		// Sway clock; it advances only while a shot type is active.
		time += Time.deltaTime;

		UpdateCameraDirector();

		// Applied after the director so a locked type wins; the lock is written into type, so
		// clearing cameraTypeLock leaves the last locked type running.
		if(cameraTypeLock != CameraType.None)
		{
			type = cameraTypeLock;
		}
		
		// True only on the frame type differs from the previous frame, so setting type to the
		// value it already holds does not restart the shot's framing.
		bool init = lastType != type;

		switch(type)
		{
		case CameraType.Closeup:
			UpdateCinematic(init);
			break;
		case CameraType.ThirdPerson:
			UpdateThirdPerson(init);
			break;
		case CameraType.Flyby:
			UpdateFlyby(init);
			break;
		case CameraType.Attacker:
			UpdateAttacker(init);
			break;
		case CameraType.Damage:
			UpdateDamage(init);
			break;
		case CameraType.Rocket:
			UpdateRocket(init);
			break;
		}

		lastType = type;
	}
	
	/// <summary>
	/// Samples the curve at (time·speed + offset) modulo lenght and scales the result by strength:
	/// time 30, speed 0.4, offset 5 and lenght 20 give 12 + 5 = 17.
	/// </summary>
	float Evaluate(AnimationCurve curve, float speed, float strength, float lenght, float offset = 0 )
	{
		return curve.Evaluate((time * speed + offset) % lenght) * strength;
	}

	/// <summary>
	/// Full angle in degrees that an object of objectHeight subtends at the camera's distance:
	/// height 2 at distance 1 gives 2·atan(1) = 90°, and at distance 10 about 11.4°. Passing a
	/// multiple of the size widens the view to leave margin.
	/// </summary>
	float GetFieldOfView ( Vector3 cameraPos, Vector3 objectPosition, float objectHeight)
	{
		float width = (objectPosition - cameraPos).magnitude;
		float theta = Mathf.Atan( objectHeight * 0.5f / width );
		return (theta * 2.0f) * Mathf.Rad2Deg;
	}

	/// <summary>
	/// Uniform value between from and to: with 0.8 and 1.4, a Random.value of 0.5 gives 1.1.
	/// </summary>
	float RangedRandom ( float from, float to)
	{
		return Random.value * (to - from) + from;
	}

	/// <summary>
	/// Bounds diagonal of the current object's first child MeshRenderer times SHIP_SIZE_FACTOR, or
	/// 1 when nothing is selected.
	/// </summary>
	float GetSelectedShipSize()
	{
		if (this.currentObject != null)
		{
			return this.currentObject.GetComponentInChildren<MeshRenderer>().bounds.size.magnitude * SHIP_SIZE_FACTOR;
		}
		else
		{
			return 1.0f;
		}
	}
	
	/// <summary>
	/// Fixed-position close-up that zooms in over its first seconds while its sway shrinks as
	/// closeupTime grows.
	/// </summary>
	void UpdateCinematic(bool Init)
	{
		if (!this.currentObject) {
			return;
		}

		if(Init)
		{
			this.closeupTime = 0.0f;
			// A random pace per shot: at speed 1 closeupTime reaches 10 after 10 s, at 1.4 after
			// about 7.1 s.
			this.closeupSpeed = RangedRandom(this.closeUpSpeedRange.x, this.closeUpSpeedRange.y);
		}

		if(this.closeupTime < this.closeUpStopTime)
		{
			this.closeupTime += Time.deltaTime * this.closeupSpeed;
		}
		else
		{
			this.closeupTime = this.closeUpStopTime;
		}
	
		Vector3 currPos;
		Vector3 objPos;
		Vector3 objOffset;

		float objectSize		 = GetSelectedShipSize();

		// The camera sits posCoordMul units along world −z and −x from the object, ignoring its
		// rotation, at an absolute height of twice cinematicRadio.
		currPos					 = currentObject.GetPosition() + Vector3.back * posCoordMul.x + Vector3.left * posCoordMul.y;
		currPos.y				 = cinematicRadio * 2.0f;
		
		objPos					 = currentObject.GetPosition();
		
		// Aim offset in the horizontal plane; both axes read the same curve at different speeds,
		// and the z axis is shifted by noiseOffset so they do not move in step.
		objOffset = new Vector3(Evaluate(noiseCurve, noiseSpeed, objectSize * this.noiseStrength.Evaluate(this.closeupTime), noiseLength, 0.0f),
		                        0.0f, 
		                        Evaluate(noiseCurve, noiseSpeed2, objectSize * this.noiseStrength.Evaluate(this.closeupTime), noiseLength, noiseOffset));
		
		transform.position		 = currPos;

		if(currentObject)
		{
			// Framing angle plus a small wobble plus closeupCurve's extra width (20° at
			// closeupTime 0, falling to 0 by 3.5), which produces the zoom-in. The wobble wraps at
			// noiseOffset, so with defaults it uses only the first 5 units of the curve.
			float fovX				 = this.GetFieldOfView(currPos, objPos, objectSize) + 
                                            Evaluate(noiseCurve, noiseSpeed, noiseStrengh, noiseOffset, 0.0f) +
                                            closeupCurve.Evaluate(this.closeupTime);
		
			GetComponent<Camera>().fieldOfView = Mathf.Max(minFOVCinematic, Mathf.Min(fovX, maxFOVCinematic));
			
			// Aiming must come before the push below so the push follows the new view direction.
			transform.LookAt(objPos + objOffset);

			// Pushes the camera along its view by less as the angle widens, using the unclamped
			// fovX: 45° gives Lerp(5.65, 1, 0.25) ≈ 4.49 units.
			transform.position += transform.forward * Mathf.Lerp(cinemaForward, 1.0f, fovX / 180.0f);
		}
		else
		{
			Debug.LogError("looking at Zero!");
			transform.LookAt(Vector3.zero);
		}
	}

	/// <summary>
	/// Follows movingObject from an offset in its local frame, easing both position and look point
	/// toward per-frame targets.
	/// </summary>
	void UpdateThirdPerson(bool Init)
	{
		GetComponent<Camera>().nearClipPlane = thirdPersonRadio * 0.01f;

		// Select which object to move around
		if(Init)
		{
			if(movingObject == null)
			{
				movingObject = currentObject;
			}
		}

		if(movingObject)
		{
			TacticalObjectVisual parentTargetObj;
			
			parentTargetObj = movingObject;
			
			if(parentTargetObj) {
				Vector3 lastTargetPosition               = parentTargetObj.transform.position;
				Vector3 meshRendererBounds               = parentTargetObj.GetComponentInChildren<MeshRenderer>().bounds.size;
				// The target sits along the object's local left by 1.5 times its bounds width and
				// up by 0.6 times its height, rotated by its localRotation.
				targetPos = lastTargetPosition + parentTargetObj.transform.localRotation * new Vector3(-meshRendererBounds.x * thirdTargetMul.x, meshRendererBounds.y * thirdTargetMul.y, 0);
				
				GetComponent<Camera>().fieldOfView = thirdFOV;
				// Looks half of thirdPersonRadio to the object's local right of its position.
				targetLookat = lastTargetPosition + parentTargetObj.transform.localRotation* (Vector3.right * thirdPersonRadio * 0.5f);
			}
		}
		else if(movingObject != null)
		{
			targetLookat = movingObject.GetPosition();
		}

		if(Init)
		{
			currentPos = targetPos;       // this will avoid first time reposition
			currentLookat = targetLookat;
			
			float offsetX = Random.Range(-thirdOffsetPos.x,thirdOffsetPos.x);
			float offsetY = Random.Range(-thirdOffsetPos.y,thirdOffsetPos.y);
			float offsetZ = Random.Range(-thirdOffsetPos.z,thirdOffsetPos.z);
			offset = new Vector3(offsetX, offsetY, offsetZ);
		}
		
		// Compared with squared distances: with defaults (1·5)·(1·5) = 25, so the camera snaps
		// instead of gliding when it is more than 5 units from its target.
		float maxDistanceToMove = thirdPersonRadio * thirdRadioMul.x * (thirdPersonRadio * thirdRadioMul.y);
		
		if((currentPos - targetPos).sqrMagnitude > maxDistanceToMove)
		{
			currentPos = targetPos;
		}
		
		if((currentLookat - targetLookat).sqrMagnitude > maxDistanceToMove)
		{
			currentLookat = targetLookat;
		}

		Damp (ref currentPos, ref targetPos, 2.0f);
		Damp (ref currentLookat, ref targetLookat, 2.0f);
		
		// The jitter is added after damping, so it stays constant for the whole shot.
		transform.position = currentPos + offset;
		transform.LookAt (currentLookat);
	}
	
	/// <summary>
	/// Places the camera once per shot beside or between the ship and movingSquadronTarget; variant
	/// 0 then holds that pose, while variant 1 keeps re-aiming from the saved spot.
	/// </summary>
	void UpdateFlyby(bool Init)
	{
		GetComponent<Camera>().nearClipPlane = flyByRadio * 0.01f;

		// Select which object to move around
		if(Init)
		{
			if(movingObject == null)
			{
				movingObject = currentObject;
			}

			if(movingObject != null)
			{
				Vector3 targetPosition;
				Vector3 cameraPos;
				float objectHeight;
				TacticalObjectVisual parentTargetObj;
				parentTargetObj = movingObject;
				
				if(parentTargetObj)
				{
					targetPosition   = movingObject.GetPosition();
					objectHeight     = parentTargetObj.GetComponentInChildren<MeshRenderer>().bounds.size.magnitude * SHIP_SIZE_FACTOR;

					// A ship within flyByRadio of the point gets the side pass; anything farther
					// gets the in-between placement.
					float distance   = (targetPosition - movingSquadronTarget).magnitude;

					if(distance < this.flyByRadio)
					{
						this.variant = 0;

						// fly by the side
						cameraPos = targetPosition +  parentTargetObj.transform.localRotation * (Vector3.forward * this.flyByRadio * 2);
						// Crossing with world up gives a horizontal unit vector perpendicular to
						// the point-to-ship direction, used to step sideways by the object height.
						Vector3 right = Vector3.Cross(movingObject.GetPosition() - movingSquadronTarget, new Vector3(0.0f, 1.0f, 0.0f)).normalized;
						cameraPos += right * objectHeight * flyByPosMul.x;
						cameraPos.y = parentTargetObj.transform.position.y + objectHeight * flyByPosMul.y;
					}
					else
					{
						this.variant = 1;

						// A scaled sum: with flyByPosMul.z at 0.5 this is the midpoint of ship and
						// point.
						cameraPos = (targetPosition + movingSquadronTarget) * this.flyByPosMul.z;
						Vector3 right = Vector3.Cross(movingObject.GetPosition() - movingSquadronTarget, new Vector3(0.0f, 1.0f, 0.0f)).normalized;
						cameraPos += right * objectHeight * flyByPosMul.x;
						cameraPos.y = parentTargetObj.transform.position.y - objectHeight * flyByPosMul.y;
					}

					// transform.forward is still the previous aim here; the block below re-aims
					// and rebuilds the position from flyBySavePos.
					transform.position = cameraPos + transform.forward * flyByForward;

					this.flyBySavePos = transform.position;
				}
			}

			if (movingObject != null)
			{
				TacticalObjectVisual parentTargetObj;
				parentTargetObj = movingObject;

				if(parentTargetObj)
				{
					Vector3 targetPosition = parentTargetObj.transform.position;
					float objectHeight     = parentTargetObj.GetComponentInChildren<MeshRenderer>().bounds.size.magnitude * SHIP_SIZE_FACTOR;
					
					// The field of view frames the height times flyByObjHeightFOV and is then
					// clamped to the flyby range.
					float fov = GetFieldOfView(transform.position, targetPosition, (objectHeight * flyByObjHeightFOV) );
					
					GetComponent<Camera>().fieldOfView = Mathf.Max(minFOVflyBy, Mathf.Min(fov, maxFOVflyBy));
					
					transform.LookAt(targetPosition);
					
					transform.position = this.flyBySavePos + transform.forward * flyByForward;
				}
			}
		}

		// Runs on the init frame as well, repeating the aim every frame for variant 1 only.
		if(this.variant == 1 && movingObject != null)
		{
			TacticalObjectVisual parentTargetObj;
			parentTargetObj = movingObject;
			
			if(parentTargetObj)
			{

				Vector3 targetPosition = parentTargetObj.transform.position;
				float objectHeight     = parentTargetObj.GetComponentInChildren<MeshRenderer>().bounds.size.magnitude * SHIP_SIZE_FACTOR;

				float fov = GetFieldOfView(transform.position, targetPosition, (objectHeight * flyByObjHeightFOV) );
				
				GetComponent<Camera>().fieldOfView = Mathf.Max(minFOVflyBy, Mathf.Min(fov, maxFOVflyBy));
				
				transform.LookAt(targetPosition);
				
				transform.position = this.flyBySavePos + transform.forward * flyByForward;
			}
		}
	}
	
	/// <summary>
	/// On init picks one of three random moves around the attacker's center, oriented toward the
	/// target; afterwards position, aim and field of view ease toward their targets, with noise on
	/// aim and field of view. If either squadron is null on init, the previous targets are kept.
	/// </summary>
	void UpdateAttacker(bool Init)
	{
		float objectSize		 = 1.0f;
		changeTargetTime += Time.deltaTime;

		// Select which object to move around
		if(Init)
		{
			if(	AttackerSquadron!=null && AttackerSquadronTarget != null)
			{
				Vector3 posA, sizeA, posB, sizeB;
				AttackerSquadron.CalculateCenterAndSize(out targetLookat, out sizeA);
				AttackerSquadron.CalculateCenterAndSize(out posA, out sizeA);
				float radius = sizeA.magnitude;

				AttackerSquadronTarget.CalculateCenterAndSize(out posB, out sizeB);

				// Rotation whose forward points from the attacker toward the target, so the
				// offsets below are relative to the line of attack.
				Quaternion dir = Quaternion.LookRotation(posB - posA);

				// The integer overload excludes the upper bound, giving 0, 1 or 2.
				int nextVariant = Random.Range(0, 3);

				if(nextVariant == 0)
				{
					// Starts 3 radii toward the target and 1 up, ends 2 back, 3 right and 2 down;
					// the view narrows from framing 1.5 radii to 0.9, both measured from the
					// start.
					this.currentPos = posA + dir * Vector3.forward * radius * 3 + new Vector3(0, radius, 0);
					this.targetPos  = posA + dir * (-Vector3.forward) * radius * 2 + dir * (Vector3.right) * radius * 3 + new Vector3(0, -radius * 2, 0);

					this.currentFOV = GetFieldOfView(this.currentPos, posA, radius * 1.5f);
					this.targetFOV  = GetFieldOfView(this.currentPos, posA, radius * 0.9f);
				}
				else if(nextVariant == 1)
				{
					this.currentPos = posA + dir * Vector3.forward * radius * 2 + new Vector3(0, radius, 0);
					this.targetPos  = posA + dir * (-Vector3.forward) * radius * 1 + dir * (Vector3.right) * radius * -2 + new Vector3(0, -radius * 1, 0);


					this.currentFOV = GetFieldOfView(this.currentPos, posA, radius * 0.9f);
					this.targetFOV  = GetFieldOfView(this.currentPos, posA, radius * 1.5f);
				}
				else if(nextVariant == 2)
				{
					this.currentPos = posA + dir * Vector3.forward * radius * 1 + new Vector3(0, radius, 0);
					this.targetPos  = posA + dir * (-Vector3.forward) * radius * 3 + dir * (Vector3.right) * radius * 1 + new Vector3(0, radius * 1, 0);

					this.currentFOV = GetFieldOfView(this.currentPos, posA, radius * 1.5f);
					this.targetFOV  = GetFieldOfView(this.currentPos, posA, radius * 0.9f);
				}

				this.currentLookat = targetLookat;
			}
		}

		if(Init)
		{
			this.currentLookat = targetLookat;
		}

		// Horizontal aim sway at a quarter of the curve's amplitude.
		Vector3 offset = new Vector3(Evaluate(noiseCurve, 3, objectSize * 0.25f, noiseLength, 0.0f), 
		                             0.0f, 
		                             Evaluate(noiseCurve, 2.2f, objectSize * 0.25f, noiseLength, 3.0f));
		
			// Position eases slowly (0.2) so the move lasts several seconds, while aim and field
			// of view follow faster.
			Damp (ref currentPos, ref targetPos, 0.2f);
			Damp (ref currentLookat, ref targetLookat, 1.0f);
			Damp (ref currentFOV, ref targetFOV, 1.0f);

			transform.position = currentPos;
			transform.LookAt (currentLookat + offset);
			// Field-of-view wobble scaled by a quarter of the target angle.
			GetComponent<Camera>().fieldOfView = currentFOV + Evaluate(noiseCurve, 1.0f, targetFOV * 0.25f, noiseLength, 6.0f);
	}
	
	/// <summary>
	/// Same scheme as UpdateAttacker, but centered on the target squadron, oriented by its own
	/// rotation, and re-reading its center each frame so the aim tracks it.
	/// </summary>
	void UpdateDamage(bool Init)
	{
		float objectSize		 = 1.0f;
		changeTargetTime += Time.deltaTime;

		if(AttackerSquadronTarget != null)
		{
			Vector3 sizeA;
			AttackerSquadronTarget.CalculateCenterAndSize(out targetLookat, out sizeA);

			if(Init)
			{
				Vector3 posB = this.targetLookat;
				float radius = sizeA.magnitude;
			
				int nextVariant = Random.Range(0, 3);
			
				if(nextVariant == 0)
				{
					// The three variants start 3, 2 or 1 radii along the target's forward and move
					// to different points around it.
					currentPos = posB + AttackerSquadronTarget.GetRotationQuat() * Vector3.forward * radius * 3 + new Vector3(0, radius, 0);
					targetPos  = posB + AttackerSquadronTarget.GetRotationQuat() * (-Vector3.forward) * radius * 2 + AttackerSquadronTarget.GetRotationQuat() * 
						(Vector3.left) * radius * 3 + new Vector3(0, -radius * 2, 0);

					this.currentFOV = GetFieldOfView(this.currentPos, posB, radius * 1.5f);
					this.targetFOV  = GetFieldOfView(this.currentPos, posB, radius * 0.9f);
				}
				else if(nextVariant == 1)
				{
					currentPos = posB + AttackerSquadronTarget.GetRotationQuat() * Vector3.forward * radius * 2 + new Vector3(0, radius, 0);
					targetPos  = posB + AttackerSquadronTarget.GetRotationQuat() * (-Vector3.forward) * radius * 3 + AttackerSquadronTarget.GetRotationQuat() * 
						(Vector3.left) * radius * -1 + new Vector3(0, -radius * 2, 0);
			

					this.currentFOV = GetFieldOfView(this.currentPos, posB, radius * 0.9f);
					this.targetFOV  = GetFieldOfView(this.currentPos, posB, radius * 1.5f);
				}
				else if(nextVariant == 2)
				{
					currentPos = posB + AttackerSquadronTarget.GetRotationQuat() * Vector3.forward * radius * 1 + new Vector3(0, radius, 0);
					targetPos  = posB + AttackerSquadronTarget.GetRotationQuat() * (Vector3.forward) * radius * 2 + AttackerSquadronTarget.GetRotationQuat() * 
						(Vector3.left) * radius * -2 + new Vector3(0, radius * 2, 0);

					this.currentFOV = GetFieldOfView(this.currentPos, posB, radius * 1.5f);
					this.targetFOV  = GetFieldOfView(this.currentPos, posB, radius * 0.9f);
				}

				this.currentLookat = targetLookat;
			}
		}

		if(Init)
		{
			this.currentLookat = targetLookat;
		}

		Vector3 offset = new Vector3(Evaluate(noiseCurve, 3, objectSize * 0.25f, noiseLength, 0.0f), 
		                             0.0f, 
		                             Evaluate(noiseCurve, 2.2f, objectSize * 0.25f, noiseLength, 3.0f));
		
		Damp (ref currentPos, ref targetPos, 0.2f);
		Damp (ref currentLookat, ref targetLookat, 1.0f);
		Damp (ref currentFOV, ref targetFOV, 1.0f);
		
		transform.position = currentPos;
		transform.LookAt (currentLookat + offset);
		GetComponent<Camera>().fieldOfView = currentFOV + Evaluate(noiseCurve, 1.0f, targetFOV * 0.25f, noiseLength, 6.0f);
	}

	void UpdateRocket(bool Init)
	{
		float objectSize		 = 1.0f;
		changeTargetTime += Time.deltaTime;
		
		// Select which object to move around
		if(Init)
		{
			if(	AttackerSquadron!=null)
			{
				Vector3 sizeA;
				AttackerSquadron.CalculateCenterAndSize(out targetLookat, out sizeA);

				Vector3 posB = this.targetLookat;

				Vector3 posTarget, sizeTarget;

				AttackerSquadronTarget.CalculateCenterAndSize(out posTarget, out sizeTarget);
				
				Quaternion dir = Quaternion.LookRotation(posTarget - posB);

				float radius = sizeA.magnitude;

				// offsetRocket is 2.5, so the camera starts 5 units toward the target, 1.25 left
				// and 0.5 up, then drifts to 6.25 toward it, 1.25 right and 1.25 down.
				float offsetRocket = objectSize * 2.5f;

				this.currentPos = posB + dir * Vector3.forward * offsetRocket * 2 + dir * Vector3.right * offsetRocket * (-0.5f) + new Vector3(0, offsetRocket * 0.2f, 0);
				this.targetPos  = posB + dir * Vector3.forward * offsetRocket * 2.5f + dir * Vector3.right * offsetRocket * 0.5f + new Vector3(0, offsetRocket * (-0.5f), 0);
				
				this.currentFOV = GetFieldOfView(this.currentPos, posB, radius * 1.0f);
				// The view widens from framing one radius to two.
				this.targetFOV  = GetFieldOfView(this.currentPos, posB, radius * 2.0f);

				this.currentLookat = targetLookat;

				// Moves the aim point 3 units toward the target; the init block below then snaps
				// currentLookat to it.
				targetLookat = targetLookat + dir * Vector3.forward * objectSize * 3;
			}
		}
		
		if(Init)
		{
			this.currentLookat = targetLookat;
		}

		Damp (ref currentPos, ref targetPos, 0.3f);
		Damp (ref currentLookat, ref targetLookat, 0.2f);
		Damp (ref currentFOV, ref targetFOV, 0.2f);
		
		transform.position = currentPos;
		transform.LookAt (currentLookat);
		GetComponent<Camera>().fieldOfView = currentFOV + Evaluate(noiseCurve, 1.0f, targetFOV * 0.25f, noiseLength, 6.0f);
	}

	/// <summary>
	/// Returns to idle and clears the moving object and both squadrons, so the next third-person or
	/// flyby init binds to currentObject again; type is left unchanged.
	/// </summary>
	void ResetDirector()
	{
		mode                	= CameraMode.Idle;
		this.stage				= 0;
		this.currentCameraTime	= 0.0f;
		this.nextCameraChangeTime = 3.0f;

		movingObject			= null;
		AttackerSquadron		= null;
		AttackerSquadronTarget	= null;
	}

	/// <summary>
	/// Null keeps the previous object; the director resets only when the effective object changes,
	/// so repeated calls with the same object keep the shot running.
	/// </summary>
	public void SetCurrentObject(TacticalObjectVisual obj)
	{
		if(obj != null){
			currentObject = obj;
		}

		if(currentObject != lastSelectedObject)
		{
			ResetDirector();
		}

		lastSelectedObject = currentObject;
	}

	/// <summary>
	/// If type was not already Closeup, the next LateUpdate re-inits the close-up with a new random
	/// speed.
	/// </summary>
	public void EndAction()
	{
		this.mode = CameraMode.Idle;
		this.currentCameraTime	= 0.0f;
		this.stage				= 0;
		this.type = CameraType.Closeup;
	}

	/// <summary>
	/// Even odds between a flyby with a 6-second change time and a third-person shot with 3
	/// seconds.
	/// </summary>
	public void DoMovement()
	{
		this.mode = CameraMode.Movement;
		this.currentCameraTime	= 0.0f;
		this.stage				= 0;

		if(Random.value > 0.5f)
		{
			this.nextCameraChangeTime = 6.0f;
			this.type = CameraType.Flyby;
		}
		else
		{
			this.type = CameraType.ThirdPerson;
			this.nextCameraChangeTime = 3.0f;
		}
	}

	/// <summary>
	/// A repeat call from the same attacker while in Attack mode is ignored so the running shot is
	/// not restarted; otherwise it stores both squadrons and switches to the attacker shot.
	/// </summary>
	public void DoAttack(TacticalObjectVisual attackerObj, TacticalObjectVisual targetObj, string weaponKey)
	{
		if(mode == CameraMode.Attack && AttackerSquadron != null && AttackerSquadron == attackerObj)
		{
			return;
		}
		else
		{
			this.AttackerSquadron		= attackerObj;
			this.AttackerSquadronTarget = targetObj;
			this.mode                   = CameraMode.Attack;
			this.currentCameraTime     = 0.0f;
			this.stage				   = 0;
			this.type = CameraType.Attacker;
			Debug.Log (" Camera Type: " + type.ToString());
		}
	}

	/// <summary>
	/// Acts only during an attack; mode stays Attack, so a later DoAttack from the same attacker is
	/// still ignored.
	/// </summary>
	public void DoImpact()
	{
		if(this.mode != CameraMode.Attack)
		{
			return;
		}
		
		this.currentCameraTime    = 0.0f;
		this.stage				  = 0;
		this.type = CameraType.Damage;
	}

	/// <summary>
	/// Counts time in the current shot and, once it exceeds nextCameraChangeTime, increments stage
	/// and restarts the count.
	/// </summary>
	private void UpdateCameraDirector()
	{
		this.currentCameraTime += Time.deltaTime;

		// Time to do next camera?
		if(this.nextCameraChangeTime != 0.0f && this.currentCameraTime > this.nextCameraChangeTime)
		{
			this.stage++;
			this.currentCameraTime = 0.0f;
		}
	}

}
