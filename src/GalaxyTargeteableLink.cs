/*
 * Gives a renderer-bearing object a link back to its GalaxyTargeteable; the star-system icon is
 * fetched from that source on each read.
 */
using UnityEngine;

public class GalaxyTargeteableLink : MonoBehaviour
{
  public GalaxyTargeteable targeteableSource;
  public new Renderer renderer;

  public GalaxyTargeteable Targeteable { get { return targeteableSource; } }

  public FleetIconStarSystem2 FleetIconStarSystem
  {
    get { return targeteableSource.GetFiss(); }
  }
}
