using System;

// Apply on a function returning no value taking no arguments.
public class GameDataPreSerializeCallback : Attribute {}
/// <summary>
/// Marker attributes with no members; they act only through code that looks them up by reflection.
/// </summary>
public class GameDataPostSerializeCallback : Attribute {}
public class StoreUserSettings : Attribute { }
