/*
 * A message that a civilization detected an Antaran spawn portal. It keeps the portal, the
 * detecting civilization and the portal's Visibility taken at construction, which IsVisible reads
 * for a given civilization.
 */
using Backend.Civilizations;
using Backend.Core;
using Backend.Galaxy;

public class MessageOnAntaranSpawnPortalDetected : MessageQueueable
{
	AntaranSpawnPortal antaranSpawnPortal;
	Civilization detectedBy;
	BitField visibility;

	public MessageOnAntaranSpawnPortalDetected(AntaranSpawnPortal antaranSpawnPortal, Civilization detectedBy)
		: base(false)
	{
		this.antaranSpawnPortal = antaranSpawnPortal;
		this.detectedBy = detectedBy;
		// A null portal leaves visibility and targets untouched.
		if (antaranSpawnPortal != null)
		{
			this.visibility = antaranSpawnPortal.Visibility;
			this.targets.Add(antaranSpawnPortal.ID);
		}
	}

	public AntaranSpawnPortal GetAntaranSpawnPortal()
	{
		return antaranSpawnPortal;
	}

	public Civilization GetDetectedBy()
	{
		return detectedBy;
	}

	/// <summary>
	/// Reads the bit at the civilization's index.
	/// </summary>
	public bool IsVisible(Civilization civilization)
	{
		return visibility.Get(civilization.index);
	}
}
