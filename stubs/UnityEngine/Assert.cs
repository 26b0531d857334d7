// Stand-in for the engine (UnityEngine.Assertions): Assert (only the switch the game sets).
namespace UnityEngine.Assertions
{
	public static class Assert
	{
		public static bool raiseExceptions = true;
	}
}
