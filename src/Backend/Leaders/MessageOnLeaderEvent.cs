/*
 * A blocking queued message that records something that happened to a leader. By default its owner
 * is the leader's owner, though a subclass may replace it.
 */
using Backend.Civilizations;
using Backend.Core;
using Backend.Research;
using Backend.Settlements;
using ProtoBuf;
using UnityEngine;

namespace Backend.Leaders
{
	public class MessageOnLeaderEvent : MessageQueueable
	{

		public enum Type
		{
			Hired,
			LevelUp,
			BonusLevelUp,
			Recalled,
			Reassigned,
			Killed,
            Contact,
            Dismissed
		}

		public Leader leader;
		public Civilization owner;
		public Type type;

		public MessageOnLeaderEvent(Leader leader, Type type) : base(false)
		{
			this.blocking = true;
			this.leader = leader;
			this.owner = leader.Owner;
			this.type = type;
		}
		
		public Leader Leader
		{
			get { return leader; }
		}

		/// <summary>
		/// The message reaches a client only if the base check passes and the owner is that
		/// client's local civilization.
		/// </summary>
		public override bool IsClientRelevant()
		{
			return base.IsClientRelevant() && owner.ID == Client.GetLocalCivilizationID();
		}
	}
}
