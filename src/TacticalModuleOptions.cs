/*
 * Holds options for one tactical module: a ship module key, a facing, a count and a modifier kind.
 */
using Backend.Core;

[GameData]
public class TacticalModuleOptions
{
    public int count;
    public Modifiers modifiers;
    public string shipModuleKey = string.Empty;
    public int facing = -1;

    public TacticalModuleOptions()
    {
    }

    /// <summary>
    /// Resets the key, facing and count, but leaves modifiers unchanged.
    /// </summary>
    public void Clear()
    {
        this.shipModuleKey = string.Empty;
        this.facing = -1;
        this.count = 0;
    }

    public enum Modifiers
    {
        Normal = 0,
        PointDefense = 1,
        HeavyMount = 2,
        Enveloping = 3,
        Count = 4,
    }
}
