// Stand-in for the Final IK asset's look-at component (no animation runs): only the members the game calls; the
// solver keeps its weights.
using UnityEngine;

namespace RootMotion.FinalIK
{
	public class LookAtIK : MonoBehaviour
	{
		public IKSolverLookAt solver = new IKSolverLookAt();
	}

	public class IKSolverLookAt
	{
		public float bodyWeight;
		public float headWeight;
		public float eyesWeight;
	}
}
