/*
 * Base visual for weapon shots. It holds the effect steps for each phase, from warmup through
 * flight to impact on hull, armor or shield. It also carries the shared speed, timing, endpoint,
 * direction and progress fields that derived visuals fill in and read.
 */
using UnityEngine;
using Backend.Tactical;

public class WeaponEffect : TacticalObjectVisual
{
    public WeaponEffectStep warmupEffect;
    public WeaponEffectStep flashEffect;
    public WeaponEffectStep travelingEffect;
    public WeaponEffectStep genericEffectOnReached;
    public WeaponEffectStep impactEffectOnHull;
    public WeaponEffectStep impactEffectOnArmor;
    public WeaponEffectStep impactEffectOnShield;

	public float speed = 10.0f;
	public float speedVariance = 0.1f;
	public float postImpactDestroyTime = 3.0f;

	protected TacticalObjectVisual			fromVisualObj;
	protected TacticalObjectVisual			toVisualObj;
	protected float							hullIntegrity;
	protected bool							isLastShot;
	protected bool							isLastAttack;
	protected Vector3						fromPos;			// the source transform to start the travelling
	protected Vector3						toPos;
	protected Vector3                       finalHitPos;
    protected Vector3                       toShieldPos;
	protected Vector3						goingDir;
	protected Vector3						incomingDir;
	protected Quaternion					goingRot;
	protected Quaternion					incomingRot;
	/// <summary>
	/// All three progress flags start false.
	/// </summary>
	protected bool							fired = false;
	protected bool							impacted = false;
	protected bool							finished = false;
}
