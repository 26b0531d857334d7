/*
 * Every frame, including in edit mode, sets the material's _SunDir to the reversed forward
 * direction of the assigned light.
 */
using System.Runtime.CompilerServices;
using UnityEngine;

[ExecuteInEditMode]
public class FakeSky : MonoBehaviour
{
	public Material mat;

	public Light suns;

	private void Start()
	{
	}

	private void Update()
	{
		if (!this.mat || !this.suns)
		{
			return;
		}
		this.mat.SetVector("_SunDir", this.suns.transform.forward * -1f);
	}
}
