/*
 * Swaps an object between unknown and revealed art. Reveal also plays the FX and wakes this
 * component, whose Update turns the FX off once its particle system has finished and then disables
 * itself.
 */
using UnityEngine;

public class RevealFXController : MonoBehaviour {
	public GameObject revealedArt;
	public GameObject unknownArt;
	
	public GameObject FX;

    public void Reveal()
    {
		if(FX != null)
		{
			enabled = true;
			FX.SetActive(true);
		}
		ForceReveal();
    }

	public void ForceReveal()
	{
		if(revealedArt != null)
		{
			revealedArt.SetActive(true);
		}
		if(unknownArt != null)
		{
			unknownArt.SetActive(false);
		}
	}


	public void Hide()
	{
		if(revealedArt != null)
		{
			revealedArt.SetActive(false);
		}
		if(unknownArt != null)
		{
			unknownArt.SetActive(true);
		}
	}

	void Update() {
		if(FX != null && FX.activeSelf && !FX.GetComponent<ParticleSystem>().IsAlive())
		{
			FX.SetActive(false);	
		}
		if(FX == null || !FX.activeSelf)
		{
			enabled = false;
		}
	}
}
