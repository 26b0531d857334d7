/*
 * A blocking message announcing a new portal at a position. The portal's Visibility field is read
 * when the message is built, and IsVisible tests the bit at a civilization's index.
 */
using Backend.Civilizations;
using Backend.Core;
using Backend.Galaxy;
using GameCore.Utils;

public class MessageOnAntaranSpawnPortalCreated : MessageQueueable
{
	private AntaranSpawnPortal antaranSpawnPortal;

	private Vec3 position;

	private BitField visibility;

	public MessageOnAntaranSpawnPortalCreated(AntaranSpawnPortal antaranSpawnPortal, Vec3 position) : base(false)
	{
		this.antaranSpawnPortal = antaranSpawnPortal;
		this.position = position;
		blocking = true;

		// A null portal leaves visibility at its default and adds no target.
		if (antaranSpawnPortal != null)
		{
			visibility = antaranSpawnPortal.Visibility;
			targets.Add(antaranSpawnPortal.ID);
		}
	}

	public AntaranSpawnPortal GetAntaranSpawnPortal()
	{
		return antaranSpawnPortal;
	}

	public Vec3 GetPosition()
	{
		return position;
	}

	public bool IsVisible(Civilization civilization)
	{
		return visibility.Get(civilization.index);
	}
}
