using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Backend.Fleets;

/// <summary>
/// Tooltip of a ship module as fitted: stats, enabled modifiers, firing arc (facing, -1 for none),
/// space used on the hull and range with damage falloff.
/// </summary>
public class TacticalTooltipData : TooltipDataBase
{
    public string title = string.Empty;
    public string titleIcon = string.Empty;
    public string description = string.Empty;
    public string weaponDescription = string.Empty;
    public List<string> items = new List<string>();
    public List<ShipModuleModType> modifiers = new List<ShipModuleModType>();
    public int facing = -1;
    public List<string> spaceInfo = new List<string>();
    public float range;
    public bool hasRangeDissipation;
    public List<float> damageDissipation = new List<float>();

    /// <summary>
    /// Fields are joined with "|" and the entries of a list with "^"; a modifier is its name and
    /// icon joined with "~".
    /// </summary>
    public override string Serialize()
    {
        return string.Join("|", new string[] {
            title, titleIcon, description, weaponDescription,
            string.Join("^", items.ToArray()),
            string.Join("^", modifiers.Select(m => m.GetName() + "~" + m.GetIcon()).ToArray()),
            facing.ToString(CultureInfo.InvariantCulture),
            string.Join("^", spaceInfo.ToArray()),
            range.ToString("0.##", CultureInfo.InvariantCulture),
            hasRangeDissipation ? "1" : "0",
            string.Join("^", damageDissipation.Select(d => d.ToString("0.##", CultureInfo.InvariantCulture)).ToArray())
        });
    }
}
