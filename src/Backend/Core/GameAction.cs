/*
 * Base for game actions carried as packets. The typed constructor marks the packet as an action,
 * stores its type and target ID, and stamps an action ID from a shared static counter.
 */
using System;
using static Telemetry;

namespace Backend.Core
{
  [GameDataAttribute]
  public class GameAction : Packet
  {
    public int actionID = -1;
    /// <summary>
    /// The counter is static, so IDs only increase within one run. The parameterless constructor
    /// never advances it and leaves actionID at -1.
    /// </summary>
    [NonSerialized]
    private static int globalActionID = 1;
    public bool broadcast = true;
    public int targetPlayerID = -1;
    public readonly ActionType actionType;
    public int targetID;
    public bool immediate;
    public bool verify;

    public GameAction()
    {
    }

    public GameAction(ActionType name, int target = 0)
      : base(PacketType.Action)
    {
      this.actionType = name;
      this.targetID = target;
      // Post-increment means the first action gets ID 1 and the counter moves to 2.
      this.actionID = GameAction.globalActionID++;
    }

    public override string ToString()
    {
      return string.Empty + this.actionType;
    }

    public virtual TelemetryEvent GetTelemetryClientEvent(Universe universe)
    {
      return null;
    }
  }
}
