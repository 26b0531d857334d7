// Stand-in for the HighlightingSystem asset (nothing is drawn): only the members the game calls; a highlighter has
// no visible effect.
using UnityEngine;

namespace HighlightingSystem
{
	public class Highlighter : MonoBehaviour
	{
		public void ReinitMaterials() { }
		public void ConstantOn(Color color) { }
	}
}
