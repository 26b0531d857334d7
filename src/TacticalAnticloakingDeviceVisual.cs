/*
 * Shows an anti-cloaking device as a moving projectile that becomes an area effect on arrival.
 * Before backend impact it follows the backend transform each frame. On the first frame the device
 * reports being at its destination, the traveling effect is hidden and one area effect is spawned,
 * sized from the weapon's splash area. After backend impact, the next update raises frontend
 * impact with an empty hit.
 */
using Backend.Tactical;
using UnityEngine;

public class TacticalAnticloakingDeviceVisual : TacticalProjectileVisual
{
    public WeaponEffectStep areaEffect;

    /// <summary>
    /// Set on arrival so the area effect is created only once, even while onDestiny stays true on
    /// later frames.
    /// </summary>
    private bool splashDone;

    public TacticalAnticloakingDevice AnticloakingDevice
    {
        get
        {
            return (TacticalAnticloakingDevice)this.tacticalObj;
        }
    }

    public override void Awake()
    {
    }

    public override void Initialize(TacticalObject obj)
    {
        base.Initialize(obj);
    }

    public override void OnUpdate()
    {
        if (!this.backendImpacted)
        {
            this.UpdateTransform();
            if (this.AnticloakingDevice.onDestiny && !this.splashDone)
            {
                this.splashDone = true;
                this.travelingEffect.gameObject.SetActive(false);
                this.areaEffect = WeaponEffectsManager.Get().CreateEffect(this, this, "areaEffect", Utils.Vec3ToVector3(this.AnticloakingDevice.position), new Quaternion?(Quaternion.identity));
                foreach (ParticleSystem particleSystem in this.areaEffect.ParticleSystems)
                {
                    if (particleSystem.name == "Radius")
                    {
                        // Particle systems named "Radius" take the splash area as their start
                        // size, while the whole effect is scaled by half of it; a splash area of 8
                        // gives a start size of 8 and a scale of 4.
                        particleSystem.startSize = this.AnticloakingDevice.WeaponType.splashArea;
                    }
                }
                this.areaEffect.transform.localScale = Vector3.one * (this.AnticloakingDevice.WeaponType.splashArea / 2f);
                return;
            }
        }
        else if (!this.frontendImpacted)
        {
            this.OnFrontendImpacted(default(RaycastHit));
        }
    }

    public override Quaternion GetRotationQuat()
    {
        return this.travelingEffect.transform.rotation;
    }

    public override Vector3 GetPosition()
    {
        return this.travelingEffect.transform.position;
    }
}
