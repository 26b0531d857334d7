// Stand-in for the engine (UnityEngine.Events): UnityAction.
namespace UnityEngine.Events
{
	public delegate void UnityAction();
}
