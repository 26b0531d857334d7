/*
 * A message for a destroyed portal, holding the removed object's ID as its target and a
 * caller-supplied visibility bit field checked by civilization index.
 */
using Backend.Civilizations;
using Backend.Core;

public class MessageOnAntaranSpawnPortalDestroyed : MessageQueueable
{
	private BitField visibility;

	public MessageOnAntaranSpawnPortalDestroyed(int id, BitField visibility) : base(false)
	{
		this.visibility = visibility;
		targets.Add(id);
	}

	public bool IsVisible(Civilization civilization)
	{
		return visibility.Get(civilization.index);
	}
}
