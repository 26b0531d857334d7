/*
 * Base class for galaxy-targetable fleet icons, with empty overridable hooks for zoom-driven
 * visibility.
 */
using UnityEngine;
using Backend;
using Backend.Galaxy;
using AI;

public class FleetIconBase : GalaxyTargeteable
{
	public override void Start()
	{
		base.Start();
	}
	
	virtual public void OnWillBecomeInvisibleByZoom()
	{
	
	}
	
	virtual public void OnWillBecomeVisibleByZoom()
	{
	
	}
}
