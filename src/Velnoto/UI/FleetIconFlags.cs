/*
 * Sets the border, background and rank images of a fleet icon from sprite arrays and tints them.
 * Awake checks the inspector references and arrays, logging each problem through Reporter. Setup
 * then picks sprites by index and colors the border and rank with the race color.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Velnoto.UI
{
	/// <summary>
	/// Control the flaggy parts of the fleet views
	/// </summary>
	public class FleetIconFlags : MonoBehaviour
	{
		public Image border;
		public Image back;
		public Image rank;

		public Sprite[] borders;
		public Sprite[] backs;
		public Sprite[] ranks;

		public void Awake()
		{
			SanityChecks();
		}
		private void SanityChecks()
		{
			// Each check returns early only when Reporter.LogError returns true; otherwise the
			// later checks still run.
			if (border == null && Reporter.LogError("FleetIconFlags: Unasigned reference -> border"))
			{
				return;
			}
			if (rank == null && Reporter.LogError("FleetIconFlags: Unasigned reference -> rank"))
			{
				return;
			}

            if (borders == null || borders.Length == 0)
            {
                if (Reporter.LogError("FleetIconFlags: the <borders> sprite list is null or has zero elements."))
                {
                    return;
                }
            }

			if (ranks == null || ranks.Length == 0)
			{
				if (Reporter.LogError ("FleetIconFlags: the <ranks> sprite list is null or has zero elements.")) 
				{
					return;	
				}
			}
			if (backs == null || backs.Length == 0)
			{
				if (Reporter.LogError("FleetIconFlags: the <backs> sprite list is null or has zero elements."))
				{
					return;	
				}
			}
		}

		public void Setup(int borderIdx, int rankIdx, Color raceColor)
		{
			// The valid range is 0 to Length - 1, e.g. 4 borders accept 0–3. As in SanityChecks,
			// whether an out-of-range index stops here depends on what LogError returns.
			if (borderIdx < 0 || borderIdx >= borders.Length)
			{
				if (Reporter.LogError("FleetIconFlags: border out of range: " + borderIdx + "/" + borders.Length))
				{
					return;
				}
			}

			if (rankIdx < 0 || rankIdx >= ranks.Length)
			{
				if (Reporter.LogError("FleetIconFlags: border out of range: " + rankIdx + "/" + ranks.Length))
				{
					return;
				}
			}

			border.sprite = borders[borderIdx];
			// The background sprite is chosen with the border index, so backs is indexed in step
			// with borders.
			back.sprite = backs [borderIdx];
			rank.sprite = ranks [rankIdx];

			// The background keeps its own color; only the border and rank take the race color.
			border.color = raceColor;
			rank.color = raceColor;
		}
	}
}
