/*
 * Data-free message that passes the string "RefreshFleets" to its base.
 */
using UnityEngine;

public class MessageRefreshFleets : Message
{
	#region Constructors
	public MessageRefreshFleets() : base("RefreshFleets")
	{
		
	}
	#endregion //Constructors	
}
