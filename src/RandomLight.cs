/*
 * On Start, activates one entry of Atmospheres. The index is picked at random but differs from the
 * last index chosen by any RandomLight, because lastRandom is static and shared.
 */
using System;
using UnityEngine;

public class RandomLight : MonoBehaviour
{
	public GameObject[] Atmospheres;

	public static int lastRandom = -1;

	private void Start()
	{
		this.Atmospheres[this.GetNonRepeatedRandom()].SetActive(true);
	}

	public int GetNonRepeatedRandom()
	{
		if (this.Atmospheres.Length < 2)
		{
			RandomLight.lastRandom = 0;
			return 0;
		}
		int atmosphereIndex;
		// Random.Range with ints excludes the upper bound, and the loop redraws until the index
		// differs from lastRandom; the -1 seed forces at least one draw.
		for (atmosphereIndex = -1; atmosphereIndex == RandomLight.lastRandom || atmosphereIndex == -1; atmosphereIndex = UnityEngine.Random.Range(0, this.Atmospheres.Length))
		{
		}
		RandomLight.lastRandom = atmosphereIndex;
		return atmosphereIndex;
	}

	private void Update()
	{
	}
}
