using Backend.Civilizations;
using Backend.Galaxy;

namespace AI
{
	/// <summary>
	/// A node the AI may engage: what to engage there, who owns it, how badly and how far the
	/// planners may travel for it.
	/// </summary>
	[GameDataAttribute]
	public class EngageTarget
	{
		public enum State
		{
			None,
			Possible,
			Accepted,
			Unassigned
		}

		public NavigationNode node;
		public Civilization civ;
		public EngageType type;
		public EngageRequirements requirements;
		public EngagePriority priority;
		public int priorityBias;
		public EngageDistance distanceThreshold;
		public EngageAction.Flags engageFlags;
		public EngagePosition position;
		public float estimatedFP;
		public float assignedScore;
		public bool executionHold;
		public State state;

		public EngageTarget()
		{
		}

		public EngageTarget(NavigationNode node)
		{
			this.node = node;
		}

		public EngageTarget(EngageTarget other)
		{
			node = other.node;
			civ = other.civ;
			type = other.type;
			requirements = other.requirements;
			priority = other.priority;
			priorityBias = other.priorityBias;
			distanceThreshold = other.distanceThreshold;
			engageFlags = other.engageFlags;
			position = other.position;
			estimatedFP = other.estimatedFP;
			assignedScore = other.assignedScore;
			executionHold = other.executionHold;
			state = other.state;
		}

		public bool IsEngage()
		{
			return (requirements & EngageRequirements.EngageShips) != 0;
		}

		public bool IsBombard()
		{
			return (requirements & EngageRequirements.BombardShips) != 0;
		}

		public bool IsInvade()
		{
			return (requirements & EngageRequirements.InvadeShips) != 0;
		}

		/// <summary>
		/// The same node, civilization and type make the same target, so a copy is found in a list.
		/// </summary>
		public override bool Equals(object obj)
		{
			EngageTarget other = obj as EngageTarget;
			return other != null && other.node == node && other.civ == civ && other.type == type;
		}

		public override int GetHashCode()
		{
			return ((node != null ? node.GetHashCode() : 0) * 397) ^ (int)type;
		}

		public string ToStringShort()
		{
			return type + " " + (civ != null ? civ.Name : "-") + " at " + (node != null ? node.ToStringShort() : "-");
		}

		public override string ToString()
		{
			return ToStringShort() + " priority " + priority + "+" + priorityBias + " requires " + requirements + " FP " + estimatedFP + " score " + assignedScore + " " + state + (executionHold ? " held" : "");
		}
	}
}
