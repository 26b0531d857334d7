/*
 * A marker attribute with no members, applied to static data classes such as ShipSlot.
 */
using System;

public class GameStaticDataAttribute : Attribute
{
}
