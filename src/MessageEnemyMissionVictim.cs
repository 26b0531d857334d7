/*
 * Queued message telling a civilization that an enemy mission hit it. Both public constructors
 * chain to the private one, which stores the mission type and copies any extra parameters. They
 * then fill in the location, which is either a major civilization or a colony.
 */
using System.Collections.Generic;
using Backend;
using Backend.Core;
using Backend.Civilizations;
using Backend.Research;
using Backend.Settlements;
using Backend.Espionage;

public class MessageEnemyMissionVictim : MessageQueueable
{
	public int locationID;
	public string locationName;
	public string locationRaceName;
	public MissionType missionType;
	public List <object> additionalInfo = new List<object>();

	public MessageEnemyMissionVictim() : base(true)
	{
	}

	private MessageEnemyMissionVictim(MissionType missionType,
	                              object[] extraParams = null) : base(true)
	{
		this.missionType = missionType;
		if (extraParams != null)
		{
			foreach (object info in extraParams)
			{
				additionalInfo.Add(info);
			}
		}
	}

	public MessageEnemyMissionVictim(MajorCivilization location,
	                                 MissionType missionType,
	                                 object[] extraParams = null) : this(missionType, extraParams)
	{
		// For an empire, the ID is the civilization's own and the name is its localized empire
		// name.
		this.locationID = location.ID;
		this.locationName = Localization.Get().GetText(location.race.empireName);
		this.locationRaceName = location.race.filename;
	}

	public MessageEnemyMissionVictim(Colony location,
	                                 MissionType missionType,
	                                 object[] extraParams = null) : this(missionType, extraParams)
	{
		// For a colony, the ID and name are the colonized planet's, so locationID can refer to
		// either kind of object.
		this.locationID = location.ColonizedPlanet.ID;
		this.locationName = location.ColonizedPlanet.Name;
		this.locationRaceName = location.Owner.race.filename;
	}
}
