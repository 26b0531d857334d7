/*
 * Node detection message for a civilization and a node, passing null as the third argument.
 */
using Backend;
using Backend.Research;
using Backend.Civilizations;
using Backend.Galaxy;

public class MessageOnPlanetIntel : MessageOnNodeDetection
{
	public MessageOnPlanetIntel(Civilization detector, NavigationNode node) : base(detector, node, null)
	{
	}
}
