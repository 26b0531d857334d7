/*
 * Lets each instance choose the material color property used for distance blending.
 */
using UnityEngine;

public class DistanceBlendingMesh : DistanceBlendingBase {
	
	public string colorPropertyName = "_TintColor";
	public bool autodisableMesh = true;
	
	public override string GetMaterialColorProperty ()
	{
		return colorPropertyName;
	}
}
