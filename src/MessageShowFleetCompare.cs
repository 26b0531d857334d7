using System.Collections.Generic;
using UnityEngine;
using Backend.Civilizations;

/// <summary>
/// Shows the strength comparison of two fleets (and a settlement's defences) next to worldPos; the
/// constructor without arguments hides it.
/// </summary>
public class MessageShowFleetCompare : Message
{
    public Civilization srcCiv;
    public List<ShipInfo> srcShips;
    public Civilization dstCiv;
    public List<ShipInfo> dstShips;
    public VisualSettlementData settlement;
    public Vector3 worldPos;

    public bool MustHide { get; private set; }

    public MessageShowFleetCompare()
    {
        MustHide = true;
    }

    public MessageShowFleetCompare(Civilization srcCiv, List<ShipInfo> srcShips, Civilization dstCiv, List<ShipInfo> dstShips, VisualSettlementData settlement, Transform worldPos)
    {
        this.srcCiv = srcCiv;
        this.srcShips = srcShips;
        this.dstCiv = dstCiv;
        this.dstShips = dstShips;
        this.settlement = settlement;
        this.worldPos = worldPos.position;
    }
}
