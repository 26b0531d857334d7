/*
 * Models a warpgate as a celestial body orbiting a home star, taking its name from that star and
 * linking to a gate at another star. The far end is the first warpgate among its navigation
 * connections whose root differs from its own. Advanced links can be used only by civilizations
 * with the advanced navigation achievement.
 */
using GameCore;
using UnityEngine;

namespace Backend.Galaxy
{
  [GameData]
  public class Warpgate : CelestialBody
  {
    public Star homeStar;
    public LinkType linkType;
    /// <summary>
    /// CONSTRUCTORS
    /// </summary>
    public Warpgate() : base() { }
    public Warpgate(Star homeStar, Core.Universe localUniverse)
        : base(localUniverse)
    {
      this.homeStar = homeStar;
    }
    public float OrbitalAngle
    {
      get
      {
        // Angle of the gate's offset from its home star.
        return new GameCore.Utils.Vec2(this.position - this.homeStar.position).CalculateAngle();
      }
    }

    public override void Delete()
    {
      base.Delete();
      homeStar = null;
    }

    public override string Name
    {
      get
      {
        return homeStar.Name;
      }
    }

    /// <summary>
    /// Skips connected gates that share this gate's root, so the result lies at another star; null
    /// when no such gate is linked.
    /// </summary>
    public Warpgate GetEndPoint()
    {
      foreach (NavigationNode conn in connections)
        if (conn is Warpgate && conn.Root.ID != Root.ID) return conn as Warpgate;

      return null;
    }

    /// <summary>
    /// Relies on GetEndPoint finding a gate, and the text methods below call it the same way.
    /// </summary>
    public Star GetConnectedStar()
    {
      return GetEndPoint().Root as Star;
    }

    public override string ToString()
    {
      return (this.homeStar.Name + ".WarpgateTo." + this.GetConnectedStar().Name);
    }

    public override string ToStringShort()
    {
      return (this.homeStar.Name + "->" + this.GetConnectedStar().Name);
    }

    /// <summary>
    /// Standard links are open to every civilization.
    /// </summary>
    public bool IsAvailableTo(Civilizations.Civilization c)
    {
      if (this.linkType == LinkType.Advanced)
      {
        return c.HasAchievement("techachievement_advanced_navigation");
      }
      return true;
    }

    public override bool CanBeClaimedBy(Civilizations.Civilization claimer)
    {
      return true;
    }

    public override bool CanBeBlocked()
    {
      return true;
    }

    public bool IsAdvanced()
    {
      return this.linkType == LinkType.Advanced;
    }

    /// <summary>
    /// Zero radius: the gate is treated as a point.
    /// </summary>
    public override float GetRadius()
    {
      return 0;
    }
  }
}
