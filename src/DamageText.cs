/// <summary>
/// Holds one floating damage label: its text, type, owning visual and animation values. RefreshPos
/// takes a projectile's simulation position or otherwise the visual's transform, and leaves pos
/// unchanged without a visual.
/// </summary>
public class DamageText {
	public string text;
	public TacticalObjectVisual visualObj;
	public UnityEngine.Vector3 pos;
	public DamageFeedback.DamageType type;
	public float currentOffset;
	public float timer;
	public float scale = 1f;
	public float alpha = 1f;
	public float durationScale = 1f;
	public float overScale = 1f;
	
	public DamageText( string text, DamageFeedback.DamageType type, TacticalObjectVisual visualObj ) {
		this.text = text;
		this.type = type;
		this.visualObj = visualObj;
		
		RefreshPos();
	}
	
	public void RefreshPos() {
		if(visualObj == null) {
			return;
		}

		if(visualObj is TacticalProjectileVisual) {
			TacticalProjectileVisual tpv = visualObj as TacticalProjectileVisual;
			pos = Utils.Vec3ToVector3(tpv.TacticalObject.position);
		}
		else {
			pos = visualObj.transform.position;
		}
	}

}
