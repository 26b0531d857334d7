/*
 * A queued message that a civilization was destroyed. It carries the defeated and killing
 * civilizations as IDs, together with the reason the loss happened.
 */
using ProtoBuf;

using Backend.Civilizations;
using Backend.Core;
using Backend.Galaxy;
using Backend.Leaders;
using Backend.Research;
using Backend.Settlements;

public class MessageCivilizationDestroyed : MessageQueueable
{
	/// <summary>
	/// Civilizations are kept as IDs rather than references, and killerCivilizationID uses -1 to
	/// mean no killer.
	/// </summary>
	public int defeatedCivilizationID;
	public int killerCivilizationID;
	/// <summary>
	/// The initializer default is overwritten by the constructor argument.
	/// </summary>
	Settlement.LostReason destroyedReason = Settlement.LostReason.LostInCombat;
	
	//killerCiv may be null, in that case killerCivilizationID is set to -1.
	public MessageCivilizationDestroyed (Civilization defeatedCiv, Civilization killerCiv, Settlement.LostReason destroyedReason) : base(false)
	{
		this.defeatedCivilizationID = defeatedCiv.ID;
		if (killerCiv != null)
		{
			this.killerCivilizationID = killerCiv.ID;
		}
		else
		{
			this.killerCivilizationID = -1;
		}
		this.destroyedReason = destroyedReason;
	}
	
	public Settlement.LostReason GetCivilizationDestroyedReason ()
	{
		return destroyedReason;
	}
}
