/*
 * Marker attribute with no data, so only its presence matters.
 */
using System;

public class GameDataPostDeserializeCallback : Attribute
{
	public GameDataPostDeserializeCallback() {}
}
