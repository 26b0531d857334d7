/*
 * Pairs a mission type with the ID of the object that mission would target.
 */
namespace Backend.Espionage
{
	public struct AvailableAssignment
	{
		public int targetID;

		public MissionType missionType;

		public AvailableAssignment(int targetID, MissionType mission)
		{
			this.targetID = targetID;
			missionType = mission;
		}
	}
}
