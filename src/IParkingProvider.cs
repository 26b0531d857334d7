/*
 * Gives world positions: an owner's orbit spot at a node, and the node's visual position.
 */
using Backend.Civilizations;
using Backend.Galaxy;
using UnityEngine;
using Backend;

public interface IParkingProvider
{
	Vector3 GetOrbitingPosition(Civilization owner, NavigationNode node);

	Vector3 GetNavNodeVisualPosition(NavigationNode node);
}
