using System.Collections.Generic;
using System.Globalization;
using System.Linq;

/// <summary>
/// Tooltip laid out as a card: title with icon, picture, description, stat lines and, for weapons,
/// range with the damage left at a third, two thirds and all of it.
/// </summary>
public class AlternativeTooltipData : TooltipDataBase
{
    public string title = string.Empty;
    public string titleIcon = string.Empty;
    public string icon = string.Empty;
    public string description = string.Empty;
    public string weaponDescription = string.Empty;
    public string autocast = string.Empty;
    public List<string> items = new List<string>();
    public float range;
    public bool hasRangeDissipation;
    public List<float> damageDissipation = new List<float>();

    /// <summary>
    /// Fields are joined with "|" and the entries of a list with "^".
    /// </summary>
    public override string Serialize()
    {
        return string.Join("|", new string[] {
            title, titleIcon, icon, description, weaponDescription, autocast,
            string.Join("^", items.ToArray()),
            range.ToString("0.##", CultureInfo.InvariantCulture),
            hasRangeDissipation ? "1" : "0",
            string.Join("^", damageDissipation.Select(d => d.ToString("0.##", CultureInfo.InvariantCulture)).ToArray())
        });
    }
}
