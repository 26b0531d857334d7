/// <summary>
/// Racial perk lines; the tooltip screen shows them wider than other line tooltips.
/// </summary>
public class RacialPerkTooltip : TooltipData
{
}
